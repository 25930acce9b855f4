/*
 * Converts between clock times, quarter-hour slot numbers and the packed bytes that hold device
 * schedules, and maps days of the week to and from translated names. A day has 96 slots of 15
 * minutes, numbered from midnight. In a thermostat byte, each of an hour's four quarters owns a
 * 2-bit setpoint index. In a switch byte, each quarter owns one bit, so one byte covers two hours.
 * Day names come from LanguageManager, and system days are matched to e_DayOfWeek by comparing
 * those translated strings.
 */
using MITEVEX.Lang.Core;
using System;
using System.Collections.Generic;

namespace ApiService.Utility
{
	public static class ApiTimeUtility
	{
		/// <summary>
		/// Quarter-hours in a day: 24 hours times 4.
		/// </summary>
		public static readonly int TIME_SLOT_NUM = 96;
		/// <summary>
		/// Minutes per slot. The literal 4 used below is 60 / TIME_SLOT_SPAN, so the two must stay
		/// consistent.
		/// </summary>
		public static readonly int TIME_SLOT_SPAN = 15;

		/// <summary>
		/// Extension method that takes its result from the string comparison in ApiDayFromSystem,
		/// not from a numeric cast.
		/// </summary>
		public static e_DayOfWeek CurrentDay(this DateTime now) 
		{
            return ApiDayFromSystem(now.DayOfWeek);
		}

		/// <summary>
		/// Index of the quarter within the hour, 0 to 3; for example, minute 37 gives 37 / 15 = 2.
		/// </summary>
		private static int CurrentTimeSlot(DateTime now) 
		{
            return now.Minute / TIME_SLOT_SPAN;
		}

		/// <summary>
		/// Slot of the day, counted from midnight; for example, 14:37 gives 14 * 4 + 2 = 58.
		/// </summary>
		public static int CurrentSlot(this DateTime now)
		{
            return now.Hour * 4 + CurrentTimeSlot(now);
		}

		
		/// <summary>
		/// Inverse of CurrentSlot: slot 58 gives 58 / 4 = 14 hours and (58 % 4) * 15 = 30 minutes,
		/// so 14:30.
		/// </summary>
		public static TimeSpan GetStartTime(int slotIndex)
		{
			return new TimeSpan(slotIndex / 4, (slotIndex % 4) * TIME_SLOT_SPAN, 0); ;
		}

		/// <summary>
		/// Slot 58 ends at 14:45; slot 95 ends at 23:45 + 15 min, a TimeSpan of one whole day
		/// rather than 00:00.
		/// </summary>
		public static TimeSpan GetEndTime(int slotIndex)
		{
			return GetStartTime(slotIndex) + new TimeSpan(0, TIME_SLOT_SPAN, 0); ;
		}

		/// <summary>
		/// Reads only Hours and Minutes, so the Days part is ignored: a one-day TimeSpan gives slot
		/// 0.
		/// </summary>
		public static int GetSlotFromStartTime(TimeSpan timeSpan)
		{
			return timeSpan.Hours * 4 + timeSpan.Minutes / TIME_SLOT_SPAN;
		}

		/// <summary>
		/// End times are exclusive, so the slot is the one before: end 14:45 gives 59 - 1 = 58. An
		/// end of midnight, or of a full day, gives slot 0 and wraps to 95.
		/// </summary>
		public static int GetSlotFromEndTime(TimeSpan timeSpan)
		{
            int v = GetSlotFromStartTime(timeSpan);
            return v > 0 ? v - 1 : TIME_SLOT_NUM - 1;
		}

        /// <summary>
        /// Replaces one quarter's 2-bit field in prevProg and keeps the other three. newProg is
        /// taken as an unshifted index in its low two bits, and bits outside the field are masked
        /// off. For example, prev 0b11111111, new 1, second quarter gives 0b11110011 | 0b00000100 =
        /// 0b11110111. Any other slot value returns newProg unchanged.
        /// </summary>
        public static byte ApiSetThermostatSlotProg(byte prevProg, byte newProg, e_TimeSlot slot)
        {
            switch (slot)
            {
                case e_TimeSlot.HOUR_1stQUARTER:
                    return (byte)((prevProg & ~GetThermostatSlotMask(slot)) | (newProg & GetThermostatSlotMask(slot)));

                case e_TimeSlot.HOUR_2ndQUARTER:
                    return (byte)((prevProg & ~GetThermostatSlotMask(slot)) | ((newProg << 2) & GetThermostatSlotMask(slot)));

                case e_TimeSlot.HOUR_3rdQUARTER:
                    return (byte)((prevProg & ~GetThermostatSlotMask(slot)) | ((newProg << 4) & GetThermostatSlotMask(slot)));

                case e_TimeSlot.HOUR_4thQUARTER:
                    return (byte)((prevProg & ~GetThermostatSlotMask(slot)) | ((newProg << 6) & GetThermostatSlotMask(slot)));

                default:
                    return newProg;
            }
        }

		/// <summary>
		/// Extracts one quarter's index, 0 to 3. For example, 0b11100100 in the third quarter gives
		/// 0b00100000 &gt;&gt; 4 = 2.
		/// </summary>
		public static byte GetThermostatSlotProgram(byte hourProgram, e_TimeSlot slot)
        {
            switch (slot)
            {
                case e_TimeSlot.HOUR_1stQUARTER:
                    return (byte)(hourProgram & GetThermostatSlotMask(slot));

                case e_TimeSlot.HOUR_2ndQUARTER:
                    return (byte)((hourProgram & GetThermostatSlotMask(slot)) >> 2);

                case e_TimeSlot.HOUR_3rdQUARTER:
                    return (byte)((hourProgram & GetThermostatSlotMask(slot)) >> 4);

                case e_TimeSlot.HOUR_4thQUARTER:
                    return (byte)((hourProgram & GetThermostatSlotMask(slot)) >> 6);
            }
            throw new Exception("No schedule for quarter=" + slot.ToString());
        }

        /// <summary>
        /// Turns the 2-bit index into a setpoint level, with summerMode choosing the Cool levels
        /// over the Warm ones.
        /// </summary>
        public static e_SetpointLevel GetSetpointLevelFromSchedule(byte prog, e_TimeSlot slot, bool summerMode)
		{
			byte setpointIndex = GetThermostatSlotProgram(prog, slot);
            switch (setpointIndex)
            {
                case 0:
                    return summerMode ? e_SetpointLevel.CoolDefrost : e_SetpointLevel.WarmDefrost;

                case 1:
                    return summerMode ? e_SetpointLevel.CoolEconomy : e_SetpointLevel.WarmEconomy;

                case 2:
                    return summerMode ? e_SetpointLevel.CoolMiddle : e_SetpointLevel.WarmMiddle;

                case 3:
                    return summerMode ? e_SetpointLevel.CoolComfort : e_SetpointLevel.WarmComfort;
            }
            throw new Exception("No schedule for level=" + setpointIndex.ToString());
        }

		/// <summary>
		/// biHourProg holds one bit per quarter of two hours: bits 0 to 3 for the even hour and 4
		/// to 7 for the odd one, as GetScheduleFromSwitchLevel writes them. The bit at slot0_7 is
		/// cast to e_DevicePower as 0 or 1; for example, 0b00100000 with slot 5 gives 1.
		/// </summary>
		public static e_DevicePower GetSwitchLevelFromSchedule(byte biHourProg, int slot0_7)
        {
            int sw = (biHourProg & (1 << slot0_7)) >> slot0_7;
            return (e_DevicePower)sw;
        }

		/// <summary>
		/// Returns a byte with only the given quarter's field set and the other bits zero, so
		/// callers can OR results together. A level not listed below keeps index 0.
		/// </summary>
		public static byte GetScheduleFromSetpointLevel(e_SetpointLevel spLevel, e_TimeSlot slot)
        {
            byte spIndex = 0;
            switch (spLevel)
            {
                case e_SetpointLevel.WarmDefrost:
                case e_SetpointLevel.CoolDefrost:
                    spIndex = 0;
                    break;
                case e_SetpointLevel.WarmEconomy:
                case e_SetpointLevel.CoolEconomy:
                    spIndex = 1;
                    break;
                case e_SetpointLevel.WarmMiddle:
                case e_SetpointLevel.CoolMiddle:
                    spIndex = 2;
                    break;
                case e_SetpointLevel.WarmComfort:
                case e_SetpointLevel.CoolComfort:
                    spIndex = 3;
                    break;
            }

            // The shift moves the index into the quarter's field: the second quarter uses bits 2
            // and 3.
            switch (slot)
            {
                case e_TimeSlot.HOUR_1stQUARTER:
                    return spIndex;

                case e_TimeSlot.HOUR_2ndQUARTER:
                    return (byte)((spIndex) << 2);

                case e_TimeSlot.HOUR_3rdQUARTER:
                    return (byte)((spIndex) << 4);

                case e_TimeSlot.HOUR_4thQUARTER:
                    return (byte)((spIndex) << 6);
            }
            throw new Exception("No schedule for quarter=" + slot.ToString());
        }

        /// <summary>
        /// One bit per quarter, so switchLevel is expected to be 0 or 1. Even hours use bits 0 to 3
        /// and odd hours bits 4 to 7. For example, hour 15 in the third quarter gives swIndex
        /// &lt;&lt; 6.
        /// </summary>
        public static byte GetScheduleFromSwitchLevel(e_DevicePower switchLevel, int hour, e_TimeSlot slot)
        {
            byte swIndex = (byte)switchLevel;
            switch (slot)
            {
                case e_TimeSlot.HOUR_1stQUARTER:
                    return hour % 2 == 0 ? swIndex : (byte)((swIndex) << 4);

                case e_TimeSlot.HOUR_2ndQUARTER:
                    return hour % 2 == 0 ? (byte)((swIndex) << 1) : (byte)((swIndex) << 5);

                case e_TimeSlot.HOUR_3rdQUARTER:
                    return hour % 2 == 0 ? (byte)((swIndex) << 2) : (byte)((swIndex) << 6);

                case e_TimeSlot.HOUR_4thQUARTER:
                    return hour % 2 == 0 ? (byte)((swIndex) << 3) : (byte)((swIndex) << 7);
            }
            throw new Exception("No schedule for quarter=" + slot.ToString());
        }

        /// <summary>
        /// Compares lengths first, then element by element; two empty arrays count as equal.
        /// </summary>
        public static bool SchedulesAreEqual(byte[] firstSchedule, byte[] secondSchedule)
        {
            if (firstSchedule.Length != secondSchedule.Length)
            {
                return false;
            }

            for (int i = 0; i < firstSchedule.Length; i++)
            {
                if (firstSchedule[i] != secondSchedule[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tests thresholds from the highest down, so each branch needs only a lower bound; minute
        /// 37 fails 45 and matches 30.
        /// </summary>
        public static e_TimeSlot GetTimeSlotFromMins(DateTime date)
        {
            if (date.Minute >= 45)
			{
				return e_TimeSlot.HOUR_4thQUARTER;
			}

			if (date.Minute >= 30)
			{
				return e_TimeSlot.HOUR_3rdQUARTER;
			}

			if (date.Minute >= 15)
			{
				return e_TimeSlot.HOUR_2ndQUARTER;
			}
			return e_TimeSlot.HOUR_1stQUARTER;
        }

        /// <summary>
        /// Uses the same LanguageManager key for each day as DayTranslation, which ApiDayFromSystem
        /// needs so that its strings match.
        /// </summary>
        public static string SystemDayTranslation(DayOfWeek day)
        {
            switch (day)
            {
                case DayOfWeek.Monday:
                    return LanguageManager.Instance[4034, false];
                case DayOfWeek.Tuesday:
                    return LanguageManager.Instance[4035, false];
                case DayOfWeek.Wednesday:
                    return LanguageManager.Instance[4036, false];
                case DayOfWeek.Thursday:
                    return LanguageManager.Instance[4037, false];
                case DayOfWeek.Friday:
                    return LanguageManager.Instance[4038, false];
                case DayOfWeek.Saturday:
                    return LanguageManager.Instance[4039, false];
                case DayOfWeek.Sunday:
                    return LanguageManager.Instance[4033, false];
                default:
                    //we won't reach this case
                    return "XXX";
            }
        }

        /// <summary>
        /// Sunday comes first in this list.
        /// </summary>
        public static List<e_DayOfWeek> DaysOfWeekList()
        {
            return new List<e_DayOfWeek>() { 
                e_DayOfWeek.Sunday, e_DayOfWeek.Monday, e_DayOfWeek.Tuesday, e_DayOfWeek.Wednesday, e_DayOfWeek.Thursday, 
                e_DayOfWeek.Friday, e_DayOfWeek.Saturday };
        }

        public static string DayTranslation(e_DayOfWeek day)
        {
            switch (day)
            {
                case e_DayOfWeek.Monday:
                    return LanguageManager.Instance[4034, false];
                case e_DayOfWeek.Tuesday:
                    return LanguageManager.Instance[4035, false];
                case e_DayOfWeek.Wednesday:
                    return LanguageManager.Instance[4036, false];
                case e_DayOfWeek.Thursday:
                    return LanguageManager.Instance[4037, false];
                case e_DayOfWeek.Friday:
                    return LanguageManager.Instance[4038, false];
                case e_DayOfWeek.Saturday:
                    return LanguageManager.Instance[4039, false];
                case e_DayOfWeek.Sunday:
                    return LanguageManager.Instance[4033, false];
                default:
                    //we won't reach this case
                    return "XXX";
            }
        }

        /// <summary>
        /// Any string that matches none of the six keys, Sunday's included, returns Sunday.
        /// </summary>
        public static e_DayOfWeek TranslationToDay(string day)
        {
            if (day == LanguageManager.Instance[4034, false])
                return e_DayOfWeek.Monday;

            if (day == LanguageManager.Instance[4035, false])
                return e_DayOfWeek.Tuesday;

            if (day == LanguageManager.Instance[4036, false])
                return e_DayOfWeek.Wednesday;

            if (day == LanguageManager.Instance[4037, false])
                return e_DayOfWeek.Thursday;

            if (day == LanguageManager.Instance[4038, false])
                return e_DayOfWeek.Friday;

            if (day == LanguageManager.Instance[4039, false])
                return e_DayOfWeek.Saturday;

            return e_DayOfWeek.Sunday; //SUNDAY
        }

        /// <summary>
        /// Tries e_DayOfWeek values 0 to 6 and returns the first whose translation equals the
        /// system day's translation. If none matches, it returns Monday.
        /// </summary>
        private static e_DayOfWeek ApiDayFromSystem(DayOfWeek day)
		{
            //iterate all days until the translation matches the given one
			for (int tmpDay=0; tmpDay <7; tmpDay++) 
			{
			    if (DayTranslation((e_DayOfWeek)tmpDay) == SystemDayTranslation(day)) {
				    return (e_DayOfWeek)tmpDay;
			    }
            }

            return e_DayOfWeek.Monday;
		}

        /// <summary>
        /// Any slot other than the first three quarters gets the top two bits.
        /// </summary>
        private static byte GetThermostatSlotMask(e_TimeSlot slot)
        {
            if (slot == e_TimeSlot.HOUR_1stQUARTER)
            {
                return 0b00000011;
            }
            else if (slot == e_TimeSlot.HOUR_2ndQUARTER)
            {
                return 0b00001100;
            }
            else if (slot == e_TimeSlot.HOUR_3rdQUARTER)
            {
                return 0b00110000;
            }
            return 0b11000000;
        }
    }
}
