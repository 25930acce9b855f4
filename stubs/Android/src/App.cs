// Stand-in for Android.App: the application, activities, services, notifications and the manifest attributes.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;

namespace Android.App
{
    /// <summary>
    /// Only Ok exists in this stub. Android's Result also has Canceled (0) and FirstUser (1).
    /// </summary>
    public enum Result
    {
        Ok = -1,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool NoHistory { get; set; }
        public string Theme { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
    }

    /// <summary>
    /// The application's context. The host that runs the app creates it; code outside a host
    /// gets one made on first use.
    /// </summary>
    public class Application : Context
    {
        private static Application _Current;
        private readonly Phone _Phone = new Phone();

        public static Context Context
        {
            get
            {
                if (_Current == null)
                    System.Threading.Interlocked.CompareExchange(ref _Current, new Application(), null);
                return _Current;
            }
        }

        internal override Phone Phone => _Phone;

        internal static void SetCurrent(Application application) => _Current = application;

        public virtual void OnCreate()
        {
        }
    }

    public class Service : Context
    {
        public virtual void OnCreate()
        {
        }
    }

    /// <summary>A screen of the app. ActivityHost calls its lifecycle methods on the main thread.</summary>
    public class Activity : Context
    {
        private Android.Content.Res.Resources.Theme _Theme;

        public Intent Intent { get; set; }

        public Android.Content.Res.Resources.Theme Theme => _Theme ??= Resources.NewTheme();

        public bool IsFinishing { get; private set; }

        internal bool Resumed { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
        }

        public override void StartActivity(Intent intent) => Phone.StartActivity(intent, this, -1);

        /// <summary>OnActivityResult is called with requestCode when the started activity returns.</summary>
        public void StartActivityForResult(Intent intent, int requestCode) => Phone.StartActivity(intent, this, requestCode);

        public void Finish()
        {
            IsFinishing = true;
            Phone.FinishActivity(this);
        }

        internal void PerformCreate(Bundle bundle) => OnCreate(bundle);

        internal void PerformStart() => OnStart();

        internal void PerformRestart() => OnRestart();

        internal void PerformResume()
        {
            OnResume();
            Resumed = true;
        }

        internal void PerformPause()
        {
            Resumed = false;
            OnPause();
        }

        internal void PerformStop() => OnStop();

        internal void PerformDestroy() => OnDestroy();

        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);

        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000,
        UpdateCurrent = 0x08000000,
    }

    /// <summary>An intent that the system sends later on the app's behalf, as a notification tap does.</summary>
    public sealed class PendingIntent : Java.Lang.Object
    {
        private readonly Context _Context;
        private bool _Sent;

        private PendingIntent(Context context, Intent intent, PendingIntentFlags flags)
        {
            _Context = context;
            Intent = intent;
            Flags = flags;
        }

        public Intent Intent { get; }

        public PendingIntentFlags Flags { get; }

        /// <summary>
        /// This stub ignores requestCode and builds a new object on every call, so UpdateCurrent
        /// has no effect. Android returns the existing PendingIntent for an equal intent and
        /// request code, and with UpdateCurrent it replaces that intent's extras.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, intent, flags);

        /// <summary>Starts the activity; a OneShot intent can be sent once only.</summary>
        public void Send()
        {
            // A second Send of a OneShot intent throws InvalidOperationException here, where
            // Android throws PendingIntent.CanceledException.
            if (_Sent && Flags.HasFlag(PendingIntentFlags.OneShot))
                throw new InvalidOperationException("PendingIntent canceled");
            _Sent = true;
            _Context.StartActivity(Intent);
        }
    }

    public enum NotificationImportance
    {
        None = 0,
        Default = 3,
    }

    public enum NotificationVisibility
    {
        Public = 1,
    }

    public enum NotificationPriority
    {
        Default = 0,
    }

    [Flags]
    public enum NotificationDefaults
    {
        Sound = 1,
        Vibrate = 2,
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; set; }
        public NotificationImportance Importance { get; set; }
        public NotificationVisibility LockscreenVisibility { get; set; }
        public bool CanShowBadge { get; private set; }

        public void SetShowBadge(bool showBadge) => CanShowBadge = showBadge;
    }

    public class Notification : Java.Lang.Object
    {
        public string ChannelId { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public int SmallIcon { get; internal set; }
        public int Number { get; internal set; }
        public bool AutoCancel { get; internal set; }
        public int Priority { get; internal set; }
        public int Defaults { get; internal set; }
        public int Visibility { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
    }

    /// <summary>The status bar: channels and the notifications shown, by id.</summary>
    public class NotificationManager : Java.Lang.Object
    {
        private readonly Dictionary<string, NotificationChannel> _Channels = new Dictionary<string, NotificationChannel>();
        private readonly Dictionary<int, Notification> _Shown = new Dictionary<int, Notification>();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            // A channel whose id is already registered is ignored here, whereas Android updates
            // the existing channel's name and description.
            lock (_Channels)
                if (!_Channels.ContainsKey(channel.Id))
                    _Channels[channel.Id] = channel;
        }

        public NotificationChannel GetNotificationChannel(string channelId)
        {
            lock (_Channels)
                return _Channels.TryGetValue(channelId, out var channel) ? channel : null;
        }

        /// <summary>Shows the notification, replacing the one with the same id. Without its channel it is dropped, as from Android 8.</summary>
        public void Notify(int id, Notification notification)
        {
            if (GetNotificationChannel(notification.ChannelId) == null)
            {
                Android.Util.Log.Error("NotificationService", $"No Channel found for channel {notification.ChannelId}");
                return;
            }
            lock (_Shown)
                _Shown[id] = notification;
            Android.Util.Log.WriteLine(Android.Util.LogPriority.Info, "NotificationService", $"notify id={id} title={notification.Title} text={notification.Text}");
        }

        /// <summary>
        /// This stub returns a copy keyed by id from which no entry is ever removed, AutoCancel
        /// ones included. Android's GetActiveNotifications returns StatusBarNotification objects
        /// and drops cancelled ones.
        /// </summary>
        public IReadOnlyDictionary<int, Notification> ActiveNotifications
        {
            get
            {
                lock (_Shown)
                    return new Dictionary<int, Notification>(_Shown);
            }
        }
    }
}
