/*
 * Describes the binary frames of the chrono thermostat, the GG gateway and its thermostats, the
 * switch and its relays, and the gas detector as packed structs. It also maps each parameter's
 * field name to an API id for each device type. GetControlsId turns that API id into the one-byte
 * control id used in frames by ranking it among its family's distinct API ids. The structs expose
 * their flag words as read-only properties, and the relay struct also has setters that rewrite its
 * Status word.
 */
using ApiService.Utility;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ApiService.Models.DataStructs
{
    /// <summary>
    /// Control ids of the parameter frames. A parameter's control id is its rank among its device
    /// family's parameters ordered by API id (1-based; 0 ends a frame); the switch and its relays share one family.
    /// </summary>
    public static class DataStructs
    {
        /// <summary>
        /// Listed by hand because the thermostat's API ids do not follow its field order.
        /// </summary>
        static readonly Dictionary<string, e_ControlId> ThermoApiIds = new Dictionary<string, e_ControlId>
        {
            { nameof(ThermoParameters.TimeZoneOffset), e_ControlId.Timezone }, { nameof(ThermoParameters.OnOff), e_ControlId.OnOff },
            { nameof(ThermoParameters.SummerWinter), e_ControlId.SummerWinter }, { nameof(ThermoParameters.Functioning), e_ControlId.Functioning },
            { nameof(ThermoParameters.SetpointWarmDefrost), e_ControlId.SetpointWarmDefrost }, { nameof(ThermoParameters.SetpointManual), e_ControlId.SetpointManual },
            { nameof(ThermoParameters.SetpointWarmComfort), e_ControlId.SetpointWarmComfort }, { nameof(ThermoParameters.SetpointWarmRedux), e_ControlId.SetpointWarmEconomy },
            { nameof(ThermoParameters.SetpointWarmMiddle), e_ControlId.SetpointWarmMiddle }, { nameof(ThermoParameters.SetpointCoolComfort), e_ControlId.SetpointCoolComfort },
            { nameof(ThermoParameters.SetpointCoolRedux), e_ControlId.SetpointCoolEconomy }, { nameof(ThermoParameters.SetpointCoolMiddle), e_ControlId.SetpointCoolMiddle },
            { nameof(ThermoParameters.FwEsp32Version), e_ControlId.Esp32FwUpdate }, { nameof(ThermoParameters.Language), e_ControlId.Language },
            { nameof(ThermoParameters.FwThermVersion), e_ControlId.ThermoFwUpdate }, { nameof(ThermoParameters.FwThermTypeTBD), e_ControlId.ThermoFwType },
            { nameof(ThermoParameters.Version), e_ControlId.ProtocolVerion }, { nameof(ThermoParameters.LastCommandIdParam), e_ControlId.LastCommandId },
            { nameof(ThermoParameters.ScheduleWeekSummer), e_ControlId.ScheduleSummer }, { nameof(ThermoParameters.ScheduleWeekWinter), e_ControlId.ScheduleWinter },
            { nameof(ThermoParameters.BoostCountdownMinutes), e_ControlId.Boost }, { nameof(ThermoParameters.ViewParams), e_ControlId.ViewParams },
            { nameof(ThermoParameters.ThermostatParams), e_ControlId.ThermoParams }
        };

        /// <summary>
        /// Parameters and DeviceParams share SW_DeviceParams, so that id is counted once when ranks
        /// are taken and both fields get the same control id.
        /// </summary>
        static readonly Dictionary<string, e_ControlId> SwitchApiIds = new Dictionary<string, e_ControlId>
        {
            { nameof(SwitchMainParameters.TimeZoneOffset), e_ControlId.SW_Timezone }, { nameof(SwitchReleParameters.Status), e_ControlId.SW_Status },
            { nameof(SwitchReleParameters.Schedule), e_ControlId.SW_Schedule }, { nameof(SwitchReleParameters.Parameters), e_ControlId.SW_DeviceParams },
            { nameof(SwitchMainParameters.DeviceParams), e_ControlId.SW_DeviceParams }, { nameof(SwitchMainParameters.FwEsp32Version), e_ControlId.SW_Esp32FwVer },
            { nameof(SwitchMainParameters.LastCommandIdParam), e_ControlId.SW_LastCommandId }
        };

        /// <summary>Parameters after the header (DeviceID, DeviceNumber, Timestamp) take the API ids from baseId + 1 on.</summary>
        static Dictionary<string, e_ControlId> Sequential<T>(uint baseId) =>
            typeof(T).GetFields().Select(f => f.Name).Skip(3).Select((n, i) => new { n, i }).ToDictionary(x => x.n, x => (e_ControlId)(baseId + 1 + x.i));

        /// <summary>
        /// Static initializers run in textual order, so the two hand-made tables must stay declared
        /// above this one; moved below, their entries here would be null. For the sequential
        /// families, names come in the order GetFields returns them after skipping the first three.
        /// In declaration order GGGatewayParameters gives TimeZoneOffset 3001, FwEsp32Version 3002,
        /// and so on up to Version 3008.
        /// </summary>
        static readonly Dictionary<e_DevId, Dictionary<string, e_ControlId>> ApiIds = new Dictionary<e_DevId, Dictionary<string, e_ControlId>>
        {
            { e_DevId.GIW01MR_CHRONO, ThermoApiIds },
            { e_DevId.GS001M_SWITCH, SwitchApiIds },
            { e_DevId.GS001M_RELE, SwitchApiIds },
            { e_DevId.GG0315_CONTROLLER, Sequential<GGGatewayParameters>(3000) },
            { e_DevId.DTD_THERMO, Sequential<GGDTDParameters>(3200) },
            { e_DevId.GDMBX1R, Sequential<BeagleParameters>(4000) },
        };

        /// <summary>The API id of a parameter of the device type, by its field name.</summary>
        public static e_ControlId GetApiId(e_DevId devId, string fieldName) => ApiIds[devId][fieldName];

        /// <summary>
        /// The control id (frame byte) of a parameter of the device type, by its field name; 0 when the type has no such parameter.
        /// </summary>
        public static byte GetControlsId(this e_DevId devId, string fieldName)
        {
            // Unknown device types or field names return 0, the frame terminator, instead of
            // throwing as GetApiId's indexer would.
            if (!ApiIds.TryGetValue(devId, out var ids) || !ids.TryGetValue(fieldName, out e_ControlId apiId))
                return 0;
            // The rank counts distinct API ids below this one, plus one. For the GG gateway,
            // TimeZoneOffset (3001) has none below and gets 1, and Version (3008) has seven below
            // and gets 8.
            return (byte)(ids.Values.Distinct().Count(v => v < apiId) + 1);
        }
    }

    /// <summary>Names of the parameters the frames carry.</summary>
    public enum e_Parameters
    {
        OnOff, Functioning, SummerWinter, BoostCountdownMinutes, SetpointManual, ScheduleWeekWinter, ScheduleWeekSummer,
        SetpointWarmRedux, SetpointWarmComfort, SetpointCoolRedux, SetpointCoolComfort, Language, Status, Schedule, LastCommandIdParam
    }

    public enum ThermoControls { FwEsp32Version, FwThermVersion, TimeZoneOffset }
    public enum SwitchControls { FwEsp32Version, TimeZoneOffset }
    public enum GGGatewayControls { FwEsp32Version, FwGGVersion, FwDTDVersion, FwDRRVersion, TimeZoneOffset }
    public enum GDMBX1RControls { FwEsp32Version }

    /// <summary>
    /// For a mask such as 0b101 with count 64, Numbers returns [1, 3]; bits at or above count are
    /// ignored.
    /// </summary>
    static class Bits
    {
        /// <summary>Numbers (1-based) of the bits that are set.</summary>
        public static List<byte> Numbers(ulong mask, int count) => Enumerable.Range(0, count).Where(i => (mask & (1UL << i)) != 0).Select(i => (byte)(i + 1)).ToList();
    }

    /// <summary>Measures of the chrono thermostat (12 bytes).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ThermoMeasures
    {
        /// <summary>
        /// In every struct here the first three fields are this same header, which Sequential
        /// skips.
        /// </summary>
        public byte DeviceID;
        public byte DeviceNumber;
        public uint Timestamp;
        public short SetpointCurrent;
        public short TempEnv;
        /// <summary>
        /// Bit 0 is the boiler; the remote relay bits come from e_ThermostatMask.
        /// </summary>
        public ushort Flags;

        public bool BoilerIsOn => (Flags & 0x0001) != 0;
        public bool RemoteRele1IsOn => (Flags & (ushort)e_ThermostatMask.RemoteRele1ToOn) != 0;
        public bool RemoteRele1IsError => (Flags & (ushort)e_ThermostatMask.RemoteRele1ToConnect) != 0;
        public bool RemoteRele2IsOn => (Flags & (ushort)e_ThermostatMask.RemoteRele2ToOn) != 0;
        public bool RemoteRele2IsError => (Flags & (ushort)e_ThermostatMask.RemoteRele2ToConnect) != 0;
    }

    /// <summary>Parameters of the chrono thermostat (400 bytes).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ThermoParameters
    {
        public byte DeviceID;
        public byte DeviceNumber;
        public uint Timestamp;
        /// <summary>
        /// Pack = 1 leaves no padding, so this int sits right after Timestamp at byte offset 6, as
        /// in the frame.
        /// </summary>
        public int TimeZoneOffset;
        public ushort OnOff;
        public ushort SummerWinter;
        public ushort Functioning;
        public short SetpointWarmDefrost;
        public short SetpointManual;
        public short SetpointWarmComfort;
        public short SetpointWarmRedux;
        public short SetpointWarmMiddle;
        public short SetpointCoolComfort;
        public short SetpointCoolRedux;
        public short SetpointCoolMiddle;
        public ushort FwEsp32Version;
        public ushort Language;
        public ushort FwThermVersion;
        public ushort FwThermTypeTBD;
        public ushort Version;
        public ushort LastCommandIdParam;
        /// <summary>
        /// A ByValArray embeds the fixed number of bytes inline in the struct layout rather than a
        /// reference.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 168)] public byte[] ScheduleWeekSummer;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 168)] public byte[] ScheduleWeekWinter;
        public ushort BoostCountdownMinutes;
        public ushort ViewParams;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] ThermostatParams;

        /// <summary>
        /// Only bit 0 of OnOff is read; any other bits do not affect DeviceIsOn.
        /// </summary>
        public bool DeviceIsOn => (OnOff & 0x0001) != 0;
        public bool ScheduleIsOn => (Functioning & (ushort)e_ThermostatMask.FunctioningToScheduled) != 0;
        /// <summary>
        /// Bit clear means temporary manual mode, bit set means permanent.
        /// </summary>
        public e_ThermostatManualMode ManualMode => (Functioning & (ushort)e_ThermostatMask.ManualModeToPermanent) != 0 ? e_ThermostatManualMode.ManualPermanent : e_ThermostatManualMode.ManualTemporary;
        public e_SummerWinterMode SummerWinterMode => (e_SummerWinterMode)SummerWinter;
        public e_TempUnit TemperatureUnit => (Functioning & (ushort)e_ThermostatMask.TempUnitToFahrenheit) != 0 ? e_TempUnit.Fahrenheit : e_TempUnit.Celsius;
        /// <summary>The app sets the time-format bit for the 24-hour clock (IotUtility), so it is read that way.</summary>
        public e_TimeHourFormat TimeFormat => (Functioning & (ushort)e_ThermostatMask.TimeFormatTo12h) != 0 ? e_TimeHourFormat.Format_24h : e_TimeHourFormat.Format_12h;
        /// <summary>
        /// Only the low three bits are used, so ViewParams 0x0F gives day 7.
        /// </summary>
        public e_DayOfWeek WeekFirstDay => (e_DayOfWeek)(ViewParams & 0x07);
        /// <summary>
        /// A standalone thermostat reports just its own number as the active one.
        /// </summary>
        public List<byte> GWActiveThermostats => new List<byte> { DeviceNumber };
    }

    /// <summary>Measures of a thermostat of the GG gateway (16 bytes).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GGDTDMeasures
    {
        public byte DeviceID;
        public byte DeviceNumber;
        public uint Timestamp;
        public short SetpointCurrent;
        public short TempEnv;
        public ushort Flags;
        public short RSSIodLQI;
        public ushort OutProporzionale;

        public bool BoilerIsOn => (Flags & 0x0001) != 0;
        /// <summary>
        /// Bit 1 of Flags flags a temperature error; bit 0 is the boiler, as in the chrono
        /// measures.
        /// </summary>
        public bool TemperatureError => (Flags & 0x0002) != 0;
    }

    /// <summary>Parameters of a thermostat of the GG gateway (374 bytes).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GGDTDParameters
    {
        public byte DeviceID;
        public byte DeviceNumber;
        public uint Timestamp;
        public ushort OnOff;
        public ushort Functioning;
        public ushort SummerWinter;
        public short SetpointWarmDefrost;
        public short SetpointWarmComfort;
        public short SetpointWarmRedux;
        public short SetpointWarmManual;
        public short SetpointCoolComfort;
        public short SetpointCoolRedux;
        public short SetpointCoolManual;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 168)] public byte[] ScheduleWeekWinter;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 168)] public byte[] ScheduleWeekSummer;
        public ushort BoostCountdownMinutes;
        public ushort TxInterval;
        public uint ThermostatParams;
        public ushort FwThermVersion;
        public ushort LastCommandIdParam;

        /// <summary>
        /// Unlike the chrono struct, OnOff carries two flags here: bit 0 for on and bit 8 for the
        /// schedule.
        /// </summary>
        public bool DeviceIsOff => (OnOff & 0x0001) == 0;
        public bool ScheduleIsOn => (OnOff & 0x0100) != 0;
        /// <summary>
        /// Functioning holds a single mode value, compared for equality, not a bit mask.
        /// </summary>
        public bool DefrostIsOn => Functioning == (ushort)e_DTDFunctioning.antigelo;
        public e_ThermostatManualMode ManualMode => Functioning == (ushort)e_DTDFunctioning.manuale_fisso ? e_ThermostatManualMode.ManualPermanent : e_ThermostatManualMode.ManualTemporary;
        /// <summary>
        /// The manual-mode preference comes from ThermostatParams, while ManualMode reflects the
        /// current Functioning value.
        /// </summary>
        public e_ThermostatManualMode ManualModePreference => (ThermostatParams & (uint)e_DTDPreferences.ModeManualPermanent5) != 0 ? e_ThermostatManualMode.ManualPermanent : e_ThermostatManualMode.ManualTemporary;
        public e_SummerWinterMode SummerWinterMode => (e_SummerWinterMode)SummerWinter;
        public e_TempUnit TemperatureUnit => (ThermostatParams & (uint)e_DTDPreferences.TempUnitFarhenheit3) != 0 ? e_TempUnit.Fahrenheit : e_TempUnit.Celsius;
        /// <summary>The app sets the time-format bit for the 24-hour clock (IotUtility), so it is read that way.</summary>
        public e_TimeHourFormat TimeFormat => (ThermostatParams & (uint)e_DTDPreferences.TimeFormatUsa4) != 0 ? e_TimeHourFormat.Format_24h : e_TimeHourFormat.Format_12h;
        /// <summary>
        /// The first day of the week shares ThermostatParams with the preference bits, in its low
        /// three bits.
        /// </summary>
        public e_DayOfWeek WeekFirstDay => (e_DayOfWeek)(ThermostatParams & 0x07);
    }

    /// <summary>Parameters of the GG gateway (30 bytes).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GGGatewayParameters
    {
        /// <summary>
        /// The header's DeviceID is typed as the enum here, while the thermostat structs use a
        /// plain byte.
        /// </summary>
        public e_DevId DeviceID;
        public byte DeviceNumber;
        public uint Timestamp;
        public int TimeZoneOffset;
        public ushort FwEsp32Version;
        public ushort FwGGVersion;
        public ushort FwDTDVersion;
        public ushort FwDRRVersion;
        public ushort LastCommandIdParam;
        /// <summary>
        /// One bit per thermostat, with bit 0 for thermostat 1; e.g. 0x6 means thermostats 2 and 3
        /// are active.
        /// </summary>
        public ulong ActiveDTDs;
        public ushort Version;

        /// <summary>Numbers of the thermostats whose bit is set in ActiveDTDs.</summary>
        public List<byte> GGActiveThermostats => Bits.Numbers(ActiveDTDs, 64);
    }

    /// <summary>Main parameters of the switch (18 bytes).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SwitchMainParameters
    {
        public e_DevId DeviceID;
        public byte DeviceNumber;
        public uint Timestamp;
        public int TimeZoneOffset;
        /// <summary>
        /// Only its low two bits are read as active relays, e.g. 0x3 gives [1, 2].
        /// </summary>
        public uint DeviceParams;
        public ushort FwEsp32Version;
        public ushort LastCommandIdParam;

        /// <summary>Numbers of the relays whose bit is set in DeviceParams.</summary>
        public List<byte> GSActiveReles => Bits.Numbers(DeviceParams, 2);
    }

    /// <summary>Parameters of a relay of the switch (94 bytes).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SwitchReleParameters
    {
        public e_DevId DeviceID;
        public byte DeviceNumber;
        public uint Timestamp;
        /// <summary>
        /// The low byte holds the relay, schedule and impulse flags in bits 0 to 2; the high byte
        /// holds the impulse length.
        /// </summary>
        public ushort Status;
        public ushort Parameters;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 84)] public byte[] Schedule;

        public bool ReleIsOn => (Status & 0x01) != 0;
        public bool ScheduleIsOn => (Status & 0x02) != 0;
        public bool ImpulsiveIsOn => (Status & 0x04) != 0;
        /// <summary>Impulse length in seconds, the high byte of Status.</summary>
        public byte ImpulseDuration => (byte)(Status >> 8);
        /// <summary>The app sets bit 7 for the 24-hour clock (IotUtility), so it is read that way.</summary>
        public e_TimeHourFormat TimeFormat => (Parameters & 0x80) != 0 ? e_TimeHourFormat.Format_24h : e_TimeHourFormat.Format_12h;
        public e_DayOfWeek WeekFirstDay => (e_DayOfWeek)(Parameters & 0x07);

        public void SetReleOn() => Status = ApiUtility.FactorySwitchStatusToOn(Status);
        public void SetReleOff() => Status = ApiUtility.FactorySwitchStatusToOff(Status);
        public void SetScheduleOn() => Status = ApiUtility.FactorySwitchScheduleToOn(Status);
        public void SetScheduleOff() => Status = ApiUtility.FactorySwitchScheduleToOff(Status);
        public void SetImpulsiveOn() => Status = ApiUtility.FactorySwitchImpulseToOn(Status);
        public void SetImpulsiveOff() => Status = ApiUtility.FactorySwitchImpulseToOff(Status);
        /// <summary>
        /// Keeps the low flag byte and replaces the high byte: Status 0x0005 with 10 seconds
        /// becomes 0x0A05.
        /// </summary>
        public void SetImpulseDuration(byte seconds) => Status = (ushort)((Status & 0x00FF) | (seconds << 8));
    }

    /// <summary>Parameters of the gas detector (26 bytes).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BeagleParameters
    {
        public byte DeviceID;
        public byte DeviceNumber;
        public uint Timestamp;
        /// <summary>
        /// Status bits from 0 up: relay, alarm, error, then an enable and an error bit for each
        /// remote switch.
        /// </summary>
        public ushort Status;
        public ushort DeviceParameters;
        public ushort FwEsp32Version;
        public ushort LastCommandIdParam;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] GS1MacAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] GS2MacAddress;

        public bool ReleIsOn => (Status & 0x01) != 0;
        public bool AlarmIsOn => (Status & 0x02) != 0;
        public bool ErrorIsOn => (Status & 0x04) != 0;
        /// <summary>
        /// The two enable bits are repacked into bits 0 and 1 for BeagleActiveDevices, so both set
        /// gives [1, 2] and only GS2 gives [2].
        /// </summary>
        public bool GS1RemoteEnable => (Status & 0x08) != 0;
        public bool GS1RemoteError => (Status & 0x10) != 0;
        public bool GS2RemoteEnable => (Status & 0x20) != 0;
        public bool GS2RemoteError => (Status & 0x40) != 0;
        /// <summary>Numbers of the enabled remote switches.</summary>
        public List<byte> BeagleActiveDevices => Bits.Numbers((ulong)((GS1RemoteEnable ? 1 : 0) | (GS2RemoteEnable ? 2 : 0)), 2);
    }
}
