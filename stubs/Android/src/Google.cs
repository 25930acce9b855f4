// Stand-in for Google Play services (Android.Gms.*), Firebase Messaging and AndroidX NotificationCompat.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Android.Gms.Common
{
    public sealed class ConnectionResult : Java.Lang.Object
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
    }

    /// <summary>Play services are taken as present and up to date on the simulated phone.</summary>
    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public int IsGooglePlayServicesAvailable(Android.Content.Context context) => ConnectionResult.Success;

        public bool IsUserResolvableError(int errorCode) => errorCode == ConnectionResult.ServiceMissing;

        public string GetErrorString(int errorCode) => errorCode switch
        {
            ConnectionResult.Success => "SUCCESS",
            ConnectionResult.ServiceMissing => "SERVICE_MISSING",
            _ => "UNKNOWN_ERROR_CODE(" + errorCode + ")",
        };
    }
}

namespace Android.Gms.Tasks
{
    /// <summary>A Play services task: it completes once, with a result or an exception.</summary>
    public class Task : Java.Lang.Object
    {
        internal Task(System.Threading.Tasks.Task<Java.Lang.Object> inner)
        {
            Inner = inner;
        }

        internal System.Threading.Tasks.Task<Java.Lang.Object> Inner { get; }
    }
}

namespace Android.Gms.Extensions
{
    public static class TasksExtensions
    {
        public static TaskAwaiter<Java.Lang.Object> GetAwaiter(this Android.Gms.Tasks.Task task) => task.Inner.GetAwaiter();
    }
}

namespace Firebase.Messaging
{
    /// <summary>
    /// The app's registration for push messages. No messaging server is reachable here: the
    /// token is made on this phone, once per app install (per run of the app).
    /// </summary>
    public class FirebaseMessaging : Java.Lang.Object
    {
        private readonly Lazy<string> _Token = new Lazy<string>(() => "sim-" + Guid.NewGuid().ToString("N"));

        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        public Android.Gms.Tasks.Task GetToken() => new Android.Gms.Tasks.Task(System.Threading.Tasks.Task.Run(() => (Java.Lang.Object) new Java.Lang.String(_Token.Value)));
    }

    /// <summary>A push message: its optional notification part and its data.</summary>
    public class RemoteMessage : Java.Lang.Object
    {
        private readonly Notification _Notification;

        public RemoteMessage(IDictionary<string, string> data, string title = null, string body = null)
        {
            Data = data ?? new Dictionary<string, string>();
            if (title != null || body != null)
                _Notification = new Notification(title, body);
        }

        public IDictionary<string, string> Data { get; }

        public Notification GetNotification() => _Notification;

        public override string ToString() => $"RemoteMessage{{title={_Notification?.Title}, body={_Notification?.Body}, data={string.Join(",", Data)}}}";

        public class Notification : Java.Lang.Object
        {
            internal Notification(string title, string body)
            {
                Title = title;
                Body = body;
            }

            public string Title { get; }

            public string Body { get; }
        }
    }

    /// <summary>The service that gets new tokens and push messages.</summary>
    public class FirebaseMessagingService : Android.App.Service
    {
        public virtual void OnNewToken(string token)
        {
        }

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }
    }
}

namespace AndroidX.Core.App
{
    public class NotificationCompat : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            private readonly Android.App.Notification _Notification = new Android.App.Notification();

            public Builder(Android.Content.Context context, string channelId)
            {
                _Notification.ChannelId = channelId;
            }

            public Builder SetContentTitle(string title) { _Notification.Title = title; return this; }

            public Builder SetContentText(string text) { _Notification.Text = text; return this; }

            public Builder SetSmallIcon(int icon) { _Notification.SmallIcon = icon; return this; }

            public Builder SetNumber(int number) { _Notification.Number = number; return this; }

            public Builder SetAutoCancel(bool autoCancel) { _Notification.AutoCancel = autoCancel; return this; }

            public Builder SetPriority(int priority) { _Notification.Priority = priority; return this; }

            public Builder SetDefaults(int defaults) { _Notification.Defaults = defaults; return this; }

            public Builder SetVisibility(int visibility) { _Notification.Visibility = visibility; return this; }

            public Builder SetContentIntent(Android.App.PendingIntent intent) { _Notification.ContentIntent = intent; return this; }

            public Android.App.Notification Build() => _Notification;
        }
    }
}
