/*
 * Reads one device's values out of the real-time status maps. It looks them up by device type and
 * number, parses the strings into timestamps, a time-zone offset and a last command id, and
 * reports whether the device's values were there at all. Missing or unparsable entries read as 0.
 */
using ApiService.Utility;
using System;
using System.Collections.Generic;

namespace ApiService.Models
{
    /// <summary>
    /// Latest measures and parameters of a gateway and its devices: device type → device number → control → value.
    /// </summary>
    public class ApiGatewayRealTimeStatus
    {
        public Dictionary<e_DevId, Dictionary<byte, Dictionary<e_ControlId, string>>> measures { get; set; }
        public Dictionary<e_DevId, Dictionary<byte, Dictionary<e_ControlId, string>>> parameters { get; set; }

        /// <summary>
        /// Gives null when the map, the device type or the device number is missing, so callers can
        /// tell whether the device is present.
        /// </summary>
        static Dictionary<e_ControlId, string> Values(Dictionary<e_DevId, Dictionary<byte, Dictionary<e_ControlId, string>>> map, e_DevId devId, byte devNum) =>
            map != null && map.TryGetValue(devId, out var nums) && nums != null && nums.TryGetValue(devNum, out var vals) ? vals : null;

        /// <summary>
        /// Returns 0 for a missing map, a missing control or a value that is not an unsigned
        /// integer; a negative value such as "-5" also reads as 0.
        /// </summary>
        static uint Read(Dictionary<e_ControlId, string> vals, e_ControlId id) =>
            vals != null && vals.TryGetValue(id, out string s) && uint.TryParse(s, out uint v) ? v : 0;

        /// <summary>
        /// True when the device has parameters and, for the thermostats, measures too.
        /// </summary>
        public bool ApiComplete(e_DevId devId, byte devNum)
        {
            bool hasMeasures = devId == e_DevId.GIW01MR_CHRONO || devId == e_DevId.DTD_THERMO;
            // A null map yields a null count, and null > 0 is false, so an absent device is
            // incomplete. Chrono and DTD thermostats need both maps; other types need parameters
            // only.
            return Values(parameters, devId, devNum)?.Count > 0 && (!hasMeasures || Values(measures, devId, devNum)?.Count > 0);
        }

        public bool TimestampLatestMeasuresUTCSeconds(e_DevId devId, byte devNum, out uint timestamp)
        {
            var vals = Values(measures, devId, devNum);
            timestamp = Read(vals, e_ControlId.Timestamp);
            // True whenever the device has a measures map, even if its Timestamp entry is absent
            // and timestamp is 0.
            return vals != null;
        }

        public bool TimestampLatestParametersUTCSeconds(e_DevId devId, byte devNum, out uint timestamp, out int tzOffset, out byte lastCommandId)
        {
            var vals = Values(parameters, devId, devNum);
            timestamp = Read(vals, e_ControlId.Timestamp);
            // The time zone and last command id live under different controls for each device
            // type, so they are chosen by devId.
            e_ControlId tzId = devId == e_DevId.GS001M_SWITCH ? e_ControlId.SW_Timezone : devId == e_DevId.GG0315_CONTROLLER ? e_ControlId.GG_GTimezone : e_ControlId.Timezone;
            // Parsed as int so negative offsets survive, e.g. "-3600" gives -3600; missing or
            // non-numeric text gives 0.
            tzOffset = vals != null && vals.TryGetValue(tzId, out string tz) && int.TryParse(tz, out int t) ? t : 0;
            e_ControlId lastId;
            switch (devId)
            {
                case e_DevId.GS001M_SWITCH: lastId = e_ControlId.SW_LastCommandId; break;
                case e_DevId.GG0315_CONTROLLER: lastId = e_ControlId.GG_GLastCommandId; break;
                case e_DevId.DTD_THERMO: lastId = e_ControlId.GG_LastCommandId; break;
                case e_DevId.GDMBX1R: lastId = e_ControlId.Beagle_LastCommandId; break;
                default: lastId = e_ControlId.LastCommandId; break;
            }
            // The value is cut to its low byte, so a stored 300 reads as 44.
            lastCommandId = (byte)Read(vals, lastId);
            return vals != null;
        }

        /// <summary>The newer of the measures and parameters timestamps (Unix seconds).</summary>
        public bool TimestampLatestUTCSeconds(e_DevId devId, byte devNum, out uint timestamp)
        {
            bool m = TimestampLatestMeasuresUTCSeconds(devId, devNum, out uint tm);
            bool p = TimestampLatestParametersUTCSeconds(devId, devNum, out uint tp, out _, out _);
            // A missing side reads as 0, so when only parameters exist their timestamp wins.
            timestamp = Math.Max(tm, tp);
            return m || p;
        }

        /// <summary>The device's latest time as a UTC date.</summary>
        public DateTime ToUtcNow(e_DevId devId, byte devNum)
        {
            // The found flag is ignored: a device with neither map gives 0, i.e. 1970-01-01 00:00
            // UTC.
            TimestampLatestUTCSeconds(devId, devNum, out uint ts);
            return DateTimeOffset.FromUnixTimeSeconds(ts).UtcDateTime;
        }
    }
}
