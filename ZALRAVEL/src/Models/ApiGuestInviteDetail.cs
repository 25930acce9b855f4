using ApiService.Models;
using ApiService.Utility;
using System;
using System.Text.RegularExpressions;

namespace ZALRAVEL.Models
{
    /// <summary>
    /// Dettaglio delle API GuestInvite
    /// </summary>
    public class ApiGuestInviteDetail
    {
        /// <summary>
        /// Must be non-null: every summary property dereferences it on each access.
        /// </summary>
        private ApiGuestInvite _ApiGuestInvite;

        /// <summary>
        /// Costruttore
        /// </summary>
        /// <param name="apiGuestInvite">Istanza dell'API</param>
        public ApiGuestInviteDetail(ApiGuestInvite apiGuestInvite)
        {
            _ApiGuestInvite = apiGuestInvite;
        }

        /// <summary>
        /// Istanza dell'API
        /// </summary>
        public ApiGuestInvite InviteInstance
        {
            get { return _ApiGuestInvite; }
        }

        /// <summary>
        /// Summary del mittente 
        /// </summary>
        public string FromTo
        {
            get { return string.IsNullOrEmpty(_ApiGuestInvite.from) ? "---" : _ApiGuestInvite.from; }
        }

        /// <summary>
        /// Summary del ricevente formatato per la lista
        /// </summary>
        public string NameToListDetail
        {
            // The list label is the device category taken from type, not the invitee name.
            get { return GetSafeCategory(_ApiGuestInvite.type); }
        }

        /// <summary>
        /// Summary del ricevente
        /// </summary>
        public string NameTo
        {
            get 
            {
                string str = "";

                str += GetSafeName(_ApiGuestInvite.name);

                // The group is appended only when present; e.g. no name and group "Home" gives
                // "--- (Home)".
                if (!string.IsNullOrEmpty(_ApiGuestInvite.group))
                    str += " (" + _ApiGuestInvite.group + ")";
    
                return str;
            }
        }

        /// <summary>
        /// Summary del formattato del mac address
        /// </summary>
        public string MacTo
        {
            get
            {
                try
                {
                    // Inserts a colon after every two characters and drops the trailing one:
                    // "A1B2C3D4E5F6" becomes "A1:B2:C3:D4:E5:F6". An odd length leaves a single
                    // last character, so "ABC" gives "AB:C".
                    return Regex.Replace(_ApiGuestInvite.mac_address, ".{2}", "$0:").TrimEnd(':');
                }
                catch (Exception)
                {
                    // Reached for a null mac_address, which Regex.Replace rejects with an
                    // exception; the result is then "---".
                    return string.IsNullOrEmpty(_ApiGuestInvite.mac_address) ? "---" : _ApiGuestInvite.mac_address;
                }
            }
        }

        /// <summary>
        /// Restituisce il riferimento della categoria oppure se non valido, IR.
        /// </summary>
        /// <param name="type">Tipo di device da identificare (OLD REFERENCE)</param>
        /// <returns>Nome del riferimento della categoria</returns>
        public static string GetSafeCategory(string type)
        {
            byte value;
            // Null, non-numeric or out-of-range text such as "300" or "-1" falls back to IR. Any
            // value from 0 to 255 is cast to e_DevId, whether or not it is defined.
            if (byte.TryParse(type, out value))
                return ApiUtility.GetDeviceCategoryName((e_DevId)value) + ": ";
            else
                return ApiUtility.GetDeviceCategoryName(e_DevId.Tbd0) + ": ";
        }

        /// <summary>
        /// Restituisce il nome il nome oppure se non valido "---"
        /// </summary>
        /// <param name="name">Nome</param>
        /// <returns>Nome se valido altrimenti "---"</returns>
        public static string GetSafeName(string name)
        {
            return string.IsNullOrEmpty(name) ? "---" : name;
        }

        /// <summary>
        /// Restituisce il nome il nome oppure se non valido "---"
        /// </summary>
        /// <param name="group">Nome</param>
        /// <returns>Nome se valido altrimenti "---"</returns>
        public static string GetSafeGroup(string group)
        {
            return string.IsNullOrEmpty(group) ? "---" : group;
        }
    }
}
