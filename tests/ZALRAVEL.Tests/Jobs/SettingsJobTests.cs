/*
 * Settings-page jobs driven through RunningApp, with each test starting a logged-in app whose
 * cloud account is seeded in the prepare callback before launch. OpenSettingsAsync walks from the
 * dashboard to the device's program page and on to its settings page. Each test changes view-model
 * properties on the main thread, then leaves with a back navigation or answers dialogs through
 * NextDialog. Results are then read from the cloud through Manager.Instance as a separate client,
 * polled with WaitForCloud. The shared "App" collection keeps these tests from running in
 * parallel, since RunningApp sets process-wide environment variables and clears the shared Dialogs
 * queue.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using ApiService;
using ApiService.estensions;
using ApiService.Models;
using ApiService.Utility;
using MITEVEX.Lang.Core;
using Xamarin.Forms;
using Xunit;
using ZALRAVEL.DataModels;
using ZALRAVEL.Functions;
using ZALRAVEL.Pages;
using ZALRAVEL.ViewModels;

namespace ZALRAVEL.Tests.Jobs
{
    /// <summary>
    /// Device settings, reached from the device program page's settings button: name, home and
    /// device parameters saved on leaving, share, dissociate/delete and the gateway's device numbers
    /// (PairingJobTests follow its Wi-Fi and firmware buttons into the pairing flow).
    /// </summary>
    [Collection("App")]
    public class SettingsJobTests
    {
        /// <summary>
        /// Every device here uses this MAC except the Office chrono. Devices behind one gateway
        /// share it and are told apart by type and number, which is how CloudDeviceAsync picks one.
        /// </summary>
        const string MAC = "aabbccddeeff";
        const string GUEST = "guest@example.com";

        /// <summary>Dashboard → the device named name (in whichever home) → its program page → its settings page.</summary>
        static async Task<TViewModel> OpenSettingsAsync<TPage, TViewModel>(RunningApp app, string name) where TPage : Page where TViewModel : class
        {
            // The dashboard's view model is only usable once MainDetailPage is on top with it
            // bound.
            var dashboard = await app.WaitForViewModel<MainDetailPage, MainDetailViewModel>();
            // Each pass of the condition selects homes in turn and stops at the first one listing
            // the device, so the dashboard is left showing that home. The condition runs on the
            // main thread and gets 30 seconds because the device list is filled from the cloud
            // after launch.
            await app.WaitUntil(() => Enumerable.Range(0, dashboard.HomeCount).Any(i =>
            {
                // Setting the index is a side effect of the check, and HomeDevices is read for the
                // home just selected.
                dashboard.HomeSelectedIndex = i;
                return dashboard.HomeDevices.Any(d => d.Name == name);
            }), "the device on the dashboard", 30);
            // The row item is read on the main thread and passed as the command parameter, as a
            // tap on that dashboard row passes it.
            app.Tap(dashboard.DeviceSelected, app.OnMain(() => dashboard.HomeDevices.First(d => d.Name == name)));
            var program = await app.WaitForViewModel<DeviceProgramPage, DeviceProgramViewModel>();
            // The program page's primary navigation-bar command is the settings button that opens
            // the device's settings page.
            app.Tap(program.NavigationBarPrimaryCommand);
            // TPage and TViewModel must match the device type, or this wait times out.
            return await app.WaitForViewModel<TPage, TViewModel>();
        }

        /// <summary>The back key.</summary>
        static Task LeaveAsync(RunningApp app) => app.OnMain(() => app.CurrentPage.Navigation.PopAsync(false));

        /// <summary>The devices the account sees in the cloud, read as another client would.</summary>
        static async Task<ApiGateway[]> CloudDevicesAsync(RunningApp app, ApiAccount account = null)
        {
            // Without an explicit account, the one made by StartLoggedInAsync is used.
            account = account ?? app.Account;
            // The list is read straight from the cloud, so it shows what the app saved and not
            // what the app holds in memory.
            return (await Manager.Instance.GetIotDeviceListGalrelia(account.idToken, account.refreshToken)).list.ToArray();
        }

        /// <summary>
        /// Returns null when no device with this MAC, type and number exists, which the gateway
        /// test uses to see a dissociation. It throws if two devices match.
        /// </summary>
        static async Task<ApiGateway> CloudDeviceAsync(RunningApp app, e_DevId type, byte number = 1)
            => (await CloudDevicesAsync(app)).SingleOrDefault(g => g.mac_address == MAC && g.type == type && g.number == number);

        /// <summary>
        /// Status is always read for device number 1 on the shared MAC.
        /// </summary>
        static Task<ApiGatewayRealTimeStatus> CloudStatusAsync(RunningApp app, e_DevId type)
            => Manager.Instance.GetRealTimeStatusGalrelia(MAC, (byte)type, 1, app.Account.idToken, app.Account.refreshToken);

        /// <summary>
        /// Unlike WaitUntil, the condition runs off the main thread and the app is not checked for
        /// a crash.
        /// </summary>
        static async Task WaitForCloud(Func<Task<bool>> condition, string what, int seconds = 30)
        {
            // The deadline is fixed once before the first check, and the condition is tried before
            // any delay.
            for (var until = DateTime.UtcNow.AddSeconds(seconds); !await condition();)
            {
                // The failure message names what was awaited, so a timeout tells which cloud
                // change never arrived.
                Assert.True(DateTime.UtcNow < until, "Timed out waiting for the cloud: " + what);
                // A 200 ms pause between cloud reads, longer than the 50 ms WaitUntil uses for
                // in-process checks.
                await Task.Delay(200);
            }
        }

        /// <summary>The message of the next alert, which is then answered OK.</summary>
        static string Alert(RunningApp app)
        {
            // Fails the test if no dialog appears within 15 seconds.
            var alert = app.NextDialog();
            // The first button is taken as the OK answer.
            alert.Tap(alert.Buttons[0]);
            return alert.Message;
        }

        /// <summary>Another item of a picker's list than the one shown.</summary>
        static string Other(System.Collections.Generic.List<string> list, string shown) => list.First(s => s != shown);

        /// <summary>Taps the share button, types the e-mail and confirms; the app's confirmation is answered OK.</summary>
        static void Share(RunningApp app, ThermostatGIWSettingsViewModel settings, string email, bool confirmed = true)
        {
            // The e-mail is typed into the popup's entry through its bound property, on the main
            // thread.
            app.Tap(settings.OpenInvitationPopupCommand);
            app.OnMain(() => settings.GenericPopupEntryText = email);
            app.Tap(settings.PopupConfirmCommand);
            // The app asks for confirmation only for addresses that pass its own checks. An empty
            // or malformed address, or the owner's own, goes straight to an alert, so callers pass
            // confirmed false for those.
            if (confirmed)
            {
                var confirm = app.NextDialog();
                // The confirmation must name the address being shared with.
                Assert.Contains(email, confirm.Message);
                confirm.Tap(confirm.Buttons[0]);
            }
        }

        /// <summary>A chrono as pairing leaves it, with the timezone chosen on the pairing form.</summary>
        static async Task AddChronoAsync(RunningApp app)
        {
            // AddDeviceAsync saves the default timezone, so the chrono is edited again with the
            // timezone the pairing form would have set.
            var chrono = await app.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, MAC, 1, "Living", "Home");
            chrono.timezone = "Europe/Rome";
            await Manager.Instance.EditGatewayAsyncGalrelia(chrono, app.Account.idToken, app.Account.refreshToken);
        }

        [Fact]
        public async Task ThermostatSettings_ChangedOnLeave_ReachTheCloud()
        {
            // The prepare step runs before the app starts, so the chrono is already in the cloud
            // when the dashboard first loads.
            await using var app = await RunningApp.StartLoggedInAsync(AddChronoAsync);
            var settings = await OpenSettingsAsync<ThermostatGIWSettingsPage, ThermostatGIWSettingsViewModel>(app, "Living");
            // Once DeviceName matches the cloud name, the form has been filled and changes made
            // after this are not overwritten by the load.
            await app.WaitUntil(() => settings.DeviceName == "Living", "the settings form");
            // All changes are made in one main-thread call. Each picker gets a value other than
            // the one shown, so every parameter really changes, and the expected values are
            // converted from the shown strings into the cloud's forms.
            var (season, manual, unit, format, day, language) = app.OnMain(() =>
            {
                settings.DeviceName = "Kitchen";
                settings.FunctioningSelected = Other(settings.FunctioningListStr, settings.FunctioningSelected);
                settings.ManualModeSelected = Other(settings.ManualModeListStr, settings.ManualModeSelected);
                settings.TempUnitSelected = Other(settings.TempUnitListStr, settings.TempUnitSelected);
                settings.TimeFormatSelected = Other(settings.TimeFormatListStr, settings.TimeFormatSelected);
                settings.FirstDaySelected = Other(settings.FirstDayListStr, settings.FirstDaySelected);
                settings.LanguageSelected = Other(settings.Languages, settings.LanguageSelected);
                return (IotUtility.StrToSummerWinterMode(settings.FunctioningSelected), IotUtility.StrToManualMode(settings.ManualModeSelected),
                    IotUtility.StrToTempUnit(settings.TempUnitSelected), TimeUtility.StrToTimeHourFormat(settings.TimeFormatSelected),
                    ApiTimeUtility.TranslationToDay(settings.FirstDaySelected), IotUtility.StrToLanguage(settings.LanguageSelected));
            });
            // Leaving the page is what saves, so nothing reaches the cloud before this.
            await LeaveAsync(app);
            // Waiting for the program page confirms the back navigation finished before the cloud
            // is polled.
            await app.WaitForPage<DeviceProgramPage>();

            // The name is checked on the gateway record, while the other parameters come from
            // real-time status.
            await WaitForCloud(async () => (await CloudDeviceAsync(app, e_DevId.GIW01MR_CHRONO)).name == "Kitchen", "the new name");
            await WaitForCloud(async () =>
            {
                // Compares the entry at index 1 of the parameters decoded from the chrono's
                // real-time status.
                var p = (await CloudStatusAsync(app, e_DevId.GIW01MR_CHRONO)).ToGIWParameters()[1];
                // The language is compared as its ushort value, the type the decoded parameters
                // use.
                return p.SummerWinterMode == season && p.ManualMode == manual && p.TemperatureUnit == unit && p.TimeFormat == format
                    && p.WeekFirstDay == day && p.Language == (ushort)language;
            }, "the thermostat's parameters");
        }

        [Fact]
        public async Task DtdThermostatSettings_SeasonAndTimezoneOnLeave_ReachTheCloud()
        {
            // The DTD thermostat sits behind a controller on the same MAC, and the controller
            // record is where the timezone is checked.
            await using var app = await RunningApp.StartLoggedInAsync(async a =>
            {
                await a.AddDeviceAsync(e_DevId.GG0315_CONTROLLER, MAC, 1, "Hub", "Home");
                await a.AddDeviceAsync(e_DevId.DTD_THERMO, MAC, 1, "Bedroom", "Home");
            });
            var settings = await OpenSettingsAsync<ThermostatDTDSettingsPage, ThermostatDTDSettingsViewModel>(app, "Bedroom");
            await app.WaitUntil(() => settings.DeviceName == "Bedroom", "the settings form");
            var season = app.OnMain(() =>
            {
                settings.FunctioningSelected = Other(settings.FunctioningListStr, settings.FunctioningSelected);
                // The timezone is chosen on the thermostat's settings page, but the test expects
                // it on the controller's record.
                settings.TimezoneSelected = "Europe/London";
                return IotUtility.StrToSummerWinterMode(settings.FunctioningSelected);
            });
            await LeaveAsync(app);

            await WaitForCloud(async () => (await CloudStatusAsync(app, e_DevId.DTD_THERMO)).ToDTDParameters()[1].SummerWinterMode == season, "the season");
            // The controller is looked up as number 1 of its type on the shared MAC.
            await WaitForCloud(async () => (await CloudDeviceAsync(app, e_DevId.GG0315_CONTROLLER)).timezone == "Europe/London", "the gateway's timezone");
        }

        [Fact]
        public async Task BeagleSettings_ChangeHomeOnLeave_MovesItInTheCloud()
        {
            await using var app = await RunningApp.StartLoggedInAsync(async a =>
            {
                // A device in a second home, on another MAC, makes "Office" exist as a home the
                // detector can move to.
                await a.AddDeviceAsync(e_DevId.GDMBX1R, MAC, 1, "Detector", "Home");
                await a.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, "001122334455", 1, "Desk", "Office");
            });
            var settings = await OpenSettingsAsync<BeagleGDMSettingsPage, BeagleGDMSettingsViewModel>(app, "Detector");
            // DeviceGroup equal to "Home" shows the form has been loaded from the cloud.
            await app.WaitUntil(() => settings.DeviceGroup == "Home", "the settings form");
            // The account's home list must offer "Office" before it can be chosen.
            Assert.Contains("Office", app.OnMain(() => settings.AccountGroupList));
            // Only the home changes, and the move is checked after leaving.
            app.OnMain(() => settings.DeviceGroup = "Office");
            await LeaveAsync(app);

            await WaitForCloud(async () => (await CloudDeviceAsync(app, e_DevId.GDMBX1R)).group == "Office", "the new home");
        }

        [Fact]
        public async Task SwitchSettings_RelayNameAndFirstDayOnLeave_ReachTheCloud()
        {
            await using var app = await RunningApp.StartLoggedInAsync(async a =>
            {
                // The relay shares the switch's MAC, and the settings opened are those of the
                // relay named "Lamp".
                await a.AddDeviceAsync(e_DevId.GS001M_SWITCH, MAC, 1, "Switch", "Home");
                await a.AddDeviceAsync(e_DevId.GS001M_RELE, MAC, 1, "Lamp", "Home");
            });
            var settings = await OpenSettingsAsync<SwitchSettingsPage, SwitchSettingsViewModel>(app, "Lamp");
            await app.WaitUntil(() => settings.ReleName == "Lamp", "the settings form");
            var day = app.OnMain(() =>
            {
                // The relay's own name is edited here, which should rename the relay's record and
                // not the switch's.
                settings.ReleName = "Heater";
                settings.FirstDaySelected = Other(settings.FirstDayListStr, settings.FirstDaySelected);
                return ApiTimeUtility.TranslationToDay(settings.FirstDaySelected);
            });
            await LeaveAsync(app);

            await WaitForCloud(async () => (await CloudDeviceAsync(app, e_DevId.GS001M_RELE)).name == "Heater", "the relay's new name");
            // The first weekday is read from the relay's real-time status, at index 1 of its
            // decoded parameters.
            await WaitForCloud(async () => (await CloudStatusAsync(app, e_DevId.GS001M_RELE)).ToGSReleParameters()[1].WeekFirstDay == day, "the first weekday");
        }

        [Fact]
        public async Task ShareDevice_WithARegisteredUser_ShowsTheToastAndTheCloudHasTheInvitation()
        {
            await using var app = await RunningApp.StartLoggedInAsync(async a =>
            {
                // The guest account exists only in the cloud and is never logged in to the app.
                await Manager.Instance.CreateAccountAsyncGalrelia(CoreApp.Customer, new ApiAccount { email = GUEST, password = RunningApp.Password }, "");
                await a.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, MAC, 1, "Living", "Home");
            });
            // The collection is filled from Toast.Shown. The handler is subscribed before
            // navigating, and it is kept in a variable so the same delegate can be removed.
            var toasts = new BlockingCollection<string>();
            Action<string> onToast = toasts.Add;
            Android.Widget.Toast.Shown += onToast;
            try
            {
                var settings = await OpenSettingsAsync<ThermostatGIWSettingsPage, ThermostatGIWSettingsViewModel>(app, "Living");
                Share(app, settings, GUEST);
                // Waits up to 15 seconds for a toast after the share is confirmed.
                Assert.True(toasts.TryTake(out string toast, TimeSpan.FromSeconds(15)), "No toast was shown");
                Assert.Equal(LanguageManager.Instance.gen_devSharedWithUser, toast);
            }
            finally { Android.Widget.Toast.Shown -= onToast; }

            // Logging in as the guest shows the invitation from the guest's side, as the guest's
            // own phone would see it.
            var guest = await Manager.Instance.LoginGalreliaThermoAsync(CoreApp.Customer, new ApiAccount { email = GUEST, password = RunningApp.Password });
            var invites = (await Manager.Instance.GetGuestDeviceListAsyncGalrelia(guest.idToken, guest.refreshToken)).invites;
            // The invitation must be for the shared MAC and carry the owner's e-mail as its
            // sender.
            Assert.Contains(invites, i => i.mac_address == MAC && i.from == RunningApp.Email);
        }

        [Fact]
        public async Task ShareDevice_WrongOwnUnknownOrAlreadyInvitedEmail_IsRefusedWithAnAlert()
        {
            await using var app = await RunningApp.StartLoggedInAsync(async a =>
            {
                await Manager.Instance.CreateAccountAsyncGalrelia(CoreApp.Customer, new ApiAccount { email = GUEST, password = RunningApp.Password }, "");
                await a.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, MAC, 1, "Living", "Home");
                // An invitation to the guest already exists before launch, so the last share
                // attempt in this test is refused as a duplicate.
                await Manager.Instance.RequestIotDeviceGuestAsyncGalrelia(new ApiGuestInvite { email = GUEST, mac_address = MAC, type = ((byte)e_DevId.GIW01MR_CHRONO).ToString(), number = "1", isGalrelia = true }, a.Account.idToken, a.Account.refreshToken);
            });
            var settings = await OpenSettingsAsync<ThermostatGIWSettingsPage, ThermostatGIWSettingsViewModel>(app, "Living");
            var lm = LanguageManager.Instance;

            // Both the empty address and the malformed one are refused without a confirmation
            // dialog.
            foreach (string wrong in new[] { "", "not-an-email" })
            {
                Share(app, settings, wrong, confirmed: false);
                Assert.Equal(lm.gen_typeCorrectMail, Alert(app));
            }

            // An address with no account passes the format check and is confirmed, and only then
            // refused.
            Share(app, settings, "nobody@example.com");
            Assert.Equal(string.Format(lm.gen_userNotRegistered, "nobody@example.com"), Alert(app));

            // The private _Account field is read by reflection, and the owner's own address is
            // tried only after it is set. The wait's description states that the account loads in
            // the background when the page appears.
            await app.WaitUntil(() => typeof(ThermostatGIWSettingsViewModel).GetField("_Account", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(settings) != null, "the account (for the own e-mail check), loaded in the background when the page appears");
            Share(app, settings, RunningApp.Email, confirmed: false);
            Assert.Equal(lm.gen_errShareDevWithYou, Alert(app));

            // The guest is registered but already invited before launch, so after confirming the
            // app refuses with the already-shared message.
            Share(app, settings, GUEST);
            Assert.Equal(string.Format(lm.gen_devAlrSharedWith, GUEST), Alert(app));
        }

        [Fact]
        public async Task DeleteDevice_Confirmed_RemovesItFromTheCloudAndGoesToTheDashboard()
        {
            await using var app = await RunningApp.StartLoggedInAsync(a => a.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, MAC, 1, "Living", "Home"));
            var settings = await OpenSettingsAsync<ThermostatGIWSettingsPage, ThermostatGIWSettingsViewModel>(app, "Living");
            // The remove command reveals the delete options, and full deletion is offered for a
            // chrono alone on its MAC.
            app.Tap(settings.RemoveDeviceCommand);
            Assert.True(app.OnMain(() => settings.DeleteFullEnabled));
            app.Tap(settings.DeleteDeviceCommand);
            var confirm = app.NextDialog();
            // Answers the delete confirmation with its first button.
            confirm.Tap(confirm.Buttons[0]);

            // The app returning to the dashboard is awaited before reading the cloud.
            var dashboard = await app.WaitForViewModel<MainDetailPage, MainDetailViewModel>();
            // Nothing is left for the account in the cloud, not even a dissociated record.
            Assert.Empty(await CloudDevicesAsync(app));
            // The dashboard list may update after the navigation, so it gets its own 30-second
            // wait.
            await app.WaitUntil(() => !dashboard.HomeDevices.Any(d => d.Name == "Living"), "the device gone from the dashboard", 30);
        }

        [Fact]
        public async Task DeleteDevice_OfAGatewayWithOthers_OnlyDissociatesThatDevice()
        {
            await using var app = await RunningApp.StartLoggedInAsync(async a =>
            {
                // One controller with two DTD thermostats, numbers 1 and 2, all on the same MAC.
                await a.AddDeviceAsync(e_DevId.GG0315_CONTROLLER, MAC, 1, "Hub", "Home");
                await a.AddDeviceAsync(e_DevId.DTD_THERMO, MAC, 1, "Bedroom", "Home");
                await a.AddDeviceAsync(e_DevId.DTD_THERMO, MAC, 2, "Study", "Home");
            });
            var settings = await OpenSettingsAsync<ThermostatDTDSettingsPage, ThermostatDTDSettingsViewModel>(app, "Bedroom");
            app.Tap(settings.RemoveDeviceCommand);
            // Full deletion is not offered here because other devices remain on the same gateway.
            Assert.False(app.OnMain(() => settings.DeleteFullEnabled));
            app.Tap(settings.DeleteDeviceCommand);
            var confirm = app.NextDialog();
            confirm.Tap(confirm.Buttons[0]);

            await app.WaitForViewModel<MainDetailPage, MainDetailViewModel>();
            var left = await CloudDevicesAsync(app);
            // Sorted (type, number) pairs: only Bedroom, number 1, is gone, and the controller and
            // number 2 remain.
            Assert.Equal(new[] { (e_DevId.GG0315_CONTROLLER, (byte)1), (e_DevId.DTD_THERMO, (byte)2) }, left.Select(g => (g.type, g.number)).OrderBy(t => t));
        }

        [Fact]
        public async Task GatewaySettings_RenameOnLeaveAndToggleADeviceNumber_ReachTheCloud()
        {
            await using var app = await RunningApp.StartLoggedInAsync(async a =>
            {
                await a.AddDeviceAsync(e_DevId.GG0315_CONTROLLER, MAC, 1, "Hub", "Home");
                await a.AddDeviceAsync(e_DevId.DTD_THERMO, MAC, 1, "Bedroom", "Home");
                await a.AddDeviceAsync(e_DevId.DTD_THERMO, MAC, 2, "Study", "Home");
            });
            var settings = await OpenSettingsAsync<ThermostatDTDSettingsPage, ThermostatDTDSettingsViewModel>(app, "Bedroom");
            // The gateway's settings are reached from the thermostat's settings page.
            app.Tap(settings.GatewaySettingsCommand);
            var gateway = await app.WaitForViewModel<GatewaySettingsPage, GatewaySettingsViewModel>();
            // The gateway name equal to "Hub" shows the form has loaded.
            await app.WaitUntil(() => gateway.GatewayName == "Hub", "the gateway settings form");
            // The secondary text is the connected-products string formatted with the DTD product
            // name.
            Assert.Equal(string.Format(LanguageManager.Instance[Lang_enUS.Gateway_Number_Of_Connected_Products], ApiUtility.GetIotProductName(CoreApp.Customer, e_DevId.DTD_THERMO)),
                app.OnMain(() => gateway.NavigationBarSecondaryText));
            // A snapshot of the rows taken on the main thread; toggling a row below works on these
            // same objects.
            var rows = app.OnMain(() => gateway.GatewayDevices.ToArray());
            // One row for each device number on the gateway, in order 1 then 2.
            Assert.Equal(new byte[] { 1, 2 }, rows.Select(r => r.Number));
            Assert.All(rows, r => Assert.True(r.Active));

            // Unlike name changes, toggling Active is sent to the cloud at once, without leaving
            // the page. Inactive dissociates number 2, so CloudDeviceAsync then returns null.
            app.OnMain(() => rows[1].Active = false);
            await WaitForCloud(async () => await CloudDeviceAsync(app, e_DevId.DTD_THERMO, 2) == null, "number 2 dissociated");
            // Setting the row active again associates number 2 again.
            app.OnMain(() => rows[1].Active = true);
            await WaitForCloud(async () => await CloudDeviceAsync(app, e_DevId.DTD_THERMO, 2) != null, "number 2 associated again");

            // The rename is only sent when the page is left.
            app.OnMain(() => gateway.GatewayName = "Attic hub");
            await LeaveAsync(app);
            await WaitForCloud(async () => (await CloudDeviceAsync(app, e_DevId.GG0315_CONTROLLER)).name == "Attic hub", "the gateway's new name");
        }

        [Fact]
        public async Task GatewaySettings_PullToRefresh_ListsADeviceNumberAddedMeanwhile()
        {
            await using var app = await RunningApp.StartLoggedInAsync(async a =>
            {
                await a.AddDeviceAsync(e_DevId.GG0315_CONTROLLER, MAC, 1, "Hub", "Home");
                await a.AddDeviceAsync(e_DevId.DTD_THERMO, MAC, 1, "Bedroom", "Home");
            });
            var settings = await OpenSettingsAsync<ThermostatDTDSettingsPage, ThermostatDTDSettingsViewModel>(app, "Bedroom");
            app.Tap(settings.GatewaySettingsCommand);
            // The page is awaited with its view model bound, so the ListView inside it has been
            // built.
            var page = await app.WaitForPage<GatewaySettingsPage>(p => p.BindingContext is GatewaySettingsViewModel);
            // The list is found in the page's logical tree and not through the view model.
            var list = app.OnMain(() => Find<ListView>(page));
            // Only number 1 is listed before the cloud changes.
            Assert.Single(app.OnMain(() => list.ItemsSource.Cast<GatewayDevice>().ToArray()));

            // The hub connection must be open before the cloud changes, or the app would not hear
            // of the new device.
            await app.WaitUntil(() => MvvmCross.Mvx.IoCProvider.Resolve<Services.ISignalRService>().IsOpen(), "the hub connection");
            // Added straight through the cloud, bypassing the app.
            await app.AddDeviceAsync(e_DevId.DTD_THERMO, MAC, 2, "Study", "Home"); // paired on another phone
            // The thermostat item behind the settings page is cast to its DTD type to read the
            // gateway's active-device count.
            var bedroom = app.OnMain(() => ((ThermostatProgDTD)settings.ThermostatProgItem));
            // The count reaching 2 shows the app has received the change, before the list is
            // refreshed.
            await app.WaitUntil(() => bedroom.GatewayActiveDevicesNumber == 2, "the app to learn of number 2");
            // The refresh command is what pulling the list runs.
            app.Tap(list.RefreshCommand);
            Assert.Equal(new byte[] { 1, 2 }, app.OnMain(() => list.ItemsSource.Cast<GatewayDevice>().Select(r => r.Number).ToArray()));
        }

        /// <summary>
        /// Depth-first over logical children: returns the element itself if it is a T, otherwise
        /// the first T found below it, or null when there is none.
        /// </summary>
        static T Find<T>(Element element) where T : Element
            => element as T ?? element.LogicalChildren.Select(Find<T>).FirstOrDefault(e => e != null);
    }
}
