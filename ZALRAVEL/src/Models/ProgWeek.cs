/*
 * Holds a device's weekly program as seven ProgDay entries indexed by day, built from and
 * flattened back to the flat byte layout the device uses. Thermostats use 24 bytes per day (168 in
 * all) together with summer mode and setpoints, and switches use 12 bytes per day (84 in all).
 * DeviceProgWeekBuilder picks the layout from the device type, while ScheduleToArray picks it from
 * the device id.
 */
using ApiService.Customers;
using ApiService.Utility;
using ZALRAVEL.DataModels;
using Microsoft.AppCenter.Crashes;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZALRAVEL.Models
{
    public class ProgWeek
    {
        public ProgWeek(DeviceIot device, byte[] scheduling168, bool summerMode, short economySetpoint, short middleSetpoint, short comfortSetpoint)
        {
            WeekSchedule = new List<ProgDay>();

            // Transform unidirectional list into matrix: 7 days by 24 hours
            for (byte d = 0; d < 7; d++)
            {
                byte[] daySchedule = new byte[24];
                // Day d takes bytes 24*d to 24*d+23, e.g. day 2 takes bytes 48 to 71; an array
                // shorter than 168 bytes makes Array.Copy throw.
                Array.Copy(scheduling168, 24 * d, daySchedule, 0, daySchedule.Length);
                WeekSchedule.Add(new ProgDay(device, daySchedule, (e_DayOfWeek)d, summerMode));
            }

            SummerMode = summerMode;
            EconomySetpointVolatile = economySetpoint;
            ComfortSetpointVolatile = comfortSetpoint;
        }

        public ProgWeek(DeviceIot device, byte[] scheduling84)
        {
            WeekSchedule = new List<ProgDay>();

            // Transform unidirectional list into matrix: 7 days by 12 slots
            for (byte d = 0; d < 7; d++)
            {
                byte[] daySchedule = new byte[12];
                Array.Copy(scheduling84, 12 * d, daySchedule, 0, daySchedule.Length);
                // This layout sets no summer mode or setpoints, so those keep their defaults.
                WeekSchedule.Add(new ProgDay(device, daySchedule, (e_DayOfWeek)d));
            }
        }

        public static ProgWeek DeviceProgWeekBuilder(DeviceIot device)
        {
            if (device is ThermostatProg thermo)
            {
                byte[] scheduling168 = thermo.WeeklyProg.ScheduleToArray(device.DevId);
                // Each setpoint is read from the Cool levels when summer mode is on and from the
                // Warm levels otherwise.
                short economy = thermo.SummerModeIsOn ? thermo.SetPointParam(e_SetpointLevel.CoolEconomy) : thermo.SetPointParam(e_SetpointLevel.WarmEconomy);
                short middle = thermo.SummerModeIsOn ? thermo.SetPointParam(e_SetpointLevel.CoolMiddle) : thermo.SetPointParam(e_SetpointLevel.WarmMiddle);
                short comfort = thermo.SummerModeIsOn ? thermo.SetPointParam(e_SetpointLevel.CoolComfort) : thermo.SetPointParam(e_SetpointLevel.WarmComfort);

                return new ProgWeek(device, scheduling168, thermo.SummerModeIsOn, economy, middle, comfort);
            }
            else if (device is SwitchProg sw)
            {
                byte[] scheduling84 = sw.WeeklyProg.ScheduleToArray(device.DevId);
                return new ProgWeek(device, scheduling84);
            }

            // Devices of any other type get no program and return null.
            return null;
        }

        internal byte[] ScheduleToArray(e_DevId devId)
        {
            // The layout follows the device id here, not the device type, and each day's own
            // ScheduleToArray must supply at least 12 or 24 bytes respectively.
            if(ApiUtility.ApiDeviceProgIs12Byte(devId))
            {
                byte[] schedule = new byte[84];

                for (byte d = 0; d < 7; d++)
                    Array.Copy(GetDay((e_DayOfWeek)d).ScheduleToArray(devId), 0, schedule, 12 * d, 12);
                return schedule;
            }

            byte[] schedule2 = new byte[168];

            for (byte d = 0; d < 7; d++)
                Array.Copy(GetDay((e_DayOfWeek)d).ScheduleToArray(devId), 0, schedule2, 24 * d, 24);
            return schedule2;
        }

        internal ProgSlot Now(DateTime now) { return GetDay(now.CurrentDay()).DaySchedule[now.CurrentSlot()]; }

        /// <summary>
        /// The enum value is used as the list index, matching the order 0 to 6 in which the
        /// constructors add days.
        /// </summary>
        internal ProgDay GetDay(e_DayOfWeek day) { return WeekSchedule[(int)day]; }

        public List<ProgDay>    WeekSchedule { get; }
        public bool             SummerMode { get; }

        public e_DayOfWeek  SchedulingDay { get; set; }
        public short        EconomySetpointVolatile { get; set; }
        public short        ComfortSetpointVolatile { get; set; }


    }
}
