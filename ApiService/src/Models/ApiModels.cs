/*
 * Plain data models that Newtonsoft.Json reads and writes for the cloud calls. The properties
 * marked JsonIgnore, such as IdToken, are left out of the JSON body, so the caller's token travels
 * alongside the object and not inside it. The result and error fields hold what the server sends
 * back. ApiAccount.keygen hands its email, password and name to ApiUtility.GenerateAccountKey.
 */
using ApiService.Utility;
using MITEVEX.Lang.Core;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ApiService.Models
{
    /// <summary>
    /// A control frame for a device: data is the base64 of devId, devNum, 4-byte timestamp, [id, value]…, 0.
    /// </summary>
    public class ApiGatewayParameters
    {
        public string mac_address { get; set; }
        public string data { get; set; }
        public string result { get; set; }
    }

    public class ApiGuestInvite
    {
        public string id { get; set; }
        public string email { get; set; }
        public string mac_address { get; set; }
        /// <summary>e_DevId as a decimal string.</summary>
        public string type { get; set; }
        /// <summary>
        /// Kept as a string, like type, while ApiGateway.number is a byte, so a caller comparing
        /// the two must convert.
        /// </summary>
        public string number { get; set; }
        public bool isGalrelia { get; set; }
        public bool accept { get; set; }
        public string from { get; set; }
        public string group { get; set; }
        public string name { get; set; }
        public string result { get; set; }
        public string error { get; set; }
        /// <summary>
        /// Not serialized, so the token is never part of the invite JSON itself.
        /// </summary>
        [JsonIgnore] public string IdToken { get; set; }
    }

    public class ApiGuestInviteList
    {
        public List<ApiGuestInvite> invites { get; set; }
        [JsonIgnore] public string IdToken { get; set; }
    }

    public class ApiAccount
    {
        /// <summary>
        /// email, password and name all feed keygen, so set these three before calling it, or the
        /// key will not match the account sent.
        /// </summary>
        public string email { get; set; }
        public string password { get; set; }
        public string name { get; set; }
        public string phone { get; set; }
        public string vat { get; set; }
        public string company_name { get; set; }
        public string ip_address { get; set; }
        public string settings { get; set; }
        public int type { get; set; }
        public int acceptances { get; set; }
        /// <summary>
        /// Unlike the JsonIgnore IdToken of the other models, this token is serialized with the
        /// account.
        /// </summary>
        public string idToken { get; set; }
        public string refreshToken { get; set; }
        public string token { get; set; }
        public string result { get; set; }

        /// <summary>Key that proves a new account was made by the app for this audience.</summary>
        public string keygen(string audience) => ApiUtility.GenerateAccountKey(email, password, name, audience);
    }

    public class ApiPublicIP
    {
        public string ip { get; set; }
    }

    /// <summary>Push token of this phone for the account.</summary>
    public class FireCMToken
    {
        public string fcmToken { get; set; }
        public string platform { get; set; }
        public string appVersion { get; set; }
        public string appBuild { get; set; }
        public e_Languages deviceLanguage { get; set; }
        public string result { get; set; }
        /// <summary>
        /// Ignored by the serializer, so the push token body never carries the id token.
        /// </summary>
        [JsonIgnore] public string IdToken { get; set; }
    }

    /// <summary>Error body of the sign-in service.</summary>
    public class FireError
    {
        public string code { get; set; }
        public string message { get; set; }
        public string status { get; set; }
    }
}
