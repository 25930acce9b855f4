/*
 * Sets up licensing, version tracking and dependency registrations when the app object is built,
 * then forwards sleep and resume events to a session service once Init supplies one. Until then,
 * sleep and resume only log a warning. Failures in the constructor and in both lifecycle handlers
 * are logged and reported, not rethrown.
 */
using ZALRAVEL.Functions;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Services;
using MvvmCross;
using MvvmCross.Views;
using MvvmCross.ViewModels;
using MITEVEX.Utility.Core;
using Syncfusion.Licensing;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZALRAVEL
{
    public partial class App : Application, IAppLifecycle
    {
        /// <summary>
        /// Null until the first Init call with a non-null session; while null, both lifecycle
        /// handlers skip the session.
        /// </summary>
        private ISessionService _Session;

        public App()
        {
            try
            {
                SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
                InitializeComponent();
                VersionTracking.Track();
                APP_W("TRACK | current version: " + VersionTracking.CurrentVersion + ", previous version: " + VersionTracking.PreviousVersion);
                // At design time neither singleton is registered in the container.
                if (!DesignMode.IsDesignModeEnabled)
                {
                    // Code that resolves IAppLifecycle receives this same App instance.
                    Mvx.IoCProvider.RegisterSingleton<IAppLifecycle>(this);
                    Mvx.IoCProvider.RegisterSingleton<IUIDialog>(new UIDialog());
                }
                REDMIFIXER.FixDevice();
            }
            catch (Exception ex)
            {
                APP_E("Constructor error", ex);
                AppCenterUtils.TrackError("App", "Constructor", ex);
            }
        }

        protected override void OnSleep()
        {
            try
            {
                if (_Session != null) _Session.Sleep(); else APP_W("PREVENT SLEEP");
            }
            catch (Exception ex)
            {
                APP_E("OnSleep error", ex);
                AppCenterUtils.TrackError("App", "OnSleep", ex);
            }
            finally
            {
                APP_W("App sleeping...");
                // Placed in finally so the base handler still runs when the session's Sleep
                // throws.
                base.OnSleep();
            }
        }

        protected override void OnResume()
        {
            APP_W("App resuming...");
            // The base handler runs before the session resumes, the reverse of the order in
            // OnSleep.
            base.OnResume();
            try
            {
                if (_Session != null) _Session.Resume(); else APP_W("PREVENT RESUME");
            }
            catch (Exception ex)
            {
                APP_E("OnResume error", ex);
                AppCenterUtils.TrackError("App", "OnResume", ex);
            }
        }

        public void Init(ISessionService session)
        {
            // Only the first non-null session is kept; later calls are ignored even if they pass a
            // different session.
            if (_Session == null)
            {
                APP_W("Init=" + session);
                _Session = session;
            }
        }

        /// <summary>
        /// Reads that a paint thread shares with the main thread run here one at a time.
        /// </summary>
        public static class ThisAssembly
        {
            private static readonly object _Lock = new object();

            public static void RunSynchronized<T>(Func<T> read, ref T result)
            {
                // Both the read and the write to result happen while the shared lock is held.
                lock (_Lock) result = read();
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling method, so a call from OnSleep logs "OnSleep: App
        /// sleeping...".
        /// </summary>
        private void APP_W(string message, [CallerMemberName] string caller = "APP_W")
        {
            Logger.W(caller + ": " + message);
        }

        private void APP_E(string message, Exception ex = null, [CallerMemberName] string caller = "APP_E")
        {
            Logger.E(message, ex, caller);
        }
    }
}
