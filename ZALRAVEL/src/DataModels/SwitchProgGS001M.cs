/*
 * Specializes SwitchProg for a relay with a weekly programmer, taking its initial state from relay
 * and main parameter structures. When scheduling is active, the reported on/off state comes from
 * the current slot of the weekly program; otherwise it comes from the stored state. A local
 * impulse countdown runs on a background task. The shared _CountdownOngoing flag starts and stops
 * it, _Countdown holds the remaining seconds, and each tick raises an event for the displayed
 * text. ReleStatus and ReleSchedule pack the stored state back into a relay status word and
 * schedule bytes.
 */
using ZALRAVEL.Functions;
using ZALRAVEL.Models;
using ZALRAVEL.Resources;
using ApiService.Models;
using ApiService.Models.DataStructs;
using ApiService.Utility;
using MITEVEX.Utility.Core;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace ZALRAVEL.DataModels
{
    // rappresenta un relè connesso con un programmatore a giorni settimana
    public class SwitchProgGS001M : SwitchProg
    {
        private bool _CountdownOngoing;
        private int _Countdown;

        /// <summary>
        /// If GroupVolatile equals the home-incomplete name, that volatile group is used instead of
        /// the stored group.
        /// </summary>
        public SwitchProgGS001M(Gateway gateway, ApiGateway device,
                                SwitchReleParameters releParameters, SwitchMainParameters mainParameters)
            : base(gateway, device,
                    mainParameters.TimeZoneOffset, mainParameters.GSActiveReles, device.GroupVolatile == ApiUtility.GetHomeIncompleteName() ? device.GroupVolatile : device.group, device.subgroup, device.name,
                    releParameters.ReleIsOn, releParameters.ScheduleIsOn, releParameters.Schedule, releParameters.ImpulsiveIsOn, releParameters.ImpulseDuration,
                    releParameters.TimeFormat, releParameters.WeekFirstDay, mainParameters.FwEsp32Version)
        {
            _CountdownOngoing = false;
            // The countdown starts full, at the impulse duration.
            _Countdown = ImpulseDurationSeconds;
        }
        ~SwitchProgGS001M()
        {
            _CountdownOngoing = false;
        }
        /// <summary>
        /// Because IsOn is overridden, ReleStatus reads base.IsOn to get the stored relay state
        /// rather than the schedule-derived one.
        /// </summary>
        public override bool IsOn => CurrentIsOnStatus();
        protected override bool IsOnSet(bool isOn)
        {
            // Switching off stops any running countdown and resets it to the full duration.
            if(base.IsOnSet(isOn))
            {
                if (!isOn)
                    StartLocalImpulseCountdown(false);
                return true;
            }
            else
                return false;
        }
        public override string StateIcon
        {
            get
            {
                // Icon precedence: impulse mode first, then manual versus calendar.
                if (FunctioningImpulse)
                {
                    if (IsOn)
                        return "impulse_icon";
                    else
                        return "impulse_icon_empty";
                }
                if (FunctioningScheduled == false)
                    return AppDictionary.TryGetResource<string>("ManualIcon");
                else
                    return AppDictionary.TryGetResource<string>("CalendarIcon");
            }
        }
        public override string StateDetailIcon
        {
            get
            {
                if (IotUtility.DeviceIsDisconnected(Phase))
                    return "missing_connection";
                else
                    return null;
            }
        }
        public override string CurrentStatusIcon
        {
            get
            {
                if (IsOn)
                    return "switch_on";
                else
                    return "switch_off";
            }
        }
        internal override void RaiseValues()
        {
            // CurrentStatusIcon depends on IsOn, so it is raised together with the other values.
            base.RaiseValues();
            EventTrigger("CurrentStatusIcon");
        }

        internal override void RaisePhase()
        {
            base.RaisePhase();
        }

        // submodel------------------------------------------

        public ushort ReleStatus
        {
            get
            {
                // Builds a fresh parameters object and sets each flag from the stored state.
                // Status therefore encodes base on/off, not the schedule-derived IsOn.
                var relestatus = new SwitchReleParameters();

                if (base.IsOn)
                    relestatus.SetReleOn();
                else
                    relestatus.SetReleOff();
                if (FunctioningScheduled)
                    relestatus.SetScheduleOn();
                else
                    relestatus.SetScheduleOff();
                if (FunctioningImpulse)
                    relestatus.SetImpulsiveOn();
                else
                    relestatus.SetImpulsiveOff();
                relestatus.SetImpulseDuration(ImpulseDurationSeconds);
                return relestatus.Status;
            }
        }
        public byte[] ReleSchedule => WeeklyProg.ScheduleToArray(DevId);        

        // --- impulso
        public int ImpulseCountdown => _Countdown;
        /// <summary>
        /// Example: 7 becomes "  7\"", padded to three characters and followed by a double quote.
        /// </summary>
        public string ImpulseCountdownToString => _Countdown.ToString().PadLeft(3, ' ') + "\"";

        public void SetLocalImpulseCountdown(byte countdown)
        {
            // While a countdown runs, the requested value is ignored and only logged.
            if (_CountdownOngoing)
                SWITCH_GS_W("impulse countdown ongoing: " + ImpulseCountdownToString);
            else
            {
                _Countdown = countdown;
                EventTrigger("ImpulseCountdownToString");
                SWITCH_GS_W("impulse countdown stoped");
            }
        }
        public void StartLocalImpulseCountdown(bool start)
        {
            if (start)
            {
                // A start request while a countdown is already running does nothing.
                if(!_CountdownOngoing)
                    Task.Run(CountdownControl).ConfigureAwait(false);
            }
            else
            {
                // Clearing the flag first lets SetLocalImpulseCountdown accept the reset, and
                // makes the loop exit at its next check.
                _CountdownOngoing = false;
                SetLocalImpulseCountdown(ImpulseDurationSeconds);
            }
        }
        private bool CurrentIsOnStatus()
        {
            if (!FunctioningScheduled)
                return base.IsOn;
            else
                return WeeklyProg.Now(Now).Program == 1;
        }
        private void CountdownControl()
        {
            try
            {
                _CountdownOngoing = true;
                // In impulse mode the count is bumped by one before the half-second pause, so the
                // loop's first decrement shows the starting value. Example: 5 becomes 6, then the
                // ticks show 5, 4 and so on down to 0.
                if (_Countdown > 0)
                {
                    if(FunctioningImpulse)
                    {
                        _Countdown++;
                        System.Threading.Thread.Sleep(500);
                    }
                }
                else if(!FunctioningImpulse)
                {
                    _CountdownOngoing = false;
                    return;
                }
                // The loop ends when stopped from outside, when the count reaches zero, or when
                // impulse mode is turned off. Each step takes about 1.05 seconds.
                while (_CountdownOngoing && _Countdown > 0 && FunctioningImpulse)
                {
                    _Countdown--;
                    EventTrigger("ImpulseCountdownToString");
                    SWITCH_GS_W("impulse countdown ongoing: " + ImpulseCountdownToString);
                    System.Threading.Thread.Sleep(1050);
                }
                // The count is not restored here. It stays where the loop left it until
                // StartLocalImpulseCountdown(false) or SetLocalImpulseCountdown resets it.
                _CountdownOngoing = false;
            }
            catch (Exception e)
            {
                // On error the countdown is stopped and reset to the full impulse duration before
                // logging.
                _CountdownOngoing = false;
                SetLocalImpulseCountdown(ImpulseDurationSeconds);
                SWITCH_GS_E("impulse countdown error", e); 
            }
        }
        private void SWITCH_GS_W(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "SWITCH_GS_W")
        {
            Logger.W(caller + ": " + message);
        }
        private void SWITCH_GS_E(string message, Exception ex = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = "SWITCH_GS_E")
        {
            Logger.E(caller + ": " + message, ex);
        }
        // -------------
    }
}
