using System.Collections.Generic;
using System.Linq;

namespace ApiService.Models
{
    /// <summary>
    /// Stores data read from a pairing device
    /// </summary>
    public class PairDeviceReadData
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="macAddress">The Wi-Fi Mac Address</param>
        public PairDeviceReadData(byte[] macAddress)
        {
            // The array is stored as given, not copied, so later changes by the caller show
            // through WifiMacAddress.
            _WifiMacAddress = macAddress;
            _AccessPoints = new List<AccessPoint>();
        }

        #region properties

        private List<AccessPoint> _AccessPoints;
        public List<AccessPoint> AccessPoints
        {
            get => _AccessPoints;
        }

        private byte[] _WifiMacAddress;
        public byte[] WifiMacAddress
        {
            get => _WifiMacAddress;
        }

        public bool AccessPointsEnabled { get; set; }

        public byte ApsCount { get; set; }

        #endregion

        /// <summary>
        /// Returns SSID of Access Point with strongest signal -- the "nearest" AP.
        /// </summary>
        public string GetStrongestApSsid()
        {
            // An empty list would make Last() throw, so it returns an empty string instead.
            if (AccessPoints.Count > 0)
                return AccessPoints
                        .OrderBy(x => x.Rssi)
                        .Last()
                        .Ssid;

            return "";
        }
    }
}
