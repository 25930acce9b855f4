using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using ApiService.Utility;

namespace ZALRAVEL.Functions
{
    /// <summary>
    /// Hour, time and date texts in the device's 12/24 h format, the picker values of a schedule slot and the
    /// phone's preferred time format and first weekday.
    /// </summary>
    public static class TimeUtility
    {
        /// <summary>
        /// After an arrow has been held this long (ms), set points move in fast steps.
        /// </summary>
        public const long START_FAST_MODE = 2000;

        private const string FORMAT_24H = "24h";
        private const string FORMAT_12H = "12h";

        public static bool TimeHourFormat24h(e_TimeHourFormat format) => format != e_TimeHourFormat.Format_12h;

        /// <summary>
        /// "00".."24" in 24 h format, "12 AM".."11 PM" in 12 h format (24 is midnight again).
        /// </summary>
        public static string HourToString(this int hour, e_TimeHourFormat format)
        {
            if (TimeHourFormat24h(format))
                return hour.ToString("00");
            int h = hour % 24;
            return (h % 12 == 0 ? 12 : h % 12) + (h < 12 ? " AM" : " PM");
        }

        public static string MinuteToString(this int minute) => minute.ToString("00");

        public static string TimeToString(DateTime time, e_TimeHourFormat format) =>
            time.ToString(TimeHourFormat24h(format) ? "HH:mm" : "h:mm tt", CultureInfo.InvariantCulture);

        public static string TimeToString(TimeSpan time, e_TimeHourFormat format) => TimeToString(DateTime.MinValue.Add(time), format);

        public static string DateToString(DateTime date, e_TimeHourFormat format, bool withTime)
        {
            string text = date.ToString("dd MMM yyyy", CultureInfo.CurrentCulture);
            return withTime ? text + " " + TimeToString(date, format) : text;
        }

        /// <summary>
        /// The date picker's format: month first with the 12 h clock, day first otherwise.
        /// </summary>
        public static string DateFormatToString(e_TimeHourFormat format) => TimeHourFormat24h(format) ? "dd/MM/yyyy" : "MM/dd/yyyy";

        /// <summary>
        /// The chart's time axis label format.
        /// </summary>
        public static string TimeFormatToString(e_TimeHourFormat format) => TimeHourFormat24h(format) ? "dd/MM HH:mm" : "MM/dd h tt";

        public static List<string> TimeHourFormatsList => new List<string> { FORMAT_24H, FORMAT_12H };

        public static string TimeHourFormatToString(e_TimeHourFormat format) => TimeHourFormat24h(format) ? FORMAT_24H : FORMAT_12H;

        public static e_TimeHourFormat StrToTimeHourFormat(string format) => format == FORMAT_12H ? e_TimeHourFormat.Format_12h : e_TimeHourFormat.Format_24h;

        public static List<string> FirstDaysOfWeekList => ApiTimeUtility.DaysOfWeekList().Select(ApiTimeUtility.DayTranslation).ToList();

        /// <summary>
        /// The translated names of the seven days, starting from the first day of the week.
        /// </summary>
        public static List<string> OrderedWeekDaysStr(e_DayOfWeek firstDay) =>
            Enumerable.Range(0, 7).Select(i => ApiTimeUtility.DayTranslation((e_DayOfWeek)(((int)firstDay + i) % 7))).ToList();

        /// <summary>
        /// The phone's clock: 12 h when its short time pattern shows AM/PM.
        /// </summary>
        public static e_TimeHourFormat TimeHourFormatPref() =>
            CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains("t") ? e_TimeHourFormat.Format_12h : e_TimeHourFormat.Format_24h;

        /// <summary>
        /// The phone's first day of the week (e_DayOfWeek counts from Monday).
        /// </summary>
        public static e_DayOfWeek FirstDayOfWeekPref() => (e_DayOfWeek)(((int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 6) % 7);

        /// <summary>
        /// The time picker's selection (hour, minute) at the start of a quarter-hour slot.
        /// </summary>
        public static ObservableCollection<object> GetTimePickerFromSlot(this int slot, e_TimeHourFormat format) =>
            new ObservableCollection<object> { (slot / 4).HourToString(format), (slot % 4 * ApiTimeUtility.TIME_SLOT_SPAN).MinuteToString() };

        /// <summary>
        /// The quarter-hour slot of a time picker selection (hour, minute); midnight at the end of the day is slot 0.
        /// </summary>
        public static int GetSlotFromTimePicker(this ObservableCollection<object> time, e_TimeHourFormat format)
        {
            string hourText = time[0].ToString();
            int hour;
            if (TimeHourFormat24h(format))
                hour = int.Parse(hourText);
            else
            {
                string[] parts = hourText.Split(' ');
                hour = int.Parse(parts[0]) % 12 + (parts[1] == "PM" ? 12 : 0);
            }
            int minute = int.Parse(time[1].ToString());
            return (hour * 4 + minute / ApiTimeUtility.TIME_SLOT_SPAN) % ApiTimeUtility.TIME_SLOT_NUM;
        }
    }
}
