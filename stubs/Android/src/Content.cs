// Stand-in for Android.Content: contexts, intents, broadcasts and resources.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.Content
{
    /// <summary>
    /// Access to the phone's system services, broadcasts and resources. Every context of the app
    /// shares the one phone the current Application runs on.
    /// </summary>
    public abstract class Context : Java.Lang.Object
    {
        public const string BluetoothService = "bluetooth";
        public const string LocationService = "location";
        public const string WifiService = "wifi";
        public const string NotificationService = "notification";

        internal virtual Phone Phone => ((Context) Android.App.Application.Context).Phone;

        public virtual Java.Lang.Object GetSystemService(string name) => Phone.GetSystemService(name);

        public virtual Res.Resources Resources => Phone.Resources;

        /// <summary>Returns the sticky intent for the filter; the stand-in has none, so null.</summary>
        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Phone.RegisterReceiver(receiver, filter, this);
            return null;
        }

        public virtual void SendBroadcast(Intent intent) => Phone.SendBroadcast(intent);

        public virtual void StartActivity(Intent intent) => Phone.StartActivity(intent, null, -1);
    }

    /// <summary>The state of the simulated phone: its system services and registered receivers.</summary>
    internal sealed class Phone
    {
        private readonly Dictionary<string, Java.Lang.Object> _Services = new Dictionary<string, Java.Lang.Object>();
        private readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> _Receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();

        public Res.Resources Resources { get; } = new Res.Resources();

        /// <summary>Starts and finishes the app's activities; set by the host that runs the app.</summary>
        public Android.App.ActivityHost Host { get; set; }

        public Java.Lang.Object GetSystemService(string name)
        {
            lock (_Services)
            {
                if (!_Services.TryGetValue(name, out var service))
                {
                    service = name switch
                    {
                        Context.BluetoothService => new Android.Bluetooth.BluetoothManager(),
                        Context.LocationService => new Android.Locations.LocationManager(),
                        Context.WifiService => new Android.Net.Wifi.WifiManager(),
                        Context.NotificationService => new Android.App.NotificationManager(),
                        _ => null,
                    };
                    if (service != null)
                        _Services[name] = service;
                }
                return service;
            }
        }

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter, Context context)
        {
            lock (_Receivers)
                _Receivers.Add((receiver, filter, context));
        }

        /// <summary>Each matching receiver gets OnReceive on the main thread, after the call returns.</summary>
        public void SendBroadcast(Intent intent)
        {
            List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> targets;
            lock (_Receivers)
                targets = _Receivers.Where(r => r.Filter.HasAction(intent.Action)).ToList();
            foreach (var target in targets)
                RunOnMainThread(() => target.Receiver.OnReceive(target.Context, intent));
        }

        public void StartActivity(Intent intent, Android.App.Activity caller, int requestCode)
        {
            if (Host == null)
                throw new InvalidOperationException("No activity host runs this app");
            Host.StartActivity(intent, caller, requestCode);
        }

        public void FinishActivity(Android.App.Activity activity)
        {
            if (Host == null)
                throw new InvalidOperationException("No activity host runs this app");
            Host.FinishActivity(activity);
        }

        public static void RunOnMainThread(Action action)
        {
            var looper = Android.OS.Looper.MainLooper;
            if (looper == null || !looper.Enqueue(action))
                System.Threading.Tasks.Task.Run(action);
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000,
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";

        public Intent(string action)
        {
            Action = action;
        }

        /// <summary>
        /// The context is ignored in this stub and only the type is kept, while Android's
        /// Intent(Context, Class) also takes the package name from that context for the component
        /// it names.
        /// </summary>
        public Intent(Context packageContext, Type type)
        {
            ComponentType = type;
        }

        /// <summary>
        /// As with the two-argument constructor, the context is ignored here, whereas on Android it
        /// supplies the package of the component the intent names.
        /// </summary>
        public Intent(string action, Android.Net.Uri uri, Context packageContext, Type type)
        {
            Action = action;
            Data = uri;
            ComponentType = type;
        }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        /// <summary>The activity class the intent names, or null for an implicit intent.</summary>
        public Type ComponentType { get; }

        public ActivityFlags Flags { get; private set; }

        /// <summary>Null until an extra is put, as on Android.</summary>
        public Android.OS.Bundle Extras { get; private set; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            (Extras ??= new Android.OS.Bundle()).PutString(name, value);
            return this;
        }

    }

    public class IntentFilter : Java.Lang.Object
    {
        private readonly List<string> _Actions = new List<string>();

        public IntentFilter(string action)
        {
            _Actions.Add(action);
        }

        public bool HasAction(string action) => _Actions.Contains(action);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode
    {
        SingleTask = 2,
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
    }

    public enum Permission
    {
        Granted = 0,
    }
}

namespace Android.Content.Res
{
    /// <summary>The resources of a phone screen: 1080 x 1920 pixels at density 3 (xxhdpi).</summary>
    public class Resources : Java.Lang.Object
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics { Density = 3f, WidthPixels = 1080, HeightPixels = 1920 };

        public Theme NewTheme() => new Theme(this);

        public class Theme : Java.Lang.Object
        {
            private readonly Resources _Resources;

            internal Theme(Resources resources)
            {
                _Resources = resources;
            }

            /// <summary>The theme's dimension attributes in dp (the AppCompat action bar is 56 dp high).</summary>
            private static readonly Dictionary<int, float> DimensionsDp = new Dictionary<int, float>
            {
                { Android.Resource.Attribute.ActionBarSize, 56f },
            };

            /// <summary>
            /// Only attributes listed in DimensionsDp get a value, so any other attribute comes
            /// back unset and GetDimension returns its default. A real Android theme resolves every
            /// attribute it defines. For the action bar size the value is 56 dp times the fixed
            /// density of 3, which gives 168 pixels.
            /// </summary>
            public TypedArray ObtainStyledAttributes(int[] attrs)
            {
                return new TypedArray(attrs.Select(a => DimensionsDp.TryGetValue(a, out var dp) ? dp * _Resources.DisplayMetrics.Density : (float?) null).ToArray());
            }
        }
    }

    public sealed class TypedArray : Java.Lang.Object
    {
        private float?[] _Dimensions;

        internal TypedArray(float?[] dimensions)
        {
            _Dimensions = dimensions;
        }

        /// <summary>The attribute's dimension in pixels, or defValue when the theme doesn't set it.</summary>
        public float GetDimension(int index, float defValue)
        {
            if (_Dimensions == null)
                throw new InvalidOperationException("Cannot make calls to a recycled instance!");
            return index < _Dimensions.Length && _Dimensions[index].HasValue ? _Dimensions[index].Value : defValue;
        }

        public void Recycle()
        {
            if (_Dimensions == null)
                throw new InvalidOperationException("TypedArray recycled twice!");
            _Dimensions = null;
        }
    }
}
