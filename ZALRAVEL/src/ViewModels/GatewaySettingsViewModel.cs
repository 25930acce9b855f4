/*
 * Drives a gateway's settings page, which shows an editable gateway name and the products the
 * gateway reports as active. Prepare keeps the device and builds the product list. The name is
 * loaded when the view appears and, if it was changed, sent as a gateway command when the view
 * disappears. Pull-to-refresh rebuilds the list from the device's active numbers and its paired
 * entries.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

using Serilog;

using Xamarin.Forms;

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
using ZALRAVEL.DataModels;
using ZALRAVEL.Functions.Messages;

namespace ZALRAVEL.ViewModels
{
  public class GatewaySettingsViewModel : BaseContentViewModel<DeviceIot>
  {
    private string _GatewayName;
    private DeviceIot _Device;

    private ObservableCollection<GatewayDevice> _ActiveDevices;

    public GatewaySettingsViewModel(IMvxLogProvider logProvider,
                                    IMvxNavigationService navigation,
                                    IMvxMessenger messenger,
                                    IPrefService prefs,
                                    IUIDialog uiDialog)
      : base(logProvider, navigation, messenger, prefs, uiDialog, "GWSETTINGS")
    {
      _ActiveDevices = new ObservableCollection<GatewayDevice>();
    }

    public override void Prepare(DeviceIot device)
    {
      _Device = device;
      // Only a thermostat of a GG gateway and a relay of a switch get a subtitle; for any other
      // the previous text is left in place.
      if (device.DevId == e_DevId.DTD_THERMO)
        NavigationBarSecondaryText = string.Format(LanguageManager.Instance[Lang_enUS.Gateway_Number_Of_Connected_Products], ApiUtility.GetIotProductName(CoreApp.Customer, _Device.DevId));
      else if (device.DevId == e_DevId.GS001M_RELE)
        NavigationBarSecondaryText = string.Format(LanguageManager.Instance[Lang_enUS.Gateway_Number_Of_Connected_Products], LanguageManager.Instance[Lang_enUS.Heater_Product]);
      GatewayDevicesRefresh();
    }

    public override void ViewAppeared()
    {
      try
      {
        base.ViewAppeared();
        // The edit field is reloaded from the device every time the view appears.
        GatewayName = _Device.GatewayName;
      }
      catch (Exception excep)
      {
        GWSETTINGS_E("view appeared error", excep);
      }
    }

    public override void ViewDisappearing()
    {
      try
      {
        base.ViewDisappearing();
        // Nothing is sent when the trimmed name is empty or unchanged, so clearing the field keeps
        // the old name.
        if (!string.IsNullOrEmpty(GatewayName) && _Device.GatewayName != GatewayName)
        {
          // The rename is only queued on the device; the page does not wait for it to complete.
          _Device.Enqueue(new GatewayCommand(Interfaces.e_CommandType.ChangeGatewayName, _Device, GatewayName));
        }
      }
      catch (Exception excep)
      {
        GWSETTINGS_E("view disappearing error", excep);
      }
    }

    public string GatewayNameTitle
    {
      get { return LanguageManager.Instance[Lang_enUS.Gateway_Name] + " " + ApiUtility.GetIotProductName(CoreApp.Customer, _Device.GatewayDevId); }
    }

    public string GatewayName
    {
      get { return _GatewayName; }
      set
      {
        // Because the value is trimmed here, a name of only spaces becomes empty and is never
        // sent.
        value = value?.Trim();
        SetProperty(ref _GatewayName, value);
      }
    }
    
    public ObservableCollection<GatewayDevice> GatewayDevices
    {
      get { return _ActiveDevices; }
    }

    public bool GatewayDevicesIsRefreshing
    {
      // This always reads false. When the refresh control sets it, the setter only raises the
      // change, so the spinner stops.
      get { return false; }
      set { RaisePropertyChanged(() => GatewayDevicesIsRefreshing); }
    }
 
    public ICommand GatewayDevicesRefreshCommand
    {
      get { return new Command(GatewayDevicesRefresh); }
    }

    private void GatewayDevicesRefresh()
    {
      try
      {
        GWSETTINGS_W("device count=" + _Device.GatewayActiveDevicesNumber);
        // A new collection replaces the bound one; the change is raised once it is filled.
        _ActiveDevices = new ObservableCollection<GatewayDevice>();
        if (_Device.GatewayActiveDevicesNumber > 0)
          foreach (var deviceNum in _Device.GatewayActiveDevices.OrderBy(d => d))
          {
            // A number counts as paired only when a gateway entry matches both this device's type
            // and that number.
            var pairedDevice = _Device.GatewayDevices.FirstOrDefault(d => d.DevId == _Device.DevId && d.DevNum == deviceNum);
            if (pairedDevice != null)
            {
              GWSETTINGS_I("listing paired device " + pairedDevice.DMAC);
              var device = new GatewayDevice(_Device, pairedDevice.Name, pairedDevice.DevNum, true);
              // This device's own entry goes to the top, but only if it is paired. For example,
              // active numbers 3, 1, 2 with own number 2 and only 1 and 2 paired give the order 2,
              // 1, 3.
              if (deviceNum == _Device.DevNum)
                _ActiveDevices.Insert(0, device);
              else
                _ActiveDevices.Add(device);
            }
            else
            {
              GWSETTINGS_I("listing not paired device, number=" + deviceNum);
              // An unpaired number gets an entry built from the device type and the number instead
              // of a paired name.
              _ActiveDevices.Add(new GatewayDevice(_Device, _Device.DevId, deviceNum, false));
            }
          }
        RaisePropertyChanged(() => GatewayDevices);
      }
      catch (Exception excep)
      {
        GWSETTINGS_E("gateway device refresh error", excep);
      }
    }

    /// <summary>
    /// Each log helper prefixes the message with the calling member's name, which CallerMemberName
    /// fills in.
    /// </summary>
    private void GWSETTINGS_I(string message, [CallerMemberName] string caller = "GWSETTINGS_I")
    {
      Logger.I(caller + ": " + message, "GWSETTINGS_I");
    }

    private void GWSETTINGS_W(string message, [CallerMemberName] string caller = "GWSETTINGS_W")
    {
      Logger.W(caller + ": " + message, "GWSETTINGS_W");
    }

    private void GWSETTINGS_E(string message, Exception ex = null, [CallerMemberName] string caller = "GWSETTINGS_E")
    {
      Logger.E(caller + ": " + message, ex, "GWSETTINGS_E");
    }
  }
}
