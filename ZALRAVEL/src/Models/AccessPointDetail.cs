using ApiService.Models;

namespace ZALRAVEL.Models
{
    /// <summary>
    /// Dettaglio di un access point
    /// </summary>
    public class AccessPointDetail : AccessPoint
    {
        /// <summary>
        /// Costruttore
        /// </summary>
        /// <param name="ssid">SSID</param>
        /// <param name="pw">PW</param>
        /// <param name="rssi">RSSI</param>
        public AccessPointDetail(string ssid, string pw = null, sbyte rssi=0)
        {
            // The rssi default of 0 leaves RssiValid false, so an access point built without a
            // reading counts as having no valid signal.
            Ssid = ssid;
            Pw = pw;
            Rssi = rssi;
        }

        /// <summary>
        /// Costruttore
        /// </summary>
        /// <param name="ap">Access point</param>
        public AccessPointDetail(AccessPoint ap)
        {
            Ssid = ap.Ssid;
            Pw = ap.Pw;
            Rssi = ap.Rssi;
        }

        /// <summary>
        /// RSSI valido
        /// </summary>
        public bool RssiValid
        {
            get
            {
                return Rssi < 0;
            }
        }

        /// <summary>
        /// RSSI summary text
        /// </summary>
        public string RssiSummary
        {
            get
            {
                // The signal strength category is added to a base string index, so its enum values
                // must stay in step with consecutive language entries.
                return MITEVEX.Lang.Core.LanguageManager.Instance[4104, false] + ": " + MITEVEX.Lang.Core.LanguageManager.Instance[4105 + (byte)Functions.BleUtility.WifiSignalStrength(Rssi), false];
            }
        }
    }
}
