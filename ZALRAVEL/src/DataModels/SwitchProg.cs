/*
 * Models a programmable switch on top of DeviceIot. It keeps three functioning values (scheduled,
 * impulsive, impulse duration) plus a weekly program. Changes arrive from two directions. User
 * actions update state and mark the device as changed for the API with a command type. Refresh
 * methods apply data received from the API through the same private setters but never mark
 * anything. Each setter acts only when the value differs; it then raises a named property event
 * and RaiseValues, and reports whether anything changed.
 */
using MITEVEX.Utility.Core;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

using ApiService.Models;
using ApiService.Utility;
using ZALRAVEL.Resources;
using ZALRAVEL.Models;
using ZALRAVEL.Interfaces;

namespace ZALRAVEL.DataModels
{
    public class SwitchProg : DeviceIot
    {
        private bool _FunctioningScheduled;
        private ProgWeek _WeeklyProg;
        private bool _FunctioningImpulse;
        private byte _ImpulseDurationSeconds;

        /// <summary>
        /// The two literal zeros passed to the base are kept as they stand. Flags assigned before a
        /// failure keep their values, and later ones stay at their defaults.
        /// </summary>
        public SwitchProg(Gateway gateway, ApiGateway device, int timezoneOffset, List<byte> activeDevices, string group, string subgroup, string name,
                    bool isOn, bool isScheduleOn, byte[] schedule, bool isImpulseOn, byte impulseDurationSec,
                    e_TimeHourFormat timeFormat, e_DayOfWeek firstDay, ushort gatewayFwWifiVersion)
            : base(gateway, device, group, subgroup, name, timezoneOffset, activeDevices, isOn, timeFormat, firstDay, 0, gatewayFwWifiVersion, 0)
        {
            // actions
            try
            {
                _FunctioningScheduled = isScheduleOn;
                _WeeklyProg = new ProgWeek(this, schedule);
                _FunctioningImpulse = isImpulseOn;
                _ImpulseDurationSeconds = impulseDurationSec;
            }
            catch (Exception e)
            {
                // Falls back to a zeroed schedule, so WeeklyProg is not left null when the
                // supplied schedule array cannot be used.
                _WeeklyProg = new ProgWeek(this, new byte[168]);
                SWITCH_P_E("cnstr error", e);
            }
            // colors
            try
            {
                // Colors are set in their own try block. A failed resource lookup therefore does
                // not discard the schedule and flags set above.
                PrimaryColor = AppDictionary.TryGetResource<Xamarin.Forms.Color>("DevicePrimaryColor");
                SecondaryColor = AppDictionary.TryGetResource<Xamarin.Forms.Color>("DeviceSecondaryColor");
            }
            catch (Exception e)
            {
                SWITCH_P_E("cnstr color error", e);
            }
        }
        

        // Properties--------------------------------------------------------

        public bool FunctioningScheduled => _FunctioningScheduled;
        /// <summary>
        /// Returns true only on a real change, so callers can tell whether to mark the device for
        /// sending.
        /// </summary>
        private bool FunctioningScheduledSet(bool value)
        {
            if (_FunctioningScheduled != value)
            {
                _FunctioningScheduled = value;
                EventTrigger("FunctioningScheduled");
                RaiseValues();
                return true;
            }
            else
                return false;
        }

        public ProgWeek WeeklyProg  => _WeeklyProg;
        private bool WeeklyProgSet(ProgWeek progWeek)
        {
            // Equality is judged on the serialized bytes for this DevId, not by reference. A new
            // but identical ProgWeek is ignored, and the old instance is kept.
            if(!(ApiTimeUtility.SchedulesAreEqual(_WeeklyProg.ScheduleToArray(DevId), progWeek.ScheduleToArray(DevId))))
            {
                _WeeklyProg = progWeek;
                EventTrigger("WeeklyProg");
                RaiseValues();
                return true;
            }
            else
                return false;
        }
        public ProgWeek WeeklyProgVolatile { get; set; } // usato per editing

        public bool FunctioningImpulse => _FunctioningImpulse;
        private bool FunctioningImpulseSet(bool value)
        {
            if (_FunctioningImpulse != value)
            {
                _FunctioningImpulse = value;
                EventTrigger("FunctioningImpulse");
                RaiseValues();
                return true;
            }
            else
                return false;
        }
        public byte ImpulseDurationSeconds => _ImpulseDurationSeconds;
        private bool ImpulseDurationSet(byte value)
        {
            if (_ImpulseDurationSeconds != value)
            {
                _ImpulseDurationSeconds = value;
                EventTrigger("ImpulseDurationSeconds");
                RaiseValues();
                return true;
            }
            else
                return false;
        }


        // API --------------------------------------------------------------

        // SwitchProg UI ON/OFF------------------------------
        public bool UserChangeFunctioning(bool toOn, bool scheduled, bool impulsive, byte impulseDuration)
        {
            SWITCH_P_D("funct On=" + toOn.ToString() + " Scheduled=" + scheduled.ToString()
                           + " Impulsive=" + impulsive.ToString() + "(" + impulseDuration.ToString() + "s)");
            // When both modes are requested, impulse wins: scheduled is forced to false before any
            // setter runs. Example: with Scheduled=true and Impulsive=false, calling with both
            // true ends with Scheduled=false and Impulsive=true, and returns true.
            if (scheduled && impulsive)
            {
                SWITCH_P_W("TODO: impulso+calendario not implemented!!! Scelgo a caso.... impulso!");
                scheduled = false;
            }
            // The on/off result seeds isAnyChange, so a change to on/off alone still makes the
            // method return true.
            bool isAnyChange = UserSwitchOnDevice(toOn);
            if (FunctioningScheduledSet(scheduled))
            {
                // A change to any of the three functioning fields marks the device with the same
                // ChangeFunctioning command type.
                IsChangedForApiSet(e_CommandType.ChangeFunctioning);
                SWITCH_P_D("funct Scheduled=" + FunctioningScheduled.ToString());
                isAnyChange = true;
            }
            if (FunctioningImpulseSet(impulsive))
            {
                IsChangedForApiSet(e_CommandType.ChangeFunctioning);
                SWITCH_P_D("funct Impulsive=" + FunctioningImpulse.ToString() + ", SwithcedOn = " + IsOn.ToString());     
                isAnyChange = true;
            }
            if (ImpulseDurationSet(impulseDuration))
            {
                IsChangedForApiSet(e_CommandType.ChangeFunctioning);
                SWITCH_P_D("funct Impulsive=" + FunctioningImpulse.ToString() + "(" + ImpulseDurationSeconds.ToString() + "s)");
                isAnyChange = true;
            }
            return isAnyChange;
        }

        // SwitchProg Change Schedule from UI----------------
        public bool UserUpdateWeekly(ProgWeek progWeek)
        {
            SWITCH_P_D("updating weekly schedule");
            if(WeeklyProgSet(progWeek))
            {
                // Schedule edits use the UpdateWeeklyAndSetpoint command type rather than
                // ChangeFunctioning.
                IsChangedForApiSet(e_CommandType.UpdateWeeklyAndSetpoint);
                SWITCH_P_D("updated weekly schedule");
                return true;
            }
            else
                return false;
        }

        // API change data from Api
        public void RefreshSwitchData(bool scheduled, bool impulsive, byte impulseDuration)
        {
            // API values go through the same setters, so events still fire. IsChangedForApiSet is
            // never called here, so these values are not marked for sending back.
            FunctioningScheduledSet(scheduled);
            FunctioningImpulseSet(impulsive);
            ImpulseDurationSet(impulseDuration);
        }

        /// <summary>
        /// The raw bytes are first turned into a ProgWeek so WeeklyProgSet can compare serialized
        /// forms. An equal schedule leaves the current instance in place.
        /// </summary>
        public void RefreshWeeklyProg(byte[] schedule)
        {
            // convert in local
            ProgWeek lProgWeek = new ProgWeek(this, schedule);

            // compare with actual prog and set if different 
            WeeklyProgSet(lProgWeek);
        }

        public void RefreshWeeklyProg(ProgWeek progWeek)
        {
            WeeklyProgSet(progWeek);
        }

        /// <summary>
        /// CallerMemberName fills in the calling method's name, so each log line is prefixed by the
        /// method that logged it.
        /// </summary>
        private void SWITCH_P_D(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "SWITCH_P_D")
        {
            Logger.D(caller + ": " + message);
        }
        private void SWITCH_P_W(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "SWITCH_P_W")
        {
            Logger.W(caller + ": " + message);
        }
        private void SWITCH_P_E(string message, Exception ex = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = "SWITCH_P_E")
        {
            Logger.E(caller + ": " + message, ex);
        }

        // End Data Model
    }
}
