// Stand-in for the cloud service: the status of the devices behind one MAC, kept in memory (defaults per type, control frames, measures and history).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ApiService.estensions;
using ApiService.Models;
using ApiService.Models.DataStructs;
using ApiService.Utility;

namespace Stubs.Cloud
{
    /// <summary>Real-time status and history of every device that answers under one MAC.</summary>
    public class DeviceBox
    {
        const int SAMPLE_SECONDS = 60;
        const int HISTORY_MAX = 20000;

        public ApiGatewayRealTimeStatus Status = new ApiGatewayRealTimeStatus
        {
            parameters = new Dictionary<e_DevId, Dictionary<byte, Dictionary<e_ControlId, string>>>(),
            measures = new Dictionary<e_DevId, Dictionary<byte, Dictionary<e_ControlId, string>>>()
        };
        public ApiGatewayHistoryStatus History = new ApiGatewayHistoryStatus
        {
            measures = new Dictionary<byte, Dictionary<byte, Dictionary<uint, Dictionary<uint, ushort>>>>()
        };
        uint _LastSample;

        public static uint Now => (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        static Dictionary<e_DevId, Type> Structs = new Dictionary<e_DevId, Type>
        {
            { e_DevId.GIW01MR_CHRONO, typeof(ThermoParameters) },
            { e_DevId.DTD_THERMO, typeof(GGDTDParameters) },
            { e_DevId.GG0315_CONTROLLER, typeof(GGGatewayParameters) },
            { e_DevId.GS001M_SWITCH, typeof(SwitchMainParameters) },
            { e_DevId.GS001M_RELE, typeof(SwitchReleParameters) },
            { e_DevId.GDMBX1R, typeof(BeagleParameters) },
        };

        public bool IsEmpty => Status.parameters.Count == 0;

        /// <summary>A newly associated device starts with the parameters (and measures) a fresh one of its type reports.</summary>
        public void AddDevice(e_DevId t, byte n)
        {
            string now = Now.ToString();
            var p = new Dictionary<e_ControlId, string> { { e_ControlId.Timestamp, now } };
            Dictionary<e_ControlId, string> m = null;
            byte[] week = Week();
            switch (t)
            {
                case e_DevId.GIW01MR_CHRONO:
                    Add(p, e_ControlId.Timezone, 0, e_ControlId.OnOff, 1, e_ControlId.Functioning, 0, e_ControlId.SummerWinter, (int)e_SummerWinterMode.Winter,
                        e_ControlId.Boost, 0, e_ControlId.SetpointManual, 200, e_ControlId.SetpointWarmDefrost, 50, e_ControlId.SetpointWarmEconomy, 160,
                        e_ControlId.SetpointWarmComfort, 200, e_ControlId.SetpointCoolEconomy, 280, e_ControlId.SetpointCoolComfort, 240,
                        e_ControlId.Language, 0, e_ControlId.ThermoFwUpdate, 1000, e_ControlId.Esp32FwUpdate, 1, e_ControlId.LastCommandId, 0);
                    p[e_ControlId.ScheduleSummer] = p[e_ControlId.ScheduleWinter] = Convert.ToBase64String(week);
                    m = Add(new Dictionary<e_ControlId, string> { { e_ControlId.Timestamp, now } },
                        e_ControlId.Temperature, 190, e_ControlId.SetPointCurrent, 200, e_ControlId.Flags, 0);
                    break;
                case e_DevId.DTD_THERMO:
                    Add(p, e_ControlId.GG_OnOff, 1, e_ControlId.GG_Functioning, (int)e_DTDFunctioning.manuale_fisso, e_ControlId.GG_SummerWinter, (int)e_SummerWinterMode.Winter,
                        e_ControlId.GG_SetpointWarmDefrost, 50, e_ControlId.GG_SetpointWarmComfort, 200, e_ControlId.GG_SetpointWarmEconomy, 160,
                        e_ControlId.GG_SetpointWarmManual, 200, e_ControlId.GG_SetpointCoolComfort, 240, e_ControlId.GG_SetpointCoolEconomy, 280,
                        e_ControlId.GG_SetpointCoolManual, 240, e_ControlId.GG_Boost, 0, e_ControlId.GG_TxInterval, 10, e_ControlId.GG_Params, 0,
                        e_ControlId.GG_FwVer, 1, e_ControlId.GG_LastCommandId, 0);
                    p[e_ControlId.GG_ScheduleSummer] = p[e_ControlId.GG_ScheduleWinter] = Convert.ToBase64String(week);
                    m = Add(new Dictionary<e_ControlId, string> { { e_ControlId.Timestamp, now } },
                        e_ControlId.GG_Temperature, 190, e_ControlId.GG_SetPointCurrent, 200, e_ControlId.GG_Flags, 0, e_ControlId.GG_RSSI_LQI, -40, e_ControlId.GG_OutProporzionale, 0);
                    break;
                case e_DevId.GG0315_CONTROLLER:
                    Add(p, e_ControlId.GG_GTimezone, 0, e_ControlId.GG_G_Esp32_FwVer, 1, e_ControlId.GG_G_GG_FwVer, 1, e_ControlId.GG_G_DTD_FwVer, 1,
                        e_ControlId.GG_G_DRR_FwVer, 1, e_ControlId.GG_GLastCommandId, 0, e_ControlId.GG_GActiveDTDs, 0, e_ControlId.GG_GVersionStruct, 1);
                    break;
                case e_DevId.GS001M_SWITCH:
                    Add(p, e_ControlId.SW_Timezone, 0, e_ControlId.SW_Esp32FwVer, 1, e_ControlId.SW_DeviceParams, 0, e_ControlId.SW_LastCommandId, 0);
                    break;
                case e_DevId.GS001M_RELE:
                    Add(p, e_ControlId.SW_Status, 0, e_ControlId.SW_DeviceParams, 0);
                    p[e_ControlId.SW_Schedule] = Convert.ToBase64String(new byte[84]);
                    break;
                case e_DevId.GDMBX1R:
                    Add(p, e_ControlId.Beagle_Status, 0, e_ControlId.Beagle_Params, 0, e_ControlId.Beagle_Esp32FwVer, 1, e_ControlId.Beagle_LastCommandId, 0);
                    p[e_ControlId.Beagle_GS1MacAdd] = p[e_ControlId.Beagle_GS2MacAdd] = Convert.ToBase64String(new byte[6]);
                    break;
            }
            Slot(Status.parameters, t)[n] = p;
            if (m != null)
                Slot(Status.measures, t)[n] = m;
            RefreshActiveMasks();
            Tick(true);
        }

        public void RemoveDevice(e_DevId t, byte n)
        {
            foreach (var all in new[] { Status.parameters, Status.measures })
                if (all.TryGetValue(t, out var byNum) && byNum.Remove(n) && byNum.Count == 0)
                    all.Remove(t);
            if (History.measures.TryGetValue((byte)t, out var h))
                h.Remove(n);
            RefreshActiveMasks();
        }

        /// <summary>
        /// Applies a control frame (ApiUtility.ToControl layout, blocks may follow each other):
        /// devId, devNum, 4-byte timestamp, then {control id, value} up to a 0. The value size is the
        /// size of the matching field of the device's parameter struct. False when the frame names a
        /// device or a control this MAC doesn't have.
        /// </summary>
        public bool ApplyControl(byte[] frame)
        {
            int i = 0;
            while (frame != null && i + 6 <= frame.Length)
            {
                e_DevId t = (e_DevId)frame[i];
                byte n = frame[i + 1];
                i += 6;
                if (!Status.parameters.TryGetValue(t, out var byNum) || !byNum.TryGetValue(n, out var target))
                    return false;
                for (; i < frame.Length && frame[i] != 0; )
                {
                    var dest = target;
                    if (!Controls(t).TryGetValue(frame[i], out var c))
                    {
                        // a relay block carries the switch's own last-command id
                        if (t != e_DevId.GS001M_RELE || !Controls(e_DevId.GS001M_SWITCH).TryGetValue(frame[i], out c)
                            || !Status.parameters.TryGetValue(e_DevId.GS001M_SWITCH, out var sw) || sw.Count == 0)
                            return false;
                        dest = sw.Values.First();
                    }
                    if (i + 1 + c.Size > frame.Length)
                        return false;
                    dest[c.ApiId] = c.IsArray ? Convert.ToBase64String(frame, i + 1, c.Size) : Number(frame, i + 1, c.Size, c.Signed);
                    i += 1 + c.Size;
                }
                i++;
            }
            Tick(true);
            return true;
        }

        /// <summary>
        /// The devices report: every SAMPLE_SECONDS (or at once after a change) the thermostats' room
        /// temperature moves toward their current set point, the boiler flag follows, timestamps are
        /// renewed (each report newer than the last, as the app takes only newer ones) and the measures
        /// go into the history. True when they took a sample.
        /// </summary>
        public bool Tick(bool force = false)
        {
            uint now = Now;
            if (!force && now < _LastSample + SAMPLE_SECONDS)
                return false;
            now = Math.Max(now, _LastSample + 1);
            _LastSample = now;
            string ts = now.ToString();
            foreach (var byNum in Status.parameters.Values)
                foreach (var p in byNum.Values)
                    p[e_ControlId.Timestamp] = ts;

            var giwM = Status.ToGIWMeasures();
            var giwP = Status.ToGIWParameters();
            foreach (var kv in giwM)
            {
                if (!giwP.TryGetValue(kv.Key, out var par))
                    continue;
                short sp = ApiUtility.GetCurrentThermostatSetpoint(kv.Value, par, DateTime.UtcNow);
                bool on = (par.OnOff & 1) == 1;
                Measure(e_DevId.GIW01MR_CHRONO, kv.Key, kv.Value.TempEnv, sp, on, par.SummerWinter == (ushort)e_SummerWinterMode.Summer,
                    e_ControlId.Temperature, e_ControlId.SetPointCurrent, e_ControlId.Flags, ts);
            }

            var dtdM = Status.ToDTDMeasures();
            var dtdP = Status.ToDTDParameters();
            var gg = Status.ToGGParameters().Values.FirstOrDefault();
            foreach (var kv in dtdM)
            {
                if (!dtdP.TryGetValue(kv.Key, out var par))
                    continue;
                short sp = ApiUtility.GetCurrentDTDSetpoint(kv.Value, par, gg, DateTime.UtcNow);
                Measure(e_DevId.DTD_THERMO, kv.Key, kv.Value.TempEnv, sp, !par.DeviceIsOff, par.SummerWinterMode == e_SummerWinterMode.Summer,
                    e_ControlId.GG_Temperature, e_ControlId.GG_SetPointCurrent, e_ControlId.GG_Flags, ts);
            }
            return true;
        }

        /// <summary>
        /// What the devices report over the hub: the raw structs of the status (as the app reads them
        /// from the status route), one parameters frame a chrono, GG gateway, thermostat, switch (main
        /// block, then relays 1 and 2, a relay the account doesn't hold as a fresh one) or Beagle, one
        /// measures frame a chrono and one for all thermostats.
        /// </summary>
        public IEnumerable<(e_IotMessageType Type, byte[] Frame)> Frames()
        {
            var reles = Status.ToGSReleParameters();
            var parameters = Status.ToGIWParameters().Values.Select(Raw)
                .Concat(Status.ToGGParameters().Values.Select(Raw))
                .Concat(Status.ToDTDParameters().Values.Select(Raw))
                .Concat(Status.ToGSMainParameters().Values.Select(m => Raw(m).Concat(new byte[] { 1, 2 }.SelectMany(n => Raw(reles.TryGetValue(n, out var r) ? r
                    : new SwitchReleParameters { DeviceID = e_DevId.GS001M_RELE, DeviceNumber = n, Timestamp = m.Timestamp, Schedule = new byte[84] }))).ToArray()))
                .Concat(Status.ToBeagleParameters().Values.Select(Raw));
            var measures = Status.ToGIWMeasures().Values.Select(Raw).Append(Status.ToDTDMeasures().Values.SelectMany(Raw).ToArray());
            return parameters.Select(f => (e_IotMessageType.DeviceParameters, f))
                .Concat(measures.Where(f => f.Length > 0).Select(f => (e_IotMessageType.DeviceMeasures, f)));
        }

        static byte[] Raw<T>(T value) where T : struct
        {
            byte[] raw = new byte[Marshal.SizeOf<T>()];
            GCHandle handle = GCHandle.Alloc(raw, GCHandleType.Pinned);
            try { Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false); }
            finally { handle.Free(); }
            return raw;
        }

        /// <summary>The history keeps each measure under its own control id (the chart's temperature, set point and output).</summary>
        void Measure(e_DevId t, byte n, short temp, short sp, bool on, bool summer, e_ControlId tempId, e_ControlId spId, e_ControlId flagsId, string ts)
        {
            bool output = on && (summer ? temp > sp : temp < sp);
            if (on)
                temp += (short)Math.Clamp(sp - temp, -2, 2);
            var m = Status.measures[t][n];
            m[e_ControlId.Timestamp] = ts;
            m[tempId] = temp.ToString();
            m[spId] = sp.ToString();
            m[flagsId] = (output ? 1 : 0).ToString();
            uint now = uint.Parse(ts);
            Record(t, n, tempId, now, (ushort)temp);
            Record(t, n, spId, now, (ushort)sp);
            Record(t, n, flagsId, now, (ushort)(output ? 1 : 0));
        }

        void Record(e_DevId t, byte n, e_ControlId id, uint ts, ushort value)
        {
            if (!History.measures.TryGetValue((byte)t, out var byNum))
                History.measures[(byte)t] = byNum = new Dictionary<byte, Dictionary<uint, Dictionary<uint, ushort>>>();
            if (!byNum.TryGetValue(n, out var byId))
                byNum[n] = byId = new Dictionary<uint, Dictionary<uint, ushort>>();
            if (!byId.TryGetValue((uint)id, out var series))
                byId[(uint)id] = series = new Dictionary<uint, ushort>();
            series[ts] = value;
            if (series.Count > HISTORY_MAX)
                series.Remove(series.Keys.Min());
        }

        /// <summary>The GG gateway and the switch tell which thermostats and relays they hold as bit masks (bit n-1 for number n).</summary>
        void RefreshActiveMasks()
        {
            Mask(e_DevId.GG0315_CONTROLLER, e_ControlId.GG_GActiveDTDs, e_DevId.DTD_THERMO);
            Mask(e_DevId.GS001M_SWITCH, e_ControlId.SW_DeviceParams, e_DevId.GS001M_RELE);
        }

        void Mask(e_DevId gw, e_ControlId id, e_DevId child)
        {
            if (!Status.parameters.TryGetValue(gw, out var gws))
                return;
            ulong mask = 0;
            if (Status.parameters.TryGetValue(child, out var children))
                foreach (byte n in children.Keys)
                    if (n > 0 && n <= 64)
                        mask |= 1UL << (n - 1);
            foreach (var p in gws.Values)
                p[id] = mask.ToString();
        }

        class Control { public e_ControlId ApiId; public int Size; public bool IsArray; public bool Signed; }
        static readonly Dictionary<e_DevId, Dictionary<byte, Control>> _Controls = new Dictionary<e_DevId, Dictionary<byte, Control>>();

        /// <summary>Control ids of a device type, read off its parameter struct through DataStructs.</summary>
        static Dictionary<byte, Control> Controls(e_DevId t)
        {
            lock (_Controls)
            {
                if (_Controls.TryGetValue(t, out var map))
                    return map;
                map = new Dictionary<byte, Control>();
                if (Structs.TryGetValue(t, out Type st))
                {
                    foreach (FieldInfo f in st.GetFields(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (f.Name == "DeviceID" || f.Name == "DeviceNumber" || f.Name == "Timestamp")
                            continue;
                        byte id;
                        e_ControlId apiId;
                        try
                        {
                            id = DataStructs.GetControlsId(t, f.Name);
                            apiId = DataStructs.GetApiId(t, f.Name);
                        }
                        catch { continue; }
                        if (id == 0 || map.ContainsKey(id))
                            continue;
                        Type ft = f.FieldType.IsEnum ? Enum.GetUnderlyingType(f.FieldType) : f.FieldType;
                        bool isArray = ft.IsArray;
                        int size = isArray ? (f.GetCustomAttribute<MarshalAsAttribute>()?.SizeConst ?? 0) : Marshal.SizeOf(ft);
                        if (size > 0)
                            map[id] = new Control { ApiId = apiId, Size = size, IsArray = isArray, Signed = ft == typeof(sbyte) || ft == typeof(short) || ft == typeof(int) || ft == typeof(long) };
                    }
                }
                _Controls[t] = map;
                return map;
            }
        }

        static string Number(byte[] b, int at, int size, bool signed)
        {
            ulong v = 0;
            for (int k = size - 1; k >= 0; k--)
                v = (v << 8) | b[at + k];
            if (signed && size < 8 && (v & (1UL << (size * 8 - 1))) != 0)
                return ((long)v - (1L << (size * 8))).ToString();
            return signed ? ((long)v).ToString() : v.ToString();
        }

        static Dictionary<byte, Dictionary<e_ControlId, string>> Slot(Dictionary<e_DevId, Dictionary<byte, Dictionary<e_ControlId, string>>> all, e_DevId t)
        {
            if (!all.TryGetValue(t, out var byNum))
                all[t] = byNum = new Dictionary<byte, Dictionary<e_ControlId, string>>();
            return byNum;
        }

        static Dictionary<e_ControlId, string> Add(Dictionary<e_ControlId, string> d, params object[] pairs)
        {
            for (int k = 0; k < pairs.Length; k += 2)
                d[(e_ControlId)pairs[k]] = Convert.ToString(pairs[k + 1]);
            return d;
        }

        /// <summary>A week of hourly bytes (4 quarter-hour levels of 2 bits): weekdays economy at night, comfort 7-22; weekend comfort all day.</summary>
        static byte[] Week()
        {
            byte[] w = new byte[168];
            for (int d = 0; d < 7; d++)
                for (int h = 0; h < 24; h++)
                    w[d * 24 + h] = (byte)(d >= 5 || (h >= 7 && h < 22) ? 0xFF : 0x55);
            return w;
        }
    }
}
