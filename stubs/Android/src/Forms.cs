// Stand-in for Xamarin.Forms.Platform.Android: the Forms activity, platform effects, and a headless Forms platform (no screen).
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    /// <summary>
    /// Initialises Forms for Android with nothing drawn: Device.PlatformServices runs main-thread
    /// work on the main Looper, and Application finds its system resources.
    /// </summary>
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Device.PlatformServices = new Platform.Android.AndroidPlatformServices();
            Device.Info = new Platform.Android.AndroidDeviceInfo(activity.Resources.DisplayMetrics);
            Device.SetIdiom(TargetIdiom.Phone);
            Device.SetFlowDirection(FlowDirection.LeftToRight);
            DependencyService.Register<ISystemResourcesProvider, Platform.Android.ResourcesProvider>();
            // Registers the effects the app's assemblies export (there are no renderers here).
            Registrar.RegisterAll(new Type[0]);
            if (!IsInitialized)
                Platform.Android.Dialogs.Listen();
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// The dialogs that pages put on screen (alerts and action sheets): each is logged and waits
    /// for the user's tap, as on a phone. Nobody taps in the launcher; tests answer with Next().Tap(…).
    /// </summary>
    public static class Dialogs
    {
        private static readonly System.Collections.Concurrent.BlockingCollection<ShownDialog> _Shown = new System.Collections.Concurrent.BlockingCollection<ShownDialog>();

        internal static void Listen()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(typeof(Dialogs), Page.AlertSignalName, (page, a) =>
                Show(a.Title, a.Message, new[] { a.Accept, a.Cancel }, b => a.SetResult(b != null && b == a.Accept)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(typeof(Dialogs), Page.ActionSheetSignalName, (page, a) =>
                Show(a.Title, null, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(a.Buttons ?? new string[0], new[] { a.Destruction, a.Cancel })), b => a.SetResult(b)));
        }

        private static void Show(string title, string message, string[] buttons, Action<string> answer)
        {
            global::Android.Util.Log.WriteLine(global::Android.Util.LogPriority.Info, "Dialog", $"{title}: {message} [{string.Join(" | ", buttons)}]");
            _Shown.Add(new ShownDialog(title, message, buttons, answer));
        }

        /// <summary>The next dialog not yet taken, waiting up to the timeout (null when none came).</summary>
        public static ShownDialog Next(TimeSpan timeout) => _Shown.TryTake(out var dialog, timeout) ? dialog : null;

        /// <summary>Forgets the dialogs nobody answered (a new app start).</summary>
        public static void Clear()
        {
            while (_Shown.TryTake(out _)) { }
        }
    }

    public sealed class ShownDialog
    {
        private readonly Action<string> _Answer;

        internal ShownDialog(string title, string message, string[] buttons, Action<string> answer)
        {
            Title = title;
            Message = message;
            Buttons = buttons;
            _Answer = answer;
        }

        public string Title { get; }

        public string Message { get; }

        public string[] Buttons { get; }

        /// <summary>Taps a button (an alert's accept gives true, anything else false).</summary>
        public void Tap(string button) => _Answer(button);
    }

    public abstract class PlatformEffect : PlatformEffect<global::Android.Views.ViewGroup, global::Android.Views.View>
    {
    }

    /// <summary>
    /// The Forms activity: it hosts one Forms Application and tells it of the activity's
    /// lifecycle as Forms on Android does: start at the first start, sleep when a paused activity
    /// stops, resume when a stopped one restarts. No native views are made.
    /// </summary>
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        private Application _Application;
        private bool _Started;
        private bool _Paused;
        private bool _Restarted;

        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application)
        {
            if (!Forms.IsInitialized)
                throw new InvalidOperationException("Call Forms.Init (Activity, Bundle) before LoadApplication");
            _Application = application ?? throw new ArgumentNullException(nameof(application));
            // Each page shown counts as on screen (a renderer would mark it), so its alerts are sent.
            void Shown(Element element) { if (element is Page page) page.IsPlatformEnabled = true; }
            Shown(application.MainPage);
            application.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) Shown(application.MainPage); };
            application.DescendantAdded += (s, e) => Shown(e.Element);
            Application.SetCurrentApplication(application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (!_Started && _Application != null)
            {
                _Started = true;
                _Application.SendStart();
            }
            else if (_Restarted)
                _Application?.SendResume();
            _Restarted = false;
        }

        protected override void OnRestart()
        {
            base.OnRestart();
            _Restarted = true;
        }

        protected override void OnPause()
        {
            base.OnPause();
            _Paused = true;
        }

        protected override void OnResume()
        {
            base.OnResume();
            _Paused = false;
        }

        protected override void OnStop()
        {
            base.OnStop();
            if (_Paused)
                _Application?.SendSleep();
            _Paused = false;
        }
    }

    internal sealed class AndroidPlatformServices : IPlatformServices
    {
        /// <summary>With no main thread running (Forms used outside an app), work runs on the calling thread.</summary>
        public bool IsInvokeRequired => global::Android.OS.Looper.MainLooper?.IsCurrentThread == false;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action)
        {
            var looper = global::Android.OS.Looper.MainLooper;
            if (looper == null)
                action();
            else
                new global::Android.OS.Handler(looper).Post(action);
        }

        public Ticker CreateTicker() => new HeadlessTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public string GetMD5Hash(string input) => GetHash(input);

        /// <summary>Android's text sizes in dp.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 14,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            NamedSize.Body => 16,
            NamedSize.Caption => 12,
            NamedSize.Header => 96,
            NamedSize.Subtitle => 16,
            NamedSize.Title => 24,
            _ => 14,
        };

        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>Nothing in the app loads images from a URI: no stream.</summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Task.FromResult<Stream>(null);

        public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStorage();

        /// <summary>There is no browser: the request is logged.</summary>
        public void OpenUriAction(Uri uri) => global::Android.Util.Log.WriteLine(global::Android.Util.LogPriority.Info, "ActivityManager", "START u0 {act=android.intent.action.VIEW dat=" + uri + "}");

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            var looper = global::Android.OS.Looper.MainLooper;
            void Tick()
            {
                if (callback())
                    Schedule();
            }
            void Schedule()
            {
                if (looper != null)
                    new global::Android.OS.Handler(looper).PostDelayed(Tick, (long) interval.TotalMilliseconds);
                else
                    Task.Delay(interval).ContinueWith(_ => Tick());
            }
            Schedule();
        }

        public void QuitApplication() => global::Android.OS.Looper.MainLooper?.Quit();

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));

        /// <summary>Ticks at 60 Hz on the main thread while animations run.</summary>
        private sealed class HeadlessTicker : Ticker
        {
            private Timer _Timer;

            protected override void EnableTimer()
            {
                // The main looper of the running app at each tick (none between two app starts).
                _Timer = new Timer(_ => global::Android.OS.Looper.MainLooper?.Enqueue(SendSignals), null, 16, 16);
            }

            protected override void DisableTimer()
            {
                _Timer?.Dispose();
                _Timer = null;
            }

            private void SendSignals() => SendSignals(-1);
        }

        /// <summary>The app's isolated storage, under its files folder.</summary>
        private sealed class IsolatedStorage : IIsolatedStorageFile
        {
            private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".config", ".isolated-storage");

            private static string Full(string path) => Path.Combine(Root, path);

            public Task CreateDirectoryAsync(string path)
            {
                Directory.CreateDirectory(Full(path));
                return Task.CompletedTask;
            }

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
                return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
            }
        }
    }

    internal sealed class AndroidDeviceInfo : DeviceInfo
    {
        private readonly global::Android.Util.DisplayMetrics _Metrics;

        public AndroidDeviceInfo(global::Android.Util.DisplayMetrics metrics)
        {
            _Metrics = metrics;
            CurrentOrientation = DeviceOrientation.Portrait;
        }

        public override Size PixelScreenSize => new Size(_Metrics.WidthPixels, _Metrics.HeightPixels);

        public override Size ScaledScreenSize => new Size(_Metrics.WidthPixels / _Metrics.Density, _Metrics.HeightPixels / _Metrics.Density);

        public override double ScalingFactor => _Metrics.Density;
    }

    /// <summary>The styles Device.Styles names, with Android's text sizes.</summary>
    internal sealed class ResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var resources = new ResourceDictionary();
            void Add(string key, double size) => resources[key] = new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = size } } };
            Add(Device.Styles.TitleStyleKey, 24);
            Add(Device.Styles.SubtitleStyleKey, 16);
            Add(Device.Styles.BodyStyleKey, 16);
            Add(Device.Styles.CaptionStyleKey, 12);
            Add(Device.Styles.ListItemTextStyleKey, 16);
            Add(Device.Styles.ListItemDetailTextStyleKey, 14);
            return resources;
        }
    }
}
