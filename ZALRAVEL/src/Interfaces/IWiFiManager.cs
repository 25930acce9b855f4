/*
 * Wi-Fi contract: current network details, scan availability, starting a scan and its results.
 */
using System.Collections.ObjectModel;
using ZALRAVEL.Models;

namespace ZALRAVEL.Interfaces
{
    public interface IWiFiManager
    {
        AccessPointDetail GetNetworkInfo();
        bool ScanIsEnabled();
        bool StartScanNetworks();
        ObservableCollection<AccessPointDetail> GetScanNetworks();
    }
}
