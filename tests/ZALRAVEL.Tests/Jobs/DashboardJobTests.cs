/*
 * Runs the dashboard, invitation, settings, maintenance and about screens in an app started by
 * RunningApp, whose cloud runs in the same process. Devices and shares are created through the
 * cloud before or during a test. The tests then wait for the view models to show them, either
 * through the periodic reloads or through the SignalR hub's pushes. Private state, such as the
 * pairing detail or the cloud's push tokens, is read by reflection. OpenFromMenu, ShareAsync and
 * OpenInvitations repeat the navigation steps that several tests share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using ApiService;
using ApiService.Models;
using ApiService.Models.DataStructs;
using ApiService.Utility;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using MvvmCross;
using Stubs.Cloud;
using Xamarin.Forms;
using Xunit;
using ZALRAVEL.DataModels;
using ZALRAVEL.Functions.Prefs;
using ZALRAVEL.Droid;
using ZALRAVEL.Models;
using ZALRAVEL.Pages;
using ZALRAVEL.Services;
using ZALRAVEL.ViewModels;

namespace ZALRAVEL.Tests.Jobs
{
    /// <summary>
    /// Dashboard, invitations and the app's own settings, maintenance and about screens, run from the program's start.
    /// </summary>
    [Collection("App")]
    public class DashboardJobTests
    {
        /// <summary>
        /// Waits for the dashboard page and returns its view model. The tests call this again after
        /// leaving the dashboard and coming back.
        /// </summary>
        private static Task<MainDetailViewModel> Dashboard(RunningApp app)
            => app.WaitForViewModel<MainDetailPage, MainDetailViewModel>();

        /// <summary>
        /// The names of the device tiles in the shown home, leaving out the add-device tile that
        /// closes the list.
        /// </summary>
        private static string[] Names(RunningApp app, MainDetailViewModel vm)
            => app.OnMain(() => vm.HomeDevices.Where(d => !(d is AddDeviceIot)).Select(d => d.Name).ToArray());

        [Fact]
        public async Task Dashboard_ListsTheAccountsDevicesByHome_AndSwitchesHomeWithWrapAround()
        {
            await using var app = await RunningApp.StartLoggedInAsync(async a =>
            {
                // Three chronos are split over two homes. The switch and the relay share one MAC
                // address in the Office home.
                await a.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, "aabbccddee01", 1, "Living", "Home");
                await a.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, "aabbccddee02", 1, "Bedroom", "Home");
                await a.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, "aabbccddee03", 1, "Hall", "Office");
                await a.AddDeviceAsync(e_DevId.GS001M_SWITCH, "ffeeddccbb01", 1, "Switch", "Office");
                await a.AddDeviceAsync(e_DevId.GS001M_RELE, "ffeeddccbb01", 1, "Lamp", "Office");
            });
            var vm = await Dashboard(app);
            // Both homes must be known, and the first home's tiles must be sorted by name: Bedroom
            // comes before Living, although Living was added first.
            await app.WaitUntil(() => vm.HomeCount == 2 && Names(app, vm).SequenceEqual(new[] { "Bedroom", "Living" }), "two homes from the cloud");
            Assert.Equal("Home", app.OnMain(() => vm.HomeName));
            Assert.IsType<AddDeviceIot>(app.OnMain(() => vm.HomeDevices.Last()));

            app.Tap(vm.PressedRightArrowCommand);
            Assert.Equal("Office", app.OnMain(() => vm.HomeName));
            // Of the switch and its relay, only the relay "Lamp" shows as a tile, next to the
            // chrono "Hall".
            await app.WaitUntil(() => Names(app, vm).SequenceEqual(new[] { "Hall", "Lamp" }), "the thermostat and the relay");
            // With two homes, the right arrow from the last home wraps around to the first one,
            // and the left arrow goes back.
            app.Tap(vm.PressedRightArrowCommand);
            Assert.Equal("Home", app.OnMain(() => vm.HomeName));
            app.Tap(vm.PressedLeftArrowCommand);
            Assert.Equal("Office", app.OnMain(() => vm.HomeName));
        }

        [Fact]
        public async Task Dashboard_WithNoDevice_ShowsThePlaceholderHome()
        {
            await using var app = await RunningApp.StartLoggedInAsync();
            var vm = await Dashboard(app);
            await app.WaitUntil(() => vm.HomeCount == 1 && !vm.ProgressIsRunning, "the placeholder home");
            // An account with no device still shows one home, named by GetHomeFakeName for the
            // customer, and no device tiles.
            Assert.Equal(ApiUtility.GetHomeFakeName(CoreApp.Customer), app.OnMain(() => vm.HomeName));
            Assert.False(app.OnMain(() => vm.HomeDevicesVisible));
        }

        [Fact]
        public async Task Dashboard_OpenedWhenNotLoggedIn_AlertsAndGoesToLogin()
        {
            await using var app = await RunningApp.StartAsync();
            var menu = app.OnMain(() => (MainMasterViewModel)((FlyoutPage)Xamarin.Forms.Application.Current.MainPage).Flyout.BindingContext);
            app.Tap(menu.GoToHomeCommand);
            var alert = app.NextDialog();
            Assert.Equal(LanguageManager.Instance[4260], alert.Message);
            // The last button of the alert is the one that leads to the login page.
            alert.Tap(alert.Buttons.Last());
            await app.WaitForPage<UserLoginPage>();
        }

        [Fact]
        public async Task Dashboard_ThePlusTile_PairsIntoTheShownHome()
        {
            await using var app = await RunningApp.StartLoggedInAsync(a => a.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, "aabbccddee01", 1, "Living", "Home"));
            var vm = await Dashboard(app);
            await app.WaitUntil(() => vm.HomeDevices.Count == 2, "the thermostat tile");

            // Tapping the last tile, which is the add-device tile, starts pairing.
            app.Tap(vm.DeviceSelected, app.OnMain(() => vm.HomeDevices.Last()));
            var pairing = await app.WaitForViewModel<DeviceSelectTypePage, DeviceSelectTypeViewModel>();
            // The pairing carries the home that was shown on the dashboard, unlike pairing started
            // from maintenance, which has no home.
            Assert.Equal((e_PairOperation.AddDevice, "Home"), (Pairing(pairing).Operation, Pairing(pairing).Home));
        }

        [Fact]
        public async Task Dashboard_ShowsTheSessionBanner_WhenTheCloudIsUnreachable()
        {
            await using var app = await RunningApp.StartLoggedInAsync();
            var vm = await Dashboard(app);
            await app.WaitUntil(() => !vm.SessionPaused && vm.HomeCount == 1, "the first load");
            // The cloud is stopped only after the first load has succeeded, so the banner comes
            // from losing the session and not from a failed start. The wait allows up to 30
            // instead of the default.
            await app.Cloud.StopAsync();
            await app.WaitUntil(() => vm.SessionPaused && !string.IsNullOrEmpty(vm.SessionPausedMsg), "the session banner", 30);
        }

        [Fact]
        public async Task Dashboard_ShowsDevicesAnotherClientAddsRenamesAndRemoves_ThroughTheHub()
        {
            await using var app = await RunningApp.StartLoggedInAsync(a => a.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, "aabbccddee01", 1, "Living", "Home"));
            var vm = await Dashboard(app);
            var hub = Mvx.IoCProvider.Resolve<ISignalRService>();
            await app.WaitUntil(() => vm.HomeDevices.Count == 2 && hub.State == HubConnectionState.Connected, "the first device and the hub");

            // sooner than the next reload of the list (6 s), so only the hub's push can bring them
            var kitchen = await app.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, "aabbccddee02", 1, "Kitchen", "Home");
            // The short wait of 3 means only the hub's push can pass these checks.
            await app.WaitUntil(() => Names(app, vm).SequenceEqual(new[] { "Kitchen", "Living" }), "the device added elsewhere", 3);
            kitchen.name = "Pantry";
            await Manager.Instance.EditGatewayAsyncGalrelia(kitchen, app.Account.idToken, app.Account.refreshToken);
            // A renamed device keeps its place: the list becomes "Pantry", "Living" and is not
            // sorted again.
            await app.WaitUntil(() => Names(app, vm).SequenceEqual(new[] { "Pantry", "Living" }), "the device renamed elsewhere", 3);
            await Manager.Instance.DeleteGatewayAsyncGalrelia(kitchen, app.Account.idToken, app.Account.refreshToken);
            await app.WaitUntil(() => Names(app, vm).SequenceEqual(new[] { "Living" }), "the device removed elsewhere", 3);
        }

        [Fact]
        public async Task Dashboard_ShowsAChronoAndARelayChangedFromTheCloudSide_ThroughTheHub()
        {
            await using var app = await RunningApp.StartLoggedInAsync(async a =>
            {
                await a.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, "aabbccddee01", 1, "Living", "Home");
                await a.AddDeviceAsync(e_DevId.GS001M_SWITCH, "ffeeddccbb01", 1, "Switch", "Home");
                // relay 1 only, as the pair page allows
                await a.AddDeviceAsync(e_DevId.GS001M_RELE, "ffeeddccbb01", 1, "Lamp", "Home");
            });
            var vm = await Dashboard(app);
            var hub = Mvx.IoCProvider.Resolve<ISignalRService>();
            await app.WaitUntil(() => hub.State == HubConnectionState.Connected && Names(app, vm).Length == 2, "the devices and the hub");
            var chrono = app.OnMain(() => vm.HomeDevices.OfType<ThermostatProgGIW01MR>().Single());
            var lamp = app.OnMain(() => vm.HomeDevices.OfType<SwitchProgGS001M>().Single(d => d.Name == "Lamp"));
            Assert.False(lamp.IsOn);

            // as another phone or the device itself does; the app's next status reload is a minute away
            var cloud = app.Cloud.Services.GetRequiredService<CloudState>();
            // both weeks in one report: the winter one is stored too
            byte[] summer = Enumerable.Repeat((byte)0xFF, 168).ToArray(), winter = Enumerable.Repeat((byte)0x55, 168).ToArray();
            // Control applies a report that ToControl builds from control ids and values, as the
            // device would send it. The set point is 235 and both weeks are included. Each week is
            // 168 bytes, 24 a day over seven days. All 0xFF means comfort in every quarter, and
            // all 0x55 means economy.
            Assert.True(cloud.Control(true, RunningApp.Email, "aabbccddee01", ApiUtility.ToControl((byte)e_DevId.GIW01MR_CHRONO, 1,
                new Dictionary<byte, byte[]> { { e_DevId.GIW01MR_CHRONO.GetControlsId(nameof(ThermoParameters.SetpointManual)), BitConverter.GetBytes((short)235) },
                    { e_DevId.GIW01MR_CHRONO.GetControlsId(nameof(ThermoParameters.ScheduleWeekSummer)), summer },
                    { e_DevId.GIW01MR_CHRONO.GetControlsId(nameof(ThermoParameters.ScheduleWeekWinter)), winter } }, out _)));
            // The relay's status is set to on, using the value that FactorySwitchStatusToOn gives
            // for relay 0.
            Assert.True(cloud.Control(true, RunningApp.Email, "ffeeddccbb01", ApiUtility.ToControl((byte)e_DevId.GS001M_RELE, 1,
                new Dictionary<byte, byte[]> { { e_DevId.GS001M_RELE.GetControlsId(nameof(SwitchReleParameters.Status)), BitConverter.GetBytes(ApiUtility.FactorySwitchStatusToOn(0)) } }, out _)));
            // The next status reload is far away, so reaching 235 and a lit lamp within 5 shows
            // that the hub's push delivered both changes.
            await app.WaitUntil(() => chrono.SetPointParam(e_SetpointLevel.WarmManual) == 235 && lamp.IsOn, "the changes on the dashboard", 5);
            // The week that is not in use, winter here, must be stored in the chrono's parameters
            // as well.
            Assert.Equal(winter, app.OnMain(() => chrono.WeeklyProgParam(e_SummerWinterMode.Winter).ScheduleToArray(chrono.DevId)));
        }

        [Fact]
        public async Task SleepAndResume_HomeClosesTheSession_AndComingBackReloadsTheDashboard()
        {
            await using var app = await RunningApp.StartLoggedInAsync(a => a.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, "aabbccddee01", 1, "Living", "Home"));
            var vm = await Dashboard(app);
            var hub = Mvx.IoCProvider.Resolve<ISignalRService>();
            await app.WaitUntil(() => hub.State == HubConnectionState.Connected && Names(app, vm).Length == 1, "the device and the hub");

            // Going to the background closes the hub connection, so its state becomes null.
            app.Host.Background();
            Assert.Null(hub.State);
            await app.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, "aabbccddee02", 1, "Kitchen", "Home");
            // After a second in the background, the device added meanwhile must still be absent,
            // because no connection is open to deliver it.
            await Task.Delay(1000);
            Assert.Equal(new[] { "Living" }, Names(app, vm));

            app.Host.Foreground();
            // Coming back reconnects the hub and reloads the list, which then shows the device
            // added while the app was away.
            await app.WaitUntil(() => hub.State == HubConnectionState.Connected && Names(app, vm).SequenceEqual(new[] { "Kitchen", "Living" }), "the session back", 30);
        }

        [Fact]
        public async Task Invitation_SharedWhileRunning_ShowsUp_AndAcceptedBringsTheDeviceToTheDashboard()
        {
            await using var app = await RunningApp.StartLoggedInAsync();
            var dashboard = await Dashboard(app);
            var hub = Mvx.IoCProvider.Resolve<ISignalRService>();
            // The test waits for the hub and an empty badge first, so the invitation is shared
            // while the app is running and is not loaded at start.
            await app.WaitUntil(() => hub.State == HubConnectionState.Connected && !dashboard.PendingInvitations, "the hub");
            await ShareAsync(app, "Garage", "Villa");
            // The badge count is a string, and the wait allows up to 20 for the push.
            await app.WaitUntil(() => dashboard.PendingInvitations && dashboard.PendingInvitationsCount == "1", "the invitation badge", 20);

            var vm = await OpenInvitations(app, dashboard);
            app.Tap(vm.AcceptInvitationCommand);
            var confirm = app.NextDialog();
            // The confirmation names the account that shared the device. Its first button accepts.
            Assert.Contains(Owner, confirm.Message);
            confirm.Tap(confirm.Buttons[0]);

            dashboard = await Dashboard(app);
            await app.WaitUntil(() => dashboard.HomeName == "Villa" && Names(app, dashboard).SequenceEqual(new[] { "Garage" }), "the shared device");
            Assert.False(app.OnMain(() => dashboard.PendingInvitations));
            // Once accepted, the invitation is gone from the guest's list in the cloud.
            Assert.Empty((await Manager.Instance.GetGuestDeviceListAsyncGalrelia(app.Account.idToken, app.Account.refreshToken)).invites);
        }

        [Fact]
        public async Task Invitation_Refused_IsGoneFromTheAppAndTheCloud()
        {
            await using var app = await RunningApp.StartLoggedInAsync(a => ShareAsync(a, "Garage", "Villa"));
            var dashboard = await Dashboard(app);
            await app.WaitUntil(() => dashboard.PendingInvitations, "the invitation badge");

            var vm = await OpenInvitations(app, dashboard);
            app.Tap(vm.DeleteInvitationCommand);
            var confirm = app.NextDialog();
            confirm.Tap(confirm.Buttons[0]);

            dashboard = await Dashboard(app);
            // After a refusal there is no badge, the home is the placeholder with no devices, and
            // the cloud holds neither the invitation nor a device for this account.
            await app.WaitUntil(() => !dashboard.PendingInvitations && dashboard.HomeCount == 1 && !dashboard.HomeDevicesVisible, "no invitation and no device");
            Assert.Empty((await Manager.Instance.GetGuestDeviceListAsyncGalrelia(app.Account.idToken, app.Account.refreshToken)).invites);
            Assert.Empty((await Manager.Instance.GetIotDeviceListGalrelia(app.Account.idToken, app.Account.refreshToken)).list);
        }

        [Fact]
        public async Task Invitation_AcceptedAfterTheOwnerDeletedTheDevice_AlertsThatItIsNoLongerValid()
        {
            ApiAccount owner = null;
            ApiGateway garage = null;
            await using var app = await RunningApp.StartLoggedInAsync(async a =>
            {
                owner = await ShareAsync(a, "Garage", "Villa");
                // The owner and its device are kept so that the device can be deleted after the
                // invitations page has opened.
                garage = (await Manager.Instance.GetIotDeviceListGalrelia(owner.idToken, owner.refreshToken)).list.Single();
            });
            var vm = await OpenInvitations(app, await Dashboard(app));
            await Manager.Instance.DeleteGatewayAsyncGalrelia(garage, owner.idToken, owner.refreshToken);

            app.Tap(vm.AcceptInvitationCommand);
            // The confirmation is answered with the button whose text is the language entry 4217.
            // The alert that follows must carry text 4155, and the badge must then be cleared.
            app.NextDialog().Tap(LanguageManager.Instance[4217]);
            var alert = app.NextDialog();
            Assert.Equal(LanguageManager.Instance[4155], alert.Message);
            alert.Tap(alert.Buttons[0]);
            var dashboard = await Dashboard(app);
            Assert.False(app.OnMain(() => dashboard.PendingInvitations));
        }

        [Fact]
        public async Task InvitationPush_ReachesTheGuestsPhone_AndItsTapOpensTheInvitations()
        {
            await using var app = await RunningApp.StartLoggedInAsync();
            var dashboard = await Dashboard(app);
            // The cloud keeps its push tokens in a private dictionary keyed by e-mail. The test
            // waits until this phone has registered one before sharing, otherwise no notification
            // could be sent.
            var pushTokens = (System.Collections.IDictionary)typeof(CloudState).GetField("_PushTokens", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(app.Cloud.Services.GetRequiredService<CloudState>());
            await app.WaitUntil(() => pushTokens.Contains(RunningApp.Email), "the phone's push token in the cloud");
            // The current activity is captured before the tap so that the test can later check
            // that no second activity was started.
            var main = app.OnMain(() => app.Host.Activity);

            await ShareAsync(app, "Garage", "Villa");
            var notifications = (NotificationManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.NotificationService);
            await app.WaitUntil(() => notifications.ActiveNotifications.ContainsKey(GalreliaFirebaseMessagingService.NOTIFICATION_ID), "the notification");
            // The notification names the owner and the shared device.
            Assert.Equal(Owner + " shares Garage with you", notifications.ActiveNotifications[GalreliaFirebaseMessagingService.NOTIFICATION_ID].Text);
            await app.WaitUntil(() => dashboard.PendingInvitations, "the invitation badge");
            // Sending the notification's content intent acts as the user's tap.
            notifications.ActiveNotifications[GalreliaFirebaseMessagingService.NOTIFICATION_ID].ContentIntent.Send();

            var vm = await app.WaitForViewModel<DeviceInvitationsPage, DeviceInvitationsViewModel>();
            Assert.Equal(Owner, app.OnMain(() => vm.InvitationItemSource.Single().FromTo));
            Assert.Same(main, app.OnMain(() => app.Host.Activity)); // the running activity took the tap, no second one
        }

        [Fact]
        public async Task Settings_TurnOffTutorials_AndFullLogging_WhichASavedSettingTurnsOnFromTheStart()
        {
            // Full logging is saved before the app starts, so Logger.FullLog must already be on
            // when start-up finishes.
            await using var app = await RunningApp.StartLoggedInAsync(a => Task.Run(() => new PrefService().Set<APP_LOGGING_MODE>(true)));
            Assert.True(Logger.FullLog);
            var vm = await OpenFromMenu<MainSettingsPage, MainSettingsViewModel>(app, m => m.GoToSettingsCommand);
            Assert.True(app.OnMain(() => vm.TutorialActive && vm.LogActive));

            app.OnMain(() => vm.TutorialActive = false);
            app.OnMain(() => vm.LogActive = false);

            var prefs = new PrefService();
            // Each tutorial flag is read with a default of true, so turning tutorials off must
            // store false for all five of them.
            Assert.False(prefs.Get<APP_TUTORIAL_LOGIN>(true) || prefs.Get<APP_TUTORIAL_DETAIL>(true) || prefs.Get<APP_TUTORIAL_THERMO>(true)
                || prefs.Get<APP_TUTORIAL_SCHEDULE>(true) || prefs.Get<APP_TUTORIAL_DAILY>(true));
            Assert.False(prefs.Get<APP_LOGGING_MODE>(true));
            Assert.False(Logger.FullLog);
            // Turning logging back on changes Logger.FullLog at once, not at the next start.
            app.OnMain(() => vm.LogActive = true);
            Assert.True(Logger.FullLog);
        }

        [Fact]
        public async Task Settings_SendABugReport_OpensTheMailComposerWithTheLogs_AfterRejectingATooShortText()
        {
            await using var app = await RunningApp.StartLoggedInAsync();
            var vm = await OpenFromMenu<MainSettingsPage, MainSettingsViewModel>(app, m => m.GoToSettingsCommand);
            using var launched = new Launched();
            // the log is opened once a process: reopen it in this start's folder, as a new process would
            Logger.BugReportStart();
            Logger.BugReportStop();

            app.Tap(vm.BugReportPopupCommand);
            app.OnMain(() => vm.BugReportBody = "too short");
            app.Tap(vm.BugReportSendCommand);
            var alert = app.NextDialog();
            Assert.Equal(LanguageManager.Instance[4159, false], alert.Message);
            // Tapping the last button of the alert clears the text that was rejected.
            alert.Tap(alert.Buttons.Last());
            await app.WaitUntil(() => vm.BugReportBody == "", "the text cleared");

            app.OnMain(() => vm.BugReportBody = "The dashboard shows no device");
            app.Tap(vm.BugReportSendCommand);
            var mail = await launched.Next("Email stand-in");
            Assert.Contains("bug.reports@mail.example", mail);
            // The mail must carry the logs as a single zip attachment.
            Assert.Matches(@"attachments \[\S+\.zip\]", mail);
        }

        [Fact]
        public async Task Maintenance_AddReconfigureAndUpdate_OpenPairingForThatOperation()
        {
            await using var app = await RunningApp.StartLoggedInAsync();
            var vm = await OpenFromMenu<MainMaintenancePage, MainMaintenanceViewModel>(app, m => m.GoToMaintenanceCommand);
            // Each command is paired with the pairing operation it must start.
            foreach (var (command, operation) in new[] { (vm.AddDeviceCommand, e_PairOperation.AddDevice),
                (vm.ReconfigureDeviceConnectionCommand, e_PairOperation.ReconfigureWiFi), (vm.FwUpdateCommand, e_PairOperation.UpdateFw) })
            {
                app.Tap(command);
                var pairing = Pairing(await app.WaitForViewModel<DeviceSelectTypePage, DeviceSelectTypeViewModel>());
                Assert.Equal(operation, pairing.Operation);
                // Pairing that starts from maintenance has no home, and a firmware update also
                // sets the FwUpdate trigger.
                Assert.Null(pairing.Home);
                if (operation == e_PairOperation.UpdateFw)
                    Assert.Equal(e_BleTrigger.FwUpdate, pairing.Trigger);
                // Going back to the maintenance page before the next command makes each tap start
                // from the same screen.
                await app.OnMain(() => app.CurrentPage.Navigation.PopAsync());
                await app.WaitForPage<MainMaintenancePage>();
            }
        }

        [Fact]
        public async Task About_WebSiteLink_OpensTheBrowser()
        {
            await using var app = await RunningApp.StartLoggedInAsync();
            var vm = await OpenFromMenu<MainAboutPage, MainAboutViewModel>(app, m => m.GoToAboutCommand);
            using var launched = new Launched();
            app.Tap(vm.WebSiteLinkCommand);
            Assert.EndsWith("open https://" + LanguageManager.Instance[3004], await launched.Next("Browser stand-in"));
        }

        /// <summary>Opens a screen from the side menu, as its menu item does.</summary>
        private static async Task<TVm> OpenFromMenu<TPage, TVm>(RunningApp app, Func<MainMasterViewModel, System.Windows.Input.ICommand> item)
            where TPage : Page where TVm : class
        {
            // The dashboard is waited for first, so the main page and its menu exist before the
            // menu is read.
            await Dashboard(app);
            var menu = app.OnMain(() => (MainMasterViewModel)((FlyoutPage)Xamarin.Forms.Application.Current.MainPage).Flyout.BindingContext);
            app.Tap(item(menu));
            return await app.WaitForViewModel<TPage, TVm>();
        }

        private const string Owner = "owner@example.com";

        /// <summary>A second account associates a device and shares it with the app's user.</summary>
        private static async Task<ApiAccount> ShareAsync(RunningApp app, string name, string home)
        {
            // This creates and logs in a second account. That account owns the device, and it
            // invites the app's e-mail to it.
            await Manager.Instance.CreateAccountAsyncGalrelia(CoreApp.Customer, new ApiAccount { email = Owner, password = RunningApp.Password }, "");
            var owner = await Manager.Instance.LoginGalreliaThermoAsync(CoreApp.Customer, new ApiAccount { email = Owner, password = RunningApp.Password });
            var gw = await app.AddDeviceAsync(e_DevId.GIW01MR_CHRONO, "a1b2c3d4e5f6", 1, name, home, owner);
            // The invite gives the device type and number as decimal strings.
            var sent = await Manager.Instance.RequestIotDeviceGuestAsyncGalrelia(new ApiGuestInvite
            {
                email = RunningApp.Email, mac_address = gw.mac_address, type = ((byte)gw.type).ToString(), number = gw.number.ToString(), isGalrelia = true
            }, owner.idToken, owner.refreshToken);
            Assert.Equal(ApiConstants.API_RES_SUCCESS, sent.result);
            // The owner is returned so that callers can act on the device with the owner's tokens.
            return owner;
        }

        /// <summary>From the dashboard to the invitations page, the first invitation tapped.</summary>
        private static async Task<DeviceInvitationsViewModel> OpenInvitations(RunningApp app, MainDetailViewModel dashboard)
        {
            await app.WaitUntil(() => dashboard.PendingInvitations, "the invitation badge");
            app.Tap(dashboard.GoToDeviceInvitationsCommand);
            var vm = await app.WaitForViewModel<DeviceInvitationsPage, DeviceInvitationsViewModel>();
            // Exactly one invitation is expected, and it must be from the owner.
            var invite = app.OnMain(() => vm.InvitationItemSource.Single());
            Assert.Equal(Owner, invite.FromTo);
            // Selecting the invitation is what the accept and delete commands then act on.
            app.OnMain(() => vm.InvitationSelected = invite);
            return vm;
        }

        /// <summary>
        /// Reads the private pairing detail, because the operation, home and trigger are not
        /// exposed by the view model.
        /// </summary>
        private static PairDeviceDetail Pairing(DeviceSelectTypeViewModel vm)
            => (PairDeviceDetail)typeof(DeviceSelectTypeViewModel).GetField("_PairDeviceDetail", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(vm);
    }
}
