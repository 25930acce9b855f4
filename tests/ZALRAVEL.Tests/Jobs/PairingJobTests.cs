/*
 * Drives the logged-in app end to end through pairing and reconfiguration flows, checking both the
 * view models and the simulated Bluetooth device that receives what the app sends. Each test
 * starts its own RunningApp. Shared helpers chain the navigation: OpenScanAsync reaches the scan
 * screen, ListedAsync waits for the simulated device to appear, PairAsync selects it and waits for
 * the form, and ReconfigureScanAsync reaches the same scan screen from an existing device's
 * settings. View model state is read and written through app.OnMain, while the simulated device's
 * fields are read directly once the app has finished sending. The class belongs to the App xUnit
 * collection, so its tests do not run in parallel with others in that collection.
 */
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth;
using ApiService;
using ApiService.Models;
using ApiService.Utility;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using Xunit;
using ZALRAVEL.Pages;
using ZALRAVEL.ViewModels;

namespace ZALRAVEL.Tests.Jobs
{
    /// <summary>
    /// Pairing: choose the product, scan over Bluetooth for the Android stand-in's simulated device
    /// ("Wi-Time 5A3C"), connect, fill the form, and send the Wi-Fi credentials to the device.
    /// </summary>
    [Collection("App")]
    public class PairingJobTests
    {
        /// <summary>The phone's Bluetooth radio in the Android stand-in, with the simulated device in range.</summary>
        static BluetoothAdapter Adapter => ((BluetoothManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.BluetoothService)).Adapter;

        /// <summary>
        /// Single() throws unless exactly one device is in range, so every test that reads Device
        /// assumes exactly one simulated device; the out-of-range test captures it before clearing
        /// the list for that reason.
        /// </summary>
        static SimulatedDevice Device => Adapter.DevicesInRange.Single();

        /// <summary>Dashboard → product choice → instructions → the scan screen.</summary>
        static async Task<DeviceScanViewModel> OpenScanAsync(RunningApp app)
        {
            var dashboard = await app.WaitForViewModel<MainDetailPage, MainDetailViewModel>();
            app.Tap(dashboard.AddNewDeviceCommand);
            var select = await app.WaitForViewModel<DeviceSelectTypePage, DeviceSelectTypeViewModel>();
            // Setting DeviceSelected on the main thread is what picks the product; Single()
            // assumes the product list has exactly one entry.
            app.OnMain(() => select.DeviceSelected = select.DevicesList.Single());
            app.Tap((await app.WaitForViewModel<DeviceFindPage, DeviceFindViewModel>()).ScanDeviceCommand);
            return await app.WaitForViewModel<DeviceScanPage, DeviceScanViewModel>();
        }

        static async Task<DeviceScanViewModel> ListedAsync(RunningApp app, DeviceScanViewModel scan)
        {
            // Polls until the scan list holds an entry whose BLE name matches the simulated
            // device, then returns the same view model so the calls can be chained.
            await app.WaitUntil(() => scan.Devices.Any(d => d.BleName == Device.Name), "the device in the scan list");
            return scan;
        }

        static async Task<DeviceScanViewModel> ScanAsync(RunningApp app) => await ListedAsync(app, await OpenScanAsync(app));

        /// <summary>Taps the listed device and waits until the pairing form is ready.</summary>
        static async Task<DevicePairViewModel> PairAsync(RunningApp app, DeviceScanViewModel scan)
        {
            // Selecting the first list entry starts the connection; First() relies on ListedAsync
            // having waited for at least one entry.
            app.OnMain(() => scan.DeviceSelected = scan.Devices.First());
            var pair = await app.WaitForViewModel<DevicePairPage, DevicePairViewModel>();
            // The form counts as ready only when the progress indicator has stopped and a Wi-Fi
            // network has been filled in, allowing 30 seconds for the Bluetooth connection.
            await app.WaitUntil(() => !pair.ProgressIsRunning && pair.WiFiSelected != null, "the pairing form", 30);
            return pair;
        }

        [Fact]
        public async Task AddDevice_RegistersItInTheCloudAndSendsTheWifiToTheDevice()
        {
            // await using disposes the app at the end of the test.
            await using var app = await RunningApp.StartLoggedInAsync();
            var pair = await PairAsync(app, await ScanAsync(app));

            // The expected group is derived from the logged-in customer by ApiUtility; both the
            // form and the stored gateway record must carry it.
            string home = ApiUtility.GetHomeFakeName(CoreApp.Customer);
            Assert.Equal(home, app.OnMain(() => pair.DeviceGroup));
            // The form is expected to arrive with HomeNet prefilled and with a non-empty default
            // name and timezone.
            Assert.Equal("HomeNet", app.OnMain(() => pair.WiFiSelected));
            Assert.False(string.IsNullOrEmpty(app.OnMain(() => pair.DeviceName)));
            Assert.False(string.IsNullOrEmpty(app.OnMain(() => pair.TimezoneSelected)));

            app.OnMain(() => { pair.DeviceName = "Hall"; pair.WiFiPassword = "wifi-secret"; });
            app.Tap(pair.DeviceButtonCommand);
            var dashboard = await app.WaitForViewModel<MainDetailPage, MainDetailViewModel>();
            // The dashboard page can appear before the new device does, so this polls for up to 30
            // seconds for both the home name and a device named Hall.
            await app.WaitUntil(() => dashboard.HomeName == home && dashboard.HomeDevices.Any(d => d.Name == "Hall"), "the device on the dashboard", 30);

            // A new device must receive the credentials plus exactly one WifiStart trigger byte;
            // in the reconfiguration test, Trigger instead stays null.
            Assert.Equal(("HomeNet", "wifi-secret"), (Device.Ssid, Device.Password));
            Assert.Equal(new[] { (byte)e_BleTrigger.WifiStart }, Device.Trigger);
            string mac = Device.WifiMac.Stringify();
            // The cloud is queried with the device's Wi-Fi MAC string, its type, and the account
            // tokens to confirm that registration stored the name, group, and a timezone.
            var gateway = await Manager.Instance.GetGatewayAsyncGalrelia(mac, (byte)e_DevId.GIW01MR_CHRONO, 1, app.Account.idToken, app.Account.refreshToken);
            Assert.Equal("Hall", gateway.name);
            Assert.Equal(home, gateway.group);
            Assert.False(string.IsNullOrEmpty(gateway.timezone));
        }

        [Fact]
        public async Task ChooseAnotherWifi_FromTheNetworksTheDeviceSees()
        {
            await using var app = await RunningApp.StartLoggedInAsync();
            var pair = await PairAsync(app, await ScanAsync(app));

            app.Tap(pair.ShowWifiNetworksCommand);
            var wifi = await app.WaitForViewModel<DeviceWifiScanPage, DeviceWifiScanViewModel>();
            // The network page must list exactly the access points the simulated device reports,
            // in the same order, because Assert.Equal compares the sequences element by element.
            Assert.Equal(Device.AccessPoints.Select(ap => ap.Ssid), app.OnMain(() => wifi.WiFiNetworks.Select(ap => ap.Ssid)));
            // The SSID and password are longer than those in the other tests, and both must reach
            // the device unchanged.
            const string chosen = "Neighbour-Wi-Fi-Extended-5GHz", password = "a-password-over-20-bytes";
            app.OnMain(() => wifi.WiFiSelected = wifi.WiFiNetworks.Single(ap => ap.Ssid == chosen));

            // Choosing a network returns to the same pairing page instance, which is checked by
            // its BindingContext still being the original view model.
            await app.WaitForPage<DevicePairPage>(p => p.BindingContext == pair);
            await app.WaitUntil(() => pair.WiFiSelected == chosen, "the chosen network on the form");
            app.OnMain(() => pair.WiFiPassword = password);
            app.Tap(pair.DeviceButtonCommand);
            await app.WaitForPage<MainDetailPage>(seconds: 30);
            Assert.Equal((chosen, password), (Device.Ssid, Device.Password));
        }

        [Fact]
        public async Task ChooseAnotherWifi_WhenTheDeviceSeesNone_FromThePhonesScan()
        {
            await using var app = await RunningApp.StartLoggedInAsync();
            var scan = await ScanAsync(app);
            // The device is locked while its access-point list is cleared, before PairAsync
            // connects, so the device has no networks to report.
            lock (Device)
                Device.AccessPoints.Clear();
            var pair = await PairAsync(app, scan);

            app.Tap(pair.ShowWifiNetworksCommand);
            var wifi = await app.WaitForViewModel<DeviceWifiScanPage, DeviceWifiScanViewModel>();
            // With nothing from the device, the list is expected to fill from the phone's own
            // Wi-Fi scan; the null-conditional covers the list not being set yet.
            await app.WaitUntil(() => wifi.WiFiNetworks?.Any(ap => ap.Ssid == "Office-2G") == true, "the phone's networks");
            app.OnMain(() => wifi.WiFiSelected = wifi.WiFiNetworks.Single(ap => ap.Ssid == "Office-2G"));

            await app.WaitForPage<DevicePairPage>(p => p.BindingContext == pair);
            await app.WaitUntil(() => pair.WiFiSelected == "Office-2G", "the chosen network on the form");
        }

        [Fact]
        public async Task DeviceButton_ListsEveryMissingOrWrongFieldInOneAlert()
        {
            await using var app = await RunningApp.StartLoggedInAsync();
            var pair = await PairAsync(app, await ScanAsync(app));
            // Four fields are made invalid at once: an empty group, an empty network, a
            // five-character password and no timezone.
            app.OnMain(() => { pair.DeviceGroup = ""; pair.WiFiSelected = ""; pair.WiFiPassword = "short"; pair.TimezoneSelected = null; });

            app.Tap(pair.DeviceButtonCommand);
            // A single dialog is expected, titled with the multiple-errors text and holding one "
            // - " line per invalid field.
            var alert = app.NextDialog();
            Assert.Equal(LanguageManager.Instance[LangConstants.MULTIPLE_TITLE_ERROR], alert.Title);
            foreach (int field in new[] { LangConstants.NEW_DEV_GROUP, LangConstants.NEW_DEV_WIFI, LangConstants.NEW_DEV_WIFI_PASSWORD, LangConstants.NEW_DEV_TIMEZONE })
                Assert.Contains(" - " + LanguageManager.Instance[field], alert.Message);
            alert.Tap(alert.Buttons[0]);

            // After dismissal, the form stays open and the device's Ssid is still null, so nothing
            // was sent.
            Assert.IsType<DevicePairPage>(app.CurrentPage);
            Assert.Null(Device.Ssid);
        }

        [Fact]
        public async Task Scan_FirstVisitAsksToTurnOnBluetoothAndGps()
        {
            await using var app = await RunningApp.StartLoggedInAsync();
            var location = (Android.Locations.LocationManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.LocationService);
            // Bluetooth and GPS are both switched off before the scan screen opens, so the first
            // visit must prompt for each.
            Adapter.Disable();
            location.SetGpsEnabled(false);
            var scan = await OpenScanAsync(app);

            // The Bluetooth prompt comes first, and while it is open the scan view model already
            // shows the error text; messages are compared by their LanguageManager index.
            var bluetooth = app.NextDialog();
            Assert.Equal(LanguageManager.Instance[4250], bluetooth.Message);
            await app.WaitUntil(() => scan.ScanInError && scan.ScanInErrorMsg == LanguageManager.Instance[4140], "the Bluetooth/GPS error");
            bluetooth.Tap(bluetooth.Buttons[0]);
            var gps = app.NextDialog();
            Assert.Equal(LanguageManager.Instance[4251], gps.Message);
            // Tapping the Bluetooth prompt's first button has enabled the adapter by the time the
            // GPS prompt is shown.
            Assert.True(Adapter.IsEnabled);
            gps.Tap(gps.Buttons[0]);

            // Once both prompts are accepted, scanning resumes on the same view model and the
            // error flag is clear.
            await ListedAsync(app, scan);
            Assert.False(app.OnMain(() => scan.ScanInError));
            // the system screens only paused the app: the session did not go to sleep
            Assert.NotEqual(ZALRAVEL.Services.e_SessionStage.Off, MvvmCross.Mvx.IoCProvider.Resolve<ZALRAVEL.Services.ISessionService>().Stage);
        }

        [Fact]
        public async Task Connect_ToADeviceGoneOutOfRange_AlertsAndClosesThePage()
        {
            await using var app = await RunningApp.StartLoggedInAsync();
            var scan = await ScanAsync(app);
            // The device is captured before the in-range list is cleared, because the Device
            // property would throw on an empty list.
            var device = Device;
            lock (Adapter.DevicesInRange)
                Adapter.DevicesInRange.Clear();

            app.OnMain(() => scan.DeviceSelected = scan.Devices.First());
            await app.WaitForPage<DevicePairPage>();
            // The connection fails after the pairing page opens; the alert is awaited for up to 30
            // seconds, and dismissing it returns to the scan page.
            var alert = app.NextDialog(30);
            Assert.Equal(LanguageManager.Instance[LangConstants.PAIRING_CONNECTION_ERROR], alert.Message);
            alert.Tap(alert.Buttons[0]);
            await app.WaitForPage<DeviceScanPage>();
            Assert.Null(device.Ssid);
        }

        [Fact]
        public async Task ReconfigureWifi_FromDeviceSettings_SendsTheWifiWithoutRegistering()
        {
            // The stored device is registered under the MAC of a new SimulatedDevice, and the test
            // expects the scanned device to match it.
            string mac = new SimulatedDevice().WifiMac.Stringify();
            // Before the test starts, the account is seeded with a device named Living in group
            // Home.
            await using var app = await RunningApp.StartLoggedInAsync(a => a.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, mac, 1, "Living", "Home"));
            var pair = await PairAsync(app, await ReconfigureScanAsync(app, "Living"));
            Assert.Equal("HomeNet", app.OnMain(() => pair.WiFiSelected));

            app.OnMain(() => pair.WiFiPassword = "wifi-secret");
            app.Tap(pair.DeviceButtonCommand);
            await app.WaitForPage<MainDetailPage>(seconds: 30);

            Assert.Equal(("HomeNet", "wifi-secret"), (Device.Ssid, Device.Password));
            // Reconfiguration sends the credentials without a trigger, and the cloud record keeps
            // its original name and group.
            Assert.Null(Device.Trigger);
            var gateway = await Manager.Instance.GetGatewayAsyncGalrelia(mac, (byte)e_DevId.GIW01MR_CHRONO, 1, app.Account.idToken, app.Account.refreshToken);
            Assert.Equal(("Living", "Home"), (gateway.name, gateway.group));
        }

        [Fact]
        public async Task FirmwareUpdate_FromDeviceSettings_SendsTheUpdateTriggerWithTheWifi()
        {
            string mac = new SimulatedDevice().WifiMac.Stringify();
            await using var app = await RunningApp.StartLoggedInAsync(a => a.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, mac, 1, "Living", "Home"));
            // Passing FwUpdateCommand instead of the default reconfigure command reaches the same
            // form, titled for an update.
            var pair = await PairAsync(app, await ReconfigureScanAsync(app, "Living", s => s.FwUpdateCommand));
            Assert.Equal(LanguageManager.Instance[LangConstants.UPDATE_DEV_TITLE], app.OnMain(() => pair.PageTitle));

            // No password is entered, so the device gets the prefilled network with an empty
            // password and the FwUpdate trigger.
            app.Tap(pair.DeviceButtonCommand);
            await app.WaitForPage<MainDetailPage>(seconds: 30);
            Assert.Equal(new[] { (byte)e_BleTrigger.FwUpdate }, Device.Trigger);
            Assert.Equal(("HomeNet", ""), (Device.Ssid, Device.Password));
        }

        [Fact]
        public async Task ReconfigureWifi_OfAnotherDevice_AlertsAndClosesThePage()
        {
            // The stored device uses a fixed MAC literal, and the test relies on it differing from
            // the simulated device's, so connecting yields the different-device alert and nothing
            // is sent.
            await using var app = await RunningApp.StartLoggedInAsync(a => a.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, "aabbccddeeff", 1, "Living", "Home"));
            var scan = await ReconfigureScanAsync(app, "Living");
            app.OnMain(() => scan.DeviceSelected = scan.Devices.First());

            var alert = app.NextDialog(30);
            Assert.Equal(LanguageManager.Instance[LangConstants.PAIRING_DIFFERENT_DEVICE_ERROR], alert.Message);
            alert.Tap(alert.Buttons[0]);
            await app.WaitForPage<DeviceScanPage>();
            Assert.Null(Device.Ssid);
        }

        /// <summary>Dashboard → the device → its program page → its settings → reconfigure Wi-Fi (or the command chosen) → instructions → scan.</summary>
        static async Task<DeviceScanViewModel> ReconfigureScanAsync(RunningApp app, string name, System.Func<ThermostatGIWSettingsViewModel, System.Windows.Input.ICommand> command = null)
        {
            var dashboard = await app.WaitForViewModel<MainDetailPage, MainDetailViewModel>();
            await app.WaitUntil(() => dashboard.HomeDevices.Any(d => d.Name == name), "the device on the dashboard", 30);
            // Tapping DeviceSelected with the matching dashboard entry as its parameter opens that
            // device's program page.
            app.Tap(dashboard.DeviceSelected, app.OnMain(() => dashboard.HomeDevices.First(d => d.Name == name)));
            var program = await app.WaitForViewModel<DeviceProgramPage, DeviceProgramViewModel>();
            // The program page's primary navigation-bar command leads to the settings page.
            app.Tap(program.NavigationBarPrimaryCommand);
            var settings = await app.WaitForViewModel<ThermostatGIWSettingsPage, ThermostatGIWSettingsViewModel>();
            // With no selector given, ReconfigureDeviceConnectionCommand is tapped; otherwise the
            // caller's selector picks the settings command.
            app.Tap((command ?? (s => s.ReconfigureDeviceConnectionCommand))(settings));
            app.Tap((await app.WaitForViewModel<DeviceFindPage, DeviceFindViewModel>()).ScanDeviceCommand);
            // The returned scan view model already lists the device, so callers can select it at
            // once.
            return await ListedAsync(app, await app.WaitForViewModel<DeviceScanPage, DeviceScanViewModel>());
        }
    }
}
