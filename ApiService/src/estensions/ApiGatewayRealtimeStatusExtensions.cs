/*
 * Converts a gateway's cached real-time status, held as nested string maps keyed by device type,
 * unit number and control id, into typed measure and parameter objects, and lets callers overwrite
 * single cached values. Each To... converter reads one device type, builds an object for each unit
 * that has any controls, parses each control's text into its field and returns the objects keyed
 * by unit number. Text that fails TryParse leaves a field as constructed, and unknown ids and
 * wrong-length byte blocks go to Logger. The Force methods write decimal text into the same maps
 * the converters read, so a later conversion returns the forced value, provided the device type
 * and unit already exist.
 */
using ApiService.Models;
using ApiService.Models.DataStructs;
using ApiService.Utility;
using MITEVEX.Utility.Core;
using System;
using System.Collections.Generic;

namespace ApiService.estensions
{
    /// <summary>
    /// Seven To... converters share one walk: the device-type key, then each unit number, then each
    /// control id inside a switch. The four Force methods at the end write back into the same
    /// three-level maps. A new control id needs a case in the converter for its device type, or it
    /// falls to that converter's default branch.
    /// </summary>
    public static class ApiGatewayRealtimeStatusExtensions
    {
        /// <summary>
        /// Builds one ThermoMeasures per chrono unit number found under measures. A null status,
        /// null measures or no chrono entry returns an empty dictionary, never null. Units with no
        /// control values are left out.
        /// </summary>
        public static Dictionary<byte, ThermoMeasures> ToGIWMeasures(this ApiGatewayRealTimeStatus agrts)
        {
            // Entries are added only once a unit's whole control loop has finished, so the caller
            // does not see a half-built ThermoMeasures through this dictionary.
            var _retval = new Dictionary<byte, ThermoMeasures>();

            // The null-conditional chain yields a bool?, so comparing with true treats a null
            // anywhere in it as "no data".
            if ((agrts?.measures?.ContainsKey(e_DevId.GIW01MR_CHRONO)) == true)
            {
                // Keys is enumerated while this method only reads the source maps; the Add calls
                // go to _retval, a different dictionary, so this enumeration is not disturbed.
                var lst = agrts.measures[e_DevId.GIW01MR_CHRONO].Keys;
                // l is the unit number; it becomes both the result key and the object's
                // DeviceNumber, so result[n].DeviceNumber equals n for each entry.
                foreach (var l in lst)
                {
                    // The key comes from this same dictionary, so TryGetValue only guards against
                    // a null value stored for a unit.
                    if (agrts.measures[e_DevId.GIW01MR_CHRONO].TryGetValue(l, out Dictionary<e_ControlId, string> dtRetVal))
                    {
                        // An empty control map would yield an object with only its id fields set,
                        // so such units are skipped.
                        if (dtRetVal.Count > 0)
                        {
                            // A new object per unit means fields with no control entry, or whose
                            // text fails to parse, keep whatever ThermoMeasures sets on
                            // construction rather than a value carried over from another unit.
                            var _actT = new ThermoMeasures();
                            // DeviceID here is the literal 3, while ToDTDMeasures and the other
                            // non-chrono converters assign it from an e_DevId value.
                            _actT.DeviceID = 3;
                            _actT.DeviceNumber = l;
                            // lst2 holds only the control ids present for this unit; ids that are
                            // absent never reach the switch, so their fields stay as constructed.
                            var lst2 = dtRetVal.Keys;
                            foreach (var l2 in lst2)
                            {
                                // Each id comes from this dictionary's own keys, so the lookup
                                // cannot miss; a stored null value is still possible and is
                                // handled next.
                                var val = dtRetVal[l2];
                                // Null values are skipped, so the field keeps its default. A value
                                // that fails TryParse is skipped the same way, without logging.
                                if (val != null)
                                {
                                    // For example, a unit holding Timestamp "12345" and Flags "5"
                                    // ends with Timestamp 12345 and Flags 5, while TempEnv and
                                    // SetpointCurrent stay as constructed because their ids were
                                    // absent.
                                    switch (l2)
                                    {
                                        case e_ControlId.Timestamp:
                                            // uint.TryParse with its default style accepts
                                            // surrounding spaces and a leading plus sign but
                                            // rejects "-1", "12.5" and anything above 4294967295,
                                            // leaving Timestamp as it was.
                                            if (uint.TryParse(val, out uint ui_retval)) _actT.Timestamp = ui_retval;
                                            break;
                                        case e_ControlId.Temperature:
                                            // Unlike the TryParse fields, this one is assigned
                                            // whenever the text is non-null, with whatever
                                            // ValueToShort returns for it. The name is written in
                                            // full because a bare Utility inside
                                            // ApiService.estensions would name the namespace
                                            // ApiService.Utility.
                                            _actT.TempEnv = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.SetPointCurrent:
                                            // SetpointCurrent also takes ValueToShort's result; it
                                            // is the field that receives the text
                                            // ForceStatusForGoogleReportStateSetPoint writes into
                                            // measures for GIW01MR_CHRONO.
                                            _actT.SetpointCurrent = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.Flags:
                                            // ushort.TryParse takes 0 through 65535; "65536" or
                                            // "-1" fail, Flags keeps its constructed value, and
                                            // nothing is passed to Logger.
                                            if (ushort.TryParse(val, out ushort _f)) _actT.Flags = _f;
                                            break;
                                        default:
                                            // Unknown control ids are logged and ignored; the rest
                                            // of the unit is still converted.
                                            Logger.E("APIGWRTStatus: unexpected measures API ID " + l2.ToString());
                                            break;
                                    }
                                }
                            }
                            // Unit numbers are keys of the source dictionary, so they are unique
                            // and Add cannot throw here.
                            _retval.Add(l, _actT);
                        }
                    }
                }
            }
            // The dictionary and the objects in it are created on each call, so a caller may
            // change them without touching the cached status text.
            return _retval;
        }

        /// <summary>
        /// Builds one ThermoParameters per chrono unit from parameters. The null, empty and
        /// unknown-id rules are the same as in ToGIWMeasures.
        /// </summary>
        public static Dictionary<byte, ThermoParameters> ToGIWParameters(this ApiGatewayRealTimeStatus agrts)
        {
            var _retval = new Dictionary<byte, ThermoParameters>();

            // This reads parameters, not measures, so a status holding only chrono measures
            // returns an empty dictionary here while ToGIWMeasures finds units.
            if ((agrts?.parameters?.ContainsKey(e_DevId.GIW01MR_CHRONO)) == true)
            {
                var lst = agrts.parameters[e_DevId.GIW01MR_CHRONO].Keys;
                foreach (var l in lst)
                {
                    if (agrts.parameters[e_DevId.GIW01MR_CHRONO].TryGetValue(l, out Dictionary<e_ControlId, string> dtRetVal))
                    {
                        if (dtRetVal.Count > 0)
                        {
                            // As in ToGIWMeasures, DeviceID is the literal 3 and DeviceNumber is
                            // the unit key.
                            var _actTparam = new ThermoParameters();
                            _actTparam.DeviceID = 3;
                            _actTparam.DeviceNumber = l;
                            // This switch has more cases than any other converter here; each id it
                            // lacks, including measure ids such as Temperature, reaches the
                            // default branch.
                            var lst2 = dtRetVal.Keys;
                            foreach (var l2 in lst2)
                            {
                                var val = dtRetVal[l2];
                                if (val != null)
                                {
                                    switch (l2)
                                    {
                                        case e_ControlId.Timestamp:
                                            // Timestamp parses with the same uint rules as in the
                                            // measures converter, so a failed parse leaves it as
                                            // constructed.
                                            if (uint.TryParse(val, out uint ret)) _actTparam.Timestamp = ret;
                                            break;
                                        case e_ControlId.Timezone:
                                            // int.TryParse keeps the sign, so "-60" gives
                                            // TimeZoneOffset -60 and "+60" gives 60.
                                            if (int.TryParse(val, out int ir)) _actTparam.TimeZoneOffset = ir;
                                            break;
                                        case e_ControlId.OnOff:
                                            // OnOff is the control ForceStatusForGoogleReportState
                                            // writes for GIW01MR_CHRONO as decimal text, so a
                                            // forced value such as "1" parses back here as 1.
                                            if (ushort.TryParse(val, out ushort _switch)) _actTparam.OnOff = _switch;
                                            break;
                                        case e_ControlId.SummerWinter:
                                            // The season overload of
                                            // ForceStatusForGoogleReportState stores
                                            // e_SummerWinterMode as its byte number, which this
                                            // ushort parse reads back into SummerWinter.
                                            if (ushort.TryParse(val, out ushort _summWin)) _actTparam.SummerWinter = _summWin;
                                            break;
                                        case e_ControlId.Functioning:
                                            // Functioning is read back from the text
                                            // ForceStatusForGoogleReportStateFunctioning writes
                                            // for this device type.
                                            if (ushort.TryParse(val, out ushort _funct)) _actTparam.Functioning = _funct;
                                            break;
                                        case e_ControlId.SetpointWarmDefrost:
                                            // The setpoint fields from here down to
                                            // SetpointCoolMiddle are all assigned from
                                            // ValueToShort whenever their text is non-null, with
                                            // no TryParse step.
                                            _actTparam.SetpointWarmDefrost = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.SetpointManual:
                                            // SetpointManual is a single field here, whereas
                                            // ToDTDParameters keeps separate warm and cool manual
                                            // setpoints.
                                            _actTparam.SetpointManual = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.SetpointWarmComfort:
                                            _actTparam.SetpointWarmComfort = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.SetpointWarmEconomy:
                                            // Economy setpoints from the gateway are stored in the
                                            // Redux fields.
                                            _actTparam.SetpointWarmRedux = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.SetpointWarmMiddle:
                                            _actTparam.SetpointWarmMiddle = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.SetpointCoolComfort:
                                            _actTparam.SetpointCoolComfort = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.SetpointCoolEconomy:
                                            _actTparam.SetpointCoolRedux = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.SetpointCoolMiddle:
                                            _actTparam.SetpointCoolMiddle = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.Esp32FwUpdate:
                                            // Esp32FwUpdate feeds FwEsp32Version; a version number
                                            // above 65535 fails the ushort parse and leaves the
                                            // field as constructed.
                                            if (ushort.TryParse(val, out ushort esp32version)) _actTparam.FwEsp32Version = esp32version;
                                            break;
                                        case e_ControlId.Language:
                                            // Language is stored as the raw ushort the gateway
                                            // sent; no mapping to a culture or name happens here.
                                            if (ushort.TryParse(val, out ushort lang)) _actTparam.Language = lang;
                                            break;
                                        case e_ControlId.ThermoFwUpdate:
                                            // ThermoFwUpdate and ThermoFwType fill the two
                                            // thermostat firmware fields with the same ushort
                                            // rule.
                                            if (ushort.TryParse(val, out ushort thermover)) _actTparam.FwThermVersion = thermover;
                                            break;
                                        case e_ControlId.ThermoFwType:
                                            if (ushort.TryParse(val, out ushort thermotype)) _actTparam.FwThermTypeTBD = thermotype;
                                            break;
                                        case e_ControlId.ProtocolVerion:
                                            // ProtocolVerion fills Version, the same field name
                                            // that ToGGParameters fills from GG_GVersionStruct.
                                            if (ushort.TryParse(val, out ushort thermostructInfo)) _actTparam.Version = thermostructInfo;
                                            break;
                                        case e_ControlId.LastCommandId:
                                            // Every parameters converter except ToGSReleParameters
                                            // fills LastCommandIdParam, each from its own control
                                            // id.
                                            if (ushort.TryParse(val, out ushort ttbd)) _actTparam.LastCommandIdParam = ttbd;
                                            break;
                                        case e_ControlId.ScheduleSummer:
                                            // The schedule is preallocated at 168 zeroed bytes. If
                                            // the text is not valid base64, the throw is swallowed
                                            // and this zeroed array stays in place; it passes the
                                            // length check, so no warning is logged. Only text
                                            // that decodes to a length other than 168 gets a
                                            // warning, and it is then replaced by 168 zeroes.
                                            // Either way ScheduleWeekSummer is never null and
                                            // never a different length.
                                            var bytesSumm = new byte[168];
                                            try
                                            {
                                                // FromBase64String ignores whitespace, and 168 bytes
                                                // need 224 base64 characters. An empty string
                                                // decodes to a zero-length array, which the finally
                                                // block reports as Length=0 and replaces.
                                                bytesSumm = Convert.FromBase64String(val);
                                            }
                                            catch
                                            {
                                            }
                                            finally
                                            {
                                                // Runs after both a good and a failed decode. A
                                                // successful decode of, say, 100 bytes logs
                                                // "Length=100" and is replaced with a zeroed
                                                // 168-byte array.
                                                if ((bytesSumm == null) || (bytesSumm.Length != 168))
                                                {
                                                    // A valid 168-byte decode skips this block and is
                                                    // stored exactly as returned.
                                                    Logger.W("APIGWRT.ToParams: No summer schedule received. Length=" + bytesSumm?.Length);
                                                    bytesSumm = new byte[168];
                                                }
                                            }
                                            // Each unit gets its own array, whether decoded or
                                            // newly zeroed, so changing one unit's schedule does
                                            // not change another's.
                                            _actTparam.ScheduleWeekSummer = bytesSumm;
                                            break;
                                        case e_ControlId.ScheduleWinter:
                                            // Same rule as the summer schedule: the result is
                                            // always exactly 168 bytes, and undecodable text
                                            // silently gives zeroes.
                                            var bytesWint = new byte[168];
                                            try
                                            {
                                                // Text of 220 or 228 characters decodes to 165 or
                                                // 171 bytes, and the finally block reports and
                                                // replaces it just as it does for a wrong-length
                                                // summer block.
                                                bytesWint = Convert.FromBase64String(val);
                                            }
                                            catch
                                            {
                                            }
                                            finally
                                            {
                                                if ((bytesWint == null) || (bytesWint.Length != 168))
                                                {
                                                    Logger.W("APIGWRT.ToParams: No winter schedule received. Length=" + bytesWint?.Length);
                                                    bytesWint = new byte[168];
                                                }
                                            }
                                            // ScheduleWeekWinter is set only when the
                                            // ScheduleWinter id is present; if it is absent the
                                            // 168-byte rule is not applied and the field keeps its
                                            // constructed value.
                                            _actTparam.ScheduleWeekWinter = bytesWint;
                                            break;
                                        case e_ControlId.Boost:
                                            // BoostCountdownMinutes takes the number as sent, so
                                            // "30" gives 30; text above 65535 fails and leaves it
                                            // as constructed.
                                            if (ushort.TryParse(val, out ushort bo_time)) _actTparam.BoostCountdownMinutes = bo_time;
                                            break;
                                        case e_ControlId.ViewParams:
                                            // ViewParams is a plain ushort, separate from the
                                            // ThermoParams byte block handled below.
                                            if (ushort.TryParse(val, out ushort viewparams)) _actTparam.ViewParams = viewparams;
                                            break;
                                        case e_ControlId.ThermoParams:
                                            // This field has no length check, unlike the
                                            // schedules. A successful decode keeps whatever length
                                            // it yields, and undecodable text leaves the 16 zeroed
                                            // bytes.
                                            var tp = new byte[16];
                                            try
                                            {
                                                // For example, "AAAA" decodes to three zero bytes,
                                                // so ThermostatParams becomes a 3-byte array instead
                                                // of the 16-byte default; an empty string gives a
                                                // zero-length array.
                                                tp = Convert.FromBase64String(val);
                                            }
                                            catch
                                            {
                                            }
                                            // There is no finally block here, so whatever tp holds
                                            // after the try, decoded or default, is stored without
                                            // any Logger call.
                                            _actTparam.ThermostatParams = tp;
                                            break;
                                        default:
                                            // These messages name parameters while the measures
                                            // converter's name measures, which tells the two
                                            // sources apart in Logger output.
                                            Logger.E("APIGWRTStatus: unexpected paramters API ID " + l2.ToString());
                                            break;
                                    }
                                }
                            }
                            // The unit is added even if every control fell to the default branch,
                            // because only the map's Count gated it, so such a unit appears with
                            // just DeviceID and DeviceNumber set.
                            _retval.Add(l, _actTparam);
                        }
                    }
                }
            }
            // Values reflect the cached text at call time; a later Force call shows up only when
            // this method runs again.
            return _retval;
        }

        /// <summary>
        /// Builds switch main-unit parameters from the GS001M_SWITCH entry. Returns an empty
        /// dictionary when there is none.
        /// </summary>
        public static Dictionary<byte, SwitchMainParameters> ToGSMainParameters(this ApiGatewayRealTimeStatus agrts)
        {
            var _retval = new Dictionary<byte, SwitchMainParameters>();

            // Reads the GS001M_SWITCH entry of parameters; relay units under GS001M_RELE go
            // through ToGSReleParameters, even though both use SW_ control ids.
            if ((agrts?.parameters?.ContainsKey(e_DevId.GS001M_SWITCH)) == true)
            {
                var lst = agrts.parameters[e_DevId.GS001M_SWITCH].Keys;
                foreach (var l in lst)
                {
                    if (agrts.parameters[e_DevId.GS001M_SWITCH].TryGetValue(l, out Dictionary<e_ControlId, string> dtRetVal))
                    {
                        if (dtRetVal.Count > 0)
                        {
                            var _actTparam = new SwitchMainParameters();
                            // DeviceID takes the enum value directly here, while ToDTDMeasures,
                            // ToDTDParameters and ToBeagleParameters cast it to byte and the
                            // chrono converters use the literal 3.
                            _actTparam.DeviceID = e_DevId.GS001M_SWITCH;
                            _actTparam.DeviceNumber = l;
                            var lst2 = dtRetVal.Keys;
                            foreach (var l2 in lst2)
                            {
                                var val = dtRetVal[l2];
                                if (val != null)
                                {
                                    switch (l2)
                                    {
                                        case e_ControlId.Timestamp:
                                            if (uint.TryParse(val, out uint ret)) _actTparam.Timestamp = ret;
                                            break;
                                        case e_ControlId.SW_Timezone:
                                            // SW_Timezone is this type's own timezone id; the
                                            // chrono Timezone id has no case here and would fall
                                            // to the default branch.
                                            if (int.TryParse(val, out int ret_int)) _actTparam.TimeZoneOffset = ret_int;
                                            break;
                                        case e_ControlId.SW_DeviceParams:
                                            // This id is parsed as uint here, but as ushort for
                                            // relays, where a value above 65535 is dropped.
                                            if (uint.TryParse(val, out uint ir)) _actTparam.DeviceParams = ir;
                                            break;
                                        case e_ControlId.SW_Esp32FwVer:
                                            // SW_Esp32FwVer fills the same FwEsp32Version field
                                            // name that the chrono, controller and GDMBX1R
                                            // converters fill, each from its own id.
                                            if (ushort.TryParse(val, out ushort _esp32FwVer)) _actTparam.FwEsp32Version = _esp32FwVer;
                                            break;
                                        case e_ControlId.SW_LastCommandId:
                                            if (ushort.TryParse(val, out ushort _lcomid)) _actTparam.LastCommandIdParam = _lcomid;
                                            break;
                                        default:
                                            // The device label at the end of the message tells
                                            // which converter rejected the id, since several
                                            // converters share the same opening text.
                                            Logger.E("APIGWRTStatus: unexpected paramters API ID " + l2.ToString() + " for GS MAIN");
                                            break;
                                    }
                                }
                            }
                            _retval.Add(l, _actTparam);
                        }
                    }
                }
            }
            // The SwitchMainParameters returned are new objects on each call, so changing them
            // leaves the cached status text unchanged.
            return _retval;
        }

        /// <summary>
        /// Builds relay parameters from the GS001M_RELE entry, with the same empty and skip rules.
        /// </summary>
        public static Dictionary<byte, SwitchReleParameters> ToGSReleParameters(this ApiGatewayRealTimeStatus agrts)
        {
            var _retval = new Dictionary<byte, SwitchReleParameters>();

            // Relays are read only from parameters; this class has no measures converter for this
            // device type.
            if ((agrts?.parameters?.ContainsKey(e_DevId.GS001M_RELE)) == true)
            {
                var lst = agrts.parameters[e_DevId.GS001M_RELE].Keys;
                foreach (var l in lst)
                {
                    if (agrts.parameters[e_DevId.GS001M_RELE].TryGetValue(l, out Dictionary<e_ControlId, string> dtRetVal))
                    {
                        if (dtRetVal.Count > 0)
                        {
                            var _actTparam = new SwitchReleParameters();
                            // DeviceID takes the GS001M_RELE enum value directly, as
                            // ToGSMainParameters does for its type.
                            _actTparam.DeviceID = e_DevId.GS001M_RELE;
                            _actTparam.DeviceNumber = l;
                            var lst2 = dtRetVal.Keys;
                            foreach (var l2 in lst2)
                            {
                                var val = dtRetVal[l2];
                                if (val != null)
                                {
                                    switch (l2)
                                    {
                                        case e_ControlId.Timestamp:
                                            if (uint.TryParse(val, out uint ret)) _actTparam.Timestamp = ret;
                                            break;
                                        case e_ControlId.SW_Status:
                                            // Status is where ForceStatusForGoogleReportState
                                            // stores a relay's on/off value, so a forced "1" reads
                                            // back as Status 1.
                                            if (ushort.TryParse(val, out ushort _status)) _actTparam.Status = _status;
                                            break;
                                        case e_ControlId.SW_DeviceParams:
                                            // SW_DeviceParams fills Parameters here, not a field
                                            // named DeviceParams as in the main switch converter.
                                            if (ushort.TryParse(val, out ushort ir)) _actTparam.Parameters = ir;
                                            break;
                                        case e_ControlId.SW_Schedule:
                                            // A relay schedule is 84 bytes. Undecodable text
                                            // leaves 84 zeroed bytes with no warning. A decode of
                                            // any other length is logged and replaced with 84
                                            // zeroes.
                                            var sch = new byte[84];
                                            try
                                            {
                                                // An 84-byte schedule needs 112 base64 characters;
                                                // 108 or 116 characters decode to 81 or 87 bytes,
                                                // which the finally block reports and replaces with
                                                // 84 zeroes.
                                                sch = Convert.FromBase64String(val);
                                            }
                                            catch
                                            {
                                            }
                                            finally
                                            {
                                                if ((sch == null) || (sch.Length != 84))
                                                {
                                                    Logger.W("APIGWRT.ToParams: No switch schedule received. Length=" + sch?.Length);
                                                    sch = new byte[84];
                                                }
                                            }
                                            // Schedule is set only when SW_Schedule is present;
                                            // otherwise the 84-byte rule is not applied and the
                                            // field keeps its constructed value.
                                            _actTparam.Schedule = sch;
                                            break;
                                        default:
                                            // Any id other than the four handled above ends here,
                                            // including ids that the main switch converter
                                            // accepts, such as SW_Timezone.
                                            Logger.E("APIGWRTStatus: unexpected paramters API ID " + l2.ToString() + " for GS RELE");
                                            break;
                                    }
                                }
                            }
                            _retval.Add(l, _actTparam);
                        }
                    }
                }
            }
            return _retval;
        }

        /// <summary>
        /// Builds controller parameters from the GG0315_CONTROLLER entry.
        /// </summary>
        public static Dictionary<byte, GGGatewayParameters> ToGGParameters(this ApiGatewayRealTimeStatus agrts)
        {
            var _retval = new Dictionary<byte, GGGatewayParameters>();

            // Controller units sit under GG0315_CONTROLLER in parameters; zone thermostats sit
            // under DTD_THERMO and go through the DTD converters.
            if ((agrts?.parameters?.ContainsKey(e_DevId.GG0315_CONTROLLER)) == true)
            {
                var lst = agrts.parameters[e_DevId.GG0315_CONTROLLER].Keys;
                foreach (var l in lst)
                {
                    if (agrts.parameters[e_DevId.GG0315_CONTROLLER].TryGetValue(l, out Dictionary<e_ControlId, string> dtRetVal))
                    {
                        if (dtRetVal.Count > 0)
                        {
                            var _actTparam = new GGGatewayParameters();
                            // DeviceID takes the enum value directly, matching the two switch
                            // converters rather than the byte-cast DTD ones.
                            _actTparam.DeviceID = e_DevId.GG0315_CONTROLLER;
                            _actTparam.DeviceNumber = l;
                            var lst2 = dtRetVal.Keys;
                            foreach (var l2 in lst2)
                            {
                                var val = dtRetVal[l2];
                                if (val != null)
                                {
                                    switch (l2)
                                    {
                                        case e_ControlId.Timestamp:
                                            if (uint.TryParse(val, out uint ret)) _actTparam.Timestamp = ret;
                                            break;
                                        case e_ControlId.GG_GTimezone:
                                            // GG_GTimezone follows the same signed int rule as the
                                            // other timezone fields, so "-120" gives -120.
                                            if (int.TryParse(val, out int ret_int)) _actTparam.TimeZoneOffset = ret_int;
                                            break;
                                        case e_ControlId.GG_G_Esp32_FwVer:
                                            // The four firmware version fields from here each take
                                            // a ushort; a value above 65535 or with a decimal
                                            // point fails and that field keeps its constructed
                                            // value.
                                            if (ushort.TryParse(val, out ushort _esp32FwVer)) _actTparam.FwEsp32Version = _esp32FwVer;
                                            break;
                                        case e_ControlId.GG_G_GG_FwVer:
                                            if (ushort.TryParse(val, out ushort _ggFwVer)) _actTparam.FwGGVersion = _ggFwVer;
                                            break;
                                        case e_ControlId.GG_G_DTD_FwVer:
                                            if (ushort.TryParse(val, out ushort _dtdFwVer)) _actTparam.FwDTDVersion = _dtdFwVer;
                                            break;
                                        case e_ControlId.GG_G_DRR_FwVer:
                                            if (ushort.TryParse(val, out ushort _drrFwVer)) _actTparam.FwDRRVersion = _drrFwVer;
                                            break;
                                        case e_ControlId.GG_GActiveDTDs:
                                            // Parsed as ulong so the full 64-bit value is kept.
                                            if (ulong.TryParse(val, out ulong _activedtds)) _actTparam.ActiveDTDs = _activedtds;
                                            break;
                                        case e_ControlId.GG_GVersionStruct:
                                            // Version is filled from GG_GVersionStruct using the
                                            // same ushort rule.
                                            if (ushort.TryParse(val, out ushort _vv)) _actTparam.Version = _vv;
                                            break;
                                        case e_ControlId.GG_GLastCommandId:
                                            if (ushort.TryParse(val, out ushort ir)) _actTparam.LastCommandIdParam = ir;
                                            break;
                                        default:
                                            // Apart from Timestamp, every id handled here starts
                                            // with GG_G, so ids belonging to other device types
                                            // end in this branch.
                                            Logger.E("APIGWRTStatus: unexpected parameters API ID " + l2.ToString() + " for GG");
                                            break;
                                    }
                                }
                            }
                            _retval.Add(l, _actTparam);
                        }
                    }
                }
            }
            // Returns an empty dictionary when no controller entry exists, so callers can
            // enumerate the result directly.
            return _retval;
        }

        /// <summary>
        /// Builds zone thermostat measures from the DTD_THERMO entry. DeviceID holds the enum's
        /// byte value.
        /// </summary>
        public static Dictionary<byte, GGDTDMeasures> ToDTDMeasures(this ApiGatewayRealTimeStatus agrts)
        {
            var _retval = new Dictionary<byte, GGDTDMeasures>();

            // Zone thermostat measures come from measures under DTD_THERMO; their parameters come
            // from the same device type under parameters through ToDTDParameters.
            if ((agrts?.measures?.ContainsKey(e_DevId.DTD_THERMO)) == true)
            {
                var lst = agrts.measures[e_DevId.DTD_THERMO].Keys;
                foreach (var l in lst)
                {
                    if (agrts.measures[e_DevId.DTD_THERMO].TryGetValue(l, out Dictionary<e_ControlId, string> dtRetVal))
                    {
                        if (dtRetVal.Count > 0)
                        {
                            var _actT = new GGDTDMeasures();
                            _actT.DeviceID = (byte)e_DevId.DTD_THERMO;
                            // DeviceNumber is the unit key, the same key used in the returned
                            // dictionary.
                            _actT.DeviceNumber = l;
                            var lst2 = dtRetVal.Keys;
                            foreach (var l2 in lst2)
                            {
                                var val = dtRetVal[l2];
                                if (val != null)
                                {
                                    switch (l2)
                                    {
                                        case e_ControlId.Timestamp:
                                            if (uint.TryParse(val, out uint ui_retval)) _actT.Timestamp = ui_retval;
                                            break;
                                        case e_ControlId.GG_SetPointCurrent:
                                            // SetpointCurrent takes ValueToShort's result and is
                                            // the field that the text written by
                                            // ForceStatusForGoogleReportStateSetPoint for
                                            // DTD_THERMO reaches.
                                            _actT.SetpointCurrent = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.GG_Temperature:
                                            // TempEnv is read the same way; only GG_ ids and
                                            // Timestamp are handled, so the chrono Temperature id
                                            // would fall to the default branch.
                                            _actT.TempEnv = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.GG_Flags:
                                            // Flags uses the ushort rule, so "-1" or "65536" fail
                                            // and leave it as constructed.
                                            if (ushort.TryParse(val, out ushort _f)) _actT.Flags = _f;
                                            break;
                                        // short spans -32768 to 32767, so "-70" becomes -70, while
                                        // "40000" fails and RSSIodLQI keeps its constructed value.
                                        case e_ControlId.GG_RSSI_LQI:
                                            // Parsed as signed because this reading can be
                                            // negative.
                                            if (short.TryParse(val, out short _rssiLqi)) _actT.RSSIodLQI = _rssiLqi; 
                                            break;
                                        case e_ControlId.GG_OutProporzionale:
                                            // OutProporzionale is unsigned, so a negative text
                                            // fails and leaves it as constructed.
                                            if (ushort.TryParse(val, out ushort _outprop)) _actT.OutProporzionale = _outprop;
                                            break;
                                        default:
                                            Logger.E("APIGWRTStatus: unexpected measures API ID " + l2.ToString() + " for DTD");
                                            break;
                                    }
                                }
                            }
                            _retval.Add(l, _actT);
                        }
                    }
                }
            }
            // The measures returned are new objects, so changing them does not alter the cached
            // measures text.
            return _retval;
        }

        /// <summary>
        /// Builds zone thermostat parameters from the DTD_THERMO entry. The schedules follow the
        /// same 168-byte rule as the chrono thermostat.
        /// </summary>
        public static Dictionary<byte, GGDTDParameters> ToDTDParameters(this ApiGatewayRealTimeStatus agrts)
        {
            var _retval = new Dictionary<byte, GGDTDParameters>();

            // Reads DTD_THERMO under parameters; the same unit numbers can also appear under
            // measures for ToDTDMeasures.
            if ((agrts?.parameters?.ContainsKey(e_DevId.DTD_THERMO)) == true)
            {
                var lst = agrts.parameters[e_DevId.DTD_THERMO].Keys;
                foreach (var l in lst)
                {
                    if (agrts.parameters[e_DevId.DTD_THERMO].TryGetValue(l, out Dictionary<e_ControlId, string> dtRetVal))
                    {
                        if (dtRetVal.Count > 0)
                        {
                            var _actTparam = new GGDTDParameters();
                            // DeviceID holds the byte value of DTD_THERMO, as in ToDTDMeasures.
                            _actTparam.DeviceID = (byte)e_DevId.DTD_THERMO;
                            _actTparam.DeviceNumber = l;
                            var lst2 = dtRetVal.Keys;
                            foreach (var l2 in lst2)
                            {
                                var val = dtRetVal[l2];
                                if (val != null)
                                {
                                    switch (l2)
                                    {
                                        case e_ControlId.Timestamp:
                                            if (uint.TryParse(val, out uint ret)) _actTparam.Timestamp = ret;
                                            break;
                                        case e_ControlId.GG_OnOff:
                                            // GG_OnOff is where ForceStatusForGoogleReportState
                                            // stores a DTD_THERMO on/off value, read back here as
                                            // decimal text.
                                            if (ushort.TryParse(val, out ushort _switch)) _actTparam.OnOff = _switch;
                                            break;
                                        case e_ControlId.GG_Functioning:
                                            // GG_Functioning and GG_SummerWinter are likewise the
                                            // targets of the functioning and season Force methods
                                            // for this device type.
                                            if (ushort.TryParse(val, out ushort _funct)) _actTparam.Functioning = _funct;
                                            break;
                                        case e_ControlId.GG_SummerWinter:
                                            if (ushort.TryParse(val, out ushort _summWin)) _actTparam.SummerWinter = _summWin;
                                            break;
                                        case e_ControlId.GG_SetpointWarmDefrost:
                                            // All setpoints here come from ValueToShort; manual
                                            // setpoints have separate warm and cool fields, unlike
                                            // the chrono type's single SetpointManual, and there
                                            // are no middle setpoints.
                                            _actTparam.SetpointWarmDefrost = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.GG_SetpointWarmComfort:
                                            _actTparam.SetpointWarmComfort = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.GG_SetpointWarmEconomy:
                                            _actTparam.SetpointWarmRedux = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.GG_SetpointWarmManual:
                                            _actTparam.SetpointWarmManual = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.GG_SetpointCoolComfort:
                                            _actTparam.SetpointCoolComfort = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.GG_SetpointCoolEconomy:
                                            _actTparam.SetpointCoolRedux = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.GG_SetpointCoolManual:
                                            _actTparam.SetpointCoolManual = MITEVEX.Utility.Core.Utility.ValueToShort(val);
                                            break;
                                        case e_ControlId.GG_ScheduleSummer:
                                            // Same 168-byte rule as the chrono thermostat's summer
                                            // schedule.
                                            var bytesSumm = new byte[168];
                                            try
                                            {
                                                bytesSumm = Convert.FromBase64String(val);
                                            }
                                            catch
                                            {
                                            }
                                            finally
                                            {
                                                if ((bytesSumm == null) || (bytesSumm.Length != 168))
                                                {
                                                    Logger.W("APIGWRT.ToParams: No summer schedule received. Length=" + bytesSumm?.Length);
                                                    bytesSumm = new byte[168];
                                                }
                                            }
                                            // ScheduleWeekSummer is assigned only when
                                            // GG_ScheduleSummer is present, so a unit without it
                                            // keeps the constructed value.
                                            _actTparam.ScheduleWeekSummer = bytesSumm;
                                            break;
                                        case e_ControlId.GG_ScheduleWinter:
                                            // Same 168-byte rule as the chrono thermostat's winter
                                            // schedule.
                                            var bytesWint = new byte[168];
                                            try
                                            {
                                                bytesWint = Convert.FromBase64String(val);
                                            }
                                            catch
                                            {
                                            }
                                            finally
                                            {
                                                if ((bytesWint == null) || (bytesWint.Length != 168))
                                                {
                                                    Logger.W("APIGWRT.ToParams: No winter schedule received. Length=" + bytesWint?.Length);
                                                    bytesWint = new byte[168];
                                                }
                                            }
                                            // The same presence rule holds for the winter
                                            // schedule: no GG_ScheduleWinter id, no assignment.
                                            _actTparam.ScheduleWeekWinter = bytesWint;
                                            break;
                                        case e_ControlId.GG_Boost:
                                            // BoostCountdownMinutes uses the same ushort rule as
                                            // in the chrono converter.
                                            if (ushort.TryParse(val, out ushort bo_time)) _actTparam.BoostCountdownMinutes = bo_time;
                                            break;
                                        case e_ControlId.GG_TxInterval:
                                            // TxInterval is filled only by this converter; a value
                                            // above 65535 fails to parse and leaves it as
                                            // constructed.
                                            if (ushort.TryParse(val, out ushort tx_int)) _actTparam.TxInterval = tx_int;
                                            break;
                                        case e_ControlId.GG_Params:
                                            // Unlike the chrono thermostat, whose params are a
                                            // base64 byte block, here they arrive as a decimal
                                            // uint.
                                            if (uint.TryParse(val, out uint viewparams)) _actTparam.ThermostatParams = viewparams;
                                            break;
                                        case e_ControlId.GG_FwVer:
                                            // GG_FwVer fills FwThermVersion, the field the chrono
                                            // type fills from ThermoFwUpdate.
                                            if (ushort.TryParse(val, out ushort thermover)) _actTparam.FwThermVersion = thermover;
                                            break;
                                        case e_ControlId.GG_LastCommandId:
                                            if (ushort.TryParse(val, out ushort ttbd)) _actTparam.LastCommandIdParam = ttbd;
                                            break;
                                        default:
                                            // Chrono ids such as ScheduleSummer, without the GG_
                                            // prefix, have no case here and end in this branch.
                                            Logger.E("APIGWRTStatus: unexpected parameters API ID " + l2.ToString() + " for DTD");
                                            break;
                                    }
                                }
                            }
                            _retval.Add(l, _actTparam);
                        }
                    }
                }
            }
            // The schedule arrays in the returned objects are new for each call, so changing them
            // does not touch the cached base64 text.
            return _retval;
        }

        /// <summary>
        /// Builds parameters for GDMBX1R units, including two 6-byte remote MAC addresses.
        /// </summary>
        public static Dictionary<byte, BeagleParameters> ToBeagleParameters(this ApiGatewayRealTimeStatus agrts)
        {
            var _retval = new Dictionary<byte, BeagleParameters>();

            // GDMBX1R units are read only from parameters, and each becomes a BeagleParameters
            // object.
            if ((agrts?.parameters?.ContainsKey(e_DevId.GDMBX1R)) == true)
            {
                var lst = agrts.parameters[e_DevId.GDMBX1R].Keys;
                foreach (var l in lst)
                {
                    if (agrts.parameters[e_DevId.GDMBX1R].TryGetValue(l, out Dictionary<e_ControlId, string> dtRetVal))
                    {
                        if (dtRetVal.Count > 0)
                        {
                            var _actTparam = new BeagleParameters();
                            // DeviceID holds the byte value of GDMBX1R, the same style as the DTD
                            // converters.
                            _actTparam.DeviceID = (byte)e_DevId.GDMBX1R;
                            _actTparam.DeviceNumber = l;
                            var lst2 = dtRetVal.Keys;
                            foreach (var l2 in lst2)
                            {
                                var val = dtRetVal[l2];
                                if (val != null)
                                {
                                    switch (l2)
                                    {
                                        case e_ControlId.Timestamp:
                                            if (uint.TryParse(val, out uint ret)) _actTparam.Timestamp = ret;
                                            break;
                                        case e_ControlId.Beagle_Status:
                                            // Status uses the ushort rule, so "70000" fails and
                                            // leaves it as constructed.
                                            if (ushort.TryParse(val, out ushort _status)) _actTparam.Status = _status;
                                            break;
                                        case e_ControlId.Beagle_Params:
                                            // Beagle_Params fills DeviceParameters with the same
                                            // ushort rule.
                                            if (ushort.TryParse(val, out ushort _devparams)) _actTparam.DeviceParameters = _devparams;
                                            break;
                                        case e_ControlId.Beagle_Esp32FwVer:
                                            if (ushort.TryParse(val, out ushort _fw)) _actTparam.FwEsp32Version = _fw;
                                            break;
                                        case e_ControlId.Beagle_LastCommandId:
                                            if (ushort.TryParse(val, out ushort _lcmdid)) _actTparam.LastCommandIdParam = _lcmdid;
                                            break;
                                        case e_ControlId.Beagle_GS1MacAdd:
                                            // A MAC address is 6 bytes. Undecodable text leaves 6
                                            // zeroed bytes with no warning. A decode of any other
                                            // length is logged and replaced, so GS1MacAddress is
                                            // always 6 bytes.
                                            var bval1 = new byte[6];
                                            try
                                            {
                                                // Six bytes need 8 base64 characters; a 12-character
                                                // text decodes to 9 bytes and is reported and
                                                // replaced with six zeroes.
                                                bval1 = Convert.FromBase64String(val);
                                            }
                                            catch { }
                                            finally
                                            {
                                                if ((bval1 == null) || (bval1.Length != 6))
                                                {
                                                    Logger.W("APIGWRT.ToParams: No remote gs 1 mac received. Length=" + bval1?.Length);
                                                    bval1 = new byte[6];
                                                }
                                            }
                                            // Each unit stores its own 6-byte array, so the two
                                            // MAC fields and different units do not share one
                                            // buffer.
                                            _actTparam.GS1MacAddress = bval1;
                                            break;
                                        case e_ControlId.Beagle_GS2MacAdd:
                                            // Same 6-byte rule as the first remote MAC.
                                            var bval2 = new byte[6];
                                            try
                                            {
                                                // An empty string decodes to zero bytes and is
                                                // reported as Length=0 before being replaced.
                                                bval2 = Convert.FromBase64String(val);
                                            }
                                            catch { }
                                            finally
                                            {
                                                if ((bval2 == null) || (bval2.Length != 6))
                                                {
                                                    Logger.W("APIGWRT.ToParams: No remote gs 2 mac received. Length=" + bval2?.Length);
                                                    bval2 = new byte[6];
                                                }
                                            }
                                            // GS2MacAddress is set only when Beagle_GS2MacAdd is
                                            // present; otherwise the 6-byte rule is not applied
                                            // and the field keeps its constructed value.
                                            _actTparam.GS2MacAddress = bval2;
                                            break;
                                        default:
                                            Logger.E("APIGWRTStatus: unexpected parameters API ID " + l2.ToString() + " for Beagle");
                                            break;
                                    }
                                }
                            }
                            _retval.Add(l, _actTparam);
                        }
                    }
                }
            }
            // Returns an empty dictionary when the status, its parameters, or the GDMBX1R entry is
            // missing.
            return _retval;
        }


        /// <summary>
        /// Overwrites the cached on/off value so a voice assistant's state report shows the new
        /// state before the gateway sends a fresh status. Errors never reach the caller: an
        /// unsupported device type, a null status, or a device type or number missing from
        /// parameters throws inside the try and is only logged. The control id is added if that
        /// device has no entry for it yet.
        /// </summary>
        public static void ForceStatusForGoogleReportState(this ApiGatewayRealTimeStatus agrts, e_DevId devId, byte devNum, ushort onoff)
        {
            try
            {
                // _id is set only by the mapped cases; every other path throws, which also
                // satisfies definite assignment before the write below.
                e_ControlId _id;
                // Only types with an on/off control are mapped. For the relay, on/off is its
                // Status value.
                switch (devId)
                {
                    // DTD_THERMO on/off goes to GG_OnOff, which ToDTDParameters reads into OnOff.
                    case e_DevId.DTD_THERMO:
                        _id = e_ControlId.GG_OnOff;
                        break;
                    // GIW01MR_CHRONO uses OnOff, which ToGIWParameters reads back.
                    case e_DevId.GIW01MR_CHRONO:
                        _id = e_ControlId.OnOff;
                        break;
                    // For the relay, the forced value becomes Status, which ToGSReleParameters
                    // parses as a ushort.
                    case e_DevId.GS001M_RELE:
                        _id = e_ControlId.SW_Status;
                        break;
                    case e_DevId.GS001M_SWITCH:
                    case e_DevId.GG0315_CONTROLLER:
                    // These types are listed explicitly to show they are unsupported. The throw is
                    // caught below and only logged.
                    case e_DevId.GDMBX1R:
                    default:
                        // The thrown message names the device type and the requested value; the
                        // catch below hands it to Logger.E along with the Can't force text.
                        throw new System.Exception("google.Force status not supported for devId=" + devId.ToString() + " on " + onoff.ToString());
                }
                // The value is stored as decimal text because the To...Parameters readers parse it
                // back with ushort.TryParse.
                agrts.parameters[devId][devNum][_id] = onoff.ToString();
            }
            catch (System.Exception ex)
            {
                // This catch receives the unsupported-type exception, a NullReferenceException
                // when the status or its parameters map is null, and the lookup failure for an
                // absent device type or unit, so the caller cannot tell success from failure.
                Logger.E(ex, "Can't force devid=" + devId.ToString() + " devnum=" + devNum.ToString() + " to onooff " + onoff.ToString());
            }
        }

        /// <summary>
        /// Overwrites the cached season so a state report shows it. Only the two thermostat types
        /// are mapped, and any failure is logged rather than thrown.
        /// </summary>
        public static void ForceStatusForGoogleReportState(this ApiGatewayRealTimeStatus agrts, e_DevId devId, byte devNum, e_SummerWinterMode sumWint)
        {
            try
            {
                e_ControlId _id;
                // Only the two thermostat types have a season control; the other listed types and
                // any unlisted value throw.
                switch (devId)
                {
                    case e_DevId.DTD_THERMO:
                        _id = e_ControlId.GG_SummerWinter;
                        break;
                    case e_DevId.GIW01MR_CHRONO:
                        _id = e_ControlId.SummerWinter;
                        break;
                    case e_DevId.GS001M_SWITCH:
                    case e_DevId.GS001M_RELE:
                    case e_DevId.GG0315_CONTROLLER:
                    case e_DevId.GDMBX1R:
                    default:
                        // The message shows the enum name of sumWint, since it uses ToString on
                        // the enum itself.
                        throw new System.Exception("google.Force status not supported for devId=" + devId.ToString() + " on " + sumWint.ToString());
                }
                // The enum is stored through a byte cast so the text is its number, such as "1",
                // and not its name. The readers parse the season as a ushort and would reject a
                // name.
                agrts.parameters[devId][devNum][_id] = ((byte)sumWint).ToString();
            }
            catch (System.Exception ex)
            {
                // The log shows the enum name, while the stored text is its number, so the two can
                // differ for the same call.
                Logger.E(ex, "Can't force devid=" + devId.ToString() + " devnum=" + devNum.ToString() + " to summerWinter " + sumWint.ToString());
            }
        }
        /// <summary>
        /// Overwrites the cached functioning mode for the two thermostat types. Errors are logged,
        /// not thrown.
        /// </summary>
        public static void ForceStatusForGoogleReportStateFunctioning(this ApiGatewayRealTimeStatus agrts, e_DevId devId, byte devNum, ushort funct)
        {
            try
            {
                e_ControlId _id;
                // Functioning is mapped for the same two thermostat types as the season.
                switch (devId)
                {
                    case e_DevId.DTD_THERMO:
                        _id = e_ControlId.GG_Functioning;
                        break;
                    case e_DevId.GIW01MR_CHRONO:
                        _id = e_ControlId.Functioning;
                        break;
                    case e_DevId.GS001M_SWITCH:
                    case e_DevId.GS001M_RELE:
                    case e_DevId.GG0315_CONTROLLER:
                    case e_DevId.GDMBX1R:
                    default:
                        throw new System.Exception("google.Force status not supported for devId=" + devId.ToString() + " on funct=" + funct.ToString());
                }
                // funct is written as decimal text, so 2 becomes "2", which ToGIWParameters and
                // ToDTDParameters parse back into Functioning with ushort.TryParse.
                agrts.parameters[devId][devNum][_id] = ((ushort)funct).ToString();
            }
            catch (System.Exception ex)
            {
                // As in the other Force methods, a missing device type or unit in parameters ends
                // here without reaching the caller.
                Logger.E(ex, "Can't force devid=" + devId.ToString() + " devnum=" + devNum.ToString() + " to functioning " + funct.ToString());
            }
        }

        /// <summary>
        /// Overwrites the cached current setpoint for the two thermostat types. Errors are logged,
        /// not thrown.
        /// </summary>
        public static void ForceStatusForGoogleReportStateSetPoint(this ApiGatewayRealTimeStatus agrts, e_DevId devId, byte devNum, short sp)
        {
            try
            {
                e_ControlId _id;
                // The ids chosen here, GG_SetPointCurrent and SetPointCurrent, are measure ids,
                // matching the write into measures below.
                switch (devId)
                {
                    case e_DevId.DTD_THERMO:
                        _id = e_ControlId.GG_SetPointCurrent;
                        break;
                    case e_DevId.GIW01MR_CHRONO:
                        _id = e_ControlId.SetPointCurrent;
                        break;
                    case e_DevId.GS001M_SWITCH:
                    case e_DevId.GS001M_RELE:
                    case e_DevId.GG0315_CONTROLLER:
                    case e_DevId.GDMBX1R:
                    default:
                        // Switch, relay, controller and GDMBX1R types have no current setpoint to
                        // force, so they throw into the catch below.
                        throw new System.Exception("google.Force status not supported for devId=" + devId.ToString() + " on sp=" + sp.ToString());
                }
                // The setpoint is written to measures, not parameters, because ToGIWMeasures and
                // ToDTDMeasures read SetPointCurrent from measures. The status must already hold a
                // measures entry for this device type and number, or the lookup throws and is
                // logged.
                agrts.measures[devId][devNum][_id] = (sp).ToString();
            }
            catch (System.Exception ex)
            {
                // Failures here include a status whose measures map lacks the device type or unit,
                // even when parameters holds it.
                Logger.E(ex, "Can't force devid=" + devId.ToString() + " devnum=" + devNum.ToString() + " to setpoint " + sp.ToString());
            }
        }

    }
}
