using ApiService.Utility;
using System.Collections.Generic;
using System.Linq;

namespace ApiService.Models
{
    /// <summary>
    /// Past values of a gateway's devices: device type → device number → control id → timestamp → value.
    /// </summary>
    public class ApiGatewayHistoryStatus
    {
        public Dictionary<byte, Dictionary<byte, Dictionary<uint, Dictionary<uint, ushort>>>> measures { get; set; }

        Dictionary<uint, Dictionary<uint, ushort>> Controls(e_DevId devId, byte devNum) =>
            measures != null && measures.TryGetValue((byte)devId, out var nums) && nums != null && nums.TryGetValue(devNum, out var ctrls) && ctrls != null
                ? ctrls : new Dictionary<uint, Dictionary<uint, ushort>>();

        /// <summary>The oldest timestamp of each control that has values.</summary>
        public Dictionary<e_ControlId, uint> ToMinTimestamp(e_DevId devId, byte devNum) =>
            Controls(devId, devNum).Where(c => c.Value?.Count > 0).ToDictionary(c => (e_ControlId)c.Key, c => c.Value.Keys.Min());

        /// <summary>The newest timestamp of each control that has values.</summary>
        public Dictionary<e_ControlId, uint> ToMaxTimestamp(e_DevId devId, byte devNum) =>
            Controls(devId, devNum).Where(c => c.Value?.Count > 0).ToDictionary(c => (e_ControlId)c.Key, c => c.Value.Keys.Max());

        /// <summary>The values of one control ordered by time, as signed tenths.</summary>
        public IOrderedEnumerable<KeyValuePair<uint, short>> ToOrderedValues(e_DevId devId, byte devNum, e_ControlId controlId) =>
            (Controls(devId, devNum).TryGetValue((uint)controlId, out var values) && values != null ? values : new Dictionary<uint, ushort>())
                .Select(v => new KeyValuePair<uint, short>(v.Key, (short)v.Value)).OrderBy(v => v.Key);
    }
}
