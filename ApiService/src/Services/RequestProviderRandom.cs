/*
 * Implements IRequestProvider over an in-memory set of gateways. Reads and writes of gateway
 * lists, single gateways, real-time status, history and parameter publishes are answered from
 * static collections, while account, public IP and guest invite calls and the two generic-ingress
 * post methods are forwarded to a RequestProvider instance. The constructor fills gw_list and
 * builds a real-time status for each chrono, switch, controller and GDMBX1R entry through
 * StatusBuilder, GenerateParameters and GenerateMisures. GetAsync and PostAsync choose a branch by
 * type and URI marker, extract a 12-character MAC, serialize the matching in-memory object, log it
 * and deserialize it into TResult. All state is static, so every instance shares it and each
 * constructor call resets it.
 */
using ApiService.estensions;
using ApiService.Models;
using ApiService.Models.DataStructs;
using ApiService.Utility;
using MITEVEX.Utility.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace ApiService.Services
{
    using Utility = MITEVEX.Utility.Core.Utility;

    public class RequestProviderRandom : IRequestProvider
    {
        /// <summary>
        /// Receives every call this class does not simulate; being static, the provider created by
        /// the most recent constructor serves all instances.
        /// </summary>
        static RequestProvider _RealRP;

        /// <summary>
        /// Simulation switches, all static and off as declared; with DELAY on, GetAsync and
        /// PostAsync wait Random.Next(DELAY_MIN, DELAY_MAX) ms, i.e. 500 to 1499 ms since the upper
        /// bound is exclusive.
        /// </summary>
        static bool DELAY = false;
        static int DELAY_MIN = 500;
        static int DELAY_MAX = 1500;
        static bool NO_CONNECTION = false;

        #region GW list
        /// <summary>
        /// Gateways known to the in-memory backend; the constructor replaces it, PostAsync adds,
        /// replaces and removes entries, and every lookup matches on mac_address with the first hit
        /// in list order winning.
        /// </summary>
        private static List<ApiGateway> gw_list;
        /// <summary>
        /// Real-time status per gateway, keyed by gw_list entries present at construction;
        /// real-time reads and parameter publishes find an entry by comparing the key's MAC.
        /// </summary>
        private static Dictionary<ApiGateway, ApiGatewayRealTimeStatus> gw_list_status;
        /// <summary>
        /// History per gateway; the constructor creates it empty and GetAsync serves the value
        /// whose key MAC matches the requested one.
        /// </summary>
        private static Dictionary<ApiGateway, ApiGatewayHistoryStatus> gw_list_history;

        /// <summary>
        /// Built-in gateways used when the constructor gets no list; the chrono is the only type
        /// whose measures StatusRandomizer rewrites on each real-time read.
        /// </summary>
        private static ApiGateway giw01mr_1 = new ApiGateway()
        {
            id = "1",
            mac_address = "aabbccddeeff",
            name = "Salotto",
            group = "Test",
            subgroup = "Stanza",
            type = e_DevId.GIW01MR_CHRONO,
            number = 1,
            timezone = "Europe/Rome"
        };

        /// <summary>
        /// The controller shares its MAC with thermo_1 to thermo_3, so MAC lookups in gw_list
        /// return this entry for as long as it stays ahead of them in the list.
        /// </summary>
        private static ApiGateway gg0315_1 = new ApiGateway()
        {
            id = "2",
            mac_address = "ababcdcdefef",
            name = "Accentratore",
            group = "Test",
            subgroup = "Stanza",
            type = e_DevId.GG0315_CONTROLLER,
            number = 1,
            timezone = "Europe/Rome"
        };

        /// <summary>
        /// Thermostats are told apart by number (1 to 3), not by MAC; the controller's status
        /// carries one parameter block and one measure block per thermostat number.
        /// </summary>
        private static ApiGateway thermo_1 = new ApiGateway()
        {
            id = "3",
            mac_address = "ababcdcdefef",
            name = "Camera",
            group = "Test",
            subgroup = "Stanza",
            type = e_DevId.DTD_THERMO,
            number = 1,
            timezone = "Europe/Rome"
        };

        private static ApiGateway thermo_2 = new ApiGateway()
        {
            id = "4",
            mac_address = "ababcdcdefef",
            name = "Mansarda",
            group = "Test",
            subgroup = "Stanza",
            type = e_DevId.DTD_THERMO,
            number = 2,
            timezone = "Europe/Rome"
        };

        private static ApiGateway thermo_3 = new ApiGateway()
        {
            id = "5",
            mac_address = "ababcdcdefef",
            name = "Garage",
            group = "Test",
            subgroup = "Stanza",
            type = e_DevId.DTD_THERMO,
            number = 3,
            timezone = "Europe/Rome"
        };

        /// <summary>
        /// The switch and both relays share one MAC; only the switch gets a status entry, which
        /// holds the relay parameters under GS001M_RELE keyed by relay number.
        /// </summary>
        private static ApiGateway switch_1 = new ApiGateway()
        {
            id = "6",
            mac_address = "ffeeddccbbaa",
            name = "Switch",
            group = "Test",
            subgroup = "Soggiorno",
            type = e_DevId.GS001M_SWITCH,
            number = 1,
            timezone = "Europe/Rome"
        };

        private static ApiGateway rele_1 = new ApiGateway()
        {
            id = "7",
            mac_address = "ffeeddccbbaa",
            name = "Relè 1",
            group = "Test",
            subgroup = "Soggiorno",
            type = e_DevId.GS001M_RELE,
            number = 1,
            timezone = "Europe/Rome"
        };

        private static ApiGateway rele_2 = new ApiGateway()
        {
            id = "8",
            mac_address = "ffeeddccbbaa",
            name = "Relè 2",
            group = "Test",
            subgroup = "Soggiorno",
            type = e_DevId.GS001M_RELE,
            number = 2,
            timezone = "Europe/Rome"
        };

        /// <summary>
        /// GDMBX1R status gets parameters only; StatusBuilder assigns it no measures.
        /// </summary>
        private static ApiGateway beagle_1 = new ApiGateway()
        {
            id = "9",
            mac_address = "001122334455",
            name = "Rilevatore",
            group = "Test",
            subgroup = "Cucina",
            type = e_DevId.GDMBX1R,
            number = 1,
            timezone = "Europe/Rome"
        };
        #endregion

        /// <summary>
        /// Resets all static state; a caller-supplied list is used by reference, so PostAsync edits
        /// also change the caller's list, otherwise the nine built-in gateways are added in a fixed
        /// order.
        /// </summary>
        public RequestProviderRandom(List<ApiGateway> gws = null)
        {
            _RealRP = new RequestProvider();

            if (gws != null)
                gw_list = gws;
            else
            {
                // The controller is added before its thermostats, which is what makes lookups by
                // the shared MAC hit the controller.
                gw_list = new List<ApiGateway>();
                gw_list.Add(giw01mr_1);
                gw_list.Add(gg0315_1);

                gw_list.Add(thermo_1);
                gw_list.Add(thermo_2);
                gw_list.Add(thermo_3);

                gw_list.Add(switch_1);
                gw_list.Add(rele_1);
                gw_list.Add(rele_2);

                gw_list.Add(beagle_1);
            }

            // Status entries are built only after gw_list is complete, because StatusBuilder scans
            // gw_list for the relays and thermostats that belong to a switch or controller.
            gw_list_status = new Dictionary<ApiGateway, ApiGatewayRealTimeStatus>();
            gw_list_history = new Dictionary<ApiGateway, ApiGatewayHistoryStatus>();
            foreach (ApiGateway gw in gw_list)
            {
                try
                {
                    // Only these four types own a status; relays and thermostats appear inside
                    // their switch's or controller's status. A duplicate relay or thermostat
                    // DevNum, or a gateway already present as a key, makes Add throw; the error is
                    // logged and that gateway is left without status.
                    if (gw.DevId == e_DevId.GIW01MR_CHRONO || gw.DevId == e_DevId.GS001M_SWITCH || gw.DevId == e_DevId.GG0315_CONTROLLER || gw.DevId == e_DevId.GDMBX1R)
                        gw_list_status.Add(gw, StatusBuilder(gw.DevId, gw.DevNum));
                }
                catch(Exception ex) 
                { 
                    Logger.E(ex, "CSTR error"); 
                }
            }
        }

        /// <summary>
        /// Answers by TResult: the three forwarded types go to the real provider unchanged; for the
        /// others JSON text is built from the in-memory store, logged, and deserialized on a
        /// thread-pool thread into TResult. A TResult matching no branch reaches deserialization
        /// with serialized still empty.
        /// </summary>
        public async Task<TResult> GetAsync<TResult>(string uri, string token = "", bool toApiException = true, bool log = true)
        {
            // These result types skip the simulation entirely, including delay and logging, and
            // reach the real service.
            if (typeof(TResult) == typeof(ApiAccount) || typeof(TResult) == typeof(ApiGuestInviteList) || typeof(TResult) == typeof(ApiPublicIP))
                return await _RealRP.GetAsync<TResult>(uri, token, toApiException, log);

            string serialized = "";
            if(DELAY)
                await Task.Delay(new Random().Next(DELAY_MIN, DELAY_MAX));
            if (NO_CONNECTION && new Random().Next(1, 10) == 0)
                 throw new ApiException(HttpStatusCode.RequestTimeout, "Unable to resolve host \"app.cloud-service.example\": No address associated with hostname");

            // The live list is wrapped, so gateways added, edited or deleted through PostAsync
            // show up in the next list read.
            if (typeof(TResult) == typeof(ApiGatewayList))
            {
                ApiGatewayList gwslist = new ApiGatewayList { list = gw_list };
                serialized = Utility.SerializeObject(gwslist);
            }
            else if (typeof(TResult) == typeof(ApiGateway) && uri.Contains(ApiConstants.API_THERMO_GET))
            {
                // The text after API_THERMO_GET starts with the 12-character MAC, e.g.
                // '…<marker>aabbccddeeff?x' yields 'aabbccddeeff'; fewer than 12 remaining
                // characters make Substring throw ArgumentOutOfRangeException.
                string request = uri.Substring(uri.IndexOf(ApiConstants.API_THERMO_GET)).Replace(ApiConstants.API_THERMO_GET, "");
                string mac_address = request.Substring(0, 12);
                // With the default list, the controller's MAC resolves to the controller rather
                // than a thermostat while it precedes them in gw_list.
                ApiGateway gw = gw_list.FirstOrDefault(gw => gw.mac_address == mac_address);

                if (gw != null)
                {
                    serialized = Utility.SerializeObject(gw);
                }
                else
                    throw new ApiException(HttpStatusCode.RequestTimeout, "Get device failed");
            }
            else if (typeof(TResult) == typeof(ApiGatewayRealTimeStatus))
            {
                // The URI must contain API_THERMO_RT_STATUS: otherwise IndexOf returns -1 and
                // Substring throws ArgumentOutOfRangeException.
                string request = uri.Substring(uri.IndexOf(ApiConstants.API_THERMO_RT_STATUS)).Replace(ApiConstants.API_THERMO_RT_STATUS, "");
                string mac_address = request.Substring(0, 12);
                // A chrono's measures are re-randomized before serializing; the out value stays
                // null when no status key has this MAC, and the check below turns that into an
                // ApiException.
                RandomizeRealTime(mac_address, out serialized);

                if (string.IsNullOrEmpty(serialized))
                    throw new ApiException(HttpStatusCode.RequestTimeout, "Real time status failed");
            }
            else if (typeof(TResult) == typeof(ApiGatewayHistoryStatus))
            {
                // Same MAC extraction as the real-time branch, with the same requirement that the
                // marker be present in the URI.
                string request = uri.Substring(uri.IndexOf(ApiConstants.API_THERMO_HISTORY_STATUS)).Replace(ApiConstants.API_THERMO_HISTORY_STATUS, "");
                string mac_address = request.Substring(0, 12);

                // The first key with this MAC wins; with no match serialized stays empty and the
                // request fails below.
                foreach (var gw in gw_list_history)
                {
                    if (gw.Key.mac_address == mac_address)
                    {
                        serialized = Utility.SerializeObject(gw.Value);
                        break;
                    }
                }

                if (string.IsNullOrEmpty(serialized))
                    throw new ApiException(HttpStatusCode.RequestTimeout, "History status failed");
            }
            else if(typeof(TResult) == typeof(ApiGuestInviteList))
            {
                ApiGuestInviteList inviteList = new() { invites = new List<ApiGuestInvite>() };
                serialized = Utility.SerializeObject(inviteList);
            }

            // Logs the JSON under the calling method's name together with the URI.
            RANDOM_REQ_PROV(serialized, uri);
            return await Task.Run(() => Utility.DeserializeObject<TResult>(serialized)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the stored status object itself for the first key with this MAC, after
        /// StatusRandomizer has updated it in place when the key is a chrono, and hands out its
        /// JSON; both results are null when nothing matches.
        /// </summary>
        public ApiGatewayRealTimeStatus RandomizeRealTime(string mac_address, out string serialized) 
        {
            foreach (var gw in gw_list_status)
            {
                if (gw.Key.mac_address == mac_address)
                {
                    if(gw.Key.DevId == e_DevId.GIW01MR_CHRONO)
                        StatusRandomizer(gw.Value);
                    serialized = Utility.SerializeObject(gw.Value);
                    return gw.Value;
                }
            }

            serialized = null;
            return null;
        }

        /// <summary>
        /// Mutates the in-memory store according to the runtime type of data: an ApiGateway is
        /// added, replaced or removed in gw_list depending on which marker the URI contains, and
        /// ApiGatewayParameters are decoded into the matching real-time status. The JSON reply is
        /// then deserialized into TResult as in GetAsync.
        /// </summary>
        public async Task<TResult> PostAsync<TResult>(string uri, TResult data, string token = "", bool toApiException = true, bool log = true)
        {
            // Forwarding differs from GetAsync here: ApiGuestInvite rather than ApiGuestInviteList
            // goes to the real provider.
            if (typeof(TResult) == typeof(ApiAccount) || typeof(TResult) == typeof(ApiPublicIP) || typeof(TResult) == typeof(ApiGuestInvite))
                return await _RealRP.PostAsync<TResult>(uri, data, token, toApiException, log);

            string serialized = "";
            if (DELAY)
                await Task.Delay(new Random().Next(DELAY_MIN, DELAY_MAX));

            if (NO_CONNECTION && new Random().Next(1, 10) == 0)
                throw new ApiException(HttpStatusCode.RequestTimeout, "Unable to resolve host \"app.cloud-service.example\": No address associated with hostname");

            // The branch depends on the runtime type of data, not on TResult; data of any other
            // type, or an ApiGateway whose URI carries none of the markers, leaves serialized
            // empty.
            ApiGateway apiGw = data as ApiGateway;
            if (apiGw != null)
            {
                // Add rejects any MAC already in gw_list, so a further device behind a shared MAC,
                // such as another thermostat under the controller's MAC, cannot be added this way.
                if (uri.Contains(ApiConstants.API_THERMO_ADD))
                {
                    ApiGateway gw = gw_list.FirstOrDefault(gw => gw.mac_address == apiGw.mac_address);
                    if(gw != null)
                        throw new ApiException(HttpStatusCode.RequestTimeout, "403 This mac address already exists and is associated to the user");

                    gw_list.Add(apiGw);
                    serialized = Utility.SerializeObject(apiGw);
                }
                else if (uri.Contains(ApiConstants.API_THERMO_EDIT))
                {
                    // Edit removes the old entry and appends the posted object, so the edited
                    // gateway moves to the end of gw_list; after editing the controller, lookups
                    // by its MAC find thermo_1 first.
                    ApiGateway gw = gw_list.FirstOrDefault(gw => gw.mac_address == apiGw.mac_address);
                    if (gw != null)
                    {
                        gw_list.Remove(gw);
                        gw_list.Add(apiGw);
                        serialized = Utility.SerializeObject(apiGw);
                    }
                    else
                        throw new ApiException(HttpStatusCode.RequestTimeout, "Edit device failed");
                }
                else if (uri.Contains(ApiConstants.API_THERMO_DELETE) || uri.Contains(ApiConstants.API_THERMO_DISASSOC))
                {
                    // Delete and disassociate behave the same: only the first entry with the MAC
                    // is removed, and the stored object that was removed, not the posted one, is
                    // returned.
                    ApiGateway gw = gw_list.FirstOrDefault(gw => gw.mac_address == apiGw.mac_address);
                    if (gw != null)
                    {
                        gw_list.Remove(gw);
                        serialized = Utility.SerializeObject(gw);
                    }
                    else
                        throw new ApiException(HttpStatusCode.RequestTimeout, "Delete - remove device failed");
                }
            }
            else if (data as ApiGatewayParameters != null)
            {
                ApiGatewayParameters p = data as ApiGatewayParameters;

                // Every status key with the posted MAC gets the parameters applied and writes the
                // same success reply; an exception thrown by PublishParamsApply propagates to the
                // caller.
                foreach (var gw in gw_list_status)
                {
                    if (gw.Key.mac_address == p.mac_address)
                    {
                        PublishParamsApply(p, gw.Value);

                        ApiGatewayParameters res = new ApiGatewayParameters
                        {
                            result = ApiConstants.API_RES_SUCCESS,                            
                        };
                        serialized = Utility.SerializeObject(res);
                    }
                }

                // No status key with that MAC means no reply, so the publish fails.
                if (string.IsNullOrEmpty(serialized))
                    throw new ApiException(HttpStatusCode.RequestTimeout, "Publish failed");
            }

            RANDOM_REQ_PROV(serialized, uri);
            return await Task.Run(() => Utility.DeserializeObject<TResult>(serialized)).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts with a separate ingress type are not simulated and go straight to the real
        /// provider.
        /// </summary>
        public Task<TResult> PostAsync<TResult, TIngress>(string uri, TIngress data, string token = "", bool toApiException = true, bool log = true)        
            => _RealRP.PostAsync<TResult, TIngress>(uri, data, token, toApiException, log);

        /// <summary>
        /// Raw string posts are likewise forwarded unchanged, media type included.
        /// </summary>
        public Task<string> PostAsyncToString<TIngress>(string uri, TIngress data, string token = "", string mediaType = "application/json", bool toApiException = true, bool log = true)
            => _RealRP.PostAsyncToString(uri, data, token, mediaType, toApiException, log);

        /// <summary>
        /// Builds a real-time status as nested dictionaries: device type, then device number, then
        /// control id, then string value. A chrono gets its own parameters and measures; a switch
        /// gets its parameters plus one relay block per relay; a controller gets its parameters,
        /// one thermostat parameter block per thermostat, and thermostat measures; GDMBX1R gets
        /// parameters only. No dictionary is assigned here for any other type.
        /// </summary>
        private static ApiGatewayRealTimeStatus StatusBuilder(e_DevId devId, byte devNum)
        {
            ApiGatewayRealTimeStatus res = new ApiGatewayRealTimeStatus();

            if (devId == e_DevId.GIW01MR_CHRONO)
            {
                res.parameters = new Dictionary<e_DevId, Dictionary<byte, Dictionary<e_ControlId, string>>>();
                res.parameters.Add(e_DevId.GIW01MR_CHRONO, new Dictionary<byte, Dictionary<e_ControlId, string>>());
                res.parameters[e_DevId.GIW01MR_CHRONO].Add(devNum, GenerateParameters(e_DevId.GIW01MR_CHRONO));
            }
            else if (devId == e_DevId.GS001M_SWITCH)
            {
                res.parameters = new Dictionary<e_DevId, Dictionary<byte, Dictionary<e_ControlId, string>>>();
                res.parameters.Add(e_DevId.GS001M_SWITCH, new Dictionary<byte, Dictionary<e_ControlId, string>>());
                res.parameters.Add(e_DevId.GS001M_RELE, new Dictionary<byte, Dictionary<e_ControlId, string>>());
                res.parameters[e_DevId.GS001M_SWITCH].Add(devNum, GenerateParameters(e_DevId.GS001M_SWITCH));

                // Relays are taken from the whole gw_list, not only those sharing the switch's
                // MAC, and keyed by DevNum; two relays with the same number make Add throw.
                foreach(var g in gw_list) 
                    if(g.DevId == e_DevId.GS001M_RELE)
                        res.parameters[e_DevId.GS001M_RELE].Add(g.DevNum, GenerateParameters(e_DevId.GS001M_RELE));
            }
            else if (devId == e_DevId.GG0315_CONTROLLER)
            {
                res.parameters = new Dictionary<e_DevId, Dictionary<byte, Dictionary<e_ControlId, string>>>();
                res.parameters.Add(e_DevId.GG0315_CONTROLLER, new Dictionary<byte, Dictionary<e_ControlId, string>>());
                res.parameters.Add(e_DevId.DTD_THERMO, new Dictionary<byte, Dictionary<e_ControlId, string>>());
                res.parameters[e_DevId.GG0315_CONTROLLER].Add(devNum, GenerateParameters(e_DevId.GG0315_CONTROLLER));
                
                // Every thermostat in gw_list joins this controller's status, keyed by its DevNum.
                foreach (var g in gw_list)
                    if (g.DevId == e_DevId.DTD_THERMO)
                        res.parameters[e_DevId.DTD_THERMO].Add(g.DevNum, GenerateParameters(e_DevId.DTD_THERMO));
            }
            else if (devId == e_DevId.GDMBX1R)
            {
                res.parameters = new Dictionary<e_DevId, Dictionary<byte, Dictionary<e_ControlId, string>>>();
                res.parameters.Add(e_DevId.GDMBX1R, new Dictionary<byte, Dictionary<e_ControlId, string>>());
                res.parameters[e_DevId.GDMBX1R].Add(devNum, GenerateParameters(e_DevId.GDMBX1R));
            }

            if (devId == e_DevId.GIW01MR_CHRONO)
            {
                res.measures = new Dictionary<e_DevId, Dictionary<byte, Dictionary<e_ControlId, string>>>();
                res.measures.Add(e_DevId.GIW01MR_CHRONO, new Dictionary<byte, Dictionary<e_ControlId, string>>());
                res.measures[e_DevId.GIW01MR_CHRONO].Add(devNum, GenerateMisures(e_DevId.GIW01MR_CHRONO));
            }
            else if (devId == e_DevId.GG0315_CONTROLLER)
            {
                // Only thermostat measures are generated for a controller; it gets no measure
                // block of its own.
                res.measures = new Dictionary<e_DevId, Dictionary<byte, Dictionary<e_ControlId, string>>>();
                res.measures.Add(e_DevId.DTD_THERMO, new Dictionary<byte, Dictionary<e_ControlId, string>>());

                foreach (var g in gw_list)
                    if (g.DevId == e_DevId.DTD_THERMO)
                        res.measures[e_DevId.DTD_THERMO].Add(g.DevNum, GenerateMisures(e_DevId.DTD_THERMO));
            }

            return res;
        }

        /// <summary>
        /// Updates a status in place for each measures key: for each device number it nudges the
        /// room temperature with GenerateTemperature, recomputes the current setpoint from the
        /// status parameters at the current UTC time, and rewrites timestamp, temperature, setpoint
        /// and flags as strings.
        /// </summary>
        private static void StatusRandomizer(ApiGatewayRealTimeStatus s) 
        {
            if(s.measures != null && s.measures.Count > 0)
            {
                foreach(var k in s.measures.Keys)
                {
                    // The typed views are rebuilt from the status on each pass over the measures
                    // keys.
                    Dictionary<byte, ThermoMeasures> meaGiw = s.ToGIWMeasures();
                    Dictionary<byte, ThermoParameters> parGiw = s.ToGIWParameters();

                    if (meaGiw != null && meaGiw.Count > 0)
                    {
                        foreach (byte dev_num in meaGiw.Keys)
                        {
                            // Throws KeyNotFoundException when the parameters lack a device number
                            // that the measures contain.
                            bool isSummer = parGiw[dev_num].SummerWinterMode == e_SummerWinterMode.Summer;
                            uint t = Utility.DateTimeToSNTP(DateTime.UtcNow);

                            short env = GenerateTemperature(meaGiw[dev_num].TempEnv);

                            // The setpoint derived here from measures, parameters and time is both
                            // stored and used for the on decision below.
                            short sp_set = ApiUtility.GetCurrentThermostatSetpoint(meaGiw[dev_num], parGiw[dev_num], DateTime.UtcNow);
                            // The output is on only with a positive setpoint on the demand side of
                            // the room temperature: winter setpoint 200 over 190 gives 1, summer
                            // setpoint 240 under 250 gives 1, winter setpoint 180 under 190 gives
                            // 0.
                            int on = sp_set > 0 && ((isSummer && sp_set < env) || (!isSummer && sp_set > env)) ? 1 : 0;

                            // Flags hold the on bit plus 0x5000, e.g. on = 1 gives 0x5001, stored
                            // as the decimal string 20481.
                            ushort flags = (ushort)on;
                            flags += 0x5000;

                            // These writes go into the dictionaries StatusBuilder created, so they
                            // persist for later reads of the same gateway.
                            s.measures[k][dev_num][e_ControlId.Timestamp] = Convert.ToString(t);
                            s.measures[k][dev_num][e_ControlId.Temperature] = Convert.ToString(env);
                            s.measures[k][dev_num][e_ControlId.SetPointCurrent] = Convert.ToString(sp_set);
                            s.measures[k][dev_num][e_ControlId.Flags] = Convert.ToString(flags);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decodes a base64 parameter packet into status.parameters. Byte 0 is the device type and
        /// byte 1 the device number, bytes 2 to 5 are skipped, and from byte 6 records follow as a
        /// one-byte control id and its payload: two bytes read with BitConverter in host byte
        /// order, or 168 schedule bytes stored again as base64.
        /// </summary>
        private static void PublishParamsApply(ApiGatewayParameters p, ApiGatewayRealTimeStatus status)
        {
            byte[] encode = Convert.FromBase64String(p.data);
            // Packets of 10 bytes or fewer are ignored and leave the status unchanged.
            if (encode.Length <= 10)
                return;

            e_DevId e_DevId = (e_DevId)encode[0];
            byte devNum = encode[1];

            // E.g. on a little-endian host, 12 bytes [type, num, 4 skipped, SetpointManual id,
            // 0xC8, 0x00, OnOff id, 0x01, 0x00] store "200" then "1" and the loop stops at i = 12;
            // a lone trailing byte is never read because the loop stops at Length - 1.
            int i = 6;
            while (i < encode.Length - 1)
            {
                byte id = encode[i];
                // A zero id, like an id matching no known control, stops parsing at once; values
                // stored before it are kept.
                if (id == 0)
                {
                    RANDOM_REQ_PROV("id non valido=" + id, encode);
                    return;
                }

                // Each id is compared with the control id for the packet's device type and the
                // value goes to the API key of the same parameter; a device type or number absent
                // from the status makes the indexer throw KeyNotFoundException.
                if (id == DataStructs.GetControlsId(e_DevId, nameof(e_Parameters.OnOff)))
                {
                    status.parameters[e_DevId][devNum][DataStructs.GetApiId(e_DevId, nameof(e_Parameters.OnOff))] = BitConverter.ToUInt16(encode, i + 1).ToString();
                    i += 3;
                }
                else if (id == DataStructs.GetControlsId(e_DevId, nameof(e_Parameters.Functioning)))
                {
                    status.parameters[e_DevId][devNum][DataStructs.GetApiId(e_DevId, nameof(e_Parameters.Functioning))] = BitConverter.ToUInt16(encode, i + 1).ToString();
                    i += 3;
                }
                else if (id == DataStructs.GetControlsId(e_DevId, nameof(e_Parameters.SummerWinter)))
                {
                    status.parameters[e_DevId][devNum][DataStructs.GetApiId(e_DevId, nameof(e_Parameters.SummerWinter))] = BitConverter.ToUInt16(encode, i + 1).ToString();
                    i += 3;
                }
                else if (id == DataStructs.GetControlsId(e_DevId, nameof(e_Parameters.BoostCountdownMinutes)))
                {
                    status.parameters[e_DevId][devNum][DataStructs.GetApiId(e_DevId, nameof(e_Parameters.BoostCountdownMinutes))] = BitConverter.ToUInt16(encode, i + 1).ToString();
                    i += 3;
                }
                else if (id == DataStructs.GetControlsId(e_DevId, nameof(e_Parameters.SetpointManual)))
                {
                    // Setpoints are read as signed Int16, the remaining two-byte values as UInt16.
                    status.parameters[e_DevId][devNum][DataStructs.GetApiId(e_DevId, nameof(e_Parameters.SetpointManual))] = BitConverter.ToInt16(encode, i + 1).ToString();
                    i += 3;
                }
                else if (id == DataStructs.GetControlsId(e_DevId, nameof(e_Parameters.ScheduleWeekWinter)))
                {
                    // Schedules take the 168 bytes after the id; Array.Copy throws
                    // ArgumentException if fewer remain, and i skips the id plus the payload.
                    byte[] tmp = new byte[168];
                    Array.Copy(encode, i + 1, tmp, 0, 168);
                    status.parameters[e_DevId][devNum][DataStructs.GetApiId(e_DevId, nameof(e_Parameters.ScheduleWeekWinter))] = Convert.ToBase64String(tmp);
                    i += (168 + 1);
                }
                else if (id == DataStructs.GetControlsId(e_DevId, nameof(e_Parameters.ScheduleWeekSummer)))
                {
                    byte[] tmp = new byte[168];
                    Array.Copy(encode, i + 1, tmp, 0, 168);
                    status.parameters[e_DevId][devNum][DataStructs.GetApiId(e_DevId, nameof(e_Parameters.ScheduleWeekSummer))] = Convert.ToBase64String(tmp);
                    i += (168 + 1);
                }
                else if (id == DataStructs.GetControlsId(e_DevId, nameof(e_Parameters.SetpointWarmRedux)))
                {
                    status.parameters[e_DevId][devNum][DataStructs.GetApiId(e_DevId, nameof(e_Parameters.SetpointWarmRedux))] = BitConverter.ToInt16(encode, i + 1).ToString();
                    i += 3;
                }
                else if (id == DataStructs.GetControlsId(e_DevId, nameof(e_Parameters.SetpointWarmComfort)))
                {
                    status.parameters[e_DevId][devNum][DataStructs.GetApiId(e_DevId, nameof(e_Parameters.SetpointWarmComfort))] = BitConverter.ToInt16(encode, i + 1).ToString();
                    i += 3;
                }
                else if (id == DataStructs.GetControlsId(e_DevId, nameof(e_Parameters.SetpointCoolRedux)))
                {
                    status.parameters[e_DevId][devNum][DataStructs.GetApiId(e_DevId, nameof(e_Parameters.SetpointCoolRedux))] = BitConverter.ToInt16(encode, i + 1).ToString();
                    i += 3;
                }
                else if (id == DataStructs.GetControlsId(e_DevId, nameof(e_Parameters.SetpointCoolComfort)))
                {
                    status.parameters[e_DevId][devNum][DataStructs.GetApiId(e_DevId, nameof(e_Parameters.SetpointCoolComfort))] = BitConverter.ToInt16(encode, i + 1).ToString();
                    i += 3;
                }
                else if (id == DataStructs.GetControlsId(e_DevId, nameof(e_Parameters.Language)))
                {
                    status.parameters[e_DevId][devNum][DataStructs.GetApiId(e_DevId, nameof(e_Parameters.Language))] = BitConverter.ToUInt16(encode, i + 1).ToString();
                    i += 3;
                }
                else if (id == DataStructs.GetControlsId(e_DevId, nameof(e_Parameters.Status)))
                {
                    status.parameters[e_DevId][devNum][DataStructs.GetApiId(e_DevId, nameof(e_Parameters.Status))] = BitConverter.ToUInt16(encode, i + 1).ToString();
                    i += 3;
                }
                else if (id == DataStructs.GetControlsId(e_DevId, nameof(e_Parameters.Schedule)))
                {
                    byte[] tmp = new byte[168];
                    Array.Copy(encode, i + 1, tmp, 0, 168);
                    status.parameters[e_DevId][devNum][DataStructs.GetApiId(e_DevId, nameof(e_Parameters.Schedule))] = Convert.ToBase64String(tmp);
                    i += (168 + 1);
                }
                else if (id == DataStructs.GetControlsId(e_DevId, nameof(e_Parameters.LastCommandIdParam)))
                { 
                    status.parameters[e_DevId][devNum][DataStructs.GetApiId(e_DevId, nameof(e_Parameters.LastCommandIdParam))] = BitConverter.ToUInt16(encode, i + 1).ToString();
                    i += 3;
                }

                else
                {
                    RANDOM_REQ_PROV("id non valido=" + id, encode);
                    return;
                }
            }
        }
        
        /// <summary>
        /// Returns null for any type but the chrono; for a chrono the measures are keyed by the
        /// device type's byte value, then the device number, with an empty inner map.
        /// </summary>
        private static ApiGatewayHistoryStatus HistoryBuilder(e_DevId devId, byte devNum)
        {
            if (devId != e_DevId.GIW01MR_CHRONO)
                return null;

            Dictionary<byte, Dictionary<uint, Dictionary<uint, ushort>>> dev = new Dictionary<byte, Dictionary<uint, Dictionary<uint, ushort>>>()
            {
                { devNum, new Dictionary<uint, Dictionary<uint, ushort>>() },
            };

            ApiGatewayHistoryStatus status = new ApiGatewayHistoryStatus
            {
                measures = new Dictionary<byte, Dictionary<byte, Dictionary<uint, Dictionary<uint, ushort>>>>()
                {
                    { (byte)devId, dev }
                }
            };

            return status;
        }

        /// <summary>
        /// Starting room temperature drawn from 180 to 239, since the upper bound of Random.Next is
        /// exclusive.
        /// </summary>
        private static short GenerateTemperature()
        {
            Random r1 = new Random();
            return (short)r1.Next(180, 240);
        }

        /// <summary>
        /// Random-walk step: three calls in four return temp unchanged; otherwise it moves by 1 or
        /// 2, always down at 250 or above, always up at 180 or below, and either way with equal
        /// odds in between, e.g. 250 becomes 248 or 249 and 175 becomes 176 or 177.
        /// </summary>
        private static short GenerateTemperature(short temp)
        {
            Random r1 = new Random();
            int gen = r1.Next(1, 5);
            if (gen == 1)
            {
                bool up = temp >= 250 || (temp > 180 && r1.Next(0, 2) == 1) ? false : true;
                return up ? temp += ((short)r1.Next(1, 3)) : temp -= ((short)r1.Next(1, 3));
            }
            else
                return temp;
        }

        /// <summary>
        /// Initial measures for a chrono or a thermostat, with a random room temperature and fixed
        /// setpoint and flags; any other type gets an empty map.
        /// </summary>
        private static Dictionary<e_ControlId, string> GenerateMisures (e_DevId devId)
        {
            Dictionary<e_ControlId, string> vals = new Dictionary<e_ControlId, string>();
            if (devId == e_DevId.GIW01MR_CHRONO)
            {
                short env = GenerateTemperature();

                vals.Add(e_ControlId.Timestamp, Utility.DateTimeToSNTP(DateTime.UtcNow).ToString());    // timestamp utc in sec
                vals.Add(e_ControlId.Temperature, Convert.ToString(env));                               // temperatura ambiente
                vals.Add(e_ControlId.SetPointCurrent, Convert.ToString(182));                           // temperatura target
                vals.Add(e_ControlId.Flags, Convert.ToString(0));                                       // io, 0 non acceso, 1 acceso totale
            }    
            else if (devId == e_DevId.DTD_THERMO)
            {
                short env = GenerateTemperature();

                vals.Add(e_ControlId.Timestamp, Utility.DateTimeToSNTP(DateTime.UtcNow).ToString());        // timestamp utc in sec
                vals.Add(e_ControlId.GG_SetPointCurrent, Convert.ToString(182));                            // temperatura target
                vals.Add(e_ControlId.GG_Temperature, Convert.ToString(env));                                // temperatura ambiente
                vals.Add(e_ControlId.GG_Flags, Convert.ToString(0));                                        // io, 0 non acceso, 1 acceso totale
                vals.Add(e_ControlId.GG_RSSI_LQI, Convert.ToString(-14));                                   // radio
                vals.Add(e_ControlId.GG_OutProporzionale, Convert.ToString(250));
            }

            return vals;
        }
        
        /// <summary>
        /// Default parameters per device type, all values as strings; unlisted types get an empty
        /// map. Both 168-byte week schedules are built first even for types that do not use them,
        /// one byte per hour at index day*24 + hour.
        /// </summary>
        private static Dictionary<e_ControlId, string> GenerateParameters(e_DevId devId)
        {
            Dictionary<e_ControlId, string> vals = new Dictionary<e_ControlId, string>();
            byte[] su = new byte[168];
            byte[] wi = new byte[168];

            // Days 0 to 4: hours 0–6 and 22–23 get 0, hours 7 and 21 get 0xFF, hours 8–20 get
            // 0x55; days 5 and 6 get 0x55 in every hour. E.g. day 2, hour 10 is index 58 and holds
            // 0x55.
            for (int d = 0; d < 7; d++)
            {
                for (int h = 0; h < 24; h++)
                {
                    if (d < 5)
                    {
                        if (h < 7 || h > 21)      // R 7-21
                        {
                            su[d * 24 + h] = 0;
                            wi[d * 24 + h] = 0;
                        }
                        else if (h == 7 || h == 21)        // S
                        {
                            su[d * 24 + h] = 0xFF;
                            wi[d * 24 + h] = 0xFF;
                        }
                        else                            // C
                        {
                            su[d * 24 + h] = 0x55;
                            wi[d * 24 + h] = 0x55;
                        }
                    }
                    else                                // week end c pieno
                    {
                        su[d * 24 + h] = 0x55;
                        wi[d * 24 + h] = 0x55;
                    }
                }
            }

            // The chrono uses the plain control ids, controller and thermostats the GG_ ids,
            // switch and relays the SW_ ids and GDMBX1R the Beagle_ ids, so a value is found only
            // under its own type's id family.
            if (devId == e_DevId.GIW01MR_CHRONO)
            {
                vals.Add(e_ControlId.Timestamp, Utility.DateTimeToSNTP(DateTime.UtcNow).ToString());
                vals.Add(e_ControlId.Timezone, Convert.ToString(3600));
                vals.Add(e_ControlId.OnOff, Convert.ToString((UInt16)1));                   // 0 off, manuale 1 (default), scheduler 2
                vals.Add(e_ControlId.Functioning, Convert.ToString((UInt16)1));             // 0 off, manuale 1 (default), scheduler 2
                vals.Add(e_ControlId.SummerWinter, Convert.ToString((UInt16)1));            // 0 summer, 1 winter
                vals.Add(e_ControlId.Boost, Convert.ToString((UInt16)0));                   // 0 no boost, 1 boost
                vals.Add(e_ControlId.SetpointManual, Convert.ToString((Int16)182));
                vals.Add(e_ControlId.ScheduleSummer, Convert.ToBase64String(su)); //base64
                vals.Add(e_ControlId.ScheduleWinter, Convert.ToBase64String(wi)); //base64
                vals.Add(e_ControlId.SetpointWarmDefrost, Convert.ToString((Int16)50));
                vals.Add(e_ControlId.SetpointWarmEconomy, Convert.ToString((Int16)160));
                vals.Add(e_ControlId.SetpointWarmComfort, Convert.ToString((Int16)200));
                vals.Add(e_ControlId.SetpointCoolEconomy, Convert.ToString((Int16)280));
                vals.Add(e_ControlId.SetpointCoolComfort, Convert.ToString((Int16)240));
                vals.Add(e_ControlId.Language, Convert.ToString((UInt16)0));                // lingua
                vals.Add(e_ControlId.ThermoFwUpdate, "1000");
                vals.Add(e_ControlId.Esp32FwUpdate, "1");
            }
            else if (devId == e_DevId.GG0315_CONTROLLER)
            {
                vals.Add(e_ControlId.Timestamp, Utility.DateTimeToSNTP(DateTime.UtcNow).ToString());
                vals.Add(e_ControlId.GG_GTimezone, Convert.ToString(3600));
                vals.Add(e_ControlId.GG_G_Esp32_FwVer, Convert.ToString(1));
                vals.Add(e_ControlId.GG_G_GG_FwVer, Convert.ToString(2));
                vals.Add(e_ControlId.GG_G_DTD_FwVer, Convert.ToString(3));
                vals.Add(e_ControlId.GG_G_DRR_FwVer, Convert.ToString(4));
                vals.Add(e_ControlId.GG_GLastCommandId, Convert.ToString((UInt16)0));       // ultimo comando        
                vals.Add(e_ControlId.GG_GActiveDTDs, Convert.ToString((UInt16)7));
                vals.Add(e_ControlId.GG_GVersionStruct, Convert.ToString((UInt16)5));
            }
            else if (devId == e_DevId.DTD_THERMO)
            {
                vals.Add(e_ControlId.Timestamp, Utility.DateTimeToSNTP(DateTime.UtcNow).ToString());           // timestamp utc in sec
                vals.Add(e_ControlId.GG_OnOff, Convert.ToString(1));                
                vals.Add(e_ControlId.GG_Functioning, Convert.ToString(6));            
                vals.Add(e_ControlId.GG_SummerWinter, Convert.ToString(1));            
                vals.Add(e_ControlId.GG_SetpointWarmDefrost, Convert.ToString(5));    
                vals.Add(e_ControlId.GG_SetpointWarmComfort, Convert.ToString(236));    
                vals.Add(e_ControlId.GG_SetpointWarmEconomy, Convert.ToString(205));    
                vals.Add(e_ControlId.GG_SetpointWarmManual, Convert.ToString(251));    
                vals.Add(e_ControlId.GG_SetpointCoolComfort, Convert.ToString(200));    
                vals.Add(e_ControlId.GG_SetpointCoolEconomy, Convert.ToString(260));    
                vals.Add(e_ControlId.GG_SetpointCoolManual, Convert.ToString(230));    

                vals.Add(e_ControlId.GG_ScheduleWinter, Convert.ToBase64String(wi));
                vals.Add(e_ControlId.GG_ScheduleSummer, Convert.ToBase64String(su));
                vals.Add(e_ControlId.GG_Boost, Convert.ToString(0));                   // 0 no boost, 1 boost
                vals.Add(e_ControlId.GG_TxInterval, Convert.ToString(10));
                vals.Add(e_ControlId.GG_Params, Convert.ToString(2));
                vals.Add(e_ControlId.GG_FwVer, Convert.ToString(1));
                vals.Add(e_ControlId.GG_LastCommandId, Convert.ToString(0));
            }
            else if (devId == e_DevId.GS001M_SWITCH)
            {
                vals.Add(e_ControlId.Timestamp, Utility.DateTimeToSNTP(DateTime.UtcNow).ToString());
                vals.Add(e_ControlId.SW_Timezone, Convert.ToString(3600));
                vals.Add(e_ControlId.SW_Esp32FwVer, "1");
                vals.Add(e_ControlId.SW_LastCommandId, Convert.ToString(0));
            }
            else if (devId == e_DevId.GS001M_RELE)
            {
                // Relay schedule: hours 0–6 and 23 get 0xaa, hours 7–22 get 0x55, identical on
                // every day.
                byte[] rele = new byte[168];                

                for (int d = 0; d < 7; d++)
                {
                    for (int h = 0; h < 24; h++)
                    {
                        if (h < 7 || h > 22)
                            rele[d * 24 + h] = 0xaa;
                        else
                            rele[d * 24 + h] = 0x55;
                    }
                }

                vals.Add(e_ControlId.Timestamp, Utility.DateTimeToSNTP(DateTime.UtcNow).ToString());
                vals.Add(e_ControlId.SW_Schedule, Convert.ToBase64String(rele));
                vals.Add(e_ControlId.SW_Status, Convert.ToString(256));
                vals.Add(e_ControlId.SW_DeviceParams, Convert.ToString(0));
            }
            else if (devId == e_DevId.GDMBX1R)
            {
                // Both six-byte arrays are stored base64-encoded.
                byte[] maca = { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF };
                byte[] macb = { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 };

                vals.Add(e_ControlId.Timestamp, Utility.DateTimeToSNTP(DateTime.UtcNow).ToString());
                vals.Add(e_ControlId.Beagle_Status, Convert.ToString(0));
                vals.Add(e_ControlId.Beagle_Params, Convert.ToString(0));
                vals.Add(e_ControlId.Beagle_Esp32FwVer, Convert.ToString(1));
                vals.Add(e_ControlId.Beagle_LastCommandId, Convert.ToString(0));
                vals.Add(e_ControlId.Beagle_GS1MacAdd, Convert.ToBase64String(maca));
                vals.Add(e_ControlId.Beagle_GS2MacAdd, Convert.ToBase64String(macb));
            }

            return vals;
        }

        /// <summary>
        /// Writes a debug line formatted as caller&lt;data&gt;: message; CallerMemberName supplies
        /// the calling member's name, and a null data prints empty angle brackets.
        /// </summary>
        private static void RANDOM_REQ_PROV(string message, object data, [CallerMemberName] string caller = "RANDOM_REQ_PROV")
        {
            Logger.D($"{caller}<{data?.ToString()}>: {message}", "RANDOM_REQ_PROV");
        }

        /// <summary>
        /// Fixed device id, number 1 and offset 7200; Timestamp is set only when SNTPProvider
        /// reports success, otherwise it keeps the value the constructor left.
        /// </summary>
        public static SwitchMainParameters RandomSwitchMainParameter()
        {
            SwitchMainParameters pr = new SwitchMainParameters();
            pr.DeviceID = e_DevId.GS001M_SWITCH;
            pr.DeviceNumber = 1;
            if (SNTPProvider.SNTPCurrentTimestampUnixSeconds(out uint t))
                pr.Timestamp = t;
            pr.TimeZoneOffset = 7200;

            return pr;
        }
        /// <summary>
        /// A null releOn or scheduleOn is replaced by a fair coin flip; supplied values are used as
        /// is and then applied through the matching On or Off setter.
        /// </summary>
        public static SwitchReleParameters RandomSwitchReleParameter(byte devnum, bool? releOn = null, bool? scheduleOn = null)
        {
            SwitchReleParameters pr = new SwitchReleParameters();
            pr.DeviceID = e_DevId.GS001M_RELE;
            pr.DeviceNumber = devnum;
            if (SNTPProvider.SNTPCurrentTimestampUnixSeconds(out uint t))
                pr.Timestamp = t;

            if (releOn == null) releOn = new Random().Next(0, 2) == 1;
            if (scheduleOn == null) scheduleOn = new Random().Next(0, 2) == 1;

            if (releOn == true) pr.SetReleOn();
            else if (releOn == false) pr.SetReleOff();
            
            if (scheduleOn == true) pr.SetScheduleOn();
            else if (scheduleOn == false) pr.SetScheduleOff();
            
            return pr;
        }

        /// <summary>
        /// Ranges, upper bounds exclusive: setpoint 180–219, room temperature 120–319, flags 0 or
        /// 1.
        /// </summary>
        public static ThermoMeasures RandomGIWMeasures()
        {
            Random r = new Random();
            ThermoMeasures meas = new ThermoMeasures();
            meas.DeviceID = (byte)e_DevId.GIW01MR_CHRONO;
            meas.DeviceNumber = 1;
            if (SNTPProvider.SNTPCurrentTimestampUnixSeconds(out uint t))
                meas.Timestamp = t;
            
            meas.SetpointCurrent = (short)r.Next(180, 220);
            meas.TempEnv = (short)r.Next(120, 320);
            meas.Flags = (ushort)r.Next(0, 2);

            return meas;
        }

        /// <summary>
        /// Each mode field is 0 or 1, every setpoint 180–219, both week schedules are 168 random
        /// bytes, boost is 0–89 minutes, and ThermostatParams is 16 zero bytes.
        /// </summary>
        public static ThermoParameters RandomGIWParameters()
        {
            Random r = new Random();
            ThermoParameters par = new ThermoParameters();
            par.DeviceID = (byte)e_DevId.GIW01MR_CHRONO;
            par.DeviceNumber = 1;

            if (SNTPProvider.SNTPCurrentTimestampUnixSeconds(out uint t))
                par.Timestamp = t;

            par.TimeZoneOffset = 7200;

            par.OnOff = (ushort)r.Next(0, 2);
            par.Functioning = (ushort)r.Next(0, 2);
            par.SummerWinter = (ushort)r.Next(0, 2);

            par.SetpointWarmDefrost = (short)r.Next(180, 220);
            par.SetpointManual = (short)r.Next(180, 220);
            par.SetpointWarmComfort = (short)r.Next(180, 220);
            par.SetpointWarmRedux = (short)r.Next(180, 220);
            par.SetpointWarmMiddle = (short)r.Next(180, 220);
            par.SetpointCoolComfort = (short)r.Next(180, 220);
            par.SetpointCoolRedux = (short)r.Next(180, 220);
            par.SetpointCoolMiddle = (short)r.Next(180, 220);

            par.ScheduleWeekSummer = new byte[168];
            r.NextBytes(par.ScheduleWeekSummer);
            par.ScheduleWeekWinter = new byte[168];
            r.NextBytes(par.ScheduleWeekWinter);

            par.BoostCountdownMinutes = (ushort)r.Next(0, 90);

            par.ThermostatParams = new byte[16];

            return par;
        }
        /// <summary>
        /// A supplied setpoint or room temperature is used as given; a null one is drawn from
        /// 180–219 or 120–319 respectively.
        /// </summary>
        public static GGDTDMeasures RandomDTDMeasures(byte dev_num, short? setpoint, short? tEnv)
        {
            Random r = new Random();
            GGDTDMeasures meas = new GGDTDMeasures();
            meas.DeviceID = (byte)e_DevId.DTD_THERMO;
            meas.DeviceNumber = dev_num;
            if (SNTPProvider.SNTPCurrentTimestampUnixSeconds(out uint t))
                meas.Timestamp = t;

            short sp = default;
            if (setpoint.HasValue) sp = setpoint.Value; else sp = (short)r.Next(180, 220);
            meas.SetpointCurrent = sp;

            short te = default;
            if (tEnv.HasValue) te = tEnv.Value; else te = (short)r.Next(120, 320);
            meas.TempEnv = te;

            return meas;
        }
        /// <summary>
        /// Controller parameters with device number 1, offset 7200 and an SNTP timestamp when one
        /// is available.
        /// </summary>
        public static GGGatewayParameters RandomGGParameter()
        {
            GGGatewayParameters pr = new GGGatewayParameters();
            pr.DeviceID = e_DevId.GG0315_CONTROLLER;
            pr.DeviceNumber = 1;
            if (SNTPProvider.SNTPCurrentTimestampUnixSeconds(out uint t))
                pr.Timestamp = t;
            pr.TimeZoneOffset = 7200;

            return pr;
        }
        /// <summary>
        /// schedule selects SetScheduleTo, otherwise SetManualTo with false, and the returned
        /// object replaces pr; summer maps to SummerWinter 0 and winter to 1. A given spManual goes
        /// to the cool manual setpoint in summer and the warm one otherwise, while null leaves both
        /// unchanged.
        /// </summary>
        public static GGDTDParameters RandomDTDParameter(byte devnum, bool schedule, bool summer, short? spManual)
        {
            GGDTDParameters pr = new GGDTDParameters();
            pr.DeviceID = (byte)e_DevId.DTD_THERMO;
            pr.DeviceNumber = devnum;
            if (SNTPProvider.SNTPCurrentTimestampUnixSeconds(out uint t))
                pr.Timestamp = t;

            if (schedule) pr = pr.SetScheduleTo(out ushort _); else pr = pr.SetManualTo(false, out ushort _, out ushort _);
            pr.SummerWinter = (ushort)(summer ? 0 : 1);

            short sp = default;
            if (spManual.HasValue)
            {
                sp = spManual.Value;
                if (summer) pr.SetpointCoolManual = sp; else pr.SetpointWarmManual = sp;
            }

            return pr;
        }
    }
}
