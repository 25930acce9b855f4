/*
 * Sends the app's account, gateway and guest requests to two clouds through one shared request
 * provider. Galrelia calls pass through the Galrelia helper: it checks the id token and renews it
 * from the refresh token when it is no longer valid. It then makes the call with that token and
 * copies the token it used onto the answer, so the caller can keep a renewed token. Melnonex calls
 * pass their single token straight to the provider, with no check or renewal. Login, recovery,
 * account creation, refresh and public-IP calls send no token.
 */
using ApiService.Models;
using ApiService.Services;
using ApiService.Utility;
using System;
using System.Net;
using System.Threading.Tasks;

namespace ApiService
{
    /// <summary>
    /// The app's cloud client. "…Galrelia" calls go to the Galrelia cloud with the id token, renewed
    /// first when it has expired, and hand the token they used back on the answer (IdToken/idToken);
    /// the others go to the Melnonex cloud with its single token.
    /// </summary>
    public class Manager
    {
        /// <summary>
        /// The one shared client, built when the type is first used; every call made through it
        /// goes through the same request provider.
        /// </summary>
        public static Manager Instance { get; } = new Manager();

        /// <summary>
        /// Every request in this class, on either cloud, goes out through this one provider
        /// instance.
        /// </summary>
        readonly IRequestProvider _RequestProvider = new RequestProvider();

        /// <summary>
        /// Stays null until Init runs; a later Init call overwrites it.
        /// </summary>
        public string ProductCode { get; private set; }

        public void Init(string productCode)
        {
            ProductCode = productCode;
        }

        /// <summary>
        /// The path is appended to the root as it is, so it must already carry any leading
        /// separator and escaping the root does not add.
        /// </summary>
        static string G(string path) => ApiConstants.API_ROOT_GALRELIA + path;
        static string M(string path) => ApiConstants.API_ROOT_MELNONEX + path;
        /// <summary>
        /// The bytes are written as decimal numbers and mac is not escaped, e.g. Device("p/",
        /// "01A2", 3, 1) gives "p/01A2/3/1".
        /// </summary>
        static string Device(string path, string mac, byte devId, byte devNum) => $"{path}{mac}/{devId}/{devNum}";

        /// <summary>Renews the id token when needed, makes the call with it and puts it on the answer.</summary>
        async Task<T> Galrelia<T>(string idToken, string refreshToken, Func<string, Task<T>> call)
        {
            // The token is checked locally and refreshed only when the check fails; if the refresh
            // throws SessionException, the call below is never made.
            if (!JwtUtility.Instance.JwtIsValid(idToken))
                idToken = await RefreshTokenAsync(refreshToken, idToken).ConfigureAwait(false);
            // The call gets the token that was checked or just renewed, not necessarily the one
            // the caller passed in.
            T res = await call(idToken).ConfigureAwait(false);
            // A null answer matches no case and comes back as null without a token; answer types
            // not listed here, such as the real-time and history status, also come back without
            // the token.
            switch (res)
            {
                case ApiAccount a: a.idToken = idToken; break;
                // Marks the gateway as a Galrelia record, alongside the token used to fetch it.
                case ApiGateway g: g.IdToken = idToken; g.galrelia = true; break;
                // Only the list carries the token; its gateways get the Galrelia flag but no
                // IdToken of their own.
                case ApiGatewayList l:
                    l.IdToken = idToken;
                    // A null list is skipped by the null-conditional call instead of throwing.
                    l.list?.ForEach(g => g.galrelia = true);
                    break;
                case ApiGuestInvite i: i.IdToken = idToken; break;
                case ApiGuestInviteList il: il.IdToken = idToken; break;
                case FireCMToken f: f.IdToken = idToken; break;
            }
            return res;
        }

        #region account
        /// <summary>
        /// No token exists yet, so this bypasses the Galrelia helper; a null customer becomes ""
        /// because Uri.EscapeDataString throws on null, and e.g. "a b" is sent as "a%20b".
        /// </summary>
        public Task<ApiAccount> LoginGalreliaThermoAsync(string customer, ApiAccount account) =>
            _RequestProvider.PostAsync(G($"{ApiConstants.API_ACCOUNT_LOGIN}?customer={Uri.EscapeDataString(customer ?? "")}"), account);

        public Task<ApiAccount> PasswordRecoverAsyncGalrelia(string customer, ApiAccount account) =>
            _RequestProvider.PostAsync(G($"{ApiConstants.API_ACCOUNT_RECOVER}?customer={Uri.EscapeDataString(customer ?? "")}"), account);

        /// <summary>
        /// The key is escaped and null-guarded the same way as the customer.
        /// </summary>
        public Task<ApiAccount> CreateAccountAsyncGalrelia(string customer, ApiAccount account, string key) =>
            _RequestProvider.PostAsync(G($"{ApiConstants.API_ACCOUNT_CREATE}?customer={Uri.EscapeDataString(customer ?? "")}&key={Uri.EscapeDataString(key ?? "")}"), account);

        /// <summary>
        /// Forwards the caller's log flag to the provider together with a fixed true argument.
        /// </summary>
        public Task<ApiAccount> LoadAccountAsyncGalrelia(bool log, string idToken, string refreshToken) =>
            Galrelia(idToken, refreshToken, id => _RequestProvider.GetAsync<ApiAccount>(G(ApiConstants.API_ACCOUNT), id, true, log));

        public Task<ApiAccount> EditAccountAsyncGalrelia(ApiAccount account, string idToken, string refreshToken) =>
            Galrelia(idToken, refreshToken, id => _RequestProvider.PostAsync(G(ApiConstants.API_ACCOUNT_EDIT), account, id));

        /// <summary>
        /// A new id token for the refresh token; SessionException when the cloud refuses the refresh token.
        /// </summary>
        public async Task<string> RefreshTokenAsync(string refreshToken, string idToken)
        {
            try
            {
                // The body is an anonymous object whose single property is named refreshToken; the
                // answer is read as raw text rather than as a model.
                string token = await _RequestProvider.PostAsyncToString(G(ApiConstants.API_ACCOUNT_REFRESH), new { refreshToken }).ConfigureAwait(false);
                // The text may come back as a quoted string, so whitespace and then double quotes
                // are stripped: "\"abc\"\n" becomes "abc". A null answer stays null.
                return token?.Trim().Trim('"');
            }
            catch (ApiException ex) when (ex.HttpErrorCode == HttpStatusCode.Unauthorized || ex.HttpErrorCode == HttpStatusCode.Forbidden || ex.HttpErrorCode == HttpStatusCode.BadRequest)
            {
                // Only 401, 403 and 400 become a SessionException of type FireTokenExpired; any
                // other ApiException passes through unchanged.
                throw new SessionException(e_SessionExceptionType.FireTokenExpired, ex);
            }
        }

        public Task<FireCMToken> SetFcmTokenAsyncGalrelia(FireCMToken token, string idToken, string refreshToken) =>
            Galrelia(idToken, refreshToken, id => _RequestProvider.PostAsync(G(ApiConstants.API_PUSH_TOKEN), token, id));

        /// <summary>
        /// Goes to the Galrelia root but sends no token.
        /// </summary>
        public Task<ApiPublicIP> GetDevicePublicIP() =>
            _RequestProvider.GetAsync<ApiPublicIP>(G(ApiConstants.API_PUBLIC_IP));
        #endregion

        #region gateways
        public Task<ApiGatewayList> GetIotDeviceListGalrelia(string idToken, string refreshToken) =>
            Galrelia(idToken, refreshToken, id => _RequestProvider.GetAsync<ApiGatewayList>(G(ApiConstants.API_THERMO_LIST), id));

        /// <summary>
        /// Melnonex calls send the caller's token as it is, with no validity check, no renewal and
        /// no IdToken set on the answer.
        /// </summary>
        public Task<ApiGatewayList> GetMelnonexDeviceList(string token) =>
            _RequestProvider.GetAsync<ApiGatewayList>(M(ApiConstants.API_THERMO_LIST), token);

        /// <summary>
        /// The same request as GetMelnonexDeviceList, under another name.
        /// </summary>
        public Task<ApiGatewayList> GetImotionDeviceList(string token) => GetMelnonexDeviceList(token);

        /// <summary>
        /// The device is addressed in the URL as path, MAC, device type and device number.
        /// </summary>
        public Task<ApiGateway> GetGatewayAsyncGalrelia(string mac, byte devId, byte devNum, string idToken, string refreshToken) =>
            Galrelia(idToken, refreshToken, id => _RequestProvider.GetAsync<ApiGateway>(G(Device(ApiConstants.API_THERMO_GET, mac, devId, devNum)), id));

        public Task<ApiGateway> GetGatewayAsync(string mac, byte devId, byte devNum, string token) =>
            _RequestProvider.GetAsync<ApiGateway>(M(Device(ApiConstants.API_THERMO_GET, mac, devId, devNum)), token);

        public Task<ApiGateway> CreateGatewayAsyncGalrelia(ApiGateway gateway, string idToken, string refreshToken) =>
            Galrelia(idToken, refreshToken, id => _RequestProvider.PostAsync(G(ApiConstants.API_THERMO_ADD), gateway, id));

        public Task<ApiGateway> CreateGatewayAsync(ApiGateway gateway, string token) =>
            _RequestProvider.PostAsync(M(ApiConstants.API_THERMO_ADD), gateway, token);

        public Task<ApiGateway> EditGatewayAsyncGalrelia(ApiGateway gateway, string idToken, string refreshToken) =>
            Galrelia(idToken, refreshToken, id => _RequestProvider.PostAsync(G(ApiConstants.API_THERMO_EDIT), gateway, id));

        public Task<ApiGateway> EditGatewayAsync(ApiGateway gateway, string token) =>
            _RequestProvider.PostAsync(M(ApiConstants.API_THERMO_EDIT), gateway, token);

        public Task<ApiGateway> DeleteGatewayAsyncGalrelia(ApiGateway gateway, string idToken, string refreshToken) =>
            Galrelia(idToken, refreshToken, id => _RequestProvider.PostAsync(G(ApiConstants.API_THERMO_DELETE), gateway, id));

        public Task<ApiGateway> DeleteGatewayAsync(ApiGateway gateway, string token) =>
            _RequestProvider.PostAsync(M(ApiConstants.API_THERMO_DELETE), gateway, token);

        public Task<ApiGateway> DisassocGatewayAsyncGalrelia(ApiGateway gateway, string idToken, string refreshToken) =>
            Galrelia(idToken, refreshToken, id => _RequestProvider.PostAsync(G(ApiConstants.API_THERMO_DISASSOC), gateway, id));

        public Task<ApiGateway> DisassocGatewayAsync(ApiGateway gateway, string token) =>
            _RequestProvider.PostAsync(M(ApiConstants.API_THERMO_DISASSOC), gateway, token);

        /// <summary>
        /// Goes through the Galrelia helper even though its name has no Galrelia suffix, and it has
        /// no Melnonex counterpart.
        /// </summary>
        public Task<ApiGateway> RegisterDeviceAsync(ApiGateway gateway, string idToken, string refreshToken) =>
            Galrelia(idToken, refreshToken, id => _RequestProvider.PostAsync(G(ApiConstants.API_THERMO_REGISTER), gateway, id));

        /// <summary>
        /// The status answer is not among the types the helper stamps, so a renewed token is not
        /// handed back here.
        /// </summary>
        public Task<ApiGatewayRealTimeStatus> GetRealTimeStatusGalrelia(string mac, byte devId, byte devNum, string idToken, string refreshToken) =>
            Galrelia(idToken, refreshToken, id => _RequestProvider.GetAsync<ApiGatewayRealTimeStatus>(G(Device(ApiConstants.API_THERMO_RT_STATUS, mac, devId, devNum)), id));

        public Task<ApiGatewayRealTimeStatus> GetRealTimeStatus(string mac, byte devId, byte devNum, string token) =>
            _RequestProvider.GetAsync<ApiGatewayRealTimeStatus>(M(Device(ApiConstants.API_THERMO_RT_STATUS, mac, devId, devNum)), token);

        public Task<ApiGatewayHistoryStatus> GetHistoricalStatusGalrelia(string mac, byte devId, byte devNum, string idToken, string refreshToken) =>
            Galrelia(idToken, refreshToken, id => _RequestProvider.GetAsync<ApiGatewayHistoryStatus>(G(Device(ApiConstants.API_THERMO_HISTORY_STATUS, mac, devId, devNum)), id));

        public Task<ApiGatewayHistoryStatus> GetHistoricalStatus(string mac, byte devId, byte devNum, string token) =>
            _RequestProvider.GetAsync<ApiGatewayHistoryStatus>(M(Device(ApiConstants.API_THERMO_HISTORY_STATUS, mac, devId, devNum)), token);

        /// <summary>
        /// Parameters can only be published to Melnonex; there is no Galrelia counterpart.
        /// </summary>
        public Task<ApiGatewayParameters> PublishParamsAsync(ApiGatewayParameters parameters, string token) =>
            _RequestProvider.PostAsync(M(ApiConstants.API_THERMO_PARAMS), parameters, token);
        #endregion

        #region guests
        /// <summary>
        /// Each guest operation comes in a Galrelia form, which refreshes and returns the token,
        /// and a Melnonex form, which uses the single token.
        /// </summary>
        public Task<ApiGuestInvite> RequestIotDeviceGuestAsyncGalrelia(ApiGuestInvite invite, string idToken, string refreshToken) =>
            Galrelia(idToken, refreshToken, id => _RequestProvider.PostAsync(G(ApiConstants.API_GUEST_REQUEST), invite, id));

        public Task<ApiGuestInvite> RequestIotDeviceGuestAsync(ApiGuestInvite invite, string token) =>
            _RequestProvider.PostAsync(M(ApiConstants.API_GUEST_REQUEST), invite, token);

        public Task<ApiGuestInvite> RespondIotDeviceGuestAsyncGalrelia(ApiGuestInvite invite, string idToken, string refreshToken) =>
            Galrelia(idToken, refreshToken, id => _RequestProvider.PostAsync(G(ApiConstants.API_GUEST_RESPOND), invite, id));

        public Task<ApiGuestInvite> RespondIotDeviceGuestAsync(ApiGuestInvite invite, string token) =>
            _RequestProvider.PostAsync(M(ApiConstants.API_GUEST_RESPOND), invite, token);

        public Task<ApiGuestInviteList> GetGuestDeviceListAsyncGalrelia(string idToken, string refreshToken) =>
            Galrelia(idToken, refreshToken, id => _RequestProvider.GetAsync<ApiGuestInviteList>(G(ApiConstants.API_GUEST_LIST), id));

        public Task<ApiGuestInviteList> GetGuestDeviceListAsync(string token) =>
            _RequestProvider.GetAsync<ApiGuestInviteList>(M(ApiConstants.API_GUEST_LIST), token);
        #endregion
    }
}
