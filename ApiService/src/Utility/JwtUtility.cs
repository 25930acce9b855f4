using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace ApiService.Utility
{
    /// <summary>
    /// Reads the id token (a JWT: header.payload.signature, base64url) without checking its signature.
    /// </summary>
    public class JwtUtility
    {
        public static JwtUtility Instance { get; } = new JwtUtility();

        /// <summary>True when the token is well formed and its "exp" (Unix seconds) is still ahead.</summary>
        public bool JwtIsValid(string token)
        {
            try
            {
                string[] parts = token?.Split('.');
                if (parts == null || parts.Length != 3)
                    return false;
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                JObject claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                long? exp = (long?)claims["exp"];
                return exp != null && exp.Value > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
