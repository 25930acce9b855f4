/*
 * Shows the page that comes before a device scan for pairing, Wi-Fi reconfiguration or firmware
 * update. Prepare stores a PairDeviceDetail, and every property switches on that detail's device
 * DevId to choose the icon, the title and up to three instruction steps. ScanDeviceCommand passes
 * the same detail on to DeviceScanViewModel. Only GIW01MR_CHRONO, GS001M_SWITCH and
 * GG0315_CONTROLLER are mapped; any other DevId gets null texts and disabled steps.
 */
using ZALRAVEL.Models;
using ZALRAVEL.Services;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using System;
using ApiService.Utility;
using ZALRAVEL.Interfaces;
using System.Runtime.CompilerServices;
using MITEVEX.Utility.Core;
using System.Windows.Input;
using Xamarin.Forms;
using MITEVEX.Lang.Core;

namespace ZALRAVEL.ViewModels
{
    public class DeviceFindViewModel : BaseContentViewModel<PairDeviceDetail>
    {
        /// <summary>
        /// Set only by Prepare. Every property dereferences it and its Device, so Prepare must run
        /// before any binding reads them.
        /// </summary>
        private PairDeviceDetail _PairDeviceDetail;

        #region Implementation of IMvxViewModel
        public DeviceFindViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, IPrefService prefs, IUIDialog uiDialog)
            : base(logProvider, navigation, messenger, prefs, uiDialog, "FIND")
        {
        }
        public override void Prepare(PairDeviceDetail pairDeviceDetail)
        {
            _PairDeviceDetail = pairDeviceDetail;
            // The secondary navigation text comes from the detail's Home value.
            NavigationBarSecondaryText = pairDeviceDetail.Home;
        }

        #endregion Implementation of IMvxViewModel


        public string PageIcon
        {
            get
            {
                // For example, GS001M_SWITCH gives "gs001m_icon". Unmapped DevIds return null,
                // leaving the page without an icon.
                switch (_PairDeviceDetail.Device.DevId)
                {
                    case e_DevId.GIW01MR_CHRONO: return "giw01mr_black_icon";
                    case e_DevId.GS001M_SWITCH: return "gs001m_icon";
                    case e_DevId.GG0315_CONTROLLER: return "gg0315_dtd31b_icon";
                    default: return default;
                }
            }
        }
        public string PageTitle
        {
            get
            {
                // The title uses the customer's product name for the DevId, prefixed by a
                // localized verb chosen by the operation. For example, UpdateFw on a listed device
                // gives the update text, a space, then the name. An unlisted DevId or any other
                // operation returns null.
                if (ApiService.Utility.ApiUtility.GetIotProductsList(CoreApp.Customer).TryGetValue(_PairDeviceDetail.Device.DevId, out string deviceName))
                {
                    if (_PairDeviceDetail.Operation == e_PairOperation.AddDevice)
                        return LanguageManager.Instance[IDs.ID_4017_SHARED] + " " + deviceName;
                    else if (_PairDeviceDetail.Operation == e_PairOperation.ReconfigureWiFi)
                        return LanguageManager.Instance[IDs.ID_4091_SHARED] + " " + deviceName;
                    else if (_PairDeviceDetail.Operation == e_PairOperation.UpdateFw)
                        return LanguageManager.Instance[IDs.ID_4024_SHARED] + " " + deviceName;
                }
                return default;
            }
        }

        /// <summary>
        /// True only for the three mapped DevIds; DeviceConfigOperation1 returns null for every
        /// other DevId.
        /// </summary>
        public bool DeviceConfigOperation1Enabled => _PairDeviceDetail.Device.DevId == e_DevId.GIW01MR_CHRONO || _PairDeviceDetail.Device.DevId == e_DevId.GS001M_SWITCH || _PairDeviceDetail.Device.DevId == e_DevId.GG0315_CONTROLLER;
        public string DeviceConfigOperation1
        {
            get
            {
                switch (_PairDeviceDetail.Device.DevId)
                {
                    case e_DevId.GIW01MR_CHRONO: return LanguageManager.Instance[IDs.ID_4112_SHARED];
                    case e_DevId.GS001M_SWITCH: return LanguageManager.Instance[IDs.ID_4182_SHARED];
                    case e_DevId.GG0315_CONTROLLER: return LanguageManager.Instance[IDs.ID_4206_SHARED];
                    default: return default;
                }
            }
        }
        /// <summary>
        /// Only the GG0315 controller shows an icon on step one, and only the GIW01MR chrono on step two; the switches
        /// below must match these flags.
        /// </summary>
        public bool DeviceOp1IconVisible => _PairDeviceDetail.Device.DevId == e_DevId.GG0315_CONTROLLER;
        /// <summary>
        /// Returns an icon only for GG0315_CONTROLLER, matching DeviceOp1IconVisible.
        /// </summary>
        public string DeviceOp1Icon
        {
            get
            {
                switch (_PairDeviceDetail.Device.DevId)
                {
                    case e_DevId.GIW01MR_CHRONO: return default;
                    case e_DevId.GS001M_SWITCH: return default;
                    case e_DevId.GG0315_CONTROLLER: return "device_settings";
                    default: return default;
                }
            }
        }

        /// <summary>
        /// The same three-device check as step one; DeviceConfigOperation2 supplies the localized
        /// text for each device.
        /// </summary>
        public bool DeviceConfigOperation2Enabled => _PairDeviceDetail.Device.DevId == e_DevId.GIW01MR_CHRONO || _PairDeviceDetail.Device.DevId == e_DevId.GS001M_SWITCH || _PairDeviceDetail.Device.DevId == e_DevId.GG0315_CONTROLLER;
        public string DeviceConfigOperation2
        {
            get
            {
                switch (_PairDeviceDetail.Device.DevId)
                {
                    case e_DevId.GIW01MR_CHRONO: return LanguageManager.Instance[IDs.ID_4170_SHARED];
                    case e_DevId.GS001M_SWITCH: return LanguageManager.Instance[IDs.ID_4183_SHARED];
                    case e_DevId.GG0315_CONTROLLER: return LanguageManager.Instance[IDs.ID_4207_SHARED];
                    default: return default;
                }
            }
        }
        /// <summary>
        /// Only GIW01MR_CHRONO shows a step-two icon, and DeviceOp2Icon returns "device_settings"
        /// only for that device.
        /// </summary>
        public bool DeviceOp2IconVisible => _PairDeviceDetail.Device.DevId == e_DevId.GIW01MR_CHRONO;
        public string DeviceOp2Icon
        {
            get
            {
                switch (_PairDeviceDetail.Device.DevId)
                {
                    case e_DevId.GIW01MR_CHRONO: return "device_settings";
                    case e_DevId.GS001M_SWITCH: return default;
                    case e_DevId.GG0315_CONTROLLER: return default;
                    default: return default;
                }
            }
        }

        public bool DeviceConfigOperation3Enabled => _PairDeviceDetail.Device.DevId == e_DevId.GIW01MR_CHRONO || _PairDeviceDetail.Device.DevId == e_DevId.GS001M_SWITCH || _PairDeviceDetail.Device.DevId == e_DevId.GG0315_CONTROLLER;
        public string DeviceConfigOperation3
        {
            get
            {
                switch (_PairDeviceDetail.Device.DevId)
                {
                    // Step three shares one localized text across all three devices; only unmapped
                    // DevIds get null.
                    case e_DevId.GIW01MR_CHRONO: return LanguageManager.Instance[IDs.ID_4018_SHARED];
                    case e_DevId.GS001M_SWITCH: return LanguageManager.Instance[IDs.ID_4018_SHARED];
                    case e_DevId.GG0315_CONTROLLER: return LanguageManager.Instance[IDs.ID_4018_SHARED];
                    default: return default;
                }
            }
        }

        /// <summary>
        /// A new Command is built on each read, and it has no CanExecute check.
        /// </summary>
        public ICommand ScanDeviceCommand => new Command(ScanDevice);

        /// <summary>
        /// Passes the unchanged detail, so the scan page receives the same operation, MAC and
        /// device. As an async void method, any navigation failure is only logged.
        /// </summary>
        private async void ScanDevice()
        {
            try
            {
                await _NavigationService.Navigate<DeviceScanViewModel, PairDeviceDetail>(_PairDeviceDetail);
            }
            catch (Exception ex)
            {
                FIND_E("go to find device error",ex);
            }
        }


        #region Logger
        /// <summary>
        /// Both helpers prefix the calling member's name, filled in through CallerMemberName, to
        /// the logged message.
        /// </summary>
        void FIND_W(string message, [CallerMemberName] string caller = "FIND_W")
        {
            Logger.W(caller + ": " + message);
        }
        void FIND_E(string message, Exception ex = default, [CallerMemberName] string caller = "FIND_E")
        {
            Logger.E(caller + ": " + message, ex);
        }
        #endregion Logger
    }
}
