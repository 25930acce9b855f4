/*
 * Static helpers for the API layer that classify devices by their e_DevId, build binary control
 * packets, work out thermostat setpoints, produce display names and convert identifiers and
 * values. FactoryControlForFOTA and FactoryControlForTZ each fill a dictionary that maps a control
 * id to value bytes, then pass it to ToControl, which frames it with the device id, device number
 * and a timestamp. The class keeps no state of its own. It reads the Manager and LanguageManager
 * singletons and SNTPProvider, so results that depend on those follow their current state. The
 * GMAC helpers build and split the same colon-separated "mac:devId:devNum" text, so their formats
 * must stay in step.
 */
using ApiService.Customers;
using ApiService.Models;
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using MITEVEX.Utility;
using MITEVEX.Utility.Core;
using MITEVEX.Lang.Core;
using System.Text;
using ApiService.Models.DataStructs;
using System.Threading.Tasks;

namespace ApiService.Utility
{
    /// <summary>
    /// Has to stay static for ValueToDouble to work as an extension method on short.
    /// </summary>
    public static class ApiUtility
    {
        /// <summary>
        /// Each get builds a new list of ten Language entries, so a caller can change the list it
        /// gets without affecting later callers.
        /// </summary>
        public static List<Language> GetLanguagesZALRAVEL
        {
            get
            {
                return new List<Language>
                {
                    new Language(e_Languages.English),
                    new Language(e_Languages.Español),
                    new Language(e_Languages.Français),
                    new Language(e_Languages.Italiano),
                    new Language(e_Languages.Brasileiro),
                    new Language(e_Languages.Русский),
                    new Language(e_Languages.Deutsch),
                    new Language(e_Languages.Hebrew),
                    new Language(e_Languages.Hungarian),
                    new Language(e_Languages.Greek)
                };
            }
        }


        /// <summary>
        /// Hashes the four strings, joined with no separator and followed by a fixed suffix, with
        /// SHA-256 and returns the 32-byte digest as 64 lowercase hex characters. The same inputs
        /// always give the same key. C# concatenation turns a null argument into empty text.
        /// </summary>
        public static string GenerateAccountKey(string email, string password, string name, string audience)
        {
            SHA256 sha256Hash = SHA256.Create();
            byte[] data = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(email + password + name + audience + "ACCOUNT_KEY_SALT_PLACEHOLDER"));
            StringBuilder sBuilder = new StringBuilder();
            // The "x2" format writes each byte as exactly two lowercase hex digits, so byte 0x0A
            // becomes "0a". This keeps the output length fixed at 64.
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }
            return sBuilder.ToString();
        }

        /// <summary>
        /// Never throws. A null ip or any exception from the Manager call gives an empty string, so
        /// callers must treat empty as "unknown".
        /// </summary>
        public static async Task<string> GeneratePublicIp()
        {
            try
            {
                ApiPublicIP publicIP = await Manager.Instance.GetDevicePublicIP();
                if (publicIP.ip == null)
                {
                    return "";
                }
                return publicIP.ip;
            }
            catch (Exception ex)
            {
                return "";
            }
        }


        /// <summary>
        /// Mutates the builder it is given and returns that same instance. The Query getter
        /// includes the leading '?', and Substring(1) strips it before the new pair is joined with
        /// '&amp;'. For example, "?a=1" plus "b=2" is set as "a=1&amp;b=2". A query that is only
        /// "?" (length 1) is replaced outright.
        /// </summary>
        public static UriBuilder BuildQuery(UriBuilder baseUri, string queryToAppend)
        {
            if (baseUri.Query != null && baseUri.Query.Length > 1)
                baseUri.Query = baseUri.Query.Substring(1) + "&" + queryToAppend;
            else
                baseUri.Query = queryToAppend;
            return baseUri;
        }

        /// <summary>
        /// Null, empty or unmatched result strings all map to e_Result.Generic. Only exact,
        /// case-sensitive matches with the three ApiConstants values give Ok, Deleted or Error.
        /// </summary>
        public static e_Result GetCallResult(string result)
        {
            if (!string.IsNullOrEmpty(result))
            {
                if (result == ApiConstants.API_RES_SUCCESS)
                {
                    return e_Result.Ok;
                }
                else if (result == ApiConstants.API_RES_DELETED)
                {
                    return e_Result.Deleted;
                }
                else if (result == ApiConstants.API_RES_ERROR)
                {
                    return e_Result.Error;
                }
            }
            return e_Result.Generic;
        }

        /// <summary>
        /// The listed exception types map to fixed numbers. Any other type returns its own
        /// underlying enum value, so the result ranges of the two groups can overlap.
        /// </summary>
        public static int ApiExceptionMessageToZALRAVEL(e_ApiExceptionType type)
        {
            switch (type)
            {
                case e_ApiExceptionType.NoInternet:
                    return 4085;
                case e_ApiExceptionType.EmailNotAvailable:
                    return 4005;
                case e_ApiExceptionType.WrongUserOrPassword:
                    return 4268;
                case e_ApiExceptionType.DeviceAlreadyLinked:
                    return 4096;
                case e_ApiExceptionType.NoAccountWitThisEmail:
                    return 4103;
                case e_ApiExceptionType.ThermostatNotExistsForThisUSer:
                    return 4058;
                case e_ApiExceptionType.RequestError:
                    return 4271;
                case e_ApiExceptionType.CheckLoginData:
                    return 4269;
                case e_ApiExceptionType.ResourceNotFound:
                    return 4270;
                case e_ApiExceptionType.RequestTimeout:
                    return 4272;
                case e_ApiExceptionType.FireUserDisabled:
                    return 4205;
                case e_ApiExceptionType.CommunicationError:
                    return 4216;

                default:
                    return (int)type;
            }
        }

        /// <summary>
        /// Only FireTokenExpired has a fixed number. Every other session exception returns its
        /// underlying enum value.
        /// </summary>
        public static int SessionExceptionMessageToZALRAVEL(e_SessionExceptionType type)
        {
            switch (type)
            {
                case e_SessionExceptionType.FireTokenExpired: return 4178;
            }
            return (int)type;
        }

        /// <summary>
        /// A null devId gives false. The four listed types are the device types that this class
        /// also treats as gateways.
        /// </summary>
        public static bool ApiDeviceIsAlsoGateway(e_DevId? devId)
        {
            return devId != null && (
                devId == e_DevId.GG0315_CONTROLLER ||
                devId == e_DevId.GIW01MR_CHRONO ||
                devId == e_DevId.GS001M_SWITCH ||
                devId == e_DevId.GDMBX1R
            );
        }


        /// <summary>
        /// Needs a non-empty mac_address as well as a gateway-capable DevId. The null-conditional
        /// operators make a null gw return false instead of throwing.
        /// </summary>
        public static bool ApiDeviceIsAlsoGateway(ApiGateway gw)
        {
            return
                !string.IsNullOrEmpty(gw?.mac_address)  && ApiDeviceIsAlsoGateway(gw?.DevId);
        }


        /// <summary>
        /// Subset of ApiDeviceIsAlsoGateway: only the controller and switch types count as pure
        /// gateways.
        /// </summary>
        public static bool ApiDeviceIsPureGateway(e_DevId? devId)
        {
            return devId != null && (
                devId == e_DevId.GG0315_CONTROLLER ||
                devId == e_DevId.GS001M_SWITCH
            );
        }

        /// <summary>
        /// A null devId gives false, so this is not the plain negation of ApiDeviceIsPureGateway,
        /// which also gives false for null.
        /// </summary>
        public static bool ApiDeviceIsNotPureGateway(e_DevId? devId)
        {
            return devId.HasValue && !ApiDeviceIsPureGateway(devId);
        }


        /// <summary>
        /// Returns a new list in input order and never returns null. Null or empty input gives an
        /// empty list. Entries pass through ApiDeviceIsAlsoGateway first, then the per-type rules
        /// below.
        /// </summary>
        public static List<ApiGateway> GetApiValidGateways(List<ApiGateway> apiGateways)
        {
            List<ApiGateway> verifiedGate1s = new List<ApiGateway>();
            if (apiGateways != null && apiGateways.Count > 0)
            {
                foreach (ApiGateway gw in apiGateways)
                {
                    if (ApiDeviceIsAlsoGateway(gw))
                    {
                        // Chrono and GDMBX1R gateways are kept unconditionally once they have a
                        // MAC.
                        if (gw.DevId == e_DevId.GIW01MR_CHRONO ||
                            gw.DevId == e_DevId.GDMBX1R
                        )
                        {
                            verifiedGate1s.Add(gw);
                        }
                        else if (gw.DevId == e_DevId.GG0315_CONTROLLER)
                        {
                            //search thermo for display only 1 time gateway thermo+rele_virtual
                            ApiGateway thermo = apiGateways.FirstOrDefault(d => d.mac_address == gw.mac_address && d.DevId == e_DevId.DTD_THERMO);
                            // A controller is kept only when the same input list also holds a
                            // DTD_THERMO entry with the same MAC, so a controller without a paired
                            // thermostat is dropped.
                            if (thermo != null) verifiedGate1s.Add(gw);

                        }
                        else if (gw.DevId == e_DevId.GS001M_SWITCH)
                        {
                            //search switch rele for display only 1 time gateway switch+rele_virtual
                            ApiGateway rele = apiGateways.FirstOrDefault(d => d.mac_address == gw.mac_address && d.DevId == e_DevId.GS001M_RELE);
                            // Likewise, a switch gateway is kept only if a GS001M_RELE entry
                            // shares its MAC. Each such check scans the whole list, so the cost
                            // grows with the square of the list length.
                            if (rele != null) verifiedGate1s.Add(gw);

                        }
                    }
                }
            }
            return verifiedGate1s;
        }


        /// <summary>
        /// True only for the switch and its relay, the two types that use a 12-byte program format.
        /// Null gives false.
        /// </summary>
        public static bool ApiDeviceProgIs12Byte(e_DevId? devId)
        {
            return devId != null && (
                devId == e_DevId.GS001M_SWITCH ||
                devId == e_DevId.GS001M_RELE
            );
        }

        public static bool ApiDeviceIsGasAnalyzers(e_DevId? devId)
        {
            return devId != null && (devId == e_DevId.GasAnalyzer);
        }

        public static bool ApiDeviceIsOn(e_DevicePower devicePower)
        {
            return devicePower == e_DevicePower.PowerOn;
        }
        public static bool ApiDeviceIsOff(e_DevicePower devicePower)
        {
            return devicePower == e_DevicePower.PowerOff;
        }


        //get control for UPGRADE to MCU
        public static byte[] FactoryControlForFOTA(e_DevId devId, byte devNum, ushort cpu, ushort esp, ushort dtd, ushort drr, Action<string> log)
        {
            // Maps a control id from DataStructs.GetControlsId to the 2-byte BitConverter form of
            // a version number. Versions of 0 are left out, so only components with a real target
            // version are sent.
            Dictionary<byte, byte[]> controlsGateway = new Dictionary<byte, byte[]>();
            switch (devId)
            {
                // The chrono accepts two firmware versions, the switch and GDMBX1R one, and the
                // controller four. Arguments that a device type does not use are ignored.
                case e_DevId.GIW01MR_CHRONO:
                    {
                        if (esp > 0) controlsGateway.Add(DataStructs.GetControlsId(e_DevId.GIW01MR_CHRONO, nameof(ThermoControls.FwEsp32Version)), BitConverter.GetBytes(esp));
                        if (cpu > 0) controlsGateway.Add(DataStructs.GetControlsId(e_DevId.GIW01MR_CHRONO, nameof(ThermoControls.FwThermVersion)), BitConverter.GetBytes(cpu));
                    }
                    break;
                case e_DevId.GS001M_SWITCH:
                    {
                        if (esp > 0) controlsGateway.Add(DataStructs.GetControlsId(e_DevId.GS001M_SWITCH, nameof(SwitchControls.FwEsp32Version)), BitConverter.GetBytes(esp));
                    }
                    break;
                case e_DevId.GG0315_CONTROLLER:
                    {
                        if (esp > 0) controlsGateway.Add(DataStructs.GetControlsId(e_DevId.GG0315_CONTROLLER, nameof(GGGatewayControls.FwEsp32Version)), BitConverter.GetBytes(esp));
                        if (cpu > 0) controlsGateway.Add(DataStructs.GetControlsId(e_DevId.GG0315_CONTROLLER, nameof(GGGatewayControls.FwGGVersion)), BitConverter.GetBytes(cpu));
                        if (dtd > 0) controlsGateway.Add(DataStructs.GetControlsId(e_DevId.GG0315_CONTROLLER, nameof(GGGatewayControls.FwDTDVersion)), BitConverter.GetBytes(dtd));
                        if (drr > 0) controlsGateway.Add(DataStructs.GetControlsId(e_DevId.GG0315_CONTROLLER, nameof(GGGatewayControls.FwDRRVersion)), BitConverter.GetBytes(drr));
                    }
                    break;
                case e_DevId.GDMBX1R:
                    if (esp > 0) controlsGateway.Add(DataStructs.GetControlsId(e_DevId.GDMBX1R, nameof(GDMBX1RControls.FwEsp32Version)), BitConverter.GetBytes(esp));
                    break;
                default:
                    // Any other device type throws before a packet is built.
                    throw new NotImplementedException("Unsupported fota device " + devId.ToString());
            }
            string base64ControlForImotion; //dummy
            // If every version for this device was 0, the dictionary is empty and ToControl
            // returns an empty array, reporting through log because it is passed as both log and
            // err. The timestamp is taken from DateTimeToSNTP here, so ToControl makes no SNTP
            // request.
            return ToControl((byte)devId, (byte)devNum, controlsGateway, out base64ControlForImotion, MITEVEX.Utility.Core.Utility.DateTimeToSNTP(), log, log);
        }


        //get control for TIMEZONE on device
        public static byte[] FactoryControlForTZ(byte[] devParameters, string gatewayTimezone, e_DevId devId, byte devNum, string macForLog, Action<string> log)
        {
            // A blank zone name returns an empty array, which callers must read as "nothing to
            // send", the same result as an unmatched zone or an offset already in sync.
            if (string.IsNullOrWhiteSpace(gatewayTimezone))
            {
                log?.Invoke("Null timezone for " + macForLog + "DevID=" + devId + " DevNum=" + devNum);
                return new byte[0];
            }

            // Stays null when devParameters is null or empty, or when the device type has no
            // stored offset. A null offset always leads to a control being built below.
            int? deviceTimeOffset = null;
            if (devParameters != null && devParameters.Length > 0)
            {
                // Parses the raw parameter bytes into the struct for the device type to read the
                // offset the device currently holds. Relays and DTD thermostats only log. Any
                // other type throws, but only when parameter bytes were supplied.
                switch (devId)
                {
                    case e_DevId.GIW01MR_CHRONO:
                        {
                            ThermoParameters th = MITEVEX.Utility.Core.Utility.FromRawByte<ThermoParameters>(devParameters);
                            deviceTimeOffset = th.TimeZoneOffset;
                        }
                        break;
                    case e_DevId.GS001M_SWITCH:
                        {
                            SwitchMainParameters sw = MITEVEX.Utility.Core.Utility.FromRawByte<SwitchMainParameters>(devParameters);
                            deviceTimeOffset = sw.TimeZoneOffset;
                        }
                        break;
                    case e_DevId.GS001M_RELE:
                        {
                            log?.Invoke("No timezone for rele " + macForLog + "DevID=" + devId + " DevNum=" + devNum);
                        }
                        break;
                    case e_DevId.GG0315_CONTROLLER:
                        {
                            GGGatewayParameters gw = MITEVEX.Utility.Core.Utility.FromRawByte<GGGatewayParameters>(devParameters);
                            deviceTimeOffset = gw.TimeZoneOffset;
                        }
                        break;
                    case e_DevId.DTD_THERMO:
                        {
                            log?.Invoke("No timezone for dtd " + macForLog + "DevID=" + devId + " DevNum=" + devNum);
                        }
                        break;
                    default:
                        throw new NotImplementedException("Device " + devId + " not implemented");
                }
            }

            //query list
            TimeZoneInfo selectedTimeZone = null;
            // Accepts either a system time zone Id that equals the given name exactly, or the Id
            // that ApiConstants.TIMEZONES maps the name to. The first match in system order wins.
            foreach (var tz in TimeZoneInfo.GetSystemTimeZones())
            {
                DateTime tzTime4 = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
                if (tz.Id == gatewayTimezone || (ApiConstants.TIMEZONES.ContainsKey(gatewayTimezone) && tz.Id == ApiConstants.TIMEZONES[gatewayTimezone]))
                {
                    log?.Invoke("Timezone '" + gatewayTimezone + "' matched '" + tz.DisplayName + "' for " + macForLog + "DevID=" + devId + " DevNum=" + devNum);
                    selectedTimeZone = tz;
                    break;
                }
            }
            if (selectedTimeZone == null)
            {
                log?.Invoke("Timezone '" + gatewayTimezone + "' DOESN'T match for " + macForLog + "DevID=" + devId + " DevNum=" + devNum);
                return new byte[0];
            }

            //2 calls
            DateTime datetimeZero = DateTime.UtcNow;
            // Converting the same UtcNow instant and subtracting gives the zone's current UTC
            // offset, daylight saving included. For example, a zone at UTC+1 gives 3600 in winter
            // and 7200 while its summer time is in force. The (int) cast drops any fractional
            // seconds.
            DateTime datetimeTzed = TimeZoneInfo.ConvertTimeFromUtc(datetimeZero, selectedTimeZone);
            int calculatedOffset = (int)((datetimeTzed - datetimeZero).TotalSeconds);


            //execute
            if (deviceTimeOffset == null || deviceTimeOffset.Value != calculatedOffset)
            {
                log?.Invoke("Timezone calculated offset='" + calculatedOffset + "' deviceOffset='" + deviceTimeOffset + "' for " + macForLog + "DevID=" + devId + " DevNum=" + devNum);

                Dictionary<byte, byte[]> controlsGateway = new Dictionary<byte, byte[]>();
                // Only the chrono, switch and controller have a TimeZoneOffset control. Any other
                // type throws here. The value is written as a 4-byte int.
                switch (devId)
                {
                    case e_DevId.GIW01MR_CHRONO:
                        {
                            controlsGateway.Add(DataStructs.GetControlsId(e_DevId.GIW01MR_CHRONO, nameof(ThermoControls.TimeZoneOffset)), BitConverter.GetBytes(calculatedOffset));
                        }
                        break;
                    case e_DevId.GS001M_SWITCH:
                        {
                            controlsGateway.Add(DataStructs.GetControlsId(e_DevId.GS001M_SWITCH, nameof(SwitchControls.TimeZoneOffset)), BitConverter.GetBytes(calculatedOffset));
                        }
                        break;
                    case e_DevId.GG0315_CONTROLLER:
                        {
                            controlsGateway.Add(DataStructs.GetControlsId(e_DevId.GG0315_CONTROLLER, nameof(GGGatewayControls.TimeZoneOffset)), BitConverter.GetBytes(calculatedOffset));
                        }
                        break;
                    default:
                        throw new NotImplementedException("Unsupported TZ device " + devId.ToString());
                }
                string base64ControlForImotion; //dummy
                return ToControl((byte)devId, (byte)devNum, controlsGateway, out base64ControlForImotion, MITEVEX.Utility.Core.Utility.DateTimeToSNTP(), log, log);
            }
            else
            {
                log?.Invoke("Timezone ALREADY SYNC: calculated offset='" + calculatedOffset + "' deviceOffset='" + deviceTimeOffset + "' for " + macForLog + " DevID=" + devId + " DevNum=" + devNum);
                return new byte[0];
            }


        }

        /// <summary>
        /// Bit 0 of statusBytes[0] is the on/off flag. On a little-endian platform index 0 is the
        /// low-order byte, so 0x0100 becomes 0x0101, and other bits are kept.
        /// </summary>
        public static ushort FactorySwitchStatusToOn(ushort currentStatus)
        {
            byte[] statusBytes = BitConverter.GetBytes(currentStatus);
            statusBytes[0] = (byte)(statusBytes[0] | 0x01);
            return BitConverter.ToUInt16(statusBytes, 0);
        }

        /// <summary>
        /// Clears only bit 0 of byte 0, so 0x0107 becomes 0x0106 on a little-endian platform.
        /// </summary>
        public static ushort FactorySwitchStatusToOff(ushort currentStatus)
        {
            byte[] statusBytes = BitConverter.GetBytes(currentStatus);
            statusBytes[0] = (byte)(statusBytes[0] & ~0x01);
            return BitConverter.ToUInt16(statusBytes, 0);
        }

        /// <summary>
        /// Bit 1 (0x02) of byte 0 is the schedule flag. Only that bit is set.
        /// </summary>
        public static ushort FactorySwitchScheduleToOn(ushort currentStatus)
        {
            byte[] statusBytes = BitConverter.GetBytes(currentStatus);
            statusBytes[0] = (byte)(statusBytes[0] | 0x02);
            return BitConverter.ToUInt16(statusBytes, 0);
        }

        /// <summary>
        /// Clears only bit 1 of byte 0, so 0x0003 becomes 0x0001 on a little-endian platform.
        /// </summary>
        public static ushort FactorySwitchScheduleToOff(ushort currentStatus)
        {
            byte[] statusBytes = BitConverter.GetBytes(currentStatus);
            statusBytes[0] = (byte)(statusBytes[0] & ~0x02);
            return BitConverter.ToUInt16(statusBytes, 0);
        }

        /// <summary>
        /// Bit 2 (0x04) of byte 0 is the impulse flag. Only that bit is set.
        /// </summary>
        public static ushort FactorySwitchImpulseToOn(ushort currentStatus)
        {
            byte[] statusBytes = BitConverter.GetBytes(currentStatus);
            statusBytes[0] = (byte)(statusBytes[0] | 0x04);
            return BitConverter.ToUInt16(statusBytes, 0);
        }

        /// <summary>
        /// Clears only bit 2 of byte 0, so 0x0005 becomes 0x0001 on a little-endian platform.
        /// </summary>
        public static ushort FactorySwitchImpulseToOff(ushort currentStatus)
        {
            byte[] statusBytes = BitConverter.GetBytes(currentStatus);
            statusBytes[0] = (byte)(statusBytes[0] & ~0x04);
            return BitConverter.ToUInt16(statusBytes, 0);
        }

        public static bool SetpointLevelIsDefrost(e_SetpointLevel spLevel)
        {
            // A raw level of 0 counts as defrost just like CoolDefrost.
            return (byte)spLevel == 0 || spLevel == e_SetpointLevel.CoolDefrost;
        }

        public static bool SetpointLevelIsEconomy(e_SetpointLevel spLevel)
        {
            // The warm and cool variants of each level count the same, so these checks do not
            // depend on the summer/winter mode.
            return spLevel == e_SetpointLevel.WarmEconomy || spLevel == e_SetpointLevel.CoolEconomy;
        }

        public static bool SetpointLevelIsMiddle(e_SetpointLevel spLevel)
        {
            return spLevel == e_SetpointLevel.WarmMiddle || spLevel == e_SetpointLevel.CoolMiddle;
        }

        public static bool SetpointLevelIsComfort(e_SetpointLevel spLevel)
        {
            return spLevel == e_SetpointLevel.WarmComfort || spLevel == e_SetpointLevel.CoolComfort;
        }


        /// <summary>
        /// Relays take the localized category name and other types take the product name for the
        /// customer. An empty or null result falls back to defName. Relays and DTD thermostats then
        /// get the device number appended after a space, so a DTD with devNum 2 becomes its product
        /// name plus " 2". A null devId gets no number.
        /// </summary>
        public static string GetDeviceDefaultName(string customer, e_DevId? devId, byte devNum, string defName = "")
        {
            string deviceName = "";
            if (devId != null)
            {
                if (devId == e_DevId.GS001M_RELE) deviceName = GetDeviceCategoryName(devId);
                else deviceName = GetIotProductName(customer, devId);
            }
            if (string.IsNullOrEmpty(deviceName)) deviceName = defName;
            if (devId == e_DevId.GS001M_RELE || devId == e_DevId.DTD_THERMO) deviceName += " " + devNum;
            return deviceName;
        }

        /// <summary>
        /// Returns text from LanguageManager, so the result follows the current UI language. Any
        /// non-null type other than the three listed gets the general entry.
        /// </summary>
        public static string GetDeviceCategoryName(e_DevId? devId)
        {
            if (devId == null) return "";
            if (devId == e_DevId.GS001M_SWITCH) return LanguageManager.Instance[4028];
            if (devId == e_DevId.GS001M_RELE) return LanguageManager.Instance[4009];
            if (devId == e_DevId.GDMBX1R) return LanguageManager.Instance[4274];
            return LanguageManager.Instance[4001];
        }

        /// <summary>
        /// For the customer equal to CustomersConstants.Jalnetro only the chrono, switch and relay
        /// have names. Other types, and a null customer or devId, return defName, which is null by
        /// default.
        /// </summary>
        public static string GetIotProductName(string customer, e_DevId? devId, string defName = null)
        {
            if (customer != null && devId != null)
            {
                if (customer == CustomersConstants.Jalnetro)
                {
                    switch (devId)
                    {
                        case e_DevId.GIW01MR_CHRONO: return "HID-TConnect";
                        case e_DevId.GS001M_SWITCH:
                        case e_DevId.GS001M_RELE: return "SwitchConnect";
                    }
                }
                else
                {
                    switch (devId)
                    {
                        case e_DevId.GIW01MR_CHRONO: return "Wi-Time";
                        case e_DevId.GS001M_SWITCH:
                        case e_DevId.GS001M_RELE: return "SwitchON";
                        case e_DevId.GG0315_CONTROLLER: return "Hygge Way";
                        case e_DevId.DTD_THERMO: return "Hygge";
                        case e_DevId.GDMBX1R: return "BeagleIoT";
                    }
                }
            }
            return defName;
        }

        /// <summary>
        /// That customer gets a one-entry map with only the chrono. All other customers get chrono,
        /// switch and controller.
        /// </summary>
        public static Dictionary<e_DevId, string> GetIotProductsList(string customer)
        {
            if (customer == CustomersConstants.Jalnetro)
            {
                return new Dictionary<e_DevId, string>
            {
                {e_DevId.GIW01MR_CHRONO,GetIotProductName(customer,e_DevId.GIW01MR_CHRONO)},
            };
            }
            else
            {
                return new Dictionary<e_DevId, string>
                {
                    {e_DevId.GIW01MR_CHRONO,GetIotProductName(customer,e_DevId.GIW01MR_CHRONO)},
                    {e_DevId.GS001M_SWITCH,GetIotProductName(customer,e_DevId.GS001M_SWITCH)},
                    {e_DevId.GG0315_CONTROLLER,GetIotProductName(customer,e_DevId.GG0315_CONTROLLER)}
                };
            }
        }

        public static e_DevId GetBleDeviceType(string bleName, out bool galreliaCloud)
        {
            galreliaCloud = true;
            if (!string.IsNullOrEmpty(bleName))
            {
                // The case-sensitive uppercase "WI-TIME" prefix is checked first and is the only
                // one that clears galreliaCloud; the "Wi-Time" check below is case-sensitive too.
                if (bleName.StartsWith("WI-TIME"))
                {
                    galreliaCloud = false;
                    return e_DevId.GIW01MR_CHRONO;
                }

                // Apart from the "Wi-Time" prefix, every check upper-cases both sides with
                // ToUpperInvariant, so the match ignores case. The order of the checks decides the
                // type when names could match several prefixes.
                if (bleName.StartsWith("Wi-Time") || bleName.ToUpperInvariant().StartsWith("HID_TC".ToUpperInvariant()) ||
                    bleName.ToUpperInvariant().StartsWith("GIWXXMR".ToUpperInvariant()))
                {
                    return e_DevId.GIW01MR_CHRONO;
                }

                if (bleName.ToUpperInvariant().StartsWith("SwitchON".ToUpperInvariant()) || bleName.ToUpperInvariant().StartsWith("SwitchConnect".ToUpperInvariant()) ||
                    bleName.ToUpperInvariant().StartsWith("GS001M".ToUpperInvariant()))
                {
                    return e_DevId.GS001M_SWITCH;
                }

                if (bleName.ToUpperInvariant().StartsWith("Hygge Way".ToUpperInvariant())) return e_DevId.GG0315_CONTROLLER;

                if (bleName.ToUpperInvariant().StartsWith("Beagle".ToUpperInvariant())) return e_DevId.GDMBX1R;
            }
            // Unrecognised or empty names give Tbd0, and galreliaCloud stays true.
            return e_DevId.Tbd0;
        }

        /// <summary>
        /// True when the detected type's numeric value is nonzero. It also passes on the
        /// galreliaCloud flag from GetBleDeviceType.
        /// </summary>
        public static bool GetValidBleDevice(string bleName, out bool galreliaCloud)
        {
            return GetBleDeviceType(bleName, out galreliaCloud) != 0;
        }


        /// <summary>
        /// Forwards to the out overload. The incoming value of base64ControlForImotion is ignored
        /// and always overwritten.
        /// </summary>
        public static byte[] ToControl(byte devId, byte devNum, Dictionary<byte, byte[]> parameters, ref string base64ControlForImotion) =>
            ToControl(devId, devNum, parameters, out base64ControlForImotion);

        /// <summary>
        /// Packet layout: devId, devNum, a 4-byte timestamp, then for each dictionary entry its key
        /// byte and value bytes, and a final 0 byte. For example, one entry with a 2-byte value
        /// gives 2 + 4 + 3 + 1 = 10 bytes. The Base64 form of the same bytes is returned through
        /// the out parameter.
        /// </summary>
        public static byte[] ToControl(byte devId, byte devNum, Dictionary<byte, byte[]> parameters, out string base64ControlForImotion, uint? sntpSeconds = null, Action<string> log = null, Action<string> err = null)
        {
            // A null or empty dictionary gives an empty array, and its Base64 text, and reports
            // through err instead of throwing.
            if (parameters == null || parameters.Count == 0)
            {
                err?.Invoke($"ToControl.Parameters empty for {devId}:{devNum}");
                byte[] b0 = new byte[0];
                base64ControlForImotion = Convert.ToBase64String(b0);
                return b0;
            }

            List<byte> newControlList = new List<byte>();
            newControlList.Add(devId);
            newControlList.Add(devNum);
            uint secondsTimestamp;
            // A supplied timestamp is used as is. Otherwise SNTPProvider supplies the current Unix
            // seconds, and its return value is not checked.
            if (sntpSeconds != null)
            {
                secondsTimestamp = sntpSeconds.GetValueOrDefault();
                // BitConverter writes the timestamp in the platform's byte order, little-endian on
                // common platforms.
                newControlList.AddRange(BitConverter.GetBytes(secondsTimestamp));
            }
            else
            {
                SNTPProvider.SNTPCurrentTimestampUnixSeconds(out secondsTimestamp, log, err);
                newControlList.AddRange(BitConverter.GetBytes(secondsTimestamp));
            }

            // Values are copied with their own lengths and no length prefix, so the receiver must
            // know each control id's size.
            foreach (KeyValuePair<byte, byte[]> kv in parameters)
            {
                newControlList.Add(kv.Key);
                newControlList.AddRange(kv.Value);
            }
            newControlList.Add(0);
            byte[] newControl = newControlList.ToArray();
            base64ControlForImotion = Convert.ToBase64String(newControl);
            log?.Invoke("ToControl.Control=" + MITEVEX.Utility.Core.Utility.Stringify(newControl) + ", base64=" + base64ControlForImotion + ", Timestamp=" + secondsTimestamp.ToString());
            return newControl;
        }


        /// <summary>
        /// Starts from the measured current setpoint and replaces it only in the cases below. A
        /// device that is off, or a scheduled level other than comfort or economy, keeps the
        /// measured value.
        /// </summary>
        public static short GetCurrentThermostatSetpoint(ThermoMeasures measures, ThermoParameters parameters, DateTime dateTime)
        {
            //new setpoint
            bool devOn = parameters.OnOff == 1;// 1=ON 0=OFF
            short newSetpoint = measures.SetpointCurrent;

            if (devOn)
            {
                // Only bit 0 of Functioning picks automatic (schedule) mode. The other bits are
                // ignored here.
                bool devAuto = (parameters.Functioning & 0x01) == 1;//0000_0001
                bool devIsSummer = parameters.SummerWinterMode == e_SummerWinterMode.Summer;
                uint timestampSeconds = MITEVEX.Utility.Core.Utility.DateTimeToSNTP(dateTime);

                if (!devAuto)
                {
                    newSetpoint = parameters.SetpointManual;
                }
                else //auto
                {
                    // The given time goes through SNTP seconds and back with the device's own
                    // TimeZoneOffset, so day and hour are device-local.
                    DateTime temperatureDateTime = MITEVEX.Utility.Core.Utility.DateTimeFromSNTP(timestampSeconds, parameters.TimeZoneOffset);
                    int currentWeekDay = (int)ApiTimeUtility.CurrentDay(temperatureDateTime);
                    // The week schedule is a flat array of 24 bytes per day, indexed day * 24 +
                    // hour. For example, day index 2 at hour 14 reads index 62, so the array must
                    // hold an entry for every day and hour that CurrentDay can return.
                    byte currentSchedule = devIsSummer ?
                        parameters.ScheduleWeekSummer[currentWeekDay * 24 + temperatureDateTime.Hour] :
                        parameters.ScheduleWeekWinter[currentWeekDay * 24 + temperatureDateTime.Hour];
                    // The schedule byte and the slot within the hour from GetTimeSlotFromMins
                    // together pick the level, and the summer flag picks the cool or warm set.
                    e_SetpointLevel currentSetpointLevel = ApiTimeUtility.GetSetpointLevelFromSchedule(currentSchedule, ApiTimeUtility.GetTimeSlotFromMins(temperatureDateTime), devIsSummer);
                    // Economy levels map to the Redux setpoint fields.
                    if (currentSetpointLevel == e_SetpointLevel.CoolComfort) newSetpoint = parameters.SetpointCoolComfort;
                    else if (currentSetpointLevel == e_SetpointLevel.CoolEconomy) newSetpoint = parameters.SetpointCoolRedux;

                    else if (currentSetpointLevel == e_SetpointLevel.WarmComfort) newSetpoint = parameters.SetpointWarmComfort;
                    else if (currentSetpointLevel == e_SetpointLevel.WarmEconomy) newSetpoint = parameters.SetpointWarmRedux;
                }
            }
            return newSetpoint;
        }


        /// <summary>
        /// Same logic as GetCurrentThermostatSetpoint. The differences are that on/off is the
        /// inverse of DeviceIsOff, automatic mode is ScheduleIsOn, and manual mode picks the cool
        /// or warm manual setpoint by season.
        /// </summary>
        public static short GetCurrentDTDSetpoint(GGDTDMeasures measures, GGDTDParameters parameters, GGGatewayParameters ggParameters, DateTime dateTime)
        {
            //new setpoint
            bool devOn = parameters.DeviceIsOff == false;
            short newSetpoint = measures.SetpointCurrent;

            if (devOn)
            {
                bool devAuto = parameters.ScheduleIsOn;
                bool devIsSummer = parameters.SummerWinterMode == e_SummerWinterMode.Summer;

                uint timestampSeconds = MITEVEX.Utility.Core.Utility.DateTimeToSNTP(dateTime);

                if (!devAuto)
                {
                    if (devIsSummer)
                        newSetpoint = parameters.SetpointCoolManual;
                    else
                        newSetpoint = parameters.SetpointWarmManual;
                }
                else //auto
                {
                    // The time zone comes from the gateway parameters, not from the DTD's own
                    // parameters.
                    DateTime temperatureDateTime = MITEVEX.Utility.Core.Utility.DateTimeFromSNTP(timestampSeconds, ggParameters.TimeZoneOffset);
                    int currentWeekDay = (int)ApiTimeUtility.CurrentDay(temperatureDateTime);
                    byte currentSchedule = devIsSummer ?
                        parameters.ScheduleWeekSummer[currentWeekDay * 24 + temperatureDateTime.Hour] :
                        parameters.ScheduleWeekWinter[currentWeekDay * 24 + temperatureDateTime.Hour];
                    e_SetpointLevel currentSetpointLevel = ApiTimeUtility.GetSetpointLevelFromSchedule(currentSchedule, ApiTimeUtility.GetTimeSlotFromMins(temperatureDateTime), devIsSummer);
                    if (currentSetpointLevel == e_SetpointLevel.CoolComfort) newSetpoint = parameters.SetpointCoolComfort;
                    else if (currentSetpointLevel == e_SetpointLevel.CoolEconomy) newSetpoint = parameters.SetpointCoolRedux;

                    else if (currentSetpointLevel == e_SetpointLevel.WarmComfort) newSetpoint = parameters.SetpointWarmComfort;
                    else if (currentSetpointLevel == e_SetpointLevel.WarmEconomy) newSetpoint = parameters.SetpointWarmRedux;
                }
            }
            return newSetpoint;
        }



        public static string GetHomeFakeName(string customer)
        {
            // Takes the first 6 characters for that customer and 7 for all others, then trims. The
            // localized text must be at least that long, or Substring throws.
            if (customer == CustomersConstants.Jalnetro) return LanguageManager.Instance[3000].Substring(0, 6).Trim();
            return LanguageManager.Instance[3000].Substring(0, 7).Trim();
        }

        public static string GetHomeIncompleteName()
        {
            return LanguageManager.Instance[4109];
        }

        public static bool DeviceValidGroup(string customer, string group)
        {
            // A group is valid when it is non-empty and differs from the localized "incomplete"
            // home name, so the result follows the current UI language.
            return !string.IsNullOrEmpty(group) && group != GetHomeIncompleteName();
        }

        public static double ValueToDouble(this short value)
        {
            // Stored values are in tenths, so 215 becomes 21.5.
            return Convert.ToDouble((value)) / 10.0d;
        }

        public static short ValueToShort(double value)
        {
            // Reverse of ValueToDouble: 21.5 becomes 215. The cast truncates toward zero, so 21.56
            // becomes 215 and -0.07 becomes 0.
            return (short)(value * 10.0);
        }

        public static bool DeviceReachable(uint itemTimestamp, uint currentTimestamp)
        {
            // An item timestamp later than the current one counts as a difference of 0 instead of
            // wrapping around the unsigned range. For example, item 1000 and current 1090 give 90,
            // which is then compared with the disconnect limit.
            uint dtDiff = (uint)(currentTimestamp > itemTimestamp ? currentTimestamp - itemTimestamp : 0);
            bool devReachable = dtDiff <= ApiConstants.GATEWAY_DISCONNECTED_SECS;
            return devReachable;
        }

        public static bool DeviceWifiValidPassword(string password)
        {
            // Null or empty passes. Any other password needs at least 8 characters.
            return string.IsNullOrEmpty(password) || password.Length >= 8;
        }

        public static string GetGMAC(string mac, e_DevId devId, byte devNum)
        {
            return GetGMAC(mac, (byte)devId, devNum);
        }

        /// <summary>
        /// Numbers are written in decimal, so mac "AABBCCDDEEFF", devId 12 and devNum 1 give
        /// "AABBCCDDEEFF:12:1". The parser methods below expect exactly these three colon-separated
        /// parts.
        /// </summary>
        public static string GetGMAC(string mac, byte devId, byte devNum)
        {
            return mac + ":" + devId + ":" + devNum;
        }

        public static string GetMacFromGMAC(string gmac)
        {
            // A 12-character input is taken to be a bare MAC and returned unchanged. Any form
            // other than three colon-separated parts returns null, and that includes the four-part
            // cloud GMAC.
            if (gmac?.Length == 12) return gmac;
            string[] s = gmac?.Split(':');
            if (s != null && s.Length == 3) return s[0];

            return null;
        }

        public static byte GetDevIdFromGMAC(string gmac)
        {
            string[] s = gmac?.Split(':');
            // Input that is null, not in three parts or not a valid byte gives the fixed value 3
            // and does not throw.
            if (s != null && s.Length == 3) if (byte.TryParse(s[1], out byte b)) return b;

            return 3;
        }

        public static byte GetDevNumberFromGMAC(string gmac)
        {
            string[] s = gmac?.Split(':');
            // Input that is malformed in the same way gives device number 1.
            if (s != null && s.Length == 3) if (byte.TryParse(s[2], out byte b)) return b;

            return 1;
        }

        public static string GetCloudGMAC(string gmac, e_UserServer devCloud)
        {
            // Appends the server's numeric value as a fourth colon-separated part.
            return gmac + ":" + ((byte)devCloud);
        }

        public static bool ApiInviteIsValid(uint timestamp)
        {
            // Gives false when the SNTP time cannot be obtained. Otherwise the invite is valid
            // while its timestamp plus the allowed duration is still later than the current time.
            return SNTPProvider.SNTPCurrentTimestampUnixSeconds(out uint currentTimestamp) &&
                timestamp + ApiConstants.INVITE_VALID_DURATION_SECS > currentTimestamp;

        }

        public static bool DeviceSupportCharts(e_DevId devId)
        {
            // Only the chrono and DTD thermostat types support charts.
            return (devId == e_DevId.GIW01MR_CHRONO || devId == e_DevId.DTD_THERMO).Equals(true);
        }
    }
}
