using ApiService.Utility;
using System;

namespace ZALRAVEL.Models
{
    /// <summary>
    /// Valori del chart
    /// </summary>
    public class ChartSerieItem
    {
        private uint _Timestamp;
        private int _TimeZoneOffset;
        private short _Value;
        private DateTime _Time;
        private double _ValueToMeasure;

        public ChartSerieItem(uint timestamp, int timezoneOffset, short value, e_TempUnit tempUnit)
        {
            _Timestamp = timestamp;
            _TimeZoneOffset = timezoneOffset;
            _Value = value;
            // Time is computed once from the SNTP timestamp and offset; later reads never
            // recompute it.
            _Time = MITEVEX.Utility.Core.Utility.DateTimeFromSNTP(timestamp, timezoneOffset);
            // Both 30583 and THERMO_CHART_DIS_TEMP are plotted as THERMO_CHART_OFF_TEMP instead of
            // being converted. Any other raw Celsius value is converted to the user's unit, while
            // Value keeps the raw reading.
            _ValueToMeasure =
                (value == 30583 ||
                value == Functions.Constants.THERMO_CHART_DIS_TEMP) ?
                    // E' NA oppuure DIS => la metto a OFF
                    Functions.Constants.THERMO_CHART_OFF_TEMP :
                    // E' un valore valido
                    ApiUtility.ValueToDouble(Functions.IotUtility.TempCelsiusToPref(value, tempUnit));
        }

        /// <summary>
        /// Imestamp
        /// </summary>
        public uint Timestamp { get { return _Timestamp; } }

        /// <summary>
        /// Timezone offset
        /// </summary>
        public int TimeZoneOffset { get { return _TimeZoneOffset; } }

        /// <summary>
        /// Temperatura
        /// </summary>
        public short Value { get { return _Value; } }

        /// <summary>
        /// Data calcolata
        /// </summary>
        public DateTime Time { get { return _Time; } }

        /// <summary>
        /// Valore in UM utente del chart
        /// </summary>
        public double ValueToMeasure { get { return _ValueToMeasure; } }
    }
}
