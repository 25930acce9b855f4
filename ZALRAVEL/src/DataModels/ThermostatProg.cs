/*
 * Holds the app-side state of a programmable thermostat: room temperature, a table of setpoints
 * per level, a summer and a winter weekly schedule, and the boost, manual, defrost, relay,
 * language and unit flags. Each piece of state has a private setter that stores the value only
 * when it differs, raises change notifications for the bound properties, and returns whether
 * anything changed. The internal User* methods run the matching setter and, only when it reports a
 * change, record a command type through IsChangedForApiSet so the change can be sent. The public
 * Refresh* methods apply values that come from the device through the same setters without
 * recording any command. Display properties such as the icons, colours and formatted values are
 * computed on each read from this state and the current schedule slot.
 */
using ApiService.Models;
using ApiService.Models.DataStructs;
using ApiService.Utility;
using ZALRAVEL.Functions;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using ZALRAVEL.Resources;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MITEVEX.Utility.Core;
using MITEVEX.Lang.Core;
using Xamarin.Forms;

namespace ZALRAVEL.DataModels
{
    public class ThermostatProg : DeviceIot
    {
        /// <summary>
        /// Last temperature received, kept as the raw short from the constructor or RefreshValue;
        /// the Value* string properties format it through IotUtility using TemperatureUnit.
        /// </summary>
        protected short _Value;
        /// <summary>
        /// Setpoint table indexed by the byte value of an e_SetpointLevel. It has ten entries in
        /// the constructor's order; slot 4 starts at zero and RefreshParamSetpoints does not write
        /// it, while slots 8 and 9 hold the warm and cool manual setpoints.
        /// </summary>
        protected short[] _SetpointsParams;
        /// <summary>
        /// Boost time left in minutes; zero means no boost, which is how BoostMode is derived.
        /// </summary>
        private ushort _BoostCountdown;
        private bool _BoilerIsOn;
        private bool _TemperatureError;
        private bool _RemoteRele1IsOn;
        private bool _RemoteRele2IsOn;
        private bool _RemoteRele1Error;
        private bool _RemoteRele2Error;
        private e_DeviceLanguage _Language;
        private bool _FunctioningScheduled;
        private e_ThermostatManualMode _ManualMode;
        private e_SummerWinterMode _SummerWinterMode;
        /// <summary>
        /// Two weekly schedules, summer first and winter second. WeeklyProgParam reads the slot
        /// whose index is the byte value of the season, so this order has to agree with
        /// e_SummerWinterMode.
        /// </summary>
        private ProgWeek[] _WeeklyProg;
        private e_TempUnit _TempUnit;
        private bool _DefrostIsOn;

        /// <summary>
        /// Copies the device data into the fields. Any exception thrown while doing so falls back
        /// to winter mode, manual temporary operation, no defrost and two empty schedules, so the
        /// schedule array and mode fields always hold values afterwards.
        /// </summary>
        internal ThermostatProg(Gateway gateway, ApiGateway device, string group, string subgroup, string name, int timeZoneOffset,
            List<byte> activeDevices, bool isOn, e_TimeHourFormat timeFormat, e_DayOfWeek firstDay, ushort gatewayFwCpuVersion, ushort gatewayFwWifiVersion, ushort fwVersion,
            short temperature, bool boilerIsOn, bool tempError, short setpointWarmDefrost, short setpointWarmRedux, short setpointWarmMiddle, short setpointWarmComfort, short setpointCoolRedux, short setpointCoolMiddle, short setpointCoolComfort, short setpointWarmManual, short setpointCoolManual, ushort boostCountdownMinutes,
            e_SummerWinterMode summerWinter, bool scheduling, e_ThermostatManualMode manualMode, bool defrostIsOn, byte[] scheduleWeekSummer, byte[] scheduleWeekWinter,
            e_DeviceLanguage language, e_TempUnit tempUnit, bool rele1IsOn, bool rele2IsOn, bool rele1Error, bool rele2Error)
            : base(gateway, device, group, subgroup, name, timeZoneOffset, activeDevices, isOn, timeFormat, firstDay, gatewayFwCpuVersion, gatewayFwWifiVersion, fwVersion)
        {
            try
            {
                _Value = temperature;
                _SetpointsParams = new short[] { setpointWarmDefrost, setpointWarmRedux, setpointWarmMiddle, setpointWarmComfort, 0,
                                                 setpointCoolRedux, setpointCoolMiddle, setpointCoolComfort, setpointWarmManual, setpointCoolManual };
                _BoostCountdown = boostCountdownMinutes;
                _BoilerIsOn = boilerIsOn;
                _TemperatureError = tempError;
                _RemoteRele1IsOn = rele1IsOn;
                _RemoteRele2IsOn = rele2IsOn;
                _RemoteRele1Error = rele1Error;
                _RemoteRele2Error = rele2Error;
                _SummerWinterMode = summerWinter;
                _FunctioningScheduled = scheduling;
                _ManualMode = manualMode;
                _DefrostIsOn = defrostIsOn;
                _Language = language;
                _TempUnit = tempUnit;
                // The cool redux/middle/comfort setpoints go to the summer week and the warm ones
                // to the winter week, matching the summer-first order of _WeeklyProg.
                _WeeklyProg = new ProgWeek[] { new ProgWeek(this, scheduleWeekSummer, true, setpointCoolRedux, setpointCoolMiddle, setpointCoolComfort),
                                                new ProgWeek(this, scheduleWeekWinter, false, setpointWarmRedux, setpointWarmMiddle, setpointWarmComfort)};
            }
            catch (Exception ex)
            {
                _SummerWinterMode = e_SummerWinterMode.Winter;
                _FunctioningScheduled = false;
                _ManualMode = e_ThermostatManualMode.ManualTemporary;
                _DefrostIsOn = false;
                // Fallback schedules are zero-filled byte arrays with all three of their setpoints
                // at zero.
                _WeeklyProg = new ProgWeek[] { new ProgWeek(this, new byte[168], true, 0, 0, 0),
                                                new ProgWeek(this, new byte[168], false, 0, 0, 0)};
                // CallerMemberName fills the caller here, so the log line carries the
                // constructor's member name.
                TPROG_E("cnstr error", ex);
            }

            // Colours are looked up in a separate try so that a missing resource only logs an
            // error and leaves the device state from the first block intact.
            try
            {
                PrimaryColor = AppDictionary.TryGetResource<Color>("DevicePrimaryColor");
                SecondaryColor = AppDictionary.TryGetResource<Color>("DeviceSecondaryColor");
            }
            catch (Exception ex)
            {
                TPROG_E("cnstr color error", ex);
            }
        }


        public short Value { get { return _Value; } }
        /// <summary>
        /// Returns true only when the temperature actually changed, and only then notifies the
        /// temperature-dependent properties through RaiseValues.
        /// </summary>
        protected bool ValueSet(short value)
        {
            if (_Value != value)
            {
                _Value = value;
                RaiseValues();
                return true;
            }
            return false;
        }
        /// <summary>
        /// With a temperature error the integer part reads "err" while ValueDecimal and
        /// ValueMeasureUnit are empty, so ValueToString shows just "err".
        /// </summary>
        public string ValueInteger { get { return TemperatureError ? "err" : IotUtility.ValueIntegerPrefToString(Value, TemperatureUnit, this); } }
        public string ValueDecimal { get { return TemperatureError ? string.Empty : IotUtility.ValueDecimalPrefToString(Value, TemperatureUnit, this); } }
        public string ValueToString { get { return ValueInteger + ValueDecimal + ValueMeasureUnit; } }
        public string ValueMeasureUnit { get { return (TemperatureError ? string.Empty : IotUtility.TempMeasureUnitPref); } }

        /// <summary>
        /// Reads the setpoint table by the level's byte value; a level outside the ten slots makes
        /// the array access throw IndexOutOfRangeException.
        /// </summary>
        public short SetPointParam(e_SetpointLevel level) => _SetpointsParams[(byte)level];
        public string SetPointParamToString(e_SetpointLevel level) => IotUtility.ValuePrefToString(SetPointParam(level), TemperatureUnit, this);
        /// <summary>
        /// True when the schedule is running and its current slot is a defrost level, or when the
        /// device reports defrost directly, even in manual operation.
        /// </summary>
        public bool DefrostModeIsOn { get { return (FunctioningScheduled && ApiUtility.SetpointLevelIsDefrost((e_SetpointLevel)WeeklyProg.Now(Now).Program)) || DefrostIsOn; } }
        /// <summary>
        /// Shows the default placeholder while the device is not connected; otherwise picks one of
        /// two texts by summer or winter mode.
        /// </summary>
        public string DefrostModeToStr { get { return IotUtility.DeviceIsNotConnected(Phase) ? LangConsts.DEFAULT_VALUE :
                    (SummerModeIsOn ? LanguageManager.Instance[4124, false] : LanguageManager.Instance[4110, false]); } }
        public string SetpointValueInteger { get { return IotUtility.ValueIntegerPrefToString(CurrentSetpoint(), TemperatureUnit, this); } }
        public string SetpointValueDecimal { get { return IotUtility.ValueDecimalPrefToString(CurrentSetpoint(), TemperatureUnit, this); } }
        public string SetpointValueToString { get { return SetpointValueInteger + SetpointValueDecimal + ValueMeasureUnit; } }
        /// <summary>
        /// The setpoint is drawn dimmed whenever the device itself is dimmed or a boost is running.
        /// </summary>
        public bool SetpointOpacized { get { return IsOpacized || BoostMode; } }
        /// <summary>
        /// Without a schedule the colour is primary only while the gateway is in long editing, and
        /// secondary otherwise. With a schedule, defrost gives the secondary colour and any other
        /// slot is coloured by its program level through IotUtility.GetModeColor.
        /// </summary>
        public Color CurrentScheduleSetpointToColor
        {
            get
            {
                if (!FunctioningScheduled)
                {
                    if (Phase == e_GatewayPhase.Editing && GatewayLongEditing)
                        return PrimaryColor;
                    else
                        return SecondaryColor;
                }
                if (DefrostModeIsOn)
                    return SecondaryColor;
                else
                    return IotUtility.GetModeColor(DevId, WeeklyProg.Now(Now).Program);
            }
        }

        public bool BoilerIsOn { get { return _BoilerIsOn; } }
        /// <summary>
        /// Only the detail icon depends on the boiler flag here, so a change raises just
        /// StateDetailIcon rather than the whole value set.
        /// </summary>
        protected bool BoilerIsOnSet(bool boilerOn)
        {
            if (_BoilerIsOn != boilerOn)
            {
                _BoilerIsOn = boilerOn;
                EventTrigger(nameof(StateDetailIcon));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cooling resource colour in summer, boiler colour otherwise; any exception thrown by the
        /// lookup yields Transparent.
        /// </summary>
        public Color BoilerOnColor
        {
            get
            {
                try
                {
                    if (SummerModeIsOn)
                        return AppDictionary.TryGetResource<Color>("CoolerDetailColor");
                    else
                        return AppDictionary.TryGetResource<Color>("BoilerDetailColor");
                }
                catch
                {
                    return Color.Transparent;
                }
            }
        }
        /// <summary>
        /// Summer and winter have separate texts; any exception thrown by the lookup yields null.
        /// </summary>
        public string BoilerOnDescription
        {
            get
            {
                try
                {
                    return SummerModeIsOn ? LanguageManager.Instance[4199, false] : LanguageManager.Instance[4235, false];
                }
                catch
                {
                    return null;
                }
            }
        }

        public bool TemperatureError { get { return _TemperatureError; } }
        /// <summary>
        /// A changed error flag raises the whole value set, because every formatted temperature
        /// string switches between a number and the error form.
        /// </summary>
        protected bool TemperatureErrorSet(bool tempError)
        {
            if (_TemperatureError != tempError)
            {
                _TemperatureError = tempError;
                RaiseValues();
                return true;
            }
            return false;
        }

        public bool RemoteRele1IsOn { get { return _RemoteRele1IsOn; } }
        /// <summary>
        /// The four relay setters below follow the same pattern: store on change, raise only the
        /// property itself, and return whether it changed.
        /// </summary>
        protected bool RemoteRele1IsOnSet(bool rele1IsOn)
        {
            if (_RemoteRele1IsOn != rele1IsOn)
            {
                _RemoteRele1IsOn = rele1IsOn;
                EventTrigger(nameof(RemoteRele1IsOn));
                return true;
            }
            return false;
        }

        public bool RemoteRele2IsOn { get { return _RemoteRele2IsOn; } }
        protected bool RemoteRele2IsOnSet(bool rele2IsOn)
        {
            if (_RemoteRele2IsOn != rele2IsOn)
            {
                _RemoteRele2IsOn = rele2IsOn;
                EventTrigger(nameof(RemoteRele2IsOn));
                return true;
            }
            return false;
        }

        public bool RemoteRele1Error { get { return _RemoteRele1Error; } }
        protected bool RemoteRele1IsErrorSet(bool rele1Error)
        {
            if (_RemoteRele1Error != rele1Error)
            {
                _RemoteRele1Error = rele1Error;
                EventTrigger(nameof(RemoteRele1Error));
                return true;
            }
            return false;
        }

        public bool RemoteRele2Error { get { return _RemoteRele2Error; } }
        protected bool RemoteRele2IsErrorSet(bool rele2Error)
        {
            if (_RemoteRele2Error != rele2Error)
            {
                _RemoteRele2Error = rele2Error;
                EventTrigger(nameof(RemoteRele2Error));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the same disconnect icon regardless of which relay, if any, reports an error.
        /// </summary>
        public string RemoteReleAnyErrorIcon
        {
            get
            {
                return AppDictionary.TryGetResource<string>("DisconnectIcon");
            }
        }

        /// <summary>
        /// A fixed localized text that does not depend on the relay flags.
        /// </summary>
        public string RemoteReleAnyErrorDetail
        {
            get
            {
                return LanguageManager.Instance[4203, false];
            }
        }

        public ushort BoostCountdown { get { return _BoostCountdown; } }
        /// <summary>
        /// A change notifies both the countdown and BoostMode, then RaisePhase, which here also
        /// refreshes SetpointOpacized because boost dims the setpoint.
        /// </summary>
        protected bool BoostCountDownSet(ushort value)
        {
            if (_BoostCountdown != value)
            {
                _BoostCountdown = value;
                EventTrigger(nameof(BoostCountdown));
                EventTrigger(nameof(BoostMode));
                RaisePhase();
                return true;
            }
            return false;
        }
        public bool BoostMode { get { return BoostCountdown != 0; } }

        public e_DeviceLanguage Language { get { return _Language; } }
        /// <summary>
        /// Unlike most setters this raises no notification; only the return value reports a change.
        /// </summary>
        protected bool LanguageSet(e_DeviceLanguage language)
        {
            if (Language != language)
            {
                _Language = language;
                return true;
            }
            return false;
        }

        public bool FunctioningScheduled { get { return _FunctioningScheduled; } }
        /// <summary>
        /// Switching between scheduled and manual changes which setpoint CurrentSetpoint reads, so
        /// the whole value set is raised along with the flag.
        /// </summary>
        bool FunctioningScheduledSet(bool value)
        {
            if (_FunctioningScheduled != value)
            {
                _FunctioningScheduled = value;
                EventTrigger(nameof(FunctioningScheduled));
                RaiseValues();
                return true;
            }
            return false;
        }
        public e_ThermostatManualMode ManualMode { get { return _ManualMode; } }
        bool ManualModeSet(e_ThermostatManualMode value)
        {
            if (_ManualMode != value)
            {
                _ManualMode = value;
                EventTrigger(nameof(ManualMode));
                RaiseValues();
                return true;
            }
            return false;
        }
        public bool DefrostIsOn { get { return _DefrostIsOn; } }
        /// <summary>
        /// Besides the value set, this notifies IsOn, IsOpacized, SetpointOpacized and
        /// StateDetailIcon, because defrost feeds the dimming and icon properties.
        /// </summary>
        bool DefrostIsOnSet(bool value)
        {
            if (_DefrostIsOn != value)
            {
                _DefrostIsOn = value;
                EventTrigger(nameof(DefrostIsOn));
                EventTrigger(nameof(IsOn));
                EventTrigger(nameof(IsOpacized));
                EventTrigger(nameof(SetpointOpacized));
                EventTrigger(nameof(StateDetailIcon));
                RaiseValues();
                return true;
            }
            return false;
        }
        public e_SummerWinterMode SummerWinterMode { get { return _SummerWinterMode; } }
        /// <summary>
        /// The season picks the active week and manual setpoint, so a change refreshes the detail
        /// icon and every value-derived property.
        /// </summary>
        bool SummerWinterSet(e_SummerWinterMode value)
        {
            if (_SummerWinterMode != value)
            {
                _SummerWinterMode = value;
                EventTrigger(nameof(SummerWinterMode));
                EventTrigger(nameof(StateDetailIcon));
                RaiseValues();
                return true;
            }
            return false;
        }
        public bool SummerModeIsOn { get { return SummerWinterMode == e_SummerWinterMode.Summer; } }
        /// <summary>
        /// Returns the week of the active season; the other season's week stays stored and can be
        /// read with WeeklyProgParam.
        /// </summary>
        public ProgWeek WeeklyProg => SummerModeIsOn ? WeeklyProgParam(e_SummerWinterMode.Summer) : WeeklyProgParam(e_SummerWinterMode.Winter);
        public ProgWeek WeeklyProgParam(e_SummerWinterMode mode) => _WeeklyProg[(byte)mode];
        bool WeeklyProgSet(ProgWeek[] progWeek)
        {
            // The | does not short-circuit: both the summer and the winter week are compared and
            // stored in every call.
            return (WeeklyProgSet(progWeek[0]) | WeeklyProgSet(progWeek[1]));
        }
        /// <summary>
        /// Compares the incoming week against the stored week of the same season and replaces it
        /// only when they differ. The first value read is the stored economy setpoint and the
        /// second the stored comfort setpoint; both are passed in that order with the stored
        /// schedule bytes. On a change the week is stored and its economy and comfort setpoints are
        /// copied into the setpoint table; middle setpoints are not touched. Notifications are
        /// raised only when the week belongs to the active season, because the display shows only
        /// that season.
        /// </summary>
        bool WeeklyProgSet(ProgWeek progWeek)
        {
            short setpointComfortOld = (progWeek.SummerMode ? _SetpointsParams[(byte)e_SetpointLevel.CoolEconomy] : _SetpointsParams[(byte)e_SetpointLevel.WarmEconomy]);
            short setpointEconomyOld = (progWeek.SummerMode ? _SetpointsParams[(byte)e_SetpointLevel.CoolComfort] : _SetpointsParams[(byte)e_SetpointLevel.WarmComfort]);
            var week = progWeek.SummerMode ? WeeklyProgParam(e_SummerWinterMode.Summer) : WeeklyProgParam(e_SummerWinterMode.Winter);

            if (!IotUtility.ThermostatProgWeekCompare(DevId, progWeek, setpointComfortOld, setpointEconomyOld, week.ScheduleToArray(DevId)))
            {
                if (progWeek.SummerMode)
                {
                    _WeeklyProg[(byte)e_SummerWinterMode.Summer] = progWeek;
                    _SetpointsParams[(byte)e_SetpointLevel.CoolEconomy] = progWeek.EconomySetpointVolatile;
                    _SetpointsParams[(byte)e_SetpointLevel.CoolComfort] = progWeek.ComfortSetpointVolatile;
                }
                else
                {
                    _WeeklyProg[(byte)e_SummerWinterMode.Winter] = progWeek;
                    _SetpointsParams[(byte)e_SetpointLevel.WarmEconomy] = progWeek.EconomySetpointVolatile;
                    _SetpointsParams[(byte)e_SetpointLevel.WarmComfort] = progWeek.ComfortSetpointVolatile;
                }
                // A week for the inactive season is stored silently, so nothing bound to the
                // current schedule refreshes for it.
                if ((SummerWinterMode == e_SummerWinterMode.Summer && progWeek.SummerMode) || (SummerWinterMode == e_SummerWinterMode.Winter && !progWeek.SummerMode))
                {
                    EventTrigger(nameof(WeeklyProg));
                    RaiseValues();
                }
                return true;
            }
            return false;
        }
        public ProgWeek WeeklyProgVolatile { get; set; }
        public e_TempUnit TemperatureUnit { get { return _TempUnit; } }
        /// <summary>
        /// Stores the unit without notifying; the formatted values pick it up the next time they
        /// are raised.
        /// </summary>
        bool TemperatureUnitSet(e_TempUnit tempUnit)
        {
            if (TemperatureUnit != tempUnit)
            {
                _TempUnit = tempUnit;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Steps the active season's manual setpoint up by 10 in fast mode or by 1 otherwise, never
        /// past 400. A value below 50 is first lifted to 50. For example, 395 in fast mode gives
        /// 405, which is over the limit, so the code falls to the single step and gives 396; at 400
        /// nothing changes and the method returns false. Any change records RaiseTemp and also
        /// switches to manual operation, recording ChangeFunctioning as well when the schedule had
        /// been running.
        /// </summary>
        internal bool UserRaiseManualSetpoint(bool fastMode)
        {
            TPROG_D("setpoint=" + CurrentSetpoint() +" funct=" +FunctioningScheduled + " manual=" + ManualMode+ "", nameof(UserRaiseManualSetpoint));
            var setpointLevel = SummerModeIsOn ? e_SetpointLevel.CoolManual : e_SetpointLevel.WarmManual;
            bool needToSend = false;
            // The floor is applied before the step, so a stored 30 becomes 50 and then 51, or 60
            // in fast mode.
            if (_SetpointsParams[(byte)setpointLevel] < 50)
            {
                _SetpointsParams[(byte)setpointLevel] = 50;
                needToSend = true;
            }
            // The sum is computed as int, so the limit check cannot wrap around the short range.
            if (fastMode && _SetpointsParams[(byte)setpointLevel] + 10 <= 400)
            {
                _SetpointsParams[(byte)setpointLevel] += 10;
                needToSend = true;
            }
            else if (_SetpointsParams[(byte)setpointLevel] + 1 <= 400)
            {
                _SetpointsParams[(byte)setpointLevel]++;
                needToSend = true;
            }

            if (needToSend)
            {
                IsChangedForApiSet(e_CommandType.RaiseTemp);
                RaiseValues();
                // Leaving the schedule makes CurrentSetpoint read the manual slot that was just
                // changed; ChangeFunctioning is recorded only if the mode actually flipped.
                if (FunctioningScheduledSet(false) == true)
                    IsChangedForApiSet(e_CommandType.ChangeFunctioning);
                TPROG_D("setpoint manual=" + CurrentSetpoint() +" funct=" +FunctioningScheduled + " manual=" + ManualMode + "", nameof(UserRaiseManualSetpoint));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Mirrors UserRaiseManualSetpoint downwards with a floor of 50. For example, 55 in fast
        /// mode would give 45, which is below the floor, so the single step gives 54; at 50 nothing
        /// changes and false is returned. A stored 30 is lifted to 50 and cannot then step down,
        /// yet it still counts as a change, and ReduceTemp is recorded.
        /// </summary>
        internal bool UserDecreaseManualSetpoint(bool fastMode)
        {
            TPROG_D("setpoint=" + CurrentSetpoint() + " funct=" + FunctioningScheduled + " manual=" + ManualMode + "", nameof(UserDecreaseManualSetpoint));
            var setpointLevel = SummerModeIsOn ? e_SetpointLevel.CoolManual : e_SetpointLevel.WarmManual;
            bool needToSend = false;
            if (_SetpointsParams[(byte)setpointLevel] < 50)
            {
                _SetpointsParams[(byte)setpointLevel] = 50;
                needToSend = true;
            }
            if (fastMode && _SetpointsParams[(byte)setpointLevel] - 10 >= 50)
            {
                _SetpointsParams[(byte)setpointLevel] -= 10;
                needToSend = true;
            }
            else if (_SetpointsParams[(byte)setpointLevel] - 1 >= 50)
            {
                _SetpointsParams[(byte)setpointLevel]--;
                needToSend = true;
            }

            if (needToSend)
            {
                IsChangedForApiSet(e_CommandType.ReduceTemp);
                RaiseValues();
                if (FunctioningScheduledSet(false) == true)
                    IsChangedForApiSet(e_CommandType.ChangeFunctioning);
                TPROG_D("setpoint manual=" + CurrentSetpoint() + " funct=" + FunctioningScheduled + " manual=" + ManualMode + "", nameof(UserDecreaseManualSetpoint));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Records ApplyBoost only when the countdown differs, so setting the same value again
        /// sends nothing.
        /// </summary>
        internal bool UserSetBoost(ushort boostCountdown)
        {
            TPROG_D("boost=" + BoostCountdown+"", nameof(UserSetBoost));
            if (BoostCountDownSet(boostCountdown) == true)
            {
                IsChangedForApiSet(e_CommandType.ApplyBoost);
                TPROG_D("boost=" + BoostCountdown + "", nameof(UserSetBoost));
                return true;
            }
            return false;
        }
        
        internal bool UserChangeFunctioning(bool scheduled)
        {
            TPROG_D("funct=" + FunctioningScheduled + "", nameof(UserChangeFunctioning));
            if (FunctioningScheduledSet(scheduled) == true)
            {
                IsChangedForApiSet(e_CommandType.ChangeFunctioning);
                TPROG_D("funct=" + FunctioningScheduled + "", nameof(UserChangeFunctioning));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the flag onto permanent or temporary manual mode; the scheduled flag is left
        /// unchanged.
        /// </summary>
        internal bool UserChangeManualMode(bool permanent)
        {
            TPROG_D("funct=" + FunctioningScheduled +" manual=" + ManualMode, nameof(UserChangeManualMode));
            var newValue = permanent ? e_ThermostatManualMode.ManualPermanent : e_ThermostatManualMode.ManualTemporary;
            if (ManualModeSet(newValue) == true)
            {
                IsChangedForApiSet(e_CommandType.ChangeManualMode);
                TPROG_D("funct=" + FunctioningScheduled + " manual=" + ManualMode, nameof(UserChangeManualMode));
                return true;
            }
            return false;
        }

        internal bool UserChangeSummerWinterMode(bool summerMode)
        {
            TPROG_D("mode=" + SummerWinterMode, nameof(UserChangeSummerWinterMode));
            var newValue = summerMode ? e_SummerWinterMode.Summer : e_SummerWinterMode.Winter;
            if (SummerWinterSet(newValue) == true)
            {
                IsChangedForApiSet(e_CommandType.ChangeSummerWinterMode);
                TPROG_D("mode=" + SummerWinterMode, nameof(UserChangeSummerWinterMode));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles one season's week; UpdateWeeklyAndSetpoint is recorded only when WeeklyProgSet
        /// finds a difference.
        /// </summary>
        internal bool UserUpdateWeekly(ProgWeek progWeek)
        {
            TPROG_D("funct=" + FunctioningScheduled + " manual=" + ManualMode+"", nameof(UserUpdateWeekly));
            if (WeeklyProgSet(progWeek) == true)
            {
                IsChangedForApiSet(e_CommandType.UpdateWeeklyAndSetpoint);
                TPROG_D("funct=" + FunctioningScheduled + " manual=" + ManualMode + "", nameof(UserUpdateWeekly));
                return true;
            }
            return false;
        }

        internal bool UserSetLanguage(e_DeviceLanguage language)
        {
            TPROG_D("language=" + Language, nameof(UserSetLanguage));
            if (LanguageSet(language) == true)
            {
                IsChangedForApiSet(e_CommandType.ChangeLanguage);
                TPROG_D("language=" + Language, nameof(UserSetLanguage));
                return true;
            }
            return false;
        }

        internal bool UserSetTemperatureUnit(e_TempUnit tempUnit)
        {
            TPROG_D("temp. unit=" + TemperatureUnit, nameof(UserSetTemperatureUnit));
            if (TemperatureUnitSet(tempUnit) == true)
            {
                IsChangedForApiSet(e_CommandType.ChangeThermostatTempUnit);
                TPROG_D("temp. unit=" + TemperatureUnit, nameof(UserSetTemperatureUnit));
                return true;
            }
            return false;
        }

        /// <summary>
        /// The Refresh* methods apply device-reported values through the setters, so bindings
        /// update, but they never call IsChangedForApiSet and so record nothing to send back.
        /// </summary>
        public void RefreshValue(short value)
        {
            ValueSet(value);
        }

        public void RefreshBoilerIsOn(bool boilerOn)
        {
            BoilerIsOnSet(boilerOn);
        }

        public void RefreshTemperatureError(bool tempError)
        {
            TemperatureErrorSet(tempError);
        }

        public void RefreshRemoteRele1(bool rele1IsOn, bool rele1Error)
        {
            RemoteRele1IsOnSet(rele1IsOn);
            RemoteRele1IsErrorSet(rele1Error);
        }

        public void RefreshRemoteRele2(bool rele2IsOn, bool rele2Error)
        {
            RemoteRele2IsOnSet(rele2IsOn);
            RemoteRele2IsErrorSet(rele2Error);
        }

        /// <summary>
        /// Writes every slot except 4 in table order, then raises the value set unconditionally,
        /// even when nothing differs.
        /// </summary>
        public void RefreshParamSetpoints(short setpointParamWarmDefrost, short setpointParamWarmEconomy, short setpointParamWarmMiddle, short setpointParamWarmComfort,
            short setpointParamCoolEconomy, short setpointParamCoolMiddle, short setpointParamCoolComfort, short setpointParamWarmManual, short setpointParamCoolManual)
        {
            _SetpointsParams[0] = setpointParamWarmDefrost;
            _SetpointsParams[1] = setpointParamWarmEconomy;
            _SetpointsParams[2] = setpointParamWarmMiddle;
            _SetpointsParams[3] = setpointParamWarmComfort;
            _SetpointsParams[5] = setpointParamCoolEconomy;
            _SetpointsParams[6] = setpointParamCoolMiddle;
            _SetpointsParams[7] = setpointParamCoolComfort;
            _SetpointsParams[8] = setpointParamWarmManual;
            _SetpointsParams[9] = setpointParamCoolManual;
            RaiseValues();
        }

        /// <summary>
        /// Builds both seasons' weeks from the raw schedules and setpoints and passes them to
        /// WeeklyProgSet, which compares and stores each one.
        /// </summary>
        public void RefreshWeeklyProg(byte[] scheduleWeekSummer, byte[] scheduleWeekWinter, short setpointCoolRedux, short setpointCoolMiddle, short setpointCoolComfort, short setpointWarmRedux, short setpointWarmMiddle, short setpointWarmComfort)
        {

            var progWeek = new ProgWeek[] { new ProgWeek(this, scheduleWeekSummer, true, setpointCoolRedux, setpointCoolMiddle, setpointCoolComfort),
                                                new ProgWeek(this, scheduleWeekWinter, false, setpointWarmRedux, setpointWarmMiddle, setpointWarmComfort)};
            WeeklyProgSet(progWeek);
        }

        public void RefreshWeeklyProg(ProgWeek progWeek)
        {
            WeeklyProgSet(progWeek);
        }

        /// <summary>
        /// Runs each setter in turn, so each one raises its own notifications and RaiseValues may
        /// fire several times. Callers that omit the optional values reset defrost to off, language
        /// to Italian and the unit to Celsius.
        /// </summary>
        public void RefreshThermoData(bool scheduled, e_ThermostatManualMode manualMode, e_SummerWinterMode mode,
            ushort boostCountdown, bool defrost = false, e_DeviceLanguage language = e_DeviceLanguage.Italian, e_TempUnit tempUnit = e_TempUnit.Celsius)
        {
            FunctioningScheduledSet(scheduled);
            ManualModeSet(manualMode);
            SummerWinterSet(mode);
            BoostCountDownSet(boostCountdown);
            DefrostIsOnSet(defrost);
            LanguageSet(language);
            TemperatureUnitSet(tempUnit);
        }

        public override string DeviceIcon { get { return "thermostat_icon"; } }

        /// <summary>
        /// Extends the base notifications with every property derived from the temperature,
        /// setpoints, schedule slot or defrost state.
        /// </summary>
        internal override void RaiseValues()
        {
            base.RaiseValues();
            EventTrigger(nameof(ScheduleStateIcon));
            EventTrigger(nameof(TemperatureError));
            EventTrigger(nameof(Value));
            EventTrigger(nameof(ValueInteger));
            EventTrigger(nameof(ValueDecimal));
            EventTrigger(nameof(ValueToString));
            EventTrigger(nameof(ValueMeasureUnit));
            EventTrigger(nameof(DefrostModeIsOn));
            EventTrigger(nameof(DefrostModeToStr));
            EventTrigger(nameof(SetpointValueInteger));
            EventTrigger(nameof(SetpointValueDecimal));
            EventTrigger(nameof(SetpointValueToString));
            EventTrigger(nameof(CurrentScheduleSetpointToColor));
        }
        internal override void RaisePhase()
        {
            base.RaisePhase();
            EventTrigger(nameof(SetpointOpacized));    
        }

        /// <summary>
        /// Boost takes priority over everything else. Without a schedule the manual mode picks the
        /// icon, and any other manual mode is logged and yields null; with a schedule the calendar
        /// icon is shown.
        /// </summary>
        public override string StateIcon
        {
            get
            {
                if (BoostMode)
                    return AppDictionary.TryGetResource<string>("BoostIcon");

                if (!FunctioningScheduled)
                {
                    if (ManualMode == e_ThermostatManualMode.ManualPermanent)
                        return AppDictionary.TryGetResource<string>("ManualIcon");
                    else if (ManualMode == e_ThermostatManualMode.ManualTemporary)
                        return AppDictionary.TryGetResource<string>("ManualTempIcon");
                    else
                    {
                        TPROG_E("unconsistent status: func=" + FunctioningScheduled + ", manual mode=" + ManualMode);
                        return null;
                    }
                }
                else
                    return AppDictionary.TryGetResource<string>("CalendarIcon");
            }
        }
        /// <summary>
        /// A running schedule with no boost shows the current slot's level: defrost uses the device
        /// icon, economy and comfort have their own icons, and middle has none. Outside that case
        /// the device icon marks reported defrost. A scheduled slot that matches none of the levels
        /// falls through to null.
        /// </summary>
        public string ScheduleStateIcon
        {
            get
            {
                if (!BoostMode && FunctioningScheduled)
                {
                    var schedVal = (e_SetpointLevel)WeeklyProg.Now(Now).Program;
                    if (ApiUtility.SetpointLevelIsDefrost(schedVal))
                        return DeviceIcon;
                    else if (ApiUtility.SetpointLevelIsEconomy(schedVal))
                        return "economy_icon";
                    else if (ApiUtility.SetpointLevelIsMiddle(schedVal))
                        return null;
                    else if (ApiUtility.SetpointLevelIsComfort(schedVal))
                        return "comfort_icon";
                }
                else if (DefrostIsOn) // anche se in manuale
                    return DeviceIcon;
                return null;
            }
        }
        /// <summary>
        /// Reading this getter also raises the defrost text, boiler colour and boiler description,
        /// so those bindings refresh whenever the detail icon is re-evaluated, which the boiler,
        /// defrost and season setters trigger. Priority: unpaired gives null, disconnected gives
        /// the missing-connection icon, off gives the off icon, and a running boiler gives the
        /// cooler or boiler icon by season.
        /// </summary>
        public override string StateDetailIcon
        {
            get
            {
                EventTrigger(nameof(DefrostModeToStr));
                EventTrigger(nameof(BoilerOnColor));
                EventTrigger(nameof(BoilerOnDescription));
                if (Phase == e_GatewayPhase.Unpair)
                {
                    return null;
                }
                else if (IotUtility.DeviceIsDisconnected(Phase))
                {
                    return "missing_connection";
                }
                else if (!IsOn)
                {
                    return "off_icon";
                }
                else if (BoilerIsOn)
                {
                    return (SummerModeIsOn ? "cooler_icon" : "boiler_icon");
                }
                return null;
            }
        }
        public override bool IsOpacized
        {
            get
            {
                return IotUtility.DeviceIsNotConnectedOrOn(this);
            }

        }
        public bool IsDtdThermostat => DevId == e_DevId.DTD_THERMO;

        /// <summary>
        /// Without a schedule this returns the manual setpoint of the active season. With a
        /// schedule, the current slot's program byte is used directly as the setpoint table index,
        /// so program values must stay within the ten slots.
        /// </summary>
        private short CurrentSetpoint()
        {
            if (!FunctioningScheduled)
            {
                var setpointIdx = SummerModeIsOn ? e_SetpointLevel.CoolManual : e_SetpointLevel.WarmManual;
                return SetPointParam(setpointIdx);
            }
            else
                return SetPointParam((e_SetpointLevel)WeeklyProg.Now(Now).Program);
        }

        /// <summary>
        /// The logging helpers prefix the caller's name. Most calls in this class pass the method
        /// name explicitly as the caller, and CallerMemberName fills it in only when it is omitted.
        /// </summary>
        private void TPROG_I(string message, [CallerMemberName] string caller = nameof(TPROG_I)) { Logger.I(caller + ": " + message, nameof(TPROG_I)); }
        private void TPROG_D(string message, [CallerMemberName] string caller = nameof(TPROG_D)) { Logger.D(caller + ": " + message, nameof(TPROG_D)); }
        private void TPROG_W(string message, [CallerMemberName] string caller = nameof(TPROG_W)) { Logger.W(caller + ": " + message, nameof(TPROG_W)); }
        private void TPROG_E(string message, Exception ex = null, [CallerMemberName] string caller = nameof(TPROG_E)) { Logger.E(caller + ": " + message, ex, nameof(TPROG_E)); }
    }

    /// <summary>
    /// Builds a thermostat from the DTD measures and parameters. It passes zero for both middle
    /// setpoints, fixes the language to Italian, reports all relay flags as off with no errors, and
    /// treats the device as on unless the parameters say it is off.
    /// </summary>
    public class ThermostatProgDTD : ThermostatProg
    {
        internal ThermostatProgDTD(Gateway gateway, ApiGateway device, GGDTDMeasures measures, GGDTDParameters parameters, GGGatewayParameters ggParameters)
            : base(gateway, device, device.GroupVolatile, device.subgroup, device.name, ggParameters.TimeZoneOffset, ggParameters.GGActiveThermostats,
                  !parameters.DeviceIsOff, parameters.TimeFormat, parameters.WeekFirstDay, ggParameters.FwGGVersion, ggParameters.FwEsp32Version, parameters.FwThermVersion, measures.TempEnv, measures.BoilerIsOn, measures.TemperatureError,
                  parameters.SetpointWarmDefrost, parameters.SetpointWarmRedux, 0, parameters.SetpointWarmComfort, parameters.SetpointCoolRedux,
                  0, parameters.SetpointCoolComfort, parameters.SetpointWarmManual, parameters.SetpointCoolManual, parameters.BoostCountdownMinutes, parameters.SummerWinterMode,
                  parameters.ScheduleIsOn, parameters.ManualMode, parameters.DefrostIsOn, parameters.ScheduleWeekSummer, parameters.ScheduleWeekWinter,
                  e_DeviceLanguage.Italian, parameters.TemperatureUnit, false, false, false, false)
        {
        }
    }
}
