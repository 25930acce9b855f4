using ApiService.Utility;
using System;

namespace ZALRAVEL.Models
{
    /// <summary>
    /// Valori dei consumi
    /// </summary>
    public class ChartColumnItem
    {
        public ChartColumnItem(double value, DateTime start, e_TimeHourFormat format)
        {
            Value = value;
            StartTime = start;
            TimeFormat = format;
        }

        /// <summary>
        /// Valore
        /// </summary>
        public double Value { get; private set; }

        /// <summary>
        /// Start time
        /// </summary>
        public DateTime StartTime { get; private set; }

        /// <summary>
        /// Formato orario
        /// </summary>
        public e_TimeHourFormat TimeFormat { get; private set; }

        /// <summary>
        /// Start time formattato (ad es. 17 Nov 2018, oppure 5 PM)
        /// </summary>
        public string StartTimeToStr
        {
            get
            {
                // Any item starting in the midnight hour is labelled as a date, even when its
                // minutes are not zero; all others show the time.
                return StartTime.Hour == 0 ?
                    // Ora è zero quindi scrivo come data (17 Nov 2018)
                    Functions.TimeUtility.DateToString(StartTime, TimeFormat, false) :
                    // Ora non è zero quindi scrivo come ora (5 PM)
                    Functions.TimeUtility.TimeToString(StartTime, TimeFormat);
            }
        }

        /// <summary>
        /// Valore intervallo (ad es. 17h\n-\n18h)
        /// </summary>
        public string ValueInterval
        {
            get
            {
                // The end is always one hour after StartTime; 23:00 gives a span ending at 00:00
                // of the next day.
                return string.Format("{0}\n-\n{1}", Functions.TimeUtility.TimeToString(StartTime, TimeFormat), Functions.TimeUtility.TimeToString(StartTime.AddHours(1), TimeFormat));
            }      
        }
    }
}
