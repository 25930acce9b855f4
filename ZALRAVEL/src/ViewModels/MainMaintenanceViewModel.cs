using System;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ZALRAVEL.Functions.Prefs;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using ZALRAVEL.Services;
using ApiService.Utility;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using Xamarin.Forms;

namespace ZALRAVEL.ViewModels
{
    /// <summary>
    /// Main view model
    /// </summary>
    public class MainMaintenanceViewModel : BaseContentViewModel
    {
        //***** public functions


        /// <summary>
        /// Constructor for view model
        /// </summary>
        /// <param name="logProvider"></param>
        /// <param name="navigation"></param>
        /// <param name="messenger"></param>
        /// <param name="prefs"></param>
        /// <param name="uiDialog"></param>
        public MainMaintenanceViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger,
            IPrefService prefs, IUIDialog uiDialog) :
            base(logProvider, navigation, messenger, prefs, uiDialog, "MAINTEN")
        {
            //Title
            HeaderText = LanguageManager.Instance[4226];
        }


        //***** data binding properties


        /// <summary>
        /// Add device command
        /// </summary>
        public ICommand AddDeviceCommand => new Command(AddDevice);

        /// <summary>
        /// Reconfigure device connection command
        /// </summary>
        public ICommand ReconfigureDeviceConnectionCommand => new Command(ReconfigureDeviceConnection);

        /// <summary>
        /// Select Fw to update command
        /// </summary>
        public ICommand FwUpdateCommand => new Command(FwUpdate);


        //***** private functions


        /// <summary>
        /// Pairs a new device 
        /// </summary>
        private void AddDevice()
        {
            try
            {
                // No home name is given, unlike pairing from the dashboard.
                _NavigationService.Navigate<DeviceSelectTypeViewModel, PairDeviceDetail>(
                    new PairDeviceDetail(e_PairOperation.AddDevice));
            }
            catch (Exception e)
            {
                MAINTEN_E("add device error", e);
            }
        }

        /// <summary>
        /// Reconfigure the device connection
        /// </summary>
        private void ReconfigureDeviceConnection()
        {
            try
            {
                // Reconfiguring Wi‑Fi reuses the device type selection page with a different
                // operation.
                _NavigationService.Navigate<DeviceSelectTypeViewModel, PairDeviceDetail>(
                    new PairDeviceDetail(e_PairOperation.ReconfigureWiFi));
            }
            catch (Exception e)
            {
                MAINTEN_E("reconfigure device connection error", e);
            }
        }

        /// <summary>
        /// Update Fw
        /// </summary>
        private void FwUpdate()
        {
            try
            {
                // Firmware update passes no home or device and fixes the Bluetooth trigger to the
                // FwUpdate value.
                _NavigationService.Navigate<DeviceSelectTypeViewModel, PairDeviceDetail>(
                    new PairDeviceDetail(e_PairOperation.UpdateFw, null, null, e_BleTrigger.FwUpdate));
            }
            catch (Exception e)
            {
                MAINTEN_E("firmare update error", e);
            }
        }


        //***** debug log


        /// <summary>
        /// Error in model implementation
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ex"></param>
        private void MAINTEN_E(string message, Exception ex = null, [CallerMemberName] string caller = "MAINTEN_E")
        {
            // The caller name is filled in by the compiler, so messages show which command failed.
            Logger.E(caller + ": " + message, ex, "MAINTEN_E");
        }
    }
}
