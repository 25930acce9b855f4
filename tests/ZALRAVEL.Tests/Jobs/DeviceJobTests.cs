/*
 * Drives a logged-in app through its pages by running view-model commands and setting properties
 * on the main thread, then reads the stub cloud through Manager.Instance until the expected value
 * shows up. StartAsync gives RunningApp a set-up step that adds devices to the account and writes
 * preferences. OpenProgramAsync waits for the device's hub report before tapping into it. From the
 * program page, the tests go on to the weekly and daily schedules and the history chart. Each test
 * owns its app through await using. The set-point tests bound how many steps a held arrow may add
 * by timing the hold with a Stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ApiService;
using ApiService.Models.DataStructs;
using ApiService.Utility;
using Microsoft.Extensions.DependencyInjection;
using Stubs.Cloud;
using Xamarin.Forms;
using Xunit;
using ZALRAVEL.DataModels;
using ZALRAVEL.Functions;
using ZALRAVEL.Functions.Prefs;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Pages;
using ZALRAVEL.Services;
using ZALRAVEL.ViewModels;

namespace ZALRAVEL.Tests.Jobs
{
    /// <summary>
    /// The device program page (set point, modes, on/off, boost, relay and impulse), the weekly and daily
    /// schedules and the history chart, from the dashboard, with what reaches the cloud.
    /// </summary>
    [Collection("App")]
    public class DeviceJobTests
    {
        /// <summary>
        /// The device every test works on; cloud reads default to this MAC.
        /// </summary>
        const string MAC = "aabbccddeeff";
        /// <summary>
        /// The second device, added only when StartAsync gets second, and used as the target of a
        /// copied day.
        /// </summary>
        const string MAC2 = "a1b2c3d4e5f6";

        /// <summary>A logged-in app with a chrono (or the given device) in the cloud, tutorials already seen.</summary>
        static Task<RunningApp> StartAsync(e_DevId type = e_DevId.GIW01MR_CHRONO, string name = "Living", bool second = false, string language = "en-US") => RunningApp.StartLoggedInAsync(async a =>
        {
            // The second device has the same type, is named Bedroom and sits in the same home, so
            // it appears in the copy page's device list.
            if (second)
                await a.AddDeviceAsync(type, MAC2, 1, "Bedroom", "Home");
            // A relay is added together with a switch entry on the same MAC and number, and the
            // switch entry is added before the relay itself.
            if (type == e_DevId.GS001M_RELE)
                await a.AddDeviceAsync(e_DevId.GS001M_SWITCH, MAC, 1, "Switch", "Home");
            await a.AddDeviceAsync(type, MAC, 1, name, "Home");
            // Preferences are written through a new PrefService, not the app's own instance. The
            // language override set here is the one the history chart test checks at start.
            var prefs = new PrefService();
            prefs.Set<APP_TUTORIAL_THERMO>(false);
            prefs.Set<APP_TUTORIAL_SCHEDULE>(false);
            prefs.Set<APP_TUTORIAL_DAILY>(false);
            prefs.Set<APP_LANGUAGE_OVERRIDE>(language);
        });

        /// <summary>Dashboard → the device named name → its program page.</summary>
        static async Task<DeviceProgramViewModel> OpenProgramAsync(RunningApp app, string name = "Living")
        {
            // The dashboard view model is needed to find the device by name and to watch its phase
            // and timestamps.
            var dashboard = await app.WaitForViewModel<MainDetailPage, MainDetailViewModel>();
            // once the first start's wake-up is written and the device's report has come back over the hub: a report
            // that comes later would replace an edit just made
            await app.WaitUntil(() => dashboard.HomeDevices.Any(d => d.Name == name && d.Phase == e_GatewayPhase.Pinging && d.TimestampLastRefreshedParameters > d.TimestampLastParameters),
                "the device on the dashboard, reporting over the hub", 30);
            // The device is looked up inside OnMain because HomeDevices belongs to the UI. It is
            // then passed as the parameter of DeviceSelected, as a tap on its tile would pass it.
            app.Tap(dashboard.DeviceSelected, app.OnMain(() => dashboard.HomeDevices.First(d => d.Name == name)));
            return await app.WaitForViewModel<DeviceProgramPage, DeviceProgramViewModel>();
        }

        /// <summary>
        /// Reads one parameter of device number 1 as text from the real-time status, indexed by
        /// type, number and control id. Set points come back in tenths, for example "200" for 20.0
        /// °C.
        /// </summary>
        static async Task<string> CloudParameterAsync(RunningApp app, e_DevId type, e_ControlId id, string mac = MAC)
            => (await Manager.Instance.GetRealTimeStatusGalrelia(mac, (byte)type, 1, app.Account.idToken, app.Account.refreshToken)).parameters[type][1][id];

        /// <summary>
        /// Polls the cloud every 200 ms until the parameter equals value, and fails with the last
        /// value read once the deadline has passed. With the default 30 seconds that is at most
        /// about 150 polls, plus the time each request takes.
        /// </summary>
        static async Task WaitForCloud(RunningApp app, e_DevId type, e_ControlId id, string value, int seconds = 30, string mac = MAC)
        {
            // Kept outside the loop so the failure message can show what the cloud held at the
            // end.
            string last = null;
            for (var until = DateTime.UtcNow.AddSeconds(seconds); (last = await CloudParameterAsync(app, type, id, mac)) != value;)
            {
                Assert.True(DateTime.UtcNow < until, $"Timed out waiting for the cloud: {id} = {value} (is {last})");
                await Task.Delay(200);
            }
        }

        /// <summary>Three quick taps on an arrow, all before its first 250 ms step is over, then a press that stays held.</summary>
        static void TapThriceThenHold(RunningApp app, ICommand pressed, ICommand released) => app.OnMain(() =>
        {
            // All three taps run inside a single OnMain call, so no other main-thread work can run
            // between a press and its release.
            for (int i = 0; i < 3; i++)
            {
                pressed.Execute(null);
                released.Execute(null);
            }
            // The last press is left held; the caller releases it after its own delay.
            pressed.Execute(null);
        });

        [Fact]
        public async Task Program_HoldUpArrow_RaisesTheSetPointOnThePageAndInTheCloud()
        {
            await using var app = await StartAsync();
            var program = await OpenProgramAsync(app);
            var chrono = program.ThermostatProgItem;
            // The page's set point is in tenths: 200 is 20.0 °C, the value the cloud starts with.
            await app.WaitUntil(() => chrono.SetPointParam(e_SetpointLevel.WarmManual) == 200, "the cloud's set point");

            app.Tap(program.PressedUpArrowCommand);
            // At least two steps, so the press really repeated while held.
            await app.WaitUntil(() => chrono.SetPointParam(e_SetpointLevel.WarmManual) >= 202, "two steps");
            app.Tap(program.ReleasedUpArrowCommand);
            // The pause lets any step already under way finish before the shown value is read.
            await Task.Delay(400);
            short shown = app.OnMain(() => chrono.SetPointParam(e_SetpointLevel.WarmManual));
            // Only the integer part is shown in this field: for example 203 / 10 gives "20".
            Assert.Equal((shown / 10).ToString(), app.OnMain(() => program.EditSensorValueInteger));

            // The cloud must end up with exactly the value the page shows, in tenths, as text.
            await WaitForCloud(app, e_DevId.GIW01MR_CHRONO, e_ControlId.SetpointManual, shown.ToString());

            // quick taps before a held press: at most a step for each tap, then one step each 250 ms
            var held = System.Diagnostics.Stopwatch.StartNew();
            TapThriceThenHold(app, program.PressedUpArrowCommand, program.ReleasedUpArrowCommand);
            await Task.Delay(1000);
            app.Tap(program.ReleasedUpArrowCommand);
            long ms = held.ElapsedMilliseconds;
            await Task.Delay(400);
            // At most one step per quick tap, one per 250 ms held, plus one step of slack. For
            // example, a 1000 ms hold allows 3 + 4 + 1 = 8 steps above shown.
            Assert.True(app.OnMain(() => chrono.SetPointParam(e_SetpointLevel.WarmManual)) - shown <= 3 + ms / 250 + 1);
        }
        [Fact]
        public async Task Program_DownArrowThenLeavingThePage_SendsTheSetPointBeforeTheEditTimeout()
        {
            await using var app = await StartAsync();
            var program = await OpenProgramAsync(app);
            var chrono = program.ThermostatProgItem;
            await app.WaitUntil(() => chrono.SetPointParam(e_SetpointLevel.WarmManual) == 200, "the cloud's set point");

            // A single press and release, waited on until the set point drops below 200.
            app.Tap(program.PressedDownArrowCommand);
            await app.WaitUntil(() => chrono.SetPointParam(e_SetpointLevel.WarmManual) < 200, "a step down");
            app.Tap(program.ReleasedDownArrowCommand);
            await Task.Delay(400);
            short shown = app.OnMain(() => chrono.SetPointParam(e_SetpointLevel.WarmManual));
            // Leaves without animation, as LeaveAsync does.
            await app.OnMain(() => app.CurrentPage.Navigation.PopAsync(false));
            await app.WaitForPage<MainDetailPage>();

            // Only 3 seconds are allowed here, much less than the 30 used elsewhere. The "before
            // the edit timeout" in the test name rests on this short window.
            await WaitForCloud(app, e_DevId.GIW01MR_CHRONO, e_ControlId.SetpointManual, shown.ToString(), seconds: 3);
        }

        [Fact]
        public async Task Program_ScheduleModeAndOff_ShowAtOnceAndReachTheCloud()
        {
            await using var app = await StartAsync();
            var program = await OpenProgramAsync(app);
            // The page must first show manual mode, so that the switch to program mode below can
            // be seen.
            await app.WaitUntil(() => program.ManualModeIsOn, "manual mode");

            app.Tap(program.LeftButtonCommand);
            await app.WaitUntil(() => program.ProgramModeIsOn && !program.ManualModeIsOn, "program mode on the page");
            // Program mode reaches the cloud as Functioning "1".
            await WaitForCloud(app, e_DevId.GIW01MR_CHRONO, e_ControlId.Functioning, "1");

            app.Tap(program.CenterButtonCommand);
            await app.WaitUntil(() => program.CenterButtonIcon == "off_button" && program.SectionIsOpaque, "off on the page");
            // Off is shown as the off_button icon with an opaque section, and reaches the cloud as
            // OnOff "0".
            await WaitForCloud(app, e_DevId.GIW01MR_CHRONO, e_ControlId.OnOff, "0");
        }

        [Fact]
        public async Task Program_BoostSixtyMinutesThenStop_ShowsTheCountdownAndReachesTheCloud()
        {
            await using var app = await StartAsync();
            var program = await OpenProgramAsync(app);
            await app.WaitUntil(() => program.RightButtonVisible, "the boost button");

            app.Tap(program.RightButtonCommand);
            // Checked right after the tap with no wait: the boost panel opens and the boost button
            // hides at once.
            Assert.True(app.OnMain(() => program.TemporaryFunctionIsOn && !program.RightButtonVisible));
            app.Tap(program.CenterBoostButtonCommand);
            // Both the model's countdown and the page's text must read 60 minutes.
            await app.WaitUntil(() => program.ThermostatProgItem.BoostCountdown == 60 && program.FunctionModeCountdown == "60", "the boost countdown");
            await WaitForCloud(app, e_DevId.GIW01MR_CHRONO, e_ControlId.Boost, "60");

            app.Tap(program.StopTemporaryFunctionCommand);
            await app.WaitUntil(() => !program.ThermostatProgItem.BoostMode && program.ManualModeIsOn, "boost stopped on the page");
            // Stopping brings the page back to manual mode and the cloud's Boost back to "0".
            await WaitForCloud(app, e_DevId.GIW01MR_CHRONO, e_ControlId.Boost, "0");
        }
        /// <summary>The views of type T on a page.</summary>
        static IEnumerable<T> Views<T>(Element element)
            => ((IElementController)element).LogicalChildren.SelectMany(e => e is T t ? new[] { t }.Concat(Views<T>(e)) : Views<T>(e));

        /// <summary>
        /// The relay's raw SW_Status is wrapped in SwitchReleParameters, so the tests read the same
        /// decoded flags (ReleIsOn, ImpulsiveIsOn, ImpulseDuration) that the app reads.
        /// </summary>
        static async Task<SwitchReleParameters> CloudRelayAsync(RunningApp app)
            => new SwitchReleParameters { Status = ushort.Parse(await CloudParameterAsync(app, e_DevId.GS001M_RELE, e_ControlId.SW_Status)) };

        [Fact]
        public async Task Relay_Toggle_SwitchesItOnAtOnceAndInTheCloud()
        {
            await using var app = await StartAsync(e_DevId.GS001M_RELE, "Relay");
            var program = await OpenProgramAsync(app, "Relay");
            // The relay starts off.
            Assert.False(app.OnMain(() => program.DeviceItemIsOn));

            // Single throws unless exactly one switch on the page is visible.
            var toggle = app.OnMain(() => Views<Switch>(app.CurrentPage).Single(v => v.IsVisible));
            Assert.False(app.OnMain(() => toggle.IsToggled));
            // Setting IsToggled stands for the user's flick. It must show as on at once, before
            // the device answers.
            app.OnMain(() => toggle.IsToggled = true);
            Assert.True(app.OnMain(() => toggle.IsToggled));
            await app.WaitUntil(() => program.SwitchProgItem.IsOn, "the relay on");
            // The same polling as WaitForCloud, but on a decoded flag instead of a text value.
            for (var until = DateTime.UtcNow.AddSeconds(30); !(await CloudRelayAsync(app)).ReleIsOn;)
            {
                Assert.True(DateTime.UtcNow < until, "Timed out waiting for the relay on in the cloud");
                await Task.Delay(200);
            }
        }

        [Fact]
        public async Task Relay_ImpulseWithClampedDuration_StartsAndReachesTheCloud()
        {
            await using var app = await StartAsync(e_DevId.GS001M_RELE, "Relay");
            var program = await OpenProgramAsync(app, "Relay");

            // The duration is kept within 1 to 240: here 500 becomes 240.
            app.OnMain(() => program.ImpulseDurationInput = 500);
            Assert.Equal(240, app.OnMain(() => program.ImpulseDurationInput));
            // At the top of the range, the increase button is disabled.
            Assert.False(app.OnMain(() => program.ImpulseIncreaseEnable));
            app.Tap(program.IncreaseImpulseDurationCommand);
            app.Tap(program.DecreaseImpulseDurationCommand);
            // The increase at 240 changed nothing, and the decrease took the value to 239.
            Assert.Equal(239, app.OnMain(() => program.ImpulseDurationInput));
            app.OnMain(() => program.ImpulseDurationInput = 0);
            // The lower bound: 0 becomes 1, the decrease is disabled there, and an increase then
            // takes the value to 2.
            Assert.Equal(1, app.OnMain(() => program.ImpulseDurationInput));
            Assert.False(app.OnMain(() => program.ImpulseDecreaseEnable));
            app.Tap(program.DecreaseImpulseDurationCommand);
            app.Tap(program.IncreaseImpulseDurationCommand);
            Assert.Equal(2, app.OnMain(() => program.ImpulseDurationInput));

            app.Tap(program.StartImpulseCommand);
            await app.WaitUntil(() => program.TemporaryFunctionIsOn, "the impulse on the page");
            // The countdown label is found as the only visible label ending in a seconds mark (").
            var countdown = app.OnMain(() => Views<Label>(app.CurrentPage).Single(l => l.IsVisible && l.Text?.EndsWith("\"") == true));
            // The countdown text is padded to three characters, so zero reads as two spaces, 0 and
            // ".
            await app.WaitUntil(() => countdown.Text == "  0\"", "the impulse counted down on the page");
            for (var until = DateTime.UtcNow.AddSeconds(30); ;)
            {
                var relay = await CloudRelayAsync(app);
                // The cloud must show both the impulse as on and the 2-second duration chosen
                // above.
                if (relay.ImpulsiveIsOn && relay.ImpulseDuration == 2)
                    break;
                Assert.True(DateTime.UtcNow < until, "Timed out waiting for the impulse in the cloud");
                await Task.Delay(200);
            }
        }
        /// <summary>The back key.</summary>
        static Task LeaveAsync(RunningApp app) => app.OnMain(() => app.CurrentPage.Navigation.PopAsync(false));

        [Fact]
        public async Task WeekSchedule_ComfortSetPoint_IsSentOnReturningToTheProgramPage()
        {
            await using var app = await StartAsync();
            var program = await OpenProgramAsync(app);
            app.Tap(program.ProgrammDayCommand);
            var week = await app.WaitForViewModel<DeviceScheduleWeekPage, DeviceScheduleWeekViewModel>();
            // One entry for each day of the week.
            Assert.Equal(7, app.OnMain(() => week.SensorOrderedWeekSchedule.Count));

            app.Tap(week.SetComfortSetpointCommand);
            string shown = app.OnMain(() => week.SetpointIntegerValue + week.SetpointDecimalValue);
            // The comfort set point starts at 200 tenths, shown as "20" in the integer field.
            Assert.Equal("20", app.OnMain(() => week.SetpointIntegerValue.Trim()));
            // quick taps before a held press: at most a step for each tap, then one step each 250 ms
            var held = System.Diagnostics.Stopwatch.StartNew();
            TapThriceThenHold(app, week.PressedUpArrowCommand, week.ReleasedUpArrowCommand);
            // Waits for the first visible step before the one-second hold, so the hold is timed
            // from a press that has been seen to act.
            await app.WaitUntil(() => week.SetpointIntegerValue + week.SetpointDecimalValue != shown, "a step up");
            await Task.Delay(1000);
            app.Tap(week.ReleasedUpArrowCommand);
            long ms = held.ElapsedMilliseconds;
            await Task.Delay(300);
            app.Tap(week.ConfirmSetpointCommand);
            short comfort = app.OnMain(() => program.ThermostatProgItem.WeeklyProgVolatile.ComfortSetpointVolatile);
            // The same bound as the program page: at least one step above 200, at most 3 taps,
            // plus one step per 250 ms, plus one.
            Assert.InRange(comfort, 201, 200 + 3 + ms / 250 + 1);
            // The right button's caption shows the new comfort value, formatted for Celsius.
            Assert.Equal(app.OnMain(() => IotUtility.ValuePrefToString(comfort, e_TempUnit.Celsius)), app.OnMain(() => week.RightButtonDetail));
            // Until the page is left, the edit lives only in the volatile week; the device's
            // comfort set point is still 200.
            Assert.Equal(200, app.OnMain(() => program.ThermostatProgItem.SetPointParam(e_SetpointLevel.WarmComfort)));

            await LeaveAsync(app);
            await app.WaitForPage<DeviceProgramPage>();
            // Returning to the program page applies the volatile comfort set point to the device,
            // and from there it is sent to the cloud.
            await app.WaitUntil(() => program.ThermostatProgItem.SetPointParam(e_SetpointLevel.WarmComfort) == comfort, "the new comfort set point");
            await WaitForCloud(app, e_DevId.GIW01MR_CHRONO, e_ControlId.SetpointWarmComfort, comfort.ToString());
        }
        /// <summary>Program page → weekly schedule → the first day of the week.</summary>
        static async Task<DeviceScheduleDayViewModel> OpenFirstDayAsync(RunningApp app, DeviceProgramViewModel program)
        {
            app.Tap(program.ProgrammDayCommand);
            var week = await app.WaitForViewModel<DeviceScheduleWeekPage, DeviceScheduleWeekViewModel>();
            // Setting SelectedDay opens the daily page. The first entry is Monday, as the checks
            // on Monday in the tests below show.
            app.OnMain(() => week.SelectedDay = week.SensorOrderedWeekSchedule[0]);
            return await app.WaitForViewModel<DeviceScheduleDayPage, DeviceScheduleDayViewModel>();
        }

        /// <summary>Adds a comfort slot from hour from to hour to through the add popup.</summary>
        static void AddComfortSlot(RunningApp app, DeviceScheduleDayViewModel day, int from, int to) => app.OnMain(() =>
        {
            // Slot indexes count quarters of an hour, so an hour becomes hour × 4: for example, 3
            // becomes slot 12 and 5 becomes slot 20.
            day.AddTimeSlotCommand.Execute(null);
            day.StartTime = (from * 4).GetTimePickerFromSlot(day.DeviceItem.TimeFormat);
            day.EndTime = (to * 4).GetTimePickerFromSlot(day.DeviceItem.TimeFormat);
            // The right button picks comfort, as the WarmComfort:3-5 expected after this call
            // shows.
            day.SetRightButtonCommand.Execute(null);
            day.ConfirmAddTimeSlotCommand.Execute(null);
        });

        static string Slots(DeviceScheduleDayViewModel day) => Slots(day.DayScheduleAbstract);

        /// <summary>
        /// Each slot is written as level:startHour-endHour. EndSlotIndex is inclusive, so it is
        /// raised by one before dividing: slots 28 to 87 give 7-22. Integer division drops any part
        /// of an hour.
        /// </summary>
        static string Slots(IEnumerable<ZALRAVEL.Models.ProgSlotAbstract> slots)
            => string.Join(" ", slots.Select(s => $"{(e_SetpointLevel)s.Program}:{s.StartSlotIndex / 4}-{(s.EndSlotIndex + 1) / 4}"));

        [Fact]
        public async Task DaySchedule_AddDeleteAndEditASlot_ReachesTheCloudOnReturn()
        {
            await using var app = await StartAsync();
            var program = await OpenProgramAsync(app);
            // The cloud's winter week before the edit. The week read back later is compared with
            // it in Base64, the form in which this parameter comes back.
            string before = await CloudParameterAsync(app, e_DevId.GIW01MR_CHRONO, e_ControlId.ScheduleWinter);
            var day = await OpenFirstDayAsync(app, program);
            // The default day: economy until 07, comfort until 22, then economy.
            Assert.Equal("WarmEconomy:0-7 WarmComfort:7-22 WarmEconomy:22-24", app.OnMain(() => Slots(day)));

            AddComfortSlot(app, day, 3, 5);
            Assert.Equal("WarmEconomy:0-3 WarmComfort:3-5 WarmEconomy:5-7 WarmComfort:7-22 WarmEconomy:22-24", app.OnMain(() => Slots(day)));
            // Deleting the new comfort slot leaves its span as an off slot (WarmDefrost); it does
            // not merge into the economy slots on either side.
            app.Tap(day.DeleteSlotCommand, app.OnMain(() => day.DayScheduleAbstract[1]));
            Assert.Equal("WarmEconomy:0-3 WarmDefrost:3-5 WarmEconomy:5-7 WarmComfort:7-22 WarmEconomy:22-24", app.OnMain(() => Slots(day)));

            // an off slot has neither economy nor comfort: confirm is disabled until one is chosen
            app.OnMain(() => day.SlotSelected = day.DayScheduleAbstract[1]);
            Assert.False(app.OnMain(() => day.ConfirmTimeSlotEnabled));
            app.Tap(day.SetRightButtonCommand);
            Assert.True(app.OnMain(() => day.ConfirmTimeSlotEnabled));
            app.Tap(day.ConfirmEditTimeSlotCommand);
            // Confirming with comfort restores the day as it was after the add.
            Assert.Equal("WarmEconomy:0-3 WarmComfort:3-5 WarmEconomy:5-7 WarmComfort:7-22 WarmEconomy:22-24", app.OnMain(() => Slots(day)));

            await LeaveAsync(app);
            await app.WaitForPage<DeviceScheduleWeekPage>();
            // meanwhile the summer week becomes the edited winter week, with the winter set points: the edit is still sent
            var chrono = program.ThermostatProgItem;
            byte[] edited = app.OnMain(() => chrono.WeeklyProgVolatile.ScheduleToArray(chrono.DevId));
            // The test pushes a control into the stub cloud itself. It puts the edited week in the
            // summer week, with cool set points of 160 and 200 tenths as little-endian shorts.
            // Control must accept the push.
            Assert.True(app.Cloud.Services.GetRequiredService<CloudState>().Control(true, RunningApp.Email, MAC, ApiUtility.ToControl((byte)e_DevId.GIW01MR_CHRONO, 1,
                new Dictionary<byte, byte[]> { { e_DevId.GIW01MR_CHRONO.GetControlsId(nameof(ThermoParameters.ScheduleWeekSummer)), edited },
                    { e_DevId.GIW01MR_CHRONO.GetControlsId(nameof(ThermoParameters.SetpointCoolRedux)), BitConverter.GetBytes((short)160) },
                    { e_DevId.GIW01MR_CHRONO.GetControlsId(nameof(ThermoParameters.SetpointCoolComfort)), BitConverter.GetBytes((short)200) } }, out _)));
            // The app must have taken in the pushed summer week and cool comfort while the weekly
            // page is still open.
            await app.WaitUntil(() => chrono.SetPointParam(e_SetpointLevel.CoolComfort) == 200 && chrono.WeeklyProgParam(e_SummerWinterMode.Summer).ScheduleToArray(chrono.DevId).SequenceEqual(edited), "the cloud's summer week");
            await LeaveAsync(app);
            await app.WaitForPage<DeviceProgramPage>();
            // Monday now has five slots in the device's winter week.
            await app.WaitUntil(() => chrono.WeeklyProgParam(e_SummerWinterMode.Winter).GetDay(e_DayOfWeek.Monday).DayScheduleAbstract.Count == 5, "the new Monday");
            // The winter week in the same Base64 form the cloud returns, so the two can be
            // compared as text.
            string after = Convert.ToBase64String(app.OnMain(() => chrono.WeeklyProgParam(e_SummerWinterMode.Winter).ScheduleToArray(chrono.DevId)));
            Assert.NotEqual(before, after);
            await WaitForCloud(app, e_DevId.GIW01MR_CHRONO, e_ControlId.ScheduleWinter, after);
        }
        [Fact]
        public async Task DaySchedule_CopyADayToAnotherDevice_ReachesItsCloudAtOnce()
        {
            await using var app = await StartAsync(second: true);
            var program = await OpenProgramAsync(app);
            var day = await OpenFirstDayAsync(app, program);
            AddComfortSlot(app, day, 3, 5);

            app.Tap(day.NavigationBarPrimaryCommand);
            // Both chronos are listed as possible targets.
            Assert.Equal(2, app.OnMain(() => day.DevicesList.Count));
            // The current day starts ticked, so confirm starts enabled.
            Assert.True(app.OnMain(() => day.SelectedDay0 && day.ConfirmCopyEnabled));
            app.Tap(day.SelectDayCommand, app.OnMain(() => day.StrDay0));
            // With no day ticked, confirm is disabled.
            Assert.False(app.OnMain(() => day.ConfirmCopyEnabled));
            app.Tap(day.SelectDayCommand, app.OnMain(() => day.StrDay0));
            // Monday is ticked again and Wednesday is added, as the checks on Bedroom below show.
            app.Tap(day.SelectDayCommand, app.OnMain(() => day.StrDay2));
            var bedroom = (ThermostatProg)app.OnMain(() => day.DevicesList.Single(d => d.Name == "Bedroom"));
            app.OnMain(() => day.DeviceSelected = bedroom);
            app.Tap(day.ConfirmCopyCommand);

            // The copy reaches Bedroom's own winter week, where Wednesday takes the five-slot day.
            await app.WaitUntil(() => bedroom.WeeklyProgParam(e_SummerWinterMode.Winter).GetDay(e_DayOfWeek.Wednesday).DayScheduleAbstract.Count == 5, "the copied Wednesday");
            var week = app.OnMain(() => bedroom.WeeklyProgParam(e_SummerWinterMode.Winter));
            Assert.Equal(app.OnMain(() => Slots(day)), app.OnMain(() => Slots(week.GetDay(e_DayOfWeek.Monday).DayScheduleAbstract)));
            // Tuesday was not ticked, so it keeps the default three slots.
            Assert.Equal(3, app.OnMain(() => week.GetDay(e_DayOfWeek.Tuesday).DayScheduleAbstract.Count));
            // The copy must reach the cloud on the second device's MAC.
            await WaitForCloud(app, e_DevId.GIW01MR_CHRONO, e_ControlId.ScheduleWinter, Convert.ToBase64String(app.OnMain(() => week.ScheduleToArray(bedroom.DevId))), mac: MAC2);
        }
        /// <summary>
        /// The historical temperature values of device number 1, keyed by a uint; the chart's order
        /// follows that key.
        /// </summary>
        static async Task<Dictionary<uint, ushort>> CloudHistoryAsync(RunningApp app, e_ControlId id)
            => (await Manager.Instance.GetHistoricalStatusGalrelia(MAC, (byte)e_DevId.GIW01MR_CHRONO, 1, app.Account.idToken, app.Account.refreshToken))
                .measures[(byte)e_DevId.GIW01MR_CHRONO][1][(uint)id];

        static async Task<DeviceHistoryChartViewModel> OpenChartAsync(RunningApp app, DeviceProgramViewModel program)
        {
            app.Tap(program.HistoryChartCommand);
            return await app.WaitForViewModel<DeviceHistoryChartPage, DeviceHistoryChartViewModel>();
        }

        /// <summary>With the app in Italian (dates written day first by the language), as in any language.</summary>
        [Fact]
        public async Task HistoryChart_LoadsTheCloudsHistoryAndFollowsTheDates()
        {
            // Italian writes dates day first, while the chart's date strings below are parsed and
            // written month first, with the invariant culture.
            await using var app = await StartAsync(language: "it-IT");
            var program = await OpenProgramAsync(app);
            Assert.Equal("it-IT", MITEVEX.Lang.Core.LanguageManager.Instance.Culture.Name); // the saved language override, read at start
            // The device is switched off, and the cloud shows OnOff "0", before the history is
            // read and the chart opened.
            app.Tap(program.CenterButtonCommand);
            await WaitForCloud(app, e_DevId.GIW01MR_CHRONO, e_ControlId.OnOff, "0");
            var history = await CloudHistoryAsync(app, e_ControlId.Temperature);

            var chart = await OpenChartAsync(app, program);
            await app.WaitUntil(() => chart.Temperatures?.Count > 0 && !chart.ProgressIsRunning, "the chart");
            // The chart must show the cloud's values in key order, cast to short.
            Assert.Equal(history.OrderBy(h => h.Key).Select(h => (short)h.Value), app.OnMain(() => chart.Temperatures.Select(t => t.Value)));
            Assert.NotEmpty(app.OnMain(() => chart.Setpoints));
            // The boiler time percentages come as exactly three entries.
            Assert.Equal(3, app.OnMain(() => chart.FlagsToBoilerTimePerc.Count));
            // On opening, the range is today to today, and today is the latest date allowed.
            string today = app.OnMain(() => chart.ToMaxDate);
            Assert.Equal(today, app.OnMain(() => chart.FromDate));
            Assert.Equal(today, app.OnMain(() => chart.ToDate));

            // a To date before From pulls From along (a day with no history), a From after To pulls To
            string yesterday = DateTime.Parse(today, System.Globalization.CultureInfo.InvariantCulture).AddDays(-1).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            app.OnMain(() => chart.ToDate = yesterday);
            Assert.Equal(yesterday, app.OnMain(() => chart.FromDate));
            // Yesterday has no history, so the chart becomes empty.
            Assert.Empty(app.OnMain(() => chart.Temperatures));
            app.OnMain(() => chart.FromDate = today);
            Assert.Equal(today, app.OnMain(() => chart.ToDate));
            // Back on today, the chart again holds every entry of the history.
            Assert.Equal(history.Count, app.OnMain(() => chart.Temperatures.Count));
        }

        [Fact]
        public async Task HistoryChart_ReloadWhenTheCloudNoLongerHasTheDevice_AlertsAndEmptiesTheChart()
        {
            await using var app = await StartAsync();
            var program = await OpenProgramAsync(app);
            var chart = await OpenChartAsync(app, program);
            await app.WaitUntil(() => chart.Temperatures?.Count > 0, "the chart");

            // the device is given up from another phone
            await Manager.Instance.DisassocGatewayAsyncGalrelia(new ApiService.Models.ApiGateway { mac_address = MAC, type = e_DevId.GIW01MR_CHRONO, number = 1 }, app.Account.idToken, app.Account.refreshToken);
            app.Tap(chart.ReloadCommand);
            var alert = app.NextDialog();
            // The alert's text must be language string 4135.
            Assert.Equal(MITEVEX.Lang.Core.LanguageManager.Instance[4135], alert.Message);
            alert.Tap(alert.Buttons[0]);
            // After the alert is dismissed, the chart is left empty and its progress indicator
            // stops.
            await app.WaitUntil(() => chart.Temperatures.Count == 0 && !chart.ProgressIsRunning, "the empty chart");
        }
    }
}
