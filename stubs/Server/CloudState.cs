// Stand-in for the cloud service: accounts, tokens, gateways, invitations and push tokens in memory, served on both roots.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ApiService.Models;
using ApiService.Utility;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Cloud
{
    public class CloudState : IDisposable
    {
        /// <summary>A device record: the gateway or accessory, who associated it and who it is shared with.</summary>
        class Device
        {
            public ApiGateway Gw;
            public bool Galrelia;
            public string Owner;
            public HashSet<string> Guests = new HashSet<string>();
            public bool Sees(string email) => Owner == email || Guests.Contains(email);
        }

        readonly object _Lock = new object();
        readonly IHubContext<IotHub> _Hub;
        readonly byte[] _Secret = RandomNumberGenerator.GetBytes(32);
        readonly int _TokenSeconds;
        readonly Dictionary<string, ApiAccount> _Accounts = new Dictionary<string, ApiAccount>();
        readonly Dictionary<string, (string Email, string Aud)> _RefreshTokens = new Dictionary<string, (string, string)>();
        readonly Dictionary<string, string> _MelnonexTokens = new Dictionary<string, string>();
        readonly Dictionary<string, FireCMToken> _PushTokens = new Dictionary<string, FireCMToken>();
        readonly Dictionary<string, List<JObject>> _Pushes = new Dictionary<string, List<JObject>>();
        readonly List<Device> _Devices = new List<Device>();
        readonly Dictionary<string, DeviceBox> _Boxes = new Dictionary<string, DeviceBox>();
        readonly List<ApiGuestInvite> _Invites = new List<ApiGuestInvite>();
        readonly System.Threading.Timer _Sampler;
        int _NextId;

        public CloudState(IHubContext<IotHub> hub)
        {
            _Hub = hub;
            _TokenSeconds = int.TryParse(Environment.GetEnvironmentVariable("ZALRAVEL_STANDIN_TOKEN_SECONDS"), out int s) && s > 0 ? s : 3600;
            // the devices take their samples on their own
            _Sampler = new System.Threading.Timer(_ => { lock (_Lock) foreach (var kv in _Boxes) Report(kv.Key, kv.Value, false); }, null, 1000, 1000);
        }

        public void Dispose() => _Sampler.Dispose();

        //--- routes ---------------------------------------------------------------------------

        public void Map(WebApplication app, string root, bool galrelia)
        {
            if (galrelia)
            {
                Post<ApiAccount>(app, root + ApiConstants.API_ACCOUNT_LOGIN, null, (c, _, a) => Login(c, a));
                Post<ApiAccount>(app, root + ApiConstants.API_ACCOUNT_CREATE, null, (c, _, a) => CreateAccount(a));
                Post<ApiAccount>(app, root + ApiConstants.API_ACCOUNT_RECOVER, null, (c, _, a) => Recover(a));
                Post<JObject>(app, root + ApiConstants.API_ACCOUNT_REFRESH, null, (c, _, j) => Refresh((string)j?["refreshToken"]));
                Get(app, root + ApiConstants.API_ACCOUNT, true, (c, me) => Json(Public(_Accounts[me])));
                Post<ApiAccount>(app, root + ApiConstants.API_ACCOUNT_EDIT, true, (c, me, a) => EditAccount(me, a));
                Post<FireCMToken>(app, root + ApiConstants.API_PUSH_TOKEN, true, (c, me, t) => PushToken(me, t));
                Get(app, root + ApiConstants.API_PUBLIC_IP, null, (c, me) => Json(new ApiPublicIP { ip = PublicIp(c) }));
                Post<ApiGateway>(app, root + ApiConstants.API_THERMO_REGISTER, true, (c, me, gw) => Register(me, gw));
            }
            Get(app, root + ApiConstants.API_THERMO_LIST, galrelia, (c, me) => Json(new ApiGatewayList { list = _Devices.Where(d => d.Galrelia == galrelia && d.Sees(me)).Select(d => Out(d.Gw, ApiConstants.API_RES_SUCCESS)).ToList() }));
            Get(app, root + ApiConstants.API_THERMO_GET + "{mac}/{devId?}/{devNum?}", galrelia, (c, me) => GetGateway(c, me, galrelia));
            Post<ApiGateway>(app, root + ApiConstants.API_THERMO_ADD, galrelia, (c, me, gw) => AddGateway(me, galrelia, gw));
            Post<ApiGateway>(app, root + ApiConstants.API_THERMO_EDIT, galrelia, (c, me, gw) => EditGateway(me, galrelia, gw));
            Post<ApiGateway>(app, root + ApiConstants.API_THERMO_DELETE, galrelia, (c, me, gw) => RemoveGateway(me, galrelia, gw, ApiConstants.API_RES_DELETED));
            Post<ApiGateway>(app, root + ApiConstants.API_THERMO_DISASSOC, galrelia, (c, me, gw) => RemoveGateway(me, galrelia, gw, ApiConstants.API_RES_SUCCESS));
            Get(app, root + ApiConstants.API_THERMO_RT_STATUS + "{mac}/{devId?}/{devNum?}", galrelia, (c, me) => BoxOf(c, me, galrelia, b => Json(b.Status)));
            Get(app, root + ApiConstants.API_THERMO_HISTORY_STATUS + "{mac}/{devId?}/{devNum?}", galrelia, (c, me) => BoxOf(c, me, galrelia, b => Json(b.History)));
            Post<ApiGatewayParameters>(app, root + ApiConstants.API_THERMO_PARAMS, galrelia, (c, me, p) => PublishParams(me, galrelia, p));
            Post<ApiGuestInvite>(app, root + ApiConstants.API_GUEST_REQUEST, galrelia, (c, me, inv) => RequestGuest(me, galrelia, inv));
            Post<ApiGuestInvite>(app, root + ApiConstants.API_GUEST_RESPOND, galrelia, (c, me, inv) => RespondGuest(me, galrelia, inv));
            Get(app, root + ApiConstants.API_GUEST_LIST, galrelia, (c, me) => Json(new ApiGuestInviteList { invites = _Invites.Where(i => i.isGalrelia == galrelia && Key(i.email) == me).Select(Clone).ToList() }));
        }

        /// <summary>The push service: a phone takes the pushes held for its push token (and they are gone).</summary>
        public void MapPushes(WebApplication app, string path)
            => app.MapGet(path + "{token}", (string token) =>
            {
                lock (_Lock)
                    return Json(_Pushes.Remove(token, out var pushes) ? pushes : new List<JObject>());
            });

        /// <summary>auth: null = open, true = id token (Galrelia), false = opaque token (Melnonex).</summary>
        void Get(WebApplication app, string path, bool? auth, Func<HttpContext, string, IResult> handler)
            => app.MapGet(path, (HttpContext c) => Run(c, auth, me => handler(c, me)));

        void Post<T>(WebApplication app, string path, bool? auth, Func<HttpContext, string, T, IResult> handler)
            => app.MapPost(path, async (HttpContext c) =>
            {
                T body;
                try { body = JsonConvert.DeserializeObject<T>(await new StreamReader(c.Request.Body).ReadToEndAsync()); }
                catch (JsonException ex) { return Error(400, e_ApiExceptionType.RequestError, ex.Message); }
                if (body == null)
                    return Error(400, e_ApiExceptionType.RequestError, "Empty request");
                return Run(c, auth, me => handler(c, me, body));
            });

        IResult Run(HttpContext c, bool? auth, Func<string, IResult> handler)
        {
            lock (_Lock)
            {
                string me = null;
                if (auth == true)
                    me = EmailOfIdToken(Bearer(c));
                else if (auth == false && Bearer(c) is string t)
                    _MelnonexTokens.TryGetValue(t, out me);
                if (auth != null && me == null)
                    return Error(401, (int)e_SessionExceptionType.FireTokenExpired, nameof(e_SessionExceptionType.FireTokenExpired), "Token expired or not valid");
                return handler(me);
            }
        }

        static IResult Json(object o) => Results.Text(JsonConvert.SerializeObject(o), "application/json");

        static IResult Error(int status, e_ApiExceptionType type, string message) => Error(status, (int)type, type.ToString(), message);

        static IResult Error(int status, int ctype, string type, string message)
            => Results.Text(JsonConvert.SerializeObject(new { ctype, operationErrorCode = 0, type, message, details = (object)null }), "application/json", null, status);

        static T Clone<T>(T o) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(o));

        static string Key(string email) => email?.Trim().ToLowerInvariant();

        public static string Bearer(HttpContext c)
        {
            string h = c.Request.Headers.Authorization;
            return h != null && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h.Substring(7).Trim() : null;
        }

        //--- accounts and tokens --------------------------------------------------------------

        IResult Login(HttpContext c, ApiAccount a)
        {
            if (!_Accounts.TryGetValue(Key(a.email) ?? "", out var acc) || acc.password != a.password)
                return Error(401, e_ApiExceptionType.AccountLoginError, "Wrong user or password");
            string me = Key(acc.email);
            string aud = c.Request.Query["customer"].ToString();
            var res = Public(acc);
            res.idToken = IdToken(me, string.IsNullOrEmpty(aud) ? "galrelia" : aud);
            res.refreshToken = NewToken();
            res.token = NewToken();
            _RefreshTokens[res.refreshToken] = (me, string.IsNullOrEmpty(aud) ? "galrelia" : aud);
            _MelnonexTokens[res.token] = me;
            return Json(res);
        }

        IResult CreateAccount(ApiAccount a)
        {
            if (string.IsNullOrWhiteSpace(a.email) || string.IsNullOrEmpty(a.password))
                return Error(400, e_ApiExceptionType.AccountCreationError, "E-mail and password are required");
            if (_Accounts.ContainsKey(Key(a.email)))
                return Error(409, e_ApiExceptionType.AccountCreationError, "An account with this e-mail already exists");
            var acc = Clone(a);
            acc.email = acc.email.Trim();
            acc.idToken = acc.refreshToken = acc.token = null;
            _Accounts[Key(a.email)] = acc;
            return Json(Public(acc));
        }

        IResult Recover(ApiAccount a)
        {
            if (!_Accounts.ContainsKey(Key(a.email) ?? ""))
                return Error(404, e_ApiExceptionType.NoAccountWitThisEmail, "No account with this e-mail");
            return Json(new ApiAccount { email = a.email, result = ApiConstants.API_RES_SUCCESS });
        }

        IResult Refresh(string refreshToken)
        {
            if (refreshToken == null || !_RefreshTokens.TryGetValue(refreshToken, out var r))
                return Error(401, (int)e_SessionExceptionType.FireTokenExpired, nameof(e_SessionExceptionType.FireTokenExpired), "Refresh token not valid");
            return Results.Text(IdToken(r.Email, r.Aud), "text/plain");
        }

        IResult EditAccount(string me, ApiAccount a)
        {
            var acc = _Accounts[me];
            acc.name = a.name ?? acc.name;
            acc.phone = a.phone ?? acc.phone;
            acc.vat = a.vat ?? acc.vat;
            acc.company_name = a.company_name ?? acc.company_name;
            acc.ip_address = a.ip_address ?? acc.ip_address;
            acc.settings = a.settings ?? acc.settings;
            acc.type = a.type;
            acc.acceptances = a.acceptances;
            return Json(Public(acc));
        }

        IResult PushToken(string me, FireCMToken t)
        {
            _PushTokens[me] = Clone(t);
            t.result = ApiConstants.API_RES_SUCCESS;
            return Json(t);
        }

        static ApiAccount Public(ApiAccount acc)
        {
            var res = Clone(acc);
            res.password = null;
            res.result = ApiConstants.API_RES_SUCCESS;
            return res;
        }

        static string PublicIp(HttpContext c)
        {
            IPAddress ip = c.Connection.RemoteIpAddress;
            return (ip != null && ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip)?.ToString();
        }

        static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

        static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static byte[] FromB64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }

        /// <summary>HS256 JWT with {sub, aud, exp, iat}; lifetime ZALRAVEL_STANDIN_TOKEN_SECONDS (default 3600).</summary>
        string IdToken(string email, string aud)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string head = B64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            string body = B64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { sub = email, aud, exp = now + _TokenSeconds, iat = now })));
            return head + "." + body + "." + B64Url(HMACSHA256.HashData(_Secret, Encoding.ASCII.GetBytes(head + "." + body)));
        }

        /// <summary>The account of a well-signed, unexpired id token, else null.</summary>
        public string EmailOfIdToken(string jwt)
        {
            try
            {
                string[] p = jwt?.Split('.');
                if (p == null || p.Length != 3 || !CryptographicOperations.FixedTimeEquals(FromB64Url(p[2]), HMACSHA256.HashData(_Secret, Encoding.ASCII.GetBytes(p[0] + "." + p[1]))))
                    return null;
                JObject body = JObject.Parse(Encoding.UTF8.GetString(FromB64Url(p[1])));
                string me = (string)body["sub"];
                lock (_Lock)
                    return (long)body["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds() && me != null && _Accounts.ContainsKey(me) ? me : null;
            }
            catch (FormatException) { return null; }
            catch (JsonException) { return null; }
        }

        //--- gateways -------------------------------------------------------------------------

        static ApiGateway Out(ApiGateway gw, string result)
        {
            var res = Clone(gw);
            res.result = result;
            return res;
        }

        static string BoxKey(bool galrelia, string mac) => (galrelia ? "g:" : "m:") + mac?.ToLowerInvariant();

        Device Find(string me, bool galrelia, string mac, e_DevId? type, byte? number)
            => _Devices.FirstOrDefault(d => d.Galrelia == galrelia && d.Sees(me) && string.Equals(d.Gw.mac_address, mac, StringComparison.OrdinalIgnoreCase)
                && (type == null || d.Gw.type == type) && (number == null || d.Gw.number == number));

        IResult GetGateway(HttpContext c, string me, bool galrelia)
        {
            var r = c.Request.RouteValues;
            Device d = Find(me, galrelia, (string)r["mac"], byte.TryParse(r["devId"] as string, out byte t) ? (e_DevId)t : null, byte.TryParse(r["devNum"] as string, out byte n) ? n : null);
            return d == null ? Error(404, e_ApiExceptionType.ThermostatNotExistsForThisUSer, "Device not found") : Json(Out(d.Gw, ApiConstants.API_RES_SUCCESS));
        }

        IResult AddGateway(string me, bool galrelia, ApiGateway gw)
        {
            if (string.IsNullOrEmpty(gw.mac_address))
                return Error(400, e_ApiExceptionType.RequestError, "mac_address is required");
            if (_Devices.Any(d => d.Galrelia == galrelia && string.Equals(d.Gw.mac_address, gw.mac_address, StringComparison.OrdinalIgnoreCase) && d.Gw.type == gw.type && d.Gw.number == gw.number))
                return Error(409, e_ApiExceptionType.DeviceAlreadyLinked, "This device is already associated");
            var dev = new Device { Gw = Out(gw, null), Galrelia = galrelia, Owner = me };
            dev.Gw.id = (++_NextId).ToString();
            dev.Gw.galrelia = galrelia;
            _Devices.Add(dev);
            string key = BoxKey(galrelia, gw.mac_address);
            if (!_Boxes.TryGetValue(key, out var box))
                _Boxes[key] = box = new DeviceBox();
            box.AddDevice(gw.type, gw.number);
            Push(new[] { me }, e_IotMessageType.ApiDeviceAssociate, dev.Gw.mac_address, dev.Gw);
            return Json(Out(dev.Gw, ApiConstants.API_RES_SUCCESS));
        }

        IResult EditGateway(string me, bool galrelia, ApiGateway gw)
        {
            Device d = Find(me, galrelia, gw.mac_address, gw.type, gw.number);
            if (d == null)
                return Error(404, e_ApiExceptionType.ThermostatNotExistsForThisUSer, "Device not found");
            d.Gw.name = gw.name ?? d.Gw.name;
            d.Gw.group = gw.group ?? d.Gw.group;
            d.Gw.subgroup = gw.subgroup ?? d.Gw.subgroup;
            d.Gw.timezone = gw.timezone ?? d.Gw.timezone;
            Push(d.Guests.Append(d.Owner), e_IotMessageType.ApiDeviceEdit, d.Gw.mac_address, d.Gw);
            return Json(Out(d.Gw, ApiConstants.API_RES_SUCCESS));
        }

        /// <summary>
        /// Delete and dissociate: a guest only gives the device up; the owner removes it, and with a
        /// gateway every device behind its MAC.
        /// </summary>
        IResult RemoveGateway(string me, bool galrelia, ApiGateway gw, string result)
        {
            Device d = Find(me, galrelia, gw.mac_address, gw.type, gw.number);
            if (d == null)
                return Error(404, e_ApiExceptionType.ThermostatNotExistsForThisUSer, "Device not found");
            if (d.Owner != me)
            {
                foreach (var g in SameMac(d).Where(x => x == d || ApiUtility.ApiDeviceIsAlsoGateway(x.Gw)))
                    g.Guests.Remove(me);
                Push(new[] { me }, e_IotMessageType.ApiDeviceDelete, d.Gw.mac_address, d.Gw);
                return Json(Out(d.Gw, result));
            }
            var gone = ApiUtility.ApiDeviceIsAlsoGateway(d.Gw) ? SameMac(d).ToList() : new List<Device> { d };
            string key = BoxKey(galrelia, d.Gw.mac_address);
            foreach (var x in gone)
            {
                _Devices.Remove(x);
                _Boxes[key].RemoveDevice(x.Gw.type, x.Gw.number);
                _Invites.RemoveAll(i => i.isGalrelia == galrelia && Same(i, x.Gw));
                Push(x.Guests.Append(x.Owner), e_IotMessageType.ApiDeviceDelete, x.Gw.mac_address, x.Gw);
            }
            if (_Boxes[key].IsEmpty)
                _Boxes.Remove(key);
            return Json(Out(d.Gw, result));
        }

        IEnumerable<Device> SameMac(Device d)
            => _Devices.Where(x => x.Galrelia == d.Galrelia && string.Equals(x.Gw.mac_address, d.Gw.mac_address, StringComparison.OrdinalIgnoreCase));

        IResult Register(string me, ApiGateway gw)
        {
            Device d = Find(me, false, gw.mac_address, gw.type, gw.number);
            return d == null ? Error(404, e_ApiExceptionType.ThermostatNotExistsForThisUSer, "Device not found") : Json(Out(d.Gw, ApiConstants.API_RES_SUCCESS));
        }

        IResult BoxOf(HttpContext c, string me, bool galrelia, Func<DeviceBox, IResult> answer)
        {
            string mac = (string)c.Request.RouteValues["mac"];
            if (Find(me, galrelia, mac, null, null) == null || !_Boxes.TryGetValue(BoxKey(galrelia, mac), out var box))
                return Error(404, e_ApiExceptionType.ThermostatNotExistsForThisUSer, "Device not found");
            return answer(box);
        }

        IResult PublishParams(string me, bool galrelia, ApiGatewayParameters p)
        {
            byte[] frame;
            try { frame = Convert.FromBase64String(p.data ?? ""); }
            catch (FormatException) { return Error(400, e_ApiExceptionType.RequestError, "data is not base64"); }
            if (Find(me, galrelia, p.mac_address, null, null) == null)
                return Error(404, e_ApiExceptionType.ThermostatNotExistsForThisUSer, "Device not found");
            if (!Control(galrelia, me, p.mac_address, frame))
                return Error(400, e_ApiExceptionType.RequestError, "Control frame not valid for this device");
            return Json(new ApiGatewayParameters { mac_address = p.mac_address, result = ApiConstants.API_RES_SUCCESS });
        }

        /// <summary>Applies a control frame to the devices of a MAC the account sees (hub SendCommand and gateways/params).</summary>
        public bool Control(bool galrelia, string me, string mac, byte[] frame)
        {
            lock (_Lock)
            {
                if (Find(me, galrelia, mac, null, null) == null || !_Boxes.TryGetValue(BoxKey(galrelia, mac), out var box) || !box.ApplyControl(frame))
                    return false;
                Report(BoxKey(galrelia, mac), box, true);
                return true;
            }
        }

        /// <summary>
        /// The devices behind a Galrelia MAC report their parameters and measures over the hub to the owners
        /// and guests of that MAC, when they have taken a new sample or a control frame changed them.
        /// </summary>
        void Report(string key, DeviceBox box, bool changed)
        {
            if (!(box.Tick() | changed))
                return;
            var devices = _Devices.Where(d => d.Galrelia && BoxKey(true, d.Gw.mac_address) == key).ToList();
            if (devices.Count == 0)
                return;
            foreach (var (type, frame) in box.Frames())
                Push(devices.SelectMany(d => d.Guests.Append(d.Owner)), type, devices[0].Gw.mac_address, frame);
        }

        //--- guests ---------------------------------------------------------------------------

        static bool Same(ApiGuestInvite i, ApiGateway gw)
            => string.Equals(i.mac_address, gw.mac_address, StringComparison.OrdinalIgnoreCase) && i.type == ((byte)gw.type).ToString() && (i.number ?? "1") == gw.number.ToString();

        static IResult GuestAnswer(ApiGuestInvite inv, string error)
        {
            var res = Clone(inv);
            res.result = error == null ? ApiConstants.API_RES_SUCCESS : ApiConstants.API_RES_ERROR;
            res.error = error;
            return Json(res);
        }

        IResult RequestGuest(string me, bool galrelia, ApiGuestInvite inv)
        {
            string guest = Key(inv.email);
            byte.TryParse(inv.type, out byte t);
            Device d = Find(me, galrelia, inv.mac_address, (e_DevId)t, byte.TryParse(inv.number, out byte n) ? n : (byte)1);
            if (d == null || d.Owner != me)
                return Error(404, e_ApiExceptionType.ThermostatNotExistsForThisUSer, "Device not found");
            if (guest == null || guest == me || !_Accounts.ContainsKey(guest))
                return GuestAnswer(inv, ApiConstants.ERR_INVITE_USER_NOT_VALID);
            if (d.Guests.Contains(guest) || _Invites.Any(i => Key(i.email) == guest && i.isGalrelia == galrelia && Same(i, d.Gw)))
                return GuestAnswer(inv, ApiConstants.ERR_INVITE_DEVICE_ALREADY_SHARED);
            var invite = new ApiGuestInvite
            {
                id = Guid.NewGuid().ToString("N"), email = guest, from = _Accounts[me].email, mac_address = d.Gw.mac_address,
                type = ((byte)d.Gw.type).ToString(), number = d.Gw.number.ToString(), isGalrelia = galrelia, group = d.Gw.group, name = d.Gw.name
            };
            _Invites.Add(invite);
            Push(new[] { guest }, e_IotMessageType.ApiGuestInviteSent, invite.mac_address, invite);
            if (_PushTokens.TryGetValue(guest, out var phone) && !string.IsNullOrEmpty(phone.fcmToken))
                (_Pushes.TryGetValue(phone.fcmToken, out var pushes) ? pushes : _Pushes[phone.fcmToken] = new List<JObject>()).Add(JObject.FromObject(new
                {
                    notification = new { title = "New invitation", body = $"{invite.from} shares {invite.name} with you" },
                    data = new Dictionary<string, string> { { "fcmId", ((byte)e_NotificationId.SentInvite).ToString() } }
                }));
            return GuestAnswer(invite, null);
        }

        IResult RespondGuest(string me, bool galrelia, ApiGuestInvite answer)
        {
            ApiGuestInvite inv = _Invites.FirstOrDefault(i => i.id == answer.id && i.isGalrelia == galrelia && Key(i.email) == me);
            if (inv == null)
                return GuestAnswer(answer, ApiConstants.ERR_ACCEPT_NOT_VALID);
            _Invites.Remove(inv);
            inv.accept = answer.accept;
            Push(new[] { me }, e_IotMessageType.ApiGuestInviteAccepted, inv.mac_address, inv);
            if (!answer.accept)
                return GuestAnswer(inv, null);
            Device d = _Devices.FirstOrDefault(x => x.Galrelia == galrelia && x.Owner == Key(inv.from) && Same(inv, x.Gw));
            if (d == null)
                return GuestAnswer(inv, ApiConstants.ERR_ACCEPT_NOT_VALID);
            if (d.Sees(me))
                return GuestAnswer(inv, ApiConstants.ERR_ACCEPT_DEVICE_ALREADY_SHARED);
            // a shared accessory comes with its gateway, so that the app can show it
            var gateways = SameMac(d).Where(x => x.Owner == d.Owner && ApiUtility.ApiDeviceIsAlsoGateway(x.Gw)).ToList();
            d.Guests.Add(me);
            gateways.ForEach(g => g.Guests.Add(me));
            Push(new[] { me }, e_IotMessageType.ApiDeviceAssociate, d.Gw.mac_address, (gateways.FirstOrDefault() ?? d).Gw);
            return GuestAnswer(inv, null);
        }

        //--- hub pushes -----------------------------------------------------------------------

        /// <summary>Tells the accounts' connected apps (PushToClient), the payload in BSON (raw frames as they are) as SignalRService reads it.</summary>
        void Push(IEnumerable<string> accounts, e_IotMessageType type, string mac, object payload)
        {
            var data = new IotMessageData { Type = type, Mac = mac, Message = payload as byte[] ?? Bson(payload) };
            foreach (string a in accounts.Distinct())
                _ = _Hub.Clients.User(a).SendAsync("PushToClient", data);
        }

        static byte[] Bson(object o)
        {
            using var ms = new MemoryStream();
            using (var w = new Newtonsoft.Json.Bson.BsonDataWriter(ms))
                JsonSerializer.CreateDefault().Serialize(w, o);
            return ms.ToArray();
        }
    }
}
