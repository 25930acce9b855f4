/*
 * Lets the user pick a product type from the customer's product list during pairing, then moves on
 * to the device-find page. The pairing details passed to Prepare are kept, and that same object is
 * passed forward with its Device replaced by the chosen product. Selection is one-shot: the bound
 * property always reads null, so each pick is acted on once and the list selection is then
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;

using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;

using ApiService.Models;
using ApiService.Utility;

using ZALRAVEL.Interfaces;
using ZALRAVEL.Services;
using ZALRAVEL.Functions;
using ZALRAVEL.Models;

namespace ZALRAVEL.ViewModels
{
  public class DeviceSelectTypeViewModel : BaseContentViewModel<PairDeviceDetail>
  {
    private PairDeviceDetail _PairDeviceDetail;

    public DeviceSelectTypeViewModel(IMvxLogProvider logProvider,
                                     IMvxNavigationService navigation,
                                     IMvxMessenger messenger,
                                     IPrefService prefs,
                                     IUIDialog uiDialog)
      : base(logProvider, navigation, messenger, prefs, uiDialog, "SELECT") { }

    public override void Prepare(PairDeviceDetail pairDeviceDetail)
    {
      _PairDeviceDetail = pairDeviceDetail;
      NavigationBarSecondaryText = pairDeviceDetail.Home;
    }

    public override void ViewAppearing()
    {
      try
      {
        base.ViewAppearing();
        // Setting null only raises a change notification, which clears any selection still shown
        // in the list when the page comes back into view.
        DeviceSelected = null;
      }
      catch (Exception excep)
      {
        SELECT_E("appearing error", excep);
      }
    }

    public string SelectTitle
    {
      // Adding a device shows the Wi-Fi prompt; any other pairing operation shows the switch
      // prompt.
      get { return _PairDeviceDetail.Operation == e_PairOperation.AddDevice ? LanguageManager.Instance[Lang_enUS.WiFi_Select_Product] : LanguageManager.Instance[Lang_enUS.Switch_Select_Product]; }
    }

    public List<string> DevicesList
    {
      // The names are the values of the customer's product dictionary, so the setter must map a
      // picked name back to its key.
      get { return ApiUtility.GetIotProductsList(CoreApp.Customer).Values.ToList(); }
    }
    
    public string DeviceSelected
    {
      get { return null; }
      set
      {
        try
        {
          if (value != null)
          {
            SELECT_W("selected:" + value);
            // If two products share a name, the first matching entry supplies the key.
            var deviceSelected = ApiUtility.GetIotProductsList(CoreApp.Customer).FirstOrDefault(d => d.Value == value);
            _PairDeviceDetail.Device = new PairDevice(deviceSelected.Key);
            _NavigationService.Navigate<DeviceFindViewModel, PairDeviceDetail>(_PairDeviceDetail);
          }
          RaisePropertyChanged(() => DeviceSelected);
        }
        catch (Exception excep)
        {
          SELECT_E("selection error", excep);
        }
      }
    }

    private void SELECT_W(string message, [CallerMemberName] string caller = "SELECT_W")
    {
      Logger.W(caller + ": " + message, "SELECT_W");
    }

    private void SELECT_E(string message, Exception ex = null, [CallerMemberName] string caller = "SELECT_E")
    {
      Logger.E(caller + ": " + message, ex, "SELECT_E");
    }
  }
}
