/*
 * Drives the program page for one device, which may be a programmable switch, a programmable
 * thermostat or a Beagle unit; runtime type checks on the device given to Prepare pick every
 * behavior. The lifecycle overrides subscribe to device messages and refresh the bindings through
 * CheckProperties. When the page appears again, they compare the weekly program held in
 * WeeklyProgVolatile with the device's own and queue an update if the two differ. Button commands
 * turn user actions into GatewayCommand objects queued on the device. Two background loops repeat
 * setpoint changes while an arrow is held and blink the boost countdown, and each stops when the
 * flag it polls is cleared.
 */
using ZALRAVEL.DataModels;
using ZALRAVEL.Functions;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.Functions.Prefs;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;
using Xamarin.Forms;
using ZALRAVEL.Resources;
using System.Diagnostics;
using ApiService.Utility;
using ZALRAVEL.Services;
using System.Collections.ObjectModel;

namespace ZALRAVEL.ViewModels
{
    /// <summary>
    /// Holds one device in _Device, and nearly every member reads it, so Prepare must run before
    /// any view lifecycle method or binding is evaluated.
    /// </summary>
    public class DeviceProgramViewModel : BaseContentViewModel<DeviceIot>
    {
        #region members
        DeviceIot _Device;

        bool _DeviceDisconnected;
        bool _PageIsOpaque;
        /// <summary>
        /// _GetTemporaryIsOnStatus and _TemporaryIsOnStatus together form a one-shot override that
        /// DeviceItemIsOn returns in place of the device's own IsOn.
        /// </summary>
        bool _GetTemporaryIsOnStatus;
        bool _TemporaryIsOnStatus;
        /// <summary>
        /// _EditingSetpoint is true while an arrow is held; it blocks a second press and keeps
        /// PressionLengthCounter looping.
        /// </summary>
        bool _EditingSetpoint;
        /// <summary>
        /// Chooses raise or reduce commands inside PressionLengthCounter.
        /// </summary>
        bool _IncreasingSetpoint;
        /// <summary>
        /// Grows by one on each accepted press; a running loop quits once the id it captured no
        /// longer matches this field.
        /// </summary>
        int _PressId;
        /// <summary>
        /// Times the current press so the loop can switch to fast mode after a long hold.
        /// </summary>
        Stopwatch _StartEditing;
        string _FunctionModeCountdown;
        /// <summary>
        /// True while FunctionBlinkingControl loops; clearing it ends that loop at its next check
        /// and lets a new one start.
        /// </summary>
        bool _CountdownBlinking;
        bool _CountdownBlinked;
        /// <summary>
        /// Holds the bound impulse duration after it has been clamped to 1..240 by
        /// ImpulseDurationControl.
        /// </summary>
        int _ImpulseDurationInput;
        bool _ImpulseIncreaseEnable;
        bool _ImpulseDecreaseEnable;
        string _LeftButtonLabel;
        /// <summary>
        /// _LeftButtonIcon and _RightButtonIcon cache the last icon computed by their getters; the
        /// visibility flags and the button commands read these caches rather than recomputing.
        /// </summary>
        string _LeftButtonIcon;
        string _RightButtonLabel;
        string _RightButtonIcon;
        #endregion


        #region constructor
        /// <summary>
        /// Besides passing the services and a fixed tag to the base class, only the loop state is
        /// set up here.
        /// </summary>
        public DeviceProgramViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, IPrefService prefs, IUIDialog uiDialog) : base(logProvider, navigation, messenger, prefs, uiDialog, "PROG")
        {
            // Both loop flags start false, so no background loop runs before the page appears.
            _CountdownBlinking = false;
            _EditingSetpoint = false;
            // A new Stopwatch is idle, so IsRunning stays false until an arrow press restarts it,
            // and FastMode depends on IsRunning.
            _StartEditing = new Stopwatch();
            _StartEditing.Stop();
        }

        /// <summary>
        /// Save the device in a variable
        /// </summary>
        /// <param name="device"></param>
        public override void Prepare(DeviceIot device)
        {
            // Clearing the volatile week here means any non-null WeeklyProgVolatile that
            // ViewAppeared later finds was assigned after this page was prepared; Beagle devices
            // have no volatile week to clear.
            _Device = device;
            if (DeviceIsThermostatProg)
                ThermostatProgItem.WeeklyProgVolatile = null;
            else if (DeviceIsSwitchProg)
                SwitchProgItem.WeeklyProgVolatile = null;
        }
        #endregion






        #region view volatile method
        /// <summary>
        /// set the header with device name and settings button
        /// </summary>
        public override void ViewAppearing()
        {
            try
            {
                base.ViewAppearing();

                // Subscribes DeviceChanged, keyed by this instance's string, so redraw and phase
                // messages refresh the page from now on.
                SubscribeOnMainThread<MessageDeviceChanged>(DeviceChanged, this.ToString(), false);

                // PrimaryCommand below handles taps on this icon by opening the type-specific
                // settings page.
                NavigationBarPrimaryIcon = "settings_icon";
                NavigationBarSecondaryText = _Device.Name;

                // When the device is connected and the tutorial preference reads true, only the
                // tutorial popup is shown and the normal refresh in the else branch is skipped for
                // this appearance.
                if (!IotUtility.DeviceIsNotConnected(_Device.Phase) && _Prefs.Get<APP_TUTORIAL_THERMO>(true))
                {
                    ShowTutorialPopup(this);
                }
                else
                {
                    // Reopening the page drops any half-chosen boost, because
                    // TemporaryFunctionSetting is local page state and not device state.
                    TemporaryFunctionSetting = false;
                    // For a switch, the impulse duration picker starts from the device's stored
                    // seconds, clamped to 1..240 and pushed back into the local countdown by
                    // ImpulseDurationControl.
                    if (DeviceIsSwitchProg)
                        ImpulseDurationInput = ImpulseDurationControl(SwitchProgItem.ImpulseDurationSeconds);
                    CheckProperties();
                }
            }
            catch (Exception ex)
            {
                TPROGVM_E("appearing error", ex, nameof(ViewAppearing));
            }
        }

        /// <summary>
        /// check if the weekprog on device is different from this
        /// </summary>
        public override void ViewAppeared()
        {
            try
            {
                // The blink loop starts only when boost is on and no loop is already running, so
                // returning to the page resumes the countdown display without doubling it.
                base.ViewAppeared();
                //boost countdown now managed by device, if countdown end by server graphic needed is updated
                if (DeviceIsThermostatProg)
                    if (!_CountdownBlinking && ThermostatProgItem.BoostMode)
                        Task.Run(FunctionBlinkingControl).ConfigureAwait(false);

                // The volatile week stays null unless something assigned it after Prepare cleared
                // it; null means nothing is compared and no command is sent.
                ProgWeek progWeekUpdated = null;
                if (DeviceIsThermostatProg)
                    progWeekUpdated = ThermostatProgItem.WeeklyProgVolatile;
                else if (DeviceIsSwitchProg)
                    progWeekUpdated = SwitchProgItem.WeeklyProgVolatile;

                if (progWeekUpdated != null)
                {
                    #region schedule check
                    bool weeklyChanged = false;
                    if (DeviceIsThermostatProg)
                    {
                        // The edited week's own SummerMode picks which season's setpoints and
                        // stored schedule it is compared with, so a winter edit is never checked
                        // against summer data.
                        bool summerMode = progWeekUpdated.SummerMode;
                        // spWin receives the economy setpoint and spSum the comfort setpoint of
                        // the selected season: CoolEconomy and CoolComfort in summer mode,
                        // WarmEconomy and WarmComfort otherwise.
                        short spWin = summerMode ? ThermostatProgItem.SetPointParam(e_SetpointLevel.CoolEconomy) : ThermostatProgItem.SetPointParam(e_SetpointLevel.WarmEconomy);
                        short spSum = summerMode ? ThermostatProgItem.SetPointParam(e_SetpointLevel.CoolComfort) : ThermostatProgItem.SetPointParam(e_SetpointLevel.WarmComfort);
                        // The stored weekly program for the same season is serialized with the
                        // device id, as the edited week is in the branch below.
                        byte[] weeklyFromDict = (summerMode ? ThermostatProgItem.WeeklyProgParam(e_SummerWinterMode.Summer) : ThermostatProgItem.WeeklyProgParam(e_SummerWinterMode.Winter)).
                                ScheduleToArray(_Device.DevId);

                        // The setpoints are passed in with the stored schedule bytes; a false
                        // result marks the week as changed.
                        if (!IotUtility.ThermostatProgWeekCompare(_Device.DevId, progWeekUpdated, spWin, spSum, weeklyFromDict))
                        {
                            byte[] newSchedule = progWeekUpdated.ScheduleToArray(_Device.DevId);
                            // Both the new and the old schedule are logged, as Base64 in the
                            // message and as raw bytes alongside, before the change is flagged.
                            TPROGVM_DS("Weekly changed. Mode = " + (summerMode ? "SUMMER" : "WINTER") +
                                " New schedule=[" + Convert.ToBase64String(newSchedule) + "]", newSchedule);
                            TPROGVM_DS("Weekly was [" + Convert.ToBase64String(weeklyFromDict) + "]", weeklyFromDict);
                            weeklyChanged = true;
                        }
                    }
                    else if (DeviceIsSwitchProg)
                    {
                        // Switches compare schedule bytes only, against WeeklyProg rather than a
                        // per-season parameter, and no setpoints take part.
                        byte[] weeklyFromDict = SwitchProgItem.WeeklyProg.ScheduleToArray(_Device.DevId);
                        byte[] newSchedule = progWeekUpdated.ScheduleToArray(_Device.DevId);
                        if (!ApiTimeUtility.SchedulesAreEqual(weeklyFromDict, newSchedule))
                        {
                            TPROGVM_DS("Weekly changed. New schedule=[" + Convert.ToBase64String(newSchedule) + "]", newSchedule);
                            TPROGVM_DS("Weekly was [" + Convert.ToBase64String(weeklyFromDict) + "]", weeklyFromDict);
                            weeklyChanged = true;
                        }
                    }


                    // At most one update is queued per appearance, carrying the whole edited week.
                    if (weeklyChanged)
                    {
                        //send new weekly toservice
                        _Device.Enqueue(new GatewayCommand(e_CommandType.UpdateWeeklyAndSetpoint, _Device, progWeekUpdated));
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                TPROGVM_E("appeared error", ex, nameof(ViewAppeared));
            }
        }

        /// <summary>
        /// unsubscribe device channel
        /// </summary>
        public override void ViewDisappearing()
        {
            try
            {
                // Clearing both loop flags lets FunctionBlinkingControl and PressionLengthCounter
                // exit at their next check instead of running on after the page is gone; stopping
                // the stopwatch also rules out fast mode.
                base.ViewDisappearing();
                _CountdownBlinking = false;
                _EditingSetpoint = false;
                _StartEditing.Stop();
                _Device.ExecuteNow("DeviceProgramVM.Disappearing");

            }
            catch (Exception ex)
            {
                TPROGVM_E("disappearing error", ex, nameof(ViewDisappearing));
            }
        }
        #endregion









        /// <summary>
        /// Runs the same disconnect and opacity logic as the PhaseChanged branch of DeviceChanged,
        /// but on session stage changes; keep the two in step when editing either.
        /// </summary>
        protected override void SessionChanged(SessionStageChanged msg)
        {
            try
            {
                base.SessionChanged(msg);
                // DeviceIsDisconnected and DeviceIsNotConnected are separate checks: the first
                // decides whether the paused message is set, and the second, together with
                // SessionPaused, dims the page.
                DeviceDisconnected = IotUtility.DeviceIsDisconnected(_Device.Phase);
                if (DeviceDisconnected)
                    SessionPausedMsg = string.Format(LanguageManager.Instance[4111], Environment.NewLine);
                PageIsOpaque = SessionPaused || IotUtility.DeviceIsNotConnected(_Device.Phase);
            }
            catch (Exception ex)
            {
                TPROGVM_E("session changed", ex, nameof(SessionChanged));
            }
        }

        protected override void PrimaryCommand()
        {
            SettingsPage();
        }


        #region device channel
        /// <summary>
        /// pass correctly cast device, it exists if this logic is reached
        /// </summary>
        public SwitchProgGS001M SwitchProgItem
        {
            // The as casts yield null for other device types, so callers check DeviceIsSwitchProg
            // or DeviceIsThermostatProg first; ImpulseDurationControl uses a null-conditional call
            // instead.
            get => _Device as SwitchProgGS001M;
        }
        public ThermostatProg ThermostatProgItem
        {
            get => _Device as ThermostatProg;
        }
        public BeagleGDMBX1R BeagleItem
        {
            get => _Device as BeagleGDMBX1R;
        }
        /// <summary>
        /// These three type checks choose every branch in the page; a device matching none of them
        /// gets no mode, an empty mode text and no side buttons.
        /// </summary>
        public bool DeviceIsSwitchProg
        {
            get => _Device is SwitchProgGS001M;
        }
        public bool DeviceIsThermostatProg
        {
            get => _Device is ThermostatProg;
        }
        public bool DeviceIsBeagle
        {
            get => _Device is BeagleGDMBX1R;
        }
        public bool DeviceDisconnected
        {
            get => _DeviceDisconnected;
            set => SetProperty(ref _DeviceDisconnected, value);
        }
        public bool PageIsOpaque
        {
            get => _PageIsOpaque;
            set
            {
                // SetProperty returns false for an equal value, so the dependent opacity
                // properties are raised only on a real change.
                if (SetProperty(ref _PageIsOpaque, value))
                {
                    RaisePropertyChanged(() => SectionIsOpaque);
                    RaisePropertyChanged(() => SectionIsOpaqueAndThermoNotDefrost);
                }
            }
        }
        #endregion

        #region device mode
        /// <summary>
        /// The three mode flags are mutually exclusive and cover every state for both device kinds.
        /// For a thermostat, TemporaryFunctionSetting or BoostMode means temporary, and otherwise
        /// FunctioningScheduled picks program or manual; for a switch, FunctioningImpulse takes the
        /// temporary role. Example: a scheduled thermostat with boost off but
        /// TemporaryFunctionSetting true reports temporary only.
        /// </summary>
        public bool ProgramModeIsOn
        {
            get => ((DeviceIsThermostatProg && ThermostatProgItem.FunctioningScheduled && !TemporaryFunctionSetting && !ThermostatProgItem.BoostMode) ||
                    (DeviceIsSwitchProg && SwitchProgItem.FunctioningScheduled && !SwitchProgItem.FunctioningImpulse));
        }
        /// <summary>
        /// Beagle devices report manual mode whatever their state.
        /// </summary>
        public bool ManualModeIsOn
        {
            get => (((DeviceIsThermostatProg && !ThermostatProgItem.FunctioningScheduled && !TemporaryFunctionSetting && !ThermostatProgItem.BoostMode) ||
                    (DeviceIsSwitchProg && !SwitchProgItem.FunctioningScheduled && !SwitchProgItem.FunctioningImpulse)) || 
                    DeviceIsBeagle);
        }
        public bool TemporaryFunctionIsOn
        {
            get => ((DeviceIsThermostatProg && (TemporaryFunctionSetting || ThermostatProgItem.BoostMode)) ||
                    (DeviceIsSwitchProg && SwitchProgItem.FunctioningImpulse));
        }
        #endregion
        #region property on page in popup
        /// <summary>
        /// Purely local: RightButton sets it to show the boost duration choice before any command
        /// is sent, and StopTemporaryFunction or a new appearance clears it.
        /// </summary>
        public bool TemporaryFunctionSetting
        {
            get;
            set;
        }
        /// <summary>
        /// getter directly fromdevice if not button clicked, on toggled status shown immediatly
        /// </summary>
        public bool DeviceItemIsOn
        {
            // The first read after the setter returns the pending value and clears the flag, so
            // later reads fall back to the device's IsOn. Any getter that reads this property,
            // such as CenterButtonIcon, can consume that one-shot value. Example: the device is
            // off and the user toggles on; the next read gives true, and the reads after it give
            // the device's value until the device reports on.
            get
            {
                if (_GetTemporaryIsOnStatus)
                {
                    _GetTemporaryIsOnStatus = false;
                    return _TemporaryIsOnStatus;
                }
                return _Device.IsOn;
            }
            set
            {
                // Writing the value the device already has does nothing, so no duplicate on/off
                // command is queued.
                if (_Device.IsOn != value)
                {
                    _GetTemporaryIsOnStatus = true;
                    _TemporaryIsOnStatus = value;
                    // Raising before the command is queued lets the toggle show the new state at
                    // once instead of snapping back to the device's old value.
                    RaisePropertyChanged(() => DeviceItemIsOn);
                    TurnOnOffDevice(value);
                }
            }
        }
        public string DeviceModeToString
        {
            get {
                // Exactly one mode flag holds for thermostats and switches, and Beagle devices
                // always read manual, so the empty string is reached only for other device types.
                if (ProgramModeIsOn)
                    return LanguageManager.Instance[4195];
                else if (ManualModeIsOn)
                    return LanguageManager.Instance[4196];
                else if (TemporaryFunctionIsOn)
                {
                    if (DeviceIsSwitchProg)
                        return LanguageManager.Instance[4029]; //impulse
                    else
                        return LanguageManager.Instance[4046]; //temp
                }
                else
                    return "";
            }
        }
        public bool ChartsSupported
        {
            get => ApiUtility.DeviceSupportCharts(_Device.DevId);
        }
        /// <summary>
        /// indicator map to 24 hours with 48 sectors (considering slot 30 mins)
        /// </summary>
        public Rectangle TimeIndicatorBounds
        {
            // X is the current slot divided by the last slot index, giving a 0..1 position. With
            // the 48 half-hour slots the summary describes, slot 0 maps to 0, slot 24 (noon) to
            // about 0.51 and slot 47 to 1; Y is 0.5 and the height is 1.
            get => new Rectangle((Convert.ToSingle(ApiTimeUtility.CurrentSlot(_Device.Now)) / Convert.ToSingle(ApiTimeUtility.TIME_SLOT_NUM - 1)), 0.5, AbsoluteLayout.AutoSize, 1);
        }
        public ObservableCollection<ProgSlotAbstract> TimeSlotSource //left to right from minute 0 to 1440
        { //switch has setpoint on this day, thermostat configurable and in scheduled
            get
            {
                // Today's slots come from the weekly program only when FunctioningScheduled is
                // true; otherwise the bar gets a new empty collection.
                if (DeviceIsThermostatProg && ThermostatProgItem.FunctioningScheduled)
                    return ThermostatProgItem.WeeklyProg.GetDay(ApiTimeUtility.CurrentDay(_Device.Now)).DayScheduleAbstract;
                else if (DeviceIsSwitchProg && SwitchProgItem.FunctioningScheduled)
                    return SwitchProgItem.WeeklyProg.GetDay(ApiTimeUtility.CurrentDay(_Device.Now)).DayScheduleAbstract;
                else
                    return new ObservableCollection<ProgSlotAbstract>();
            }
        }
        public string Timer00
        {
            get => TimeUtility.HourToString(0, _Device.TimeFormat);
        }
        /// <summary>
        /// Three-hour labels appear only with a 24-hour time format; in 12-hour format they are
        /// empty, leaving labels at 0, 6, 12, 18 and the end.
        /// </summary>
        public string Timer03
        {
            get => TimeUtility.TimeHourFormat24h(_Device.TimeFormat) ? TimeUtility.HourToString(3, _Device.TimeFormat) : "";
        }
        public string Timer06
        {
            get => TimeUtility.HourToString(6, _Device.TimeFormat);
        }
        public string Timer09
        {
            get => TimeUtility.TimeHourFormat24h(_Device.TimeFormat) ? TimeUtility.HourToString(9, _Device.TimeFormat) : "";
        }
        public string Timer12
        {
            get => TimeUtility.HourToString(12, _Device.TimeFormat);
        }
        public string Timer15
        {
            get => TimeUtility.TimeHourFormat24h(_Device.TimeFormat) ? TimeUtility.HourToString(15, _Device.TimeFormat) : "";
        }
        public string Timer18
        {
            get => TimeUtility.HourToString(18, _Device.TimeFormat);
        }
        public string Timer21
        {
            get => TimeUtility.TimeHourFormat24h(_Device.TimeFormat) ? TimeUtility.HourToString(21, _Device.TimeFormat) : "";
        }
        public string Timer24
        { //last = 24
            // The end label formats hour 0, so the right edge shows midnight in the same format as
            // the left edge.
            get => TimeUtility.HourToString(0, _Device.TimeFormat);
        }
        public bool SectionIsOpaque
        {
            // The section dims when the page is opaque or the thermostat is off or defrosting; the
            // variant below leaves out defrost so that the defrost state alone does not dim it.
            get => PageIsOpaque || (DeviceIsThermostatProg && (!ThermostatProgItem.IsOn || ThermostatProgItem.DefrostIsOn));
        }
        public bool SectionIsOpaqueAndThermoNotDefrost
        { //show defroststr
            get => PageIsOpaque || (DeviceIsThermostatProg && !ThermostatProgItem.IsOn);
        }
        //inverting mode, view settpoint instead of temperature
        public bool InvertingMode
        {
            // Inverting applies only to a long edit in the Editing phase; the large number then
            // shows the setpoint and the detail line shows the measured value.
            get => (_Device.Phase == e_GatewayPhase.Editing && _Device.GatewayLongEditing);
        }
        public string EditSensorValueInteger
        {
            get
            {
                if (DeviceIsThermostatProg)
                {
                    // In scheduled operation the measured value is shown even during a long edit;
                    // inversion is honored only when the thermostat is not scheduled.
                    if (ThermostatProgItem.FunctioningScheduled || !InvertingMode)
                        return ThermostatProgItem.ValueInteger;
                    else
                        return ThermostatProgItem.SetpointValueInteger;
                }
                else return "";
            }
        }
        public string EditSensorValueDecimal
        {
            get
            {
                if (DeviceIsThermostatProg)
                {
                    if (ThermostatProgItem.FunctioningScheduled || !InvertingMode)
                        return ThermostatProgItem.ValueDecimal;
                    else
                        return ThermostatProgItem.SetpointValueDecimal;
                }
                else return "";
            }
        }
        public string EditSensorValueDetail
        {
            get
            {
                if (DeviceIsThermostatProg)
                {
                    // The defrost text takes precedence over both value layouts.
                    if (ThermostatProgItem.DefrostModeIsOn)
                        return ThermostatProgItem.DefrostModeToStr;
                    else if (ThermostatProgItem.FunctioningScheduled || !InvertingMode)
                        return LanguageManager.Instance[4011] + " " + ThermostatProgItem.SetpointValueToString;
                    else
                        return LanguageManager.Instance[4032] + " " + ThermostatProgItem.ValueToString;
                }
                else return "";
            }
        }
        public Color EditSensorColor
        {
            // The inverted display uses the device's secondary color and the normal display its
            // primary color; non-thermostats get transparent.
            get => DeviceIsThermostatProg ? (InvertingMode ? _Device.SecondaryColor : _Device.PrimaryColor) : Color.Transparent;
        }
        public bool BoilerIsOn
        {
            // A relay error hides the boiler indicator, and both flags read false while the
            // thermostat is off.
            get => (DeviceIsThermostatProg ? (ThermostatProgItem.IsOn && ThermostatProgItem.BoilerIsOn && !RemoteReleError) : false);
        }
        public bool RemoteReleError
        { //on error
            get => (DeviceIsThermostatProg ? (ThermostatProgItem.IsOn && (ThermostatProgItem.RemoteRele1Error || ThermostatProgItem.RemoteRele2Error)) : false);
        }
        public string FunctionModeCountdown
        {
            get => _FunctionModeCountdown;
            set => SetProperty(ref _FunctionModeCountdown, value);
        }
        public bool CountdownBlinked
        {
            get => _CountdownBlinked;
            set => SetProperty(ref _CountdownBlinked, value);
        }
        #endregion

        public string StopButtonText
        {
            get => LanguageManager.Instance[4218];
        }
        public string SwitchProgGatewayDetail
        {
            get => (DeviceIsSwitchProg ? (SwitchProgItem.GatewayName + " - " + SwitchProgItem.DevNumDetail) : "");
        }
        /// <summary>
        /// Written only by ImpulseDurationControl, which keeps it in 1..240, and sent with every
        /// switch ChangeFunctioning command on this page.
        /// </summary>
        public byte ImpulseDurationSecs
        {
            get;
            set;
        }
        public int ImpulseDurationInput
        {
            get => _ImpulseDurationInput;
            // Every written value passes through ImpulseDurationControl, so a bound entry of 500
            // is stored as 240 and 0 as 1, with the step-button flags updated to match.
            set => SetProperty(ref _ImpulseDurationInput, ImpulseDurationControl(value));
        }
        public bool ImpulseIncreaseEnable
        {
            get => _ImpulseIncreaseEnable;
            set => SetProperty(ref _ImpulseIncreaseEnable, value);
        }
        public bool ImpulseDecreaseEnable
        {
            get => _ImpulseDecreaseEnable;
            set => SetProperty(ref _ImpulseDecreaseEnable, value);
        }
        #region buttons
        /// <summary>
        /// special buttons for main page
        /// </summary>
        public bool LeftButtonVisible
        {
            // Reads the cached icon, so it is accurate only after LeftButtonIcon's getter has run;
            // CheckProperties raises LeftButtonIcon before LeftButtonVisible, which keeps that
            // order.
            get => !String.IsNullOrEmpty(_LeftButtonIcon);
        }
        public string LeftButtonIcon
        {
            get
            {
                // Switch: during an impulse, the button is hidden while the output is on and
                // offers the calendar while it is off. Otherwise a scheduled switch offers manual
                // and a manual one offers the calendar, so the button always switches to the other
                // mode.
                if (DeviceIsSwitchProg)
                {
                    if (SwitchProgItem.FunctioningImpulse)
                    { //impulse without consider on or off
                        if (!SwitchProgItem.IsOn)
                            _LeftButtonIcon = AppDictionary.TryGetResource<string>("CalendarButton");
                        else
                            _LeftButtonIcon = ""; //nothing when is functioning
                    }
                    else if (SwitchProgItem.FunctioningScheduled)
                        _LeftButtonIcon = AppDictionary.TryGetResource<string>("ManualButton");
                    else
                        _LeftButtonIcon = AppDictionary.TryGetResource<string>("CalendarButton");
                }
                else if (DeviceIsThermostatProg)
                {
                    // Thermostat: a running boost or a pending boost choice hides the button;
                    // otherwise it switches between scheduled and manual the same way the switch
                    // does.
                    if (ThermostatProgItem.BoostMode || TemporaryFunctionSetting)
                        _LeftButtonIcon = ""; //nothing when is functioning
                    else if (ThermostatProgItem.FunctioningScheduled)
                        _LeftButtonIcon = AppDictionary.TryGetResource<string>("ManualButton");
                    else
                        _LeftButtonIcon = AppDictionary.TryGetResource<string>("CalendarButton");
                }
                else
                    _LeftButtonIcon = "";

                // The getter also sets LeftButtonLabel to match the icon; when the button is
                // hidden the old label stays in place.
                if (LeftButtonVisible)
                {
                    if (_LeftButtonIcon == AppDictionary.TryGetResource<string>("ManualButton"))
                        LeftButtonLabel = LanguageManager.Instance[4041];
                    else if (_LeftButtonIcon == AppDictionary.TryGetResource<string>("CalendarButton"))
                        LeftButtonLabel = LanguageManager.Instance[4052];
                }
                return _LeftButtonIcon;
            }
        }
        public string LeftButtonLabel
        {
            get => _LeftButtonLabel;
            set => SetProperty(ref _LeftButtonLabel, value);
        }
        public string CenterButtonIcon
        {
            // Reads DeviceItemIsOn, so right after a toggle it shows the pending state and uses up
            // that property's one-shot value.
            get => (DeviceIsThermostatProg ? (DeviceItemIsOn ? "on_button" : "off_button") : "");
        }
        public bool RightButtonVisible
        {
            get => !String.IsNullOrEmpty(_RightButtonIcon);
        }
        public string RightButtonIcon
        {
            get
            {
                if (DeviceIsSwitchProg)
                {
                    // Switch: during an impulse the right button returns to manual while the
                    // output is off and is hidden while it is on; outside an impulse it offers
                    // impulse mode.
                    if (SwitchProgItem.FunctioningImpulse)
                    { //impulse without consider on or off
                        if (!SwitchProgItem.IsOn)
                            _RightButtonIcon = AppDictionary.TryGetResource<string>("ManualButton");
                        else
                            _RightButtonIcon = ""; //nothing when is functioning
                    }
                    else _RightButtonIcon = AppDictionary.TryGetResource<string>("ImpulseButton");
                }
                else if (DeviceIsThermostatProg)
                {
                    // Thermostat: boost is offered unless a boost is running or its duration
                    // choice is already showing.
                    if (ThermostatProgItem.BoostMode || TemporaryFunctionSetting)
                        _RightButtonIcon = ""; //nothing when is functioning
                    else _RightButtonIcon = AppDictionary.TryGetResource<string>("BoostButton");
                }
                else
                    _RightButtonIcon = "";

                // As on the left, the label is derived from the icon, here from one of three
                // icons.
                if (RightButtonVisible)
                {
                    if (_RightButtonIcon == AppDictionary.TryGetResource<string>("ManualButton"))
                        RightButtonLabel = LanguageManager.Instance[4041];
                    else if (_RightButtonIcon == AppDictionary.TryGetResource<string>("BoostButton"))
                        RightButtonLabel = LanguageManager.Instance[4051];
                    else if (_RightButtonIcon == AppDictionary.TryGetResource<string>("ImpulseButton"))
                        RightButtonLabel = LanguageManager.Instance[4189];
                }
                return _RightButtonIcon;
            }
        }
        public string RightButtonLabel
        {
            get => _RightButtonLabel;
            set => SetProperty(ref _RightButtonLabel, value);
        }
        /// <summary>
        /// button command for keyboard page
        /// </summary>
        public ICommand ProgrammDayCommand
        {
            // Each command getter builds a new Command on every read and sets no CanExecute, so
            // the handlers check the device type and button state themselves.
            get => new Command(ProgrammDay);
        }
        public ICommand LeftButtonCommand
        {
            get => new Command(LeftButton);
        }
        public ICommand CenterButtonCommand
        {
            get => new Command(CenterButton);
        }
        public ICommand RightButtonCommand
        {
            get => new Command(RightButton);
        }
        public ICommand HistoryChartCommand
        {
            get => new Command(HistoryChart);
        }
        public ICommand PressedUpArrowCommand
        {
            get => new Command(PressedUpArrow);
        }
        public ICommand ReleasedUpArrowCommand
        {
            get => new Command(ReleasedUpArrow);
        }
        public ICommand PressedDownArrowCommand
        {
            get => new Command(PressedDownArrow);
        }
        public ICommand ReleasedDownArrowCommand
        {
            get => new Command(ReleasedDownArrow);
        }
        public ICommand LeftBoostButtonCommand
        {
            // The three boost buttons differ only in the value passed to StartBoostButton: 30, 60
            // or 90.
            get => new Command(() => StartBoostButton(30));
        }
        public ICommand CenterBoostButtonCommand
        {
            get => new Command(() => StartBoostButton(60));
        }
        public ICommand RightBoostButtonCommand
        {
            get => new Command(() => StartBoostButton(90));
        }
        public ICommand StartImpulseCommand
        {
            get => new Command(StartImpulse);
        }
        public ICommand IncreaseImpulseDurationCommand
        {
            get => new Command(IncreaseImpulseDuration);
        }
        public ICommand DecreaseImpulseDurationCommand
        {
            get => new Command(DecreaseImpulseDuration);
        }
        public ICommand StopTemporaryFunctionCommand
        {
            get => new Command(StopTemporaryFunction);
        }
        #endregion

        #region message callback
        void DeviceChanged(MessageDeviceChanged msg)
        {
            try
            {
                // Phase changes update the connection state and the opacity the same way
                // SessionChanged does.
                if (msg.GatewayEvent == e_GatewayEvent.PhaseChanged)
                {
                    DeviceDisconnected = IotUtility.DeviceIsDisconnected(_Device.Phase);
                    if (DeviceDisconnected)
                        SessionPausedMsg = string.Format(LanguageManager.Instance[4111], Environment.NewLine);
                    PageIsOpaque = SessionPaused || IotUtility.DeviceIsNotConnected(_Device.Phase);
                }
                // Redraw and phase events both trigger a full property refresh; other events are
                // ignored.
                if (msg.GatewayEvent == e_GatewayEvent.DeviceRedraw || msg.GatewayEvent == e_GatewayEvent.PhaseChanged)
                    CheckProperties();
            }
            catch (Exception ex)
            {
                TPROGVM_E("gateway changed", ex, nameof(DeviceChanged));
            }
        }
        #endregion


        #region buttons
        /// <summary>
        /// navigate, on back check CheckProperties()
        /// </summary>
        void SettingsPage()
        {
            try
            {
                // Each device type opens its own settings page; a ThermostatProg that is neither
                // ThermostatProgGIW01MR nor ThermostatProgDTD opens nothing.
                if (DeviceIsSwitchProg)
                {
                    _NavigationService.Navigate<SwitchSettingsViewModel, SwitchProgGS001M>(SwitchProgItem);
                }
                else if (DeviceIsThermostatProg)
                {
                    if (ThermostatProgItem is ThermostatProgGIW01MR TPGIW01MR)
                        _NavigationService.Navigate<ThermostatGIWSettingsViewModel, ThermostatProgGIW01MR>(TPGIW01MR);
                    else if (ThermostatProgItem is ThermostatProgDTD TPDTD)
                        _NavigationService.Navigate<ThermostatDTDSettingsViewModel, ThermostatProgDTD>(TPDTD);
                }
                else if (DeviceIsBeagle)
                {
                    _NavigationService.Navigate<BeagleGDMSettingsViewModel, BeagleGDMBX1R>(BeagleItem);
                }
            }
            catch (Exception ex)
            {
                TPROGVM_E("go to settings page error", ex, nameof(SettingsPage));
            }
        }
        async void ProgrammDay()
        {
            try
            {
                await _NavigationService.Navigate<DeviceScheduleWeekViewModel, DeviceIot>(_Device);
            }
            catch (Exception ex)
            {
                TPROGVM_E("go to week schedule page error", ex, nameof(ProgrammDay));
            }
        }
        /// <summary>
        /// set back in auto or enter in auto
        /// </summary>
        void LeftButton()
        {
            try
            {
                // The action is chosen by comparing the cached icon with dictionary resources, so
                // it relies on LeftButtonIcon having been evaluated for the current state; a
                // mismatch throws and is only logged.
                if (LeftButtonVisible)
                {
                    if (DeviceIsSwitchProg)
                    {
                        if (_LeftButtonIcon == AppDictionary.TryGetResource<string>("ManualButton"))
                        {
                            // Manual icon: leave the schedule, keeping the output's current on/off
                            // state and the chosen impulse duration.
                            SwitchProgItem.Enqueue(new GatewayCommand(e_CommandType.ChangeFunctioning, SwitchProgItem,
                                new SwitchProgFunctioningCommandData()
                                { ToOn = SwitchProgItem.IsOn, Scheduled = false, Impulsive = false, ImpulseDuration = ImpulseDurationSecs }));
                        }
                        else if (_LeftButtonIcon == AppDictionary.TryGetResource<string>("CalendarButton"))
                        {
                            // Calendar icon: return to the schedule, again keeping the current
                            // on/off state. This branch also ends an impulse whose output is off,
                            // because that state shows the calendar icon.
                            SwitchProgItem.Enqueue(new GatewayCommand(e_CommandType.ChangeFunctioning, SwitchProgItem,
                                new SwitchProgFunctioningCommandData()
                                { ToOn = SwitchProgItem.IsOn, Scheduled = true, Impulsive = false, ImpulseDuration = ImpulseDurationSecs }));
                        }
                        else throw new Exception("function not implemented, " + _LeftButtonIcon);
                    }
                    else if (DeviceIsThermostatProg)
                    {
                        if (_LeftButtonIcon == AppDictionary.TryGetResource<string>("ManualButton"))
                        {
                            // Thermostat commands carry only the target scheduled flag: false for
                            // manual, true for the calendar.
                            ThermostatProgItem.Enqueue(new GatewayCommand(e_CommandType.ChangeFunctioning, ThermostatProgItem, false));
                        }
                        else if (_LeftButtonIcon == AppDictionary.TryGetResource<string>("CalendarButton"))
                        {
                            ThermostatProgItem.Enqueue(new GatewayCommand(e_CommandType.ChangeFunctioning, ThermostatProgItem, true));
                        }
                        else throw new Exception("function not implemented, " + _LeftButtonIcon);
                    }
                }
                else throw new Exception("the button should not be visible");
            }
            catch (Exception ex)
            {
                TPROGVM_E("switch to manual/program mode error", ex, nameof(LeftButton));
            }
        }
        /// <summary>
        /// switch on of off
        /// </summary>
        void CenterButton()
        {
            try
            {
                // Only thermostats get a center button, and it queues the opposite of the device's
                // current IsOn.
                if (DeviceIsThermostatProg)
                    TurnOnOffDevice(!ThermostatProgItem.IsOn);
                else throw new Exception("the button should not be visible");
            }
            catch (Exception ex)
            {
                TPROGVM_E("switch device error", ex, nameof(CenterButton));
            }
        }
        /// <summary>
        /// manage left and right at the same time for switchprog
        /// </summary>
        /// <param name="toOn"></param>
        void TurnOnOffDevice(bool toOn)
        {
            try
            {
                if (DeviceIsSwitchProg)
                    SwitchProgItem.Enqueue(new GatewayCommand(e_CommandType.SwitchOnOffDevice, SwitchProgItem, toOn));
                else if (DeviceIsThermostatProg)
                    ThermostatProgItem.Enqueue(new GatewayCommand(e_CommandType.SwitchOnOffDevice, ThermostatProgItem, toOn));
                else if (DeviceIsBeagle)
                    TPROGVM_W("TODO beagle command", nameof(TurnOnOffDevice));
            }
            catch (Exception ex)
            {
                TPROGVM_E("switch device error", ex, nameof(TurnOnOffDevice));
            }
        }
        /// <summary>
        /// impulse activation
        /// </summary>
        void RightButton()
        {
            try
            {
                if (RightButtonVisible)
                {
                    if (DeviceIsSwitchProg)
                    {
                        if (_RightButtonIcon == AppDictionary.TryGetResource<string>("ManualButton"))
                        {
                            // Manual icon, shown during an impulse with the output off: leave both
                            // impulse and schedule with the output off.
                            SwitchProgItem.Enqueue(new GatewayCommand(e_CommandType.ChangeFunctioning, SwitchProgItem,
                                new SwitchProgFunctioningCommandData()
                                { ToOn = false, Scheduled = false, Impulsive = false, ImpulseDuration = ImpulseDurationSecs }));
                        }
                        else if (_RightButtonIcon == AppDictionary.TryGetResource<string>("ImpulseButton"))
                        {
                            // Impulse icon: enter impulse mode with the output still off;
                            // StartImpulse later turns it on for the chosen duration.
                            SwitchProgItem.Enqueue(new GatewayCommand(e_CommandType.ChangeFunctioning, SwitchProgItem,
                                new SwitchProgFunctioningCommandData()
                                { ToOn = false, Scheduled = false, Impulsive = true, ImpulseDuration = ImpulseDurationSecs }));
                        }
                        else throw new Exception("function not implemented, " + _RightButtonIcon);
                    }
                    else if (DeviceIsThermostatProg)
                    {
                        if (_RightButtonIcon == AppDictionary.TryGetResource<string>("BoostButton"))
                        {
                            // The boost button only switches the page to its boost duration
                            // choice; no command is sent until a boost duration button calls
                            // StartBoostButton.
                            TemporaryFunctionSetting = true;
                            CheckProperties();
                        }
                        else throw new Exception("function not implemented, " + _RightButtonIcon);
                    }
                }
                else throw new Exception("the button should not be visible");
            }
            catch (Exception ex)
            {
                TPROGVM_E("enter to temporary function page error", ex, nameof(RightButton));
            }
        }
        void HistoryChart()
        {
            try
            {
                // History exists only for thermostats; requests for switches and Beagle devices
                // are logged as errors and do not navigate.
                if (DeviceIsSwitchProg || DeviceIsBeagle)
                    TPROGVM_E("chart history not exist for " + _Device.DevId.ToString(), null, nameof(HistoryChart));
                else
                    _NavigationService.Navigate<DeviceHistoryChartViewModel, ThermostatProg>(ThermostatProgItem);
            }
            catch (Exception ex)
            {
                TPROGVM_E("go to history chart page error", ex, nameof(HistoryChart));
            }
        }
        /// <summary>
        /// counters for up/down buttons
        /// </summary>
        void PressedUpArrow()
        {
            try
            {
                // A second press while one is held is ignored, so only one loop runs per hold.
                if (!_EditingSetpoint)
                {
                    _EditingSetpoint = true;
                    _IncreasingSetpoint = true;
                    _StartEditing.Restart();
                    // The press id is captured by value, so the new loop can tell when a later
                    // press has replaced it.
                    var pressId = ++_PressId;
                    Task.Run(() => PressionLengthCounter(pressId)).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                TPROGVM_E("start raise error", ex, nameof(PressedUpArrow));
            }
        }
        void ReleasedUpArrow()
        {
            try
            {
                // Clearing the flag ends the loop; FastMode also checks IsRunning, so a stopped
                // stopwatch never reports fast mode.
                _EditingSetpoint = false;
                _StartEditing.Stop();
            }
            catch (Exception ex)
            {
                TPROGVM_E("end raise error", ex, nameof(ReleasedUpArrow));
            }
        }
        void PressedDownArrow()
        {
            try
            {
                if (!_EditingSetpoint)
                {
                    _EditingSetpoint = true;
                    _IncreasingSetpoint = false;
                    _StartEditing.Restart();
                    var pressId = ++_PressId;
                    Task.Run(() => PressionLengthCounter(pressId)).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                TPROGVM_E("start decrease error", ex, nameof(PressedDownArrow));
            }
        }
        void ReleasedDownArrow()
        {
            try
            {
                _EditingSetpoint = false;
                _StartEditing.Stop();
            }
            catch (Exception ex)
            {
                TPROGVM_E("end decrease error", ex, nameof(ReleasedDownArrow));
            }
        }
        /// <summary>
        /// Queues one raise or reduce command about every 250 ms while the arrow is held. Once the
        /// press has lasted longer than TimeUtility.START_FAST_MODE milliseconds, each command
        /// carries FastMode true. Example: a one-second hold sends about four commands.
        /// </summary>
        void PressionLengthCounter(int pressId)
        { //for a fast change of setpoint, raised in thermostat range value
            try
            {
                // Releasing an arrow clears _EditingSetpoint, which ends this loop within one 250
                // ms cycle; a newer press ends it too, as its own loop takes over.
                while (_EditingSetpoint && pressId == _PressId)
                {
                    try
                    {
                        var FastMode = _StartEditing.IsRunning && (_StartEditing.ElapsedMilliseconds) > TimeUtility.START_FAST_MODE;
                        if (_IncreasingSetpoint)
                            _Device.Enqueue(new GatewayCommand(e_CommandType.RaiseTemp, _Device, FastMode));
                        else
                            _Device.Enqueue(new GatewayCommand(e_CommandType.ReduceTemp, _Device, FastMode));
                        // Thread.Sleep blocks a pool thread, not the UI thread, because the press
                        // handlers start this loop with Task.Run.
                        Thread.Sleep(250);
                    }
                    catch (Exception ex)
                    {
                        // An error in one cycle is logged without ending the hold.
                        TPROGVM_E("counter error", ex, nameof(PressionLengthCounter));
                    }
                }
            }
            catch (Exception ex)
            {
                TPROGVM_E("pression counter error", ex, nameof(PressionLengthCounter));
            }
        }
        /// <summary>
        /// put thermostat in boost mode
        /// </summary>
        /// <param name="boostCountdown"></param>
        void StartBoostButton(ushort boostCountdown)
        {
            try
            {
                // Any other device type only logs an error.
                if (DeviceIsThermostatProg)
                    //set thermostat in temporary mode for param minutes
                    ThermostatProgItem.Enqueue(new GatewayCommand(e_CommandType.ApplyBoost, ThermostatProgItem, boostCountdown));
                else
                    TPROGVM_E("start boost mode, device type error", null, nameof(StartBoostButton));
            }
            catch (Exception ex)
            {
                TPROGVM_E("start boost mode error", ex, nameof(StartBoostButton));
            }
        }
        /// <summary>
        /// refresh countdown text and blink it
        /// </summary>
        private async void FunctionBlinkingControl()
        {
            try
            {
                _CountdownBlinking = true;
                CountdownBlinked = true;
                // Loops once per second until the device leaves boost or _CountdownBlinking is
                // cleared, for example by ViewDisappearing.
                while (ThermostatProgItem.BoostMode && _CountdownBlinking)
                {
                    // PadLeft keeps at least two digits: 5 becomes "05", 45 stays "45" and 120
                    // stays "120".
                    FunctionModeCountdown = ThermostatProgItem.BoostCountdown.ToString().PadLeft(2, '0');
                    // Toggling on each pass makes the countdown blink with a one-second on/off
                    // rhythm.
                    CountdownBlinked = !CountdownBlinked;
                    await Task.Delay(1000);
                    TPROGVM_W("boost countdown ongoing", nameof(FunctionBlinkingControl));
                }
                // Leaves the countdown visible and frees the flag so a later boost can start a new
                // loop.
                _CountdownBlinking = false;
                CountdownBlinked = true;
            }
            catch (Exception ex)
            {
                // The same reset on failure keeps a failed loop from blocking later ones.
                _CountdownBlinking = false;
                CountdownBlinked = true;
                TPROGVM_E("boost countdown error", ex, nameof(FunctionBlinkingControl));
            }
        }
        /// <summary>
        /// set switchprog object to impulse mode for param secs
        /// </summary>
        void StartImpulse()
        {
            try
            {
                if (DeviceIsSwitchProg)
                {
                    // Turns the output on in impulse mode with the current duration, then starts
                    // the device object's local countdown, which ImpulseDurationControl seeded
                    // with the same seconds.
                    SwitchProgItem.Enqueue(new GatewayCommand(e_CommandType.ChangeFunctioning, SwitchProgItem,
                        new SwitchProgFunctioningCommandData() 
                        { ToOn = true, Scheduled = false, Impulsive = true, ImpulseDuration = ImpulseDurationSecs }));
                    SwitchProgItem.StartLocalImpulseCountdown(true);
                }
                else
                    TPROGVM_E("start impulse mode, device type error", null, nameof(StartImpulse));
            }
            catch (Exception ex)
            {
                TPROGVM_E("start impulse mode error", ex, nameof(StartImpulse));
            }
        }
        void IncreaseImpulseDuration()
        {
            try
            {
                // Steps from ImpulseDurationSecs, which stays in 1..240 once
                // ImpulseDurationControl has run, and the ImpulseDurationInput setter clamps the
                // result again. Example: 240 + 1 = 241 clamps back to 240 and disables increase.
                ImpulseDurationInput = ImpulseDurationControl((byte)(ImpulseDurationSecs + 1));
            }
            catch (Exception ex)
            {
                TPROGVM_E("increasing impulse duration error", ex, nameof(IncreaseImpulseDuration));
            }
        }
        void DecreaseImpulseDuration()
        {
            try
            {
                // Example: 2 - 1 = 1 reaches the lower bound and disables decrease; from 1 the
                // result 0 clamps back to 1.
                ImpulseDurationInput = ImpulseDurationControl((byte)(ImpulseDurationSecs - 1));
            }
            catch (Exception ex)
            {
                TPROGVM_E("decreasing impulse duration error", ex, nameof(DecreaseImpulseDuration));
            }
        }
        /// <summary>
        /// Clamps any duration to 1..240 seconds, sets both step-button flags and pushes the result
        /// into the switch's local countdown; the null-conditional call skips that step for other
        /// device types. Example: 17 stays 17 with both buttons enabled, and 300 becomes 240 with
        /// increase disabled.
        /// </summary>
        byte ImpulseDurationControl(int duration)
        {
            if (duration >= 240)
            {
                ImpulseDurationSecs = 240;
                ImpulseIncreaseEnable = false;
                ImpulseDecreaseEnable = true;
            }
            else if (duration <= 1)
            {
                ImpulseDurationSecs = 1;
                ImpulseIncreaseEnable = true;
                ImpulseDecreaseEnable = false;
            }
            else
            {
                ImpulseDurationSecs = (byte)duration;
                ImpulseIncreaseEnable = true;
                ImpulseDecreaseEnable = true;
            }
            SwitchProgItem?.SetLocalImpulseCountdown(ImpulseDurationSecs);
            return ImpulseDurationSecs;
        }
        /// <summary>
        /// switch to false impulsefunc
        /// </summary>
        void StopTemporaryFunction()
        {
            try
            {
                // Stopping a switch impulse keeps Impulsive true but turns the output off, the
                // state in which LeftButtonIcon offers the calendar and RightButtonIcon offers
                // manual.
                if (DeviceIsSwitchProg)
                {
                    //switch program
                    SwitchProgItem.Enqueue(new GatewayCommand(e_CommandType.ChangeFunctioning, SwitchProgItem,
                        new SwitchProgFunctioningCommandData()
                        { ToOn = false, Scheduled = false, Impulsive = true, ImpulseDuration = ImpulseDurationSecs }));
                    SwitchProgItem.StartLocalImpulseCountdown(false);
                }
                else if (DeviceIsThermostatProg)
                {
                    // A boost of zero ends the thermostat boost, and clearing
                    // TemporaryFunctionSetting also closes a pending boost choice. No refresh runs
                    // here, so the view updates on the next CheckProperties call.
                    ThermostatProgItem.Enqueue(new GatewayCommand(e_CommandType.ApplyBoost, ThermostatProgItem, (ushort)0)); //stop
                    TemporaryFunctionSetting = false;
                }
            }
            catch (Exception ex)
            {
                TPROGVM_E("stop boost/impulse error", ex, nameof(StopTemporaryFunction));
            }
        }
        #endregion

        #region functions
        /// <summary>
        /// assigns a new values to all of the observable properties on page load and update
        /// </summary>
        void CheckProperties()
        {
            // Order matters: LeftButtonIcon and RightButtonIcon are raised before their visibility
            // flags because their getters refresh the cached icons that those flags read.
            try
            {
                NavigationBarSecondaryText = _Device.Name;
                RaisePropertyChanged(() => Timer00);
                RaisePropertyChanged(() => Timer03);
                RaisePropertyChanged(() => Timer06);
                RaisePropertyChanged(() => Timer09);
                RaisePropertyChanged(() => Timer12);
                RaisePropertyChanged(() => Timer15);
                RaisePropertyChanged(() => Timer18);
                RaisePropertyChanged(() => Timer21);
                RaisePropertyChanged(() => Timer24);
                RaisePropertyChanged(() => ProgramModeIsOn);
                RaisePropertyChanged(() => ManualModeIsOn);
                RaisePropertyChanged(() => TemporaryFunctionIsOn);
                RaisePropertyChanged(() => DeviceModeToString);
                RaisePropertyChanged(() => TimeIndicatorBounds);
                RaisePropertyChanged(() => TimeSlotSource);
                RaisePropertyChanged(() => SectionIsOpaque);
                RaisePropertyChanged(() => SectionIsOpaqueAndThermoNotDefrost);
                // Type-specific properties are raised only for the matching device kind; all the
                // others are raised for every device.
                if (DeviceIsSwitchProg)
                {
                    RaisePropertyChanged(() => SwitchProgGatewayDetail);
                }
                else if (DeviceIsThermostatProg)
                {
                    RaisePropertyChanged(() => InvertingMode);
                    RaisePropertyChanged(() => EditSensorValueInteger);
                    RaisePropertyChanged(() => EditSensorValueDecimal);
                    RaisePropertyChanged(() => EditSensorValueDetail);
                    RaisePropertyChanged(() => EditSensorColor);
                    RaisePropertyChanged(() => RemoteReleError);
                    RaisePropertyChanged(() => BoilerIsOn);
                }
                RaisePropertyChanged(() => LeftButtonIcon);
                RaisePropertyChanged(() => LeftButtonVisible);
                RaisePropertyChanged(() => CenterButtonIcon);
                RaisePropertyChanged(() => RightButtonIcon);
                RaisePropertyChanged(() => RightButtonVisible);
                // Also restarts the blink loop when a boost runs with no loop active. For
                // thermostats this reads DeviceItemIsOn before that property is raised below, so a
                // pending toggle value is used up by this check rather than by the binding.
                if (DeviceIsThermostatProg && DeviceItemIsOn &&
                        ThermostatProgItem.BoostMode && !_CountdownBlinking)
                    Task.Run(FunctionBlinkingControl).ConfigureAwait(false);
                RaisePropertyChanged(() => DeviceItemIsOn);
            }
            catch (Exception ex)
            {
                TPROGVM_E("check properties error", ex);
            }
        }
        #endregion
        #region logging

        /// <summary>
        /// Each helper prefixes the calling member's name, supplied by CallerMemberName, and
        /// appends _Device.DMAC, which is empty when _Device is null; this one also passes the raw
        /// bytes to the logger.
        /// </summary>
        void TPROGVM_DS(string message, byte[] comm, [CallerMemberName] string caller = "TPROGVM_D")
        {
            Logger.DS(caller + ": " + message + " (device: " + (_Device?.DMAC) + ")", comm);
        }
        void TPROGVM_W(string message, [CallerMemberName] string caller = "TPROGVM_W")
        {
            Logger.W(caller + ": " + message + " (device: " + (_Device?.DMAC) + ")");
        }
        /// <summary>
        /// The exception is optional, so the same helper logs plain errors such as the device type
        /// mismatches in HistoryChart and StartBoostButton.
        /// </summary>
        void TPROGVM_E(string message, Exception ex = null, [CallerMemberName] string caller = "TPROGVM_E")
        {
            Logger.E(caller + ": " + message + " (device: " + (_Device?.DMAC) + ")", ex);
        }
        #endregion
    }
}
