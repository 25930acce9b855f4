/*
 * Sends a user bug report by email with the zipped application log attached. ReportBug first
 * writes app, build and device details to the log. It then zips the latest log and opens the
 * platform mail composer with a localized subject, the stored login email and the user's text. It
 * returns whether the composer was reached, and the shared instance is created on first access.
 */
using ApiService.Utility;
using ZALRAVEL.Services;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using MITEVEX.Lang.Core;
using System.IO;
using ApiService.Customers;
using MITEVEX.Utility.Core;

namespace ZALRAVEL.Functions
{
    public class BugManager
    {
        private static BugManager _Instance;
        public static BugManager Instance { get { if (_Instance == null) _Instance = new BugManager(); return _Instance; } }

        public async Task<bool> ReportBug(string report)
        {
            try
            {
                PrintDeviceInfo();

                // Device details are logged before zipping so the archive can carry them.
                using (var logZipper = new LogZipper())
                {
                    string zip = logZipper.ZipLastLog(true, true, false);

                    // No composer is opened when zipping yields no path or the file is missing;
                    // the method then falls through and returns false.
                    if (!string.IsNullOrWhiteSpace(zip) && File.Exists(zip))
                    {
                        var message = new EmailMessage()
                        {
                            Subject = LanguageManager.Instance[4099],
                            Body = LanguageManager.Instance[4224] + ": " + Preferences.Get(nameof(Prefs.API_LOGIN_EMAIL),  "", PrefService.SHARED_NAME) + "\n\n" + report,
                            To = new List<string>() { "bug.reports@mail.example" },
                        };

                        message.Attachments.Add(new EmailAttachment(zip)); // Android App/Others
                        await Email.ComposeAsync(message);

                        return true;
                    }
                }
            }
            catch (Xamarin.Essentials.FeatureNotSupportedException fbsEx)
            {
                Logger.E("Email not supported on this device", fbsEx);
            }
            catch (Exception ex)
            {
                Logger.E("Serilog.ReportBug(): Generic", ex);
            }
            finally
            {
                // Runs on every path, including the successful return and both handled failures.
                Logger.BugReportStop();
            }

            return false;
        }

        internal void PrintDeviceInfo()
        {
            // Every failure is swallowed, so missing device or app information never stops the bug
            // report.
            try
            {
                Logger.F("App {name}, Package {package}, Version {version}, Build {build}", AppInfo.Name, AppInfo.PackageName, AppInfo.VersionString, AppInfo.BuildString);

                Logger.F("Customer {Customer}, App {ProductCode} V. {@AppVersion} (Build {Build}), SVN {Svn}, Protocol {Protocol}", CoreApp.Customer, Constants.PRODUCT_CODE, VersionTracking.CurrentVersion, VersionTracking.CurrentBuild, Constants.BUILD_SVN, Constants.PROTOCOL);

                Logger.F("Device Manufacturer {Manufacturer}, Model {Model} ({Name})", DeviceInfo.Manufacturer, DeviceInfo.Model, DeviceInfo.Name);

                Logger.F("Device DeviceType {DeviceType}, VersionString {VersionString}", DeviceInfo.DeviceType, DeviceInfo.VersionString);

                Logger.F("Device Platform/Idiom {Platform}/{Idiom}", DeviceInfo.Platform, DeviceInfo.Idiom);

                Logger.F("Display {@Display}", DeviceDisplay.MainDisplayInfo);
            }
            catch
            { 
            }
        }
    }
}
