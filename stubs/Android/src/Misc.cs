// Stand-in for the smaller Android namespaces ZALRAVEL.Droid and MITEVEX.Log.Droid use: Util, Net, Locations, Widget, Graphics, Views, Provider, Resource.
using System;

namespace Android
{
    /// <summary>The platform's own resource ids.</summary>
    public sealed class Resource
    {
        public sealed class Attribute
        {
            public const int ActionBarSize = 16843499;
        }
    }
}

namespace Android.Util
{
    public enum LogPriority
    {
        Verbose = 2,
        Debug = 3,
        Info = 4,
        Warn = 5,
        Error = 6,
        Assert = 7,
    }

    /// <summary>The system log; here logcat is the console.</summary>
    public static class Log
    {
        private static readonly object Sync = new object();

        public static int Debug(string tag, string msg) => WriteLine(LogPriority.Debug, tag, msg);

        public static int Error(string tag, string msg) => WriteLine(LogPriority.Error, tag, msg);

        public static int WriteLine(LogPriority priority, string tag, string msg)
        {
            var line = $"{"VDIWEA"[(int) priority - 2]}/{tag}: {msg}";
            lock (Sync)
                Console.Out.WriteLine(line);
            return line.Length;
        }
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; }

        public int WidthPixels { get; set; }

        public int HeightPixels { get; set; }
    }
}

namespace Android.Net
{
    public abstract class Uri : Java.Lang.Object
    {
    }
}

namespace Android.Provider
{
    public sealed class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}

namespace Android.Locations
{
    /// <summary>The phone's location providers; GPS is on unless the user turns it off.</summary>
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        private volatile bool _GpsEnabled = true;

        public bool IsProviderEnabled(string provider) => provider == GpsProvider && _GpsEnabled;

        /// <summary>What the user does on the location settings screen.</summary>
        public void SetGpsEnabled(bool enabled) => _GpsEnabled = enabled;
    }
}

namespace Android.Net.Wifi
{
    /// <summary>
    /// The phone's Wi-Fi: it is on, connected to one network, and finds the networks in
    /// ScanNetworks when it scans.
    /// </summary>
    public class WifiManager : Java.Lang.Object
    {
        public const string ScanResultsAvailableAction = "android.net.wifi.SCAN_RESULTS";

        private System.Collections.Generic.IList<ScanResult> _ScanResults = new System.Collections.Generic.List<ScanResult>();

        public bool IsWifiEnabled { get; set; } = true;

        /// <summary>The networks around the phone: SSID and signal in dBm.</summary>
        public System.Collections.Generic.List<(string Ssid, int Level)> ScanNetworks { get; } = new System.Collections.Generic.List<(string, int)>
        {
            ("HomeNet", -52),
            ("HomeNet-Guest", -67),
            ("Office-2G", -81),
        };

        public WifiInfo ConnectionInfo { get; set; } = new WifiInfo("\"HomeNet\"", -52);

        /// <summary>The results of the last completed scan.</summary>
        public System.Collections.Generic.IList<ScanResult> ScanResults => _ScanResults;

        /// <summary>Scans in the background; the SCAN_RESULTS broadcast tells when the results are in.</summary>
        [Obsolete("Deprecated in API 28")]
        public bool StartScan()
        {
            if (!IsWifiEnabled)
                return false;
            System.Threading.Tasks.Task.Delay(200).ContinueWith(_ =>
            {
                var results = new System.Collections.Generic.List<ScanResult>();
                lock (ScanNetworks)
                    foreach (var network in ScanNetworks)
                        results.Add(new ScanResult(network.Ssid, network.Level));
                _ScanResults = results;
                Android.App.Application.Context.SendBroadcast(new Android.Content.Intent(ScanResultsAvailableAction));
            });
            return true;
        }
    }

    public class WifiInfo : Java.Lang.Object
    {
        public WifiInfo(string ssid, int rssi)
        {
            SSID = ssid;
            Rssi = rssi;
        }

        /// <summary>The network name in double quotes, as Android gives it.</summary>
        public string SSID { get; }

        public int Rssi { get; }
    }

    public class ScanResult : Java.Lang.Object
    {
        public ScanResult(string ssid, int level)
        {
            Ssid = ssid;
            Level = level;
        }

        public string Ssid { get; }

        public int Level { get; }
    }
}

namespace Android.Widget
{
    public enum ToastLength
    {
        Short = 0,
    }

    /// <summary>A short message on screen; here it goes to the log.</summary>
    public class Toast : Java.Lang.Object
    {
        private readonly string _Text;

        private Toast(string text)
        {
            _Text = text;
        }

        public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration) => new Toast(text);

        /// <summary>Raised with the text of each toast shown (what the user reads on screen).</summary>
        public static event Action<string> Shown;

        public void Show()
        {
            Android.Util.Log.WriteLine(Android.Util.LogPriority.Info, "Toast", _Text);
            Shown?.Invoke(_Text);
        }
    }
}

namespace Android.Graphics
{
    public readonly struct Color
    {
        public Color(int argb)
        {
            ToArgb = argb;
        }

        public int ToArgb { get; }

        public static Color Transparent => new Color(0);
    }
}

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public Android.Graphics.Color BackgroundColor { get; private set; }

        public virtual void SetBackgroundColor(Android.Graphics.Color color) => BackgroundColor = color;
    }

    public class ViewGroup : View
    {
    }
}
