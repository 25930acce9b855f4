/*
 * Holds the cloud's relative endpoint paths, result and error texts, and fixed settings; a full
 * URL is a root from Root plus one of these paths. The two roots are computed again from the
 * environment on every read, so they follow the variable's current value and are null when it is
 * unset or blank.
 */
using System;
using System.Collections.Generic;

namespace ApiService.Utility
{
    /// <summary>
    /// Cloud paths, result and error texts, time zones and durations. The cloud's address comes from the
    /// environment variable ZALRAVEL_CLOUD_URL (e.g. http://127.0.0.1:5080); unset, the roots are null.
    /// </summary>
    public static class ApiConstants
    {
        /// <summary>
        /// The environment variable Root reads, so changing it moves both roots at once.
        /// </summary>
        public const string CLOUD_URL_SETTING = "ZALRAVEL_CLOUD_URL";

        static string Root(string cloud)
        {
            string url = Environment.GetEnvironmentVariable(CLOUD_URL_SETTING);
            return string.IsNullOrWhiteSpace(url) ? null : $"{url.TrimEnd('/')}/{cloud}/";
        }

        public static string API_ROOT_GALRELIA => Root("galrelia");
        /// <summary>
        /// Same rule with 'melnonex': both roots share the host and differ only in that last
        /// segment.
        /// </summary>
        public static string API_ROOT_MELNONEX => Root("melnonex");
        /// <summary>
        /// Relative, with no leading '/', like the endpoint paths below.
        /// </summary>
        public const string SR_HUB_PATH_GALRELIA = "hubs/iot";

        /// <summary>
        /// None of these paths starts with '/', since each root already ends with one; e.g.
        /// API_ROOT_GALRELIA plus API_ACCOUNT_LOGIN gives '.../galrelia/account/login'.
        /// </summary>
        public const string API_ACCOUNT_LOGIN = "account/login";
        public const string API_ACCOUNT_RECOVER = "account/recover";
        public const string API_ACCOUNT_CREATE = "account/create";
        public const string API_ACCOUNT = "account";
        public const string API_ACCOUNT_EDIT = "account/edit";
        public const string API_ACCOUNT_REFRESH = "account/refresh";
        public const string API_PUSH_TOKEN = "push/token";
        public const string API_PUBLIC_IP = "publicip";
        /// <summary>
        /// The API_THERMO_ paths all sit under 'gateways'.
        /// </summary>
        public const string API_THERMO_LIST = "gateways";
        /// <summary>
        /// This path and the next two end in '/', so the segment the caller adds follows directly.
        /// </summary>
        public const string API_THERMO_GET = "gateways/get/";
        public const string API_THERMO_RT_STATUS = "gateways/status/";
        public const string API_THERMO_HISTORY_STATUS = "gateways/history/";
        public const string API_THERMO_ADD = "gateways/add";
        public const string API_THERMO_EDIT = "gateways/edit";
        public const string API_THERMO_DELETE = "gateways/delete";
        public const string API_THERMO_DISASSOC = "gateways/disassoc";
        public const string API_THERMO_REGISTER = "gateways/register";
        public const string API_THERMO_PARAMS = "gateways/params";
        public const string API_GUEST_REQUEST = "guests/request";
        public const string API_GUEST_RESPOND = "guests/respond";
        public const string API_GUEST_LIST = "guests";

        public const string API_RES_SUCCESS = "success";
        public const string API_RES_DELETED = "deleted";
        public const string API_RES_ERROR = "error";

        /// <summary>
        /// Error texts, each prefixed by its step, 'invite:' or 'accept:'.
        /// </summary>
        public const string ERR_INVITE_USER_NOT_VALID = "invite: user not valid";
        public const string ERR_INVITE_DEVICE_ALREADY_SHARED = "invite: device already shared";
        public const string ERR_ACCEPT_DEVICE_ALREADY_SHARED = "accept: device already shared";
        public const string ERR_ACCEPT_NOT_VALID = "accept: invite not valid";

        /// <summary>Time zone a gateway has until the user picks one.</summary>
        public const string API_DEFAULT_TIMEZONE = "UTC";

        /// <summary>Time zones offered to the user (key) and the system time zone id each matches (value).</summary>
        public static readonly Dictionary<string, string> TIMEZONES = new Dictionary<string, string>
        {
            { "Europe/Lisbon", "Europe/Lisbon" }, { "Europe/London", "Europe/London" }, { "Europe/Dublin", "Europe/Dublin" },
            { "Europe/Madrid", "Europe/Madrid" }, { "Europe/Paris", "Europe/Paris" }, { "Europe/Brussels", "Europe/Brussels" },
            { "Europe/Amsterdam", "Europe/Amsterdam" }, { "Europe/Berlin", "Europe/Berlin" }, { "Europe/Zurich", "Europe/Zurich" },
            { "Europe/Rome", "Europe/Rome" }, { "Europe/Vienna", "Europe/Vienna" }, { "Europe/Prague", "Europe/Prague" },
            { "Europe/Warsaw", "Europe/Warsaw" }, { "Europe/Budapest", "Europe/Budapest" }, { "Europe/Athens", "Europe/Athens" },
            { "Europe/Riga", "Europe/Riga" }, { "Europe/Copenhagen", "Europe/Copenhagen" }, { "Europe/Moscow", "Europe/Moscow" },
            { "Asia/Jerusalem", "Asia/Jerusalem" }
        };

        /// <summary>A gateway whose latest data is older than this counts as disconnected (11 minutes).</summary>
        public const uint GATEWAY_DISCONNECTED_SECS = 660;
        /// <summary>An invitation stays valid for a week.</summary>
        public const uint INVITE_VALID_DURATION_SECS = 7 * 24 * 3600;
    }
}
