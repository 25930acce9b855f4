using System.IO;
using ZALRAVEL.Droid.Interfaces;
using ZALRAVEL.Functions.Prefs;
using ZALRAVEL.Services;
using ZALRAVEL.Interfaces;
using MITEVEX.Log.Droid;
using MITEVEX.Utility.Core;
using MvvmCross;
using MvvmCross.Forms.Platforms.Android.Core;

namespace ZALRAVEL.Droid {
    /// <summary>
    /// Android setup: starts the log and registers the platform services (one shared instance
    /// each) before CoreApp initializes.
    /// </summary>
    public class Setup : MvxFormsAndroidSetup<CoreApp, App> {
        protected override void InitializeFirstChance() {
            base.InitializeFirstChance();
            var folder = Path.Combine(Xamarin.Essentials.FileSystem.AppDataDirectory, "logs");
            Directory.CreateDirectory(folder);
            Logger.Init("ZALRAVEL", folder, "ZALRAVEL.log", "ZALRAVEL_com.log", new SeriloggerDroid(), SerilogConfig.e_LogEventLevel.Debug, SerilogConfig.e_LogEventLevel.Debug, null);
            // full logging, when the settings page saved it so
            Logger.BugReportLogLevel(new PrefService().Get<APP_LOGGING_MODE>(false));

            Mvx.IoCProvider.RegisterSingleton<IDevicePh>(new DevicePh());
            Mvx.IoCProvider.RegisterSingleton<IBleClient>(new BleClient());
            Mvx.IoCProvider.RegisterSingleton<IWiFiManager>(new WiFiManager());
        }
    }
}
