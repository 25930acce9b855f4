using ApiService.Utility;

namespace ApiService.Models
{
    /// <summary>
    /// The device being paired over BLE: its advertised name, its cloud and what was read from it.
    /// </summary>
    public class PairDevice
    {
        public PairDevice() { }

        public PairDevice(e_DevId devId)
        {
            DevId = devId;
        }

        public string BleName { get; private set; }
        public e_BleDealer Dealer { get; private set; }
        public e_DevId DevId { get; private set; }
        public bool GalreliaCloud { get; private set; }
        public PairDeviceReadData Data { get; set; }
        public bool Connected { get; set; }
        public bool SignedIn { get; set; }

        /// <summary>
        /// Takes the advertised name; the device type and its cloud follow from it.
        /// </summary>
        public void SetName(string name, e_BleDealer dealer)
        {
            BleName = name;
            Dealer = dealer;
            DevId = ApiUtility.GetBleDeviceType(name, out bool galreliaCloud);
            GalreliaCloud = galreliaCloud;
        }
    }

    /// <summary>A Wi-Fi access point seen by the device.</summary>
    public class AccessPoint
    {
        public string Ssid { get; set; }
        public string Pw { get; set; }
        public sbyte Rssi { get; set; }
    }
}
