/*
 * Shows the Wi-Fi networks a device can join and returns the chosen access point to the page that
 * opened this one. Networks come from the device's own read data when it reports any, and
 * otherwise from the phone's scan. The list is rebuilt each time the page appears, and picking a
 * network closes the page with it as the result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;

using MvvmCross;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;

using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;

using ApiService.Models;
using ApiService.Utility;

using ZALRAVEL.Interfaces;
using ZALRAVEL.Services;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.Models;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;

namespace ZALRAVEL.ViewModels
{
  public class DeviceWifiScanViewModel : BaseContentViewModel<PairDeviceReadData, AccessPoint>
  {
    private readonly IWiFiManager _WiFiManager;

    private PairDeviceReadData _ReadData;

    private ObservableCollection<AccessPointDetail> _WiFiNetworks;

    public DeviceWifiScanViewModel(IMvxLogProvider logProvider,
                                   IMvxNavigationService navigation,
                                   IMvxMessenger messenger,
                                   IPrefService prefs,
                                   IUIDialog uiDialog)
      : base(logProvider, navigation, messenger, prefs, uiDialog, "SCAN_WIFI")
    {
      // The Wi-Fi manager is resolved from the container here, so it must be registered before
      // this view model is built.
      _WiFiManager = Mvx.IoCProvider.Resolve<IWiFiManager>();
      HeaderText = LanguageManager.Instance[Lang_enUS.WiFi_Network_Select];
      CloseCompletionSource = new TaskCompletionSource<object>();
    }

    public override void Prepare(PairDeviceReadData readData)
    {
      _ReadData = readData;
    }

    public override void ViewAppearing()
    {
      try
      {
        base.ViewAppearing();
        _WiFiNetworks = new ObservableCollection<AccessPointDetail>();
        // Networks reported by the device take priority. An empty list falls through to the phone
        // scan, even when access points are enabled. If scanning is off too, the list stays empty.
        if (_ReadData != null && _ReadData.AccessPointsEnabled && _ReadData.AccessPoints.Count > 0)
        {
          foreach (var ap in _ReadData.AccessPoints)
          {
            // Networks with no SSID are dropped, and only the first entry for each SSID is kept,
            // in reported order; for example, A, B, A gives A, B.
            if (!string.IsNullOrEmpty(ap.Ssid))
              if (_WiFiNetworks.FirstOrDefault(x => x.Ssid == ap.Ssid) == null)
                _WiFiNetworks.Add(new AccessPointDetail(ap));
          }
        }
        else if (_WiFiManager.ScanIsEnabled())
          _WiFiNetworks = _WiFiManager.GetScanNetworks();
        RaisePropertyChanged(() => WiFiNetworks);
      }
      catch (Exception excep)
      {
        SCAN_WIFI_E("appearing error", excep);
      }
    }

    public ObservableCollection<AccessPointDetail> WiFiNetworks
    {
      get { return _WiFiNetworks; }
    }

    public AccessPoint WiFiSelected
    {
      get { return null; }
      set
      {
        try
        {
          SCAN_WIFI_W("selected: " + value.Ssid);
          // The access point becomes the navigation result. A null value fails at the log line
          // above, is logged, and leaves the page open.
          _NavigationService.Close(this, value);
        }
        catch (Exception excep)
        {
          SCAN_WIFI_E("selection error", excep);
        }
      }
    }

    public override TaskCompletionSource<object> CloseCompletionSource { get; set; }

    private void SCAN_WIFI_W(string message, [CallerMemberName] string caller = "SCAN_WIFI_W")
    {
      Logger.W(caller + ": " + message, "SCAN_WIFI_W");
    }

    private void SCAN_WIFI_E(string message, Exception ex = null, [CallerMemberName] string caller = "SCAN_WIFI_E")
    {
      Logger.E(caller + ": " + message, ex, "SCAN_WIFI_E");
    }
  }
}
