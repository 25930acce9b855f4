/*
 * Keeps one day's schedule as a flat list of quarter-hour program values and converts between that
 * list and the device's packed bytes. A thermostat day arrives as 24 hour bytes, a switch day as
 * 12 two-hour bytes; both constructors unpack into the same layout, slot = hour*4 + quarter, and
 * build DayScheduleAbstract from it. SetSlotProg edits slot ranges, and ScheduleToArray packs the
 * slots back into bytes through the per-hour helpers.
 */
using ZALRAVEL.DataModels;
using ZALRAVEL.Functions;
using ApiService.Utility;
using MITEVEX.Utility.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ZALRAVEL.Models
{
    public class ProgDay
    {
        /// <summary>
        /// Each of the 24 hour bytes is read four times; the quarter number 0–3 and summerMode pick
        /// the level taken from it, so slot qH*4+qQ holds hour qH, quarter qQ.
        /// </summary>
        public ProgDay(DeviceIot device, byte[] dailyScheduling24, e_DayOfWeek day,bool summerMode)
        {
            DaySchedule = new List<ProgSlot>();
            for (int qH = 0; qH < 24; qH++) // loop hours in day 
            {
                for (byte qQ = 0; qQ < 4; qQ++) // loop quarters in hour
                {
                    // Read progrmaming byte
                    byte progByte = dailyScheduling24[qH];

                    // Extract program from hour byte
                    byte prog = (byte)ApiTimeUtility.GetSetpointLevelFromSchedule(progByte, (e_TimeSlot)qQ, summerMode);
                    
                    // Add prog to day struct
                    DaySchedule.Add(new ProgSlot(prog));
                }
            }

            // fill abstract day list
            DayScheduleAbstract = new ObservableCollection<ProgSlotAbstract>();
            IotUtility.ScheduleToAbstractList(device.DevId, DaySchedule, DayScheduleAbstract, device.TimeFormat);
            
            Day = day;
        }

        /// <summary>
        /// Each of the 12 bytes covers two hours and is read eight times, so slot qH*8+qQ equals
        /// hour*4+quarter with hour 2*qH+qQ/4: byte 3, qQ 5 lands in slot 29, hour 7, second
        /// quarter.
        /// </summary>
        public ProgDay(DeviceIot device, byte[] dailyScheduling12, e_DayOfWeek day)
        {
            DaySchedule = new List<ProgSlot>();
            for (int qH = 0; qH < 12; qH++) // loop two-hour blocks in day 
            {
                for (byte qQ = 0; qQ < 8; qQ++) // loop quarters in two-hour block
                {
                    // Read progrmaming byte
                    byte progByte = dailyScheduling12[qH];

                    // Extract program from two-hour byte
                    byte prog = (byte)ApiTimeUtility.GetSwitchLevelFromSchedule(progByte, qQ);
                    
                    // Add prog to day struct
                    DaySchedule.Add(new ProgSlot(prog));
                }
            }

            // fill abstract day list
            DayScheduleAbstract = new ObservableCollection<ProgSlotAbstract>();
            IotUtility.ScheduleToAbstractList(device.DevId, DaySchedule, DayScheduleAbstract, device.TimeFormat);
            
            Day = day;
        }

        public e_DayOfWeek Day { get; }
        public List<ProgSlot> DaySchedule { get; }
        public ObservableCollection<ProgSlotAbstract> DayScheduleAbstract { get; }

        /// <summary>
        /// Convert from this (dayschedule as full day list) to an "efficient" byte array (either 24 or 12 byte for thermostat and switch devices, respectively)
        /// </summary>
        internal byte[] ScheduleToArray(e_DevId devId)
        {
            // Switch devices get 12 bytes, entry h packing hours 2h and 2h+1, so entry 3 comes
            // from slots 24 to 31; other devices get one byte per hour, entry h from slots 4h to
            // 4h+3.
            if (ApiUtility.ApiDeviceProgIs12Byte(devId)) { // switch device
                byte[] scheduleList = new byte[12];

                for (int h = 0; h < 12; h++)
                {
                    scheduleList[h] = GetBihourProgToByte(h * 2);
                }
                return scheduleList;
            } else { //-> 24 byte thermostat device
                byte[] scheduleList = new byte[24];

                for (int h = 0; h < 24; h++)
                {
                    scheduleList[h] = GetHourProgToByte(h);
                }
                return scheduleList;
            }
        }

        // Add new prog + update abstract list
        internal bool SetSlotProg(DeviceIot device,byte prog, int startSlot, int endSlot, bool updateAbstractList = true)
        {
            try
            {
                // A negative startSlot or an endSlot past the last slot is rejected before any
                // slot changes.
                if (startSlot < 0 || endSlot >= ApiTimeUtility.TIME_SLOT_NUM)
                    return false;

                // A start after the end wraps over midnight: start 90, end 2 sets 90 up to the
                // last slot, then slots 0, 1 and 2. If an exception stops a loop, slots already
                // written keep the new program.
                if (startSlot <= endSlot)
                {
                    for (int s = startSlot; s <= endSlot; s++)
                        DaySchedule[s].Program = prog;
                }
                else // across midnight
                {
                    // from startslot to midnight
                    for (int s = startSlot; s <= ApiTimeUtility.TIME_SLOT_NUM-1; s++)
                        DaySchedule[s].Program = prog;
                    // from midnight to endslot
                    for (int s = 0; s <= endSlot; s++)
                        DaySchedule[s].Program = prog;
                }
                
                // Passing false leaves DayScheduleAbstract out of step with DaySchedule until a
                // later call rebuilds it.
                if (updateAbstractList)
                    IotUtility.ScheduleToAbstractList(device.DevId, DaySchedule, DayScheduleAbstract,device.TimeFormat); // update abstract list
                return true;
            }
            catch (Exception ex)
            {
                Logger.E("Daily schedule error", ex);
                return false;
            }
        }
               
        internal byte GetHourProgToByte(int hour)
        {
            byte hourProg;

            byte q0 = GetThermostatProgToByte(hour, e_TimeSlot.HOUR_1stQUARTER);
            byte q1 = GetThermostatProgToByte(hour, e_TimeSlot.HOUR_2ndQUARTER);
            byte q2 = GetThermostatProgToByte(hour, e_TimeSlot.HOUR_3rdQUARTER);
            byte q3 = GetThermostatProgToByte(hour, e_TimeSlot.HOUR_4thQUARTER);

            // The helper is told which quarter it encodes, and the four results are merged with
            // bitwise OR into one hour byte, the reverse of the 24-byte constructor's unpacking.
            hourProg = (byte)(q0 | q1 | q2 | q3);
            
            return hourProg;
        }

        internal byte GetBihourProgToByte(int bihour)
        {
            byte hourProg;

            // bihour is the first of the two hours, so these eight calls read slots bihour*4 to
            // bihour*4+7.
            byte q0_0 = GetSwitchProgToByte(bihour, e_TimeSlot.HOUR_1stQUARTER);
            byte q0_1 = GetSwitchProgToByte(bihour, e_TimeSlot.HOUR_2ndQUARTER);
            byte q0_2 = GetSwitchProgToByte(bihour, e_TimeSlot.HOUR_3rdQUARTER);
            byte q0_3 = GetSwitchProgToByte(bihour, e_TimeSlot.HOUR_4thQUARTER);

            byte q1_0 = GetSwitchProgToByte(bihour + 1, e_TimeSlot.HOUR_1stQUARTER);
            byte q1_1 = GetSwitchProgToByte(bihour + 1, e_TimeSlot.HOUR_2ndQUARTER);
            byte q1_2 = GetSwitchProgToByte(bihour + 1, e_TimeSlot.HOUR_3rdQUARTER);
            byte q1_3 = GetSwitchProgToByte(bihour + 1, e_TimeSlot.HOUR_4thQUARTER);

            hourProg = (byte) (q0_0 | q0_1 | q0_2 | q0_3|
                q1_0 | q1_1 | q1_2 | q1_3 );
            
            return hourProg;
        }

        // Bits 0 & 1 0 = OFF; 1 = seasonal setpoint (heat or cool); 2 = comfort; 3 = demand;
        private byte GetThermostatProgToByte(int hour, e_TimeSlot quarter)
        {
            // GetHashCode stands in for the quarter's number (an int-based enum returns its
            // value), matching the layout the constructors filled; hour 7 with quarter 2 reads
            // slot 30.
            int progIndex = hour * 4 + quarter.GetHashCode();

            return ApiTimeUtility.GetScheduleFromSetpointLevel((e_SetpointLevel)DaySchedule[progIndex].Program, quarter);
        }

        private byte GetSwitchProgToByte(int hour, e_TimeSlot quarter)
        {
            int progIndex = hour * 4 + quarter.GetHashCode();

            // The stored program is read back as an e_DevicePower value, and the hour is passed on
            // with the quarter.
            return ApiTimeUtility.GetScheduleFromSwitchLevel((e_DevicePower)DaySchedule[progIndex].Program, hour, quarter);
        }
    }

    public class ProgSlot
    {
        public ProgSlot(byte program)
        {
            Program = program;
        }
        public byte Program { get; set; }
    }
}
