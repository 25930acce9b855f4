/*
 * Backs the settings screen for one BeagleGDMBX1R device. The constructor collects the account's
 * valid device groups, Prepare stores the device, ViewAppeared fills the editable name and group
 * and starts a background account load, and ViewDisappearing turns any edits into gateway commands
 * queued on the device. The commands open popups to share the device by email or to remove it, or
 * navigate to DeviceFindViewModel to reconfigure Wi-Fi or update firmware. Phase-change messages
 * and session changes both copy SessionPaused into ProgressIsRunning and re-raise
 * SensorDisconnected.
 */
using ApiService;
using ApiService.Models;
using ApiService.Utility;
using ZALRAVEL.DataModels;
using ZALRAVEL.Functions;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.Models;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Resources;
using ZALRAVEL.Services;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace ZALRAVEL.ViewModels
{
    public class BeagleGDMSettingsViewModel : BaseContentViewModel<BeagleGDMBX1R>
    {
        /// <summary>
        /// Set only by Prepare and read by nearly every member without a null check, so Prepare
        /// must run before the view appears or any command runs.
        /// </summary>
        private BeagleGDMBX1R _Device;
        /// <summary>
        /// Stays null until LoadUserEmail succeeds. While it is null, DeviceShare skips the check
        /// that stops users sharing with their own email.
        /// </summary>
        private ApiAccount _Account;
        /// <summary>
        /// Distinct groups that pass ApiUtility.DeviceValidGroup across every device of every
        /// session gateway. It is built once in the constructor and not rebuilt later.
        /// </summary>
        private ObservableCollection<string> _AccountGroupList;
        private string _DeviceName;
        private string _DeviceGroup;

        #region Implementation of IMvxViewModel
        public BeagleGDMSettingsViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, IPrefService prefs, IUIDialog uiDialog)
            : base(logProvider, navigation, messenger, prefs, uiDialog, "BEAGLESET")
        {
            NavigationBarSecondaryText = LanguageManager.Instance[IDs.ID_4211_SHARED];

            // A device's group is added only if it is valid for CoreApp.Customer and not already
            // listed, since FirstOrDefault returns null for strings when nothing matches. For
            // example, device groups "Kitchen", "Kitchen" and "Garage", all valid, give
            // ["Kitchen", "Garage"].
            _AccountGroupList = new ObservableCollection<string>();
            foreach (Gateway g in _SessionService.Gateways)
            {
                foreach (DeviceIot device in g.Devices)
                {
                    if (ApiUtility.DeviceValidGroup(CoreApp.Customer, device.Group) && _AccountGroupList.FirstOrDefault(group => group == device.Group) == default)
                        _AccountGroupList.Add(device.Group);
                }
            }
        }

        public override void Prepare(BeagleGDMBX1R device)
        {
            _Device = device;
        }

        public override void ViewAppearing()
        {
            try
            {
                base.ViewAppearing();
                // The handler is DeviceChanged and the subscription is keyed by ToString(). It is
                // registered on every appearance, not once in the constructor.
                SubscribeOnMainThread<MessageDeviceChanged>(DeviceChanged, ToString());
            }
            catch (Exception ex)
            {
                DEVICE_SET_E("appearing error", ex);
            }
        }

        public override void ViewAppeared()
        {
            try
            {
                base.ViewAppeared();

                // Assigning through the setters trims the values and raises change notifications,
                // so the entries show the device's current values each time the view appears.
                DeviceName = _Device.Name;
                // A group is shown only if it is valid for the customer and also in
                // _AccountGroupList; otherwise the picker is left empty. For example, an invalid
                // group "Lab" becomes "".
                string group = ApiUtility.DeviceValidGroup(CoreApp.Customer, _Device.Group) ? _Device.Group : "";
                DeviceGroup = _AccountGroupList.FirstOrDefault(g => g == group) != null ? group : "";
                // LoadUserEmail is async void, so this task ends at its first await and the load
                // finishes in the background. If the load fails, _Account stays null and the next
                // ViewAppeared tries again.
                if (_Account == default)
                    Task.Run(LoadUserEmail).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DEVICE_SET_E("appeared error", ex);
            }
        }

        public override void ViewDisappearing()
        {
            try
            {
                // Saving runs before the base disappearing logic, so edits are queued on every
                // exit from the page. Exceptions from either step are only logged.
                SaveSettings();
                base.ViewDisappearing();
            }
            catch (Exception ex)
            {
                DEVICE_SET_E("disappearing error", ex);
            }
        }
        #endregion Implementation of IMvxViewModel

        #region Overrides of BaseContentViewModel
        protected override void SessionChanged(SessionStageChanged msg)
        {
            try
            {
                base.SessionChanged(msg);

                // The progress indicator follows the session's paused state. DeviceChanged applies
                // the same rule when the device phase changes.
                ProgressIsRunning = SessionPaused;

                RaisePropertyChanged(() => SensorDisconnected);
            }
            catch (Exception ex)
            {
                DEVICE_SET_E("session changed", ex);
            }
        }
        #endregion Overrides of BaseContentViewModel

        public BeagleGDMBX1R BeagleItem => _Device;

        /// <summary>
        /// Recomputed from _Device.Phase on each read, so bindings update only when
        /// SensorDisconnected is raised by SessionChanged or DeviceChanged.
        /// </summary>
        public bool SensorDisconnected => IotUtility.DeviceIsNotConnected(_Device.Phase);

        public string DeviceName
        {
            get => _DeviceName;
            set
            {
                // Trimming here means whitespace-only input becomes "" and is then skipped by
                // SaveSettings. A null value stays null.
                value = value?.Trim();
                SetProperty(ref _DeviceName, value);
            }
        }
        public ObservableCollection<string> AccountGroupList => _AccountGroupList;
        public string DeviceGroup
        {
            get => _DeviceGroup;
            set
            {
                // Same trimming as DeviceName. An empty result leaves the device's group unchanged
                // when the page is saved.
                value = value?.Trim();
                SetProperty(ref _DeviceGroup, value);
            }
        }

        public string GwMacTitle => LanguageManager.Instance[IDs.ID_4127_SHARED] + ":";
        public string FwDeviceTitle => LanguageManager.Instance[IDs.ID_4231_SHARED] + ":";

        public string GenericPopupTitle => LanguageManager.Instance[IDs.ID_4142_SHARED];
        public string GenericPopupEntryTitle => LanguageManager.Instance[IDs.ID_4144_SHARED];
        public string GenericPopupEntryPholder => LanguageManager.Instance[IDs.ID_4143_SHARED];
        /// <summary>
        /// Bound to the share popup's entry. OpenInvitationPopup resets it and DeviceShare reads
        /// it; it raises no change notification of its own.
        /// </summary>
        public string GenericPopupEntryText { get; set; }
        public Style GenericPopupEntryStyle
        {
            get
            {
                try
                {
                    // Any exception from the resource lookup is swallowed and the getter returns
                    // null, so the entry falls back to its default style.
                    return AppDictionary.TryGetResource<Style>("EntryEmailStyle");
                }
                catch { }
                return default;
            }
        }

        /// <summary>
        /// A full delete is offered only when the device's gateway holds exactly one device. With
        /// two or more, removal is limited to dissociation.
        /// </summary>
        public bool DeleteFullEnabled => _Device.GatewayDevices.Count == 1;
        /// <summary>
        /// Both branches insert the product name for GatewayDevId into a different localized
        /// template chosen by DeleteFullEnabled.
        /// </summary>
        public string DeletePopupText => DeleteFullEnabled ? string.Format(LanguageManager.Instance[IDs.ID_4177_SHARED], ApiUtility.GetIotProductName(CoreApp.Customer, _Device.GatewayDevId)) : string.Format(LanguageManager.Instance[IDs.ID_4137_SHARED], ApiUtility.GetIotProductName(CoreApp.Customer, _Device.GatewayDevId));
        public string DeleteFullText => DeleteFullEnabled ? LanguageManager.Instance[IDs.ID_4176_SHARED] : LanguageManager.Instance[IDs.ID_4087_SHARED];

        /// <summary>
        /// Each getter builds a new Command on every read. The commands carry no CanExecute logic.
        /// </summary>
        public ICommand OpenInvitationPopupCommand => new Command(OpenInvitationPopup);
        public ICommand PopupConfirmCommand => new Command(DeviceShare);
        public ICommand ReconfigureDeviceConnectionCommand => new Command(ReconfigureDeviceConnection);
        public ICommand FwUpdateCommand => new Command(FwUpdate);
        public ICommand RemoveDeviceCommand => new Command(RemoveDevice);
        /// <summary>
        /// Always dissociates, whatever the gateway's device count.
        /// </summary>
        public ICommand DissociateDeviceCommand => new Command(() => RemoveDevice(false));
        /// <summary>
        /// Deletes the whole gateway only when DeleteFullEnabled is true. For example, with
        /// GatewayDevices.Count of 2 this calls RemoveDevice(false) and behaves like
        /// DissociateDeviceCommand.
        /// </summary>
        public ICommand DeleteDeviceCommand => new Command(() => RemoveDevice(DeleteFullEnabled));


        void DeviceChanged(MessageDeviceChanged msg)
        {
            try
            {
                // Only PhaseChanged events matter here; every other gateway event is ignored.
                if (msg.GatewayEvent == e_GatewayEvent.PhaseChanged)
                {
                    ProgressIsRunning = SessionPaused;

                    RaisePropertyChanged(() => SensorDisconnected);
                }
            }
            catch (Exception ex)
            {
                DEVICE_SET_E("gateway changed", ex);
            }
        }

        void SaveSettings()
        {
            try
            {
                DEVICE_SET_W("updating beagle " + _Device.DMAC, "SaveSettings");
                // A command is queued only for a non-empty value that differs from the device's
                // current one. An empty name or group never clears the stored value.
                if (!string.IsNullOrEmpty(DeviceName) && _Device.Name != DeviceName)
                {
                    // The change is queued on the device rather than applied to _Device.Name, so
                    // _Device still holds the old name until the command takes effect.
                    _Device.Enqueue(new GatewayCommand(Interfaces.e_CommandType.ChangeDeviceName, _Device, DeviceName));
                }
                if (!string.IsNullOrEmpty(DeviceGroup) && _Device.Group != DeviceGroup)
                {
                    _Device.Enqueue(new GatewayCommand(Interfaces.e_CommandType.ChangeDeviceGroup, _Device, DeviceGroup));
                }
            }
            catch (Exception ex)
            {
                DEVICE_SET_E("save beagle settings error", ex);
            }
        }

        void OpenInvitationPopup()
        {
            try
            {
                GenericPopupEntryText = "";
                OpenTemplatePopup("EntryGenericPopup");
            }
            catch (Exception ex)
            {
                DEVICE_SET_E("open invitation popup error", ex);
            }
        }

        /// <summary>
        /// Validates the entered email, asks for confirmation, then sends a guest invite for this
        /// device through the id-token API and shows a result for each outcome. As an async void
        /// method, it handles every exception itself: session errors log the user out, and API and
        /// other errors show an alert.
        /// </summary>
        async void DeviceShare()
        {
            try
            {
                string mailToShare = GenericPopupEntryText?.Trim();
                if (string.IsNullOrEmpty(mailToShare) || !Regex.Match(mailToShare, @"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,63})+)$").Success)
                {
                    await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[IDs.ID_4228_SHARED], LanguageManager.Instance[IDs.ID_4002_SHARED], LanguageManager.Instance[IDs.ID_4217_SHARED]));
                    return;
                }

                if (_Account != default && !string.IsNullOrEmpty(_Account.email) && mailToShare == _Account.email)
                {
                    await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[IDs.ID_4228_SHARED], LanguageManager.Instance[IDs.ID_4152_SHARED], LanguageManager.Instance[IDs.ID_4217_SHARED]));
                    return;
                }

                // The user can still cancel here, and a cancel returns with the popup left open.
                bool ret = await PromptDisplayAlert(new AlertMessage("", string.Format(LanguageManager.Instance[IDs.ID_4145_SHARED], LanguageManager.Instance[IDs.ID_4274_SHARED], mailToShare), LanguageManager.Instance[IDs.ID_4217_SHARED], LanguageManager.Instance[IDs.ID_4252_SHARED]));
                if (!ret) return;

                ProgressIsRunning = true;
                // type is the DevId cast to byte and written as a decimal string, and number is
                // DevNum as text.
                ApiGuestInvite guest = new ApiGuestInvite()
                {
                    email = mailToShare,
                    mac_address = _Device.GatewayMac,
                    type = ((byte)_Device.DevId).ToString(),
                    number = _Device.DevNum.ToString(),
                    isGalrelia = _Device.Galrelia
                };
                guest = await Manager.Instance.RequestIotDeviceGuestAsyncGalrelia(guest, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
                // The call returns the possibly refreshed id token, which is stored so later
                // requests use it.
                _SessionService.SetIdToken(guest.IdToken);
                ProgressIsRunning = false;

                // A Generic result is turned into an exception with a localized message. The
                // general catch below logs it and shows that message in an alert.
                if (ApiUtility.GetCallResult(guest?.result) == e_Result.Generic)
                {
                    throw new Exception(LanguageManager.Instance[IDs.ID_4004_SHARED]);
                }
                else if (ApiUtility.GetCallResult(guest.result) == e_Result.Error)
                {
                    // The two known error substrings show a specific alert and close the popup.
                    // Any other error is only logged and falls through to close the popup without
                    // an alert.
                    if (guest.error.Contains(ApiConstants.ERR_INVITE_USER_NOT_VALID))
                    {
                        await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[IDs.ID_4228_SHARED], string.Format(LanguageManager.Instance[IDs.ID_4148_SHARED], mailToShare), LanguageManager.Instance[IDs.ID_4217_SHARED]));
                        CloseTemplatePopup();
                        return;
                    }
                    else if (guest.error.Contains(ApiConstants.ERR_INVITE_DEVICE_ALREADY_SHARED))
                    {
                        await PromptDisplayAlert(new AlertMessage("", string.Format(LanguageManager.Instance[IDs.ID_4151_SHARED], mailToShare), LanguageManager.Instance[IDs.ID_4217_SHARED]));
                        CloseTemplatePopup();
                        return;
                    }
                    else
                        DEVICE_SET_E("request invitation ERR: " + guest.error);
                }
                else
                    PromptToast(LanguageManager.Instance[IDs.ID_4149_SHARED]);
                CloseTemplatePopup();
            }
            catch (SessionException expx)
            {
                DEVICE_SET_E("session error", expx);
                ProgressIsRunning = false;
                // A session failure ends in a logout so the session can be restored;
                // ProgressIsRunning is cleared first.
                await LogoutToRefreshSession();
            }
            catch (ApiException apix)
            {
                DEVICE_SET_E("share API error", apix);
                ProgressIsRunning = false;
                await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[IDs.ID_4228_SHARED], IotUtility.ApiExceptionMessage(apix), LanguageManager.Instance[IDs.ID_4217_SHARED]));
            }
            catch (Exception apex)
            {
                DEVICE_SET_E("share generic error", apex);
                ProgressIsRunning = false;
                await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[IDs.ID_4228_SHARED], apex.Message, LanguageManager.Instance[IDs.ID_4217_SHARED]));
            }
        }

        void ReconfigureDeviceConnection()
        {
            try
            {
                // The reconfiguration flow gets the gateway MAC and a PairDevice built from
                // GatewayDevId; DeviceFindViewModel reads that device's DevId to choose its texts.
                PairDeviceDetail pdd = new PairDeviceDetail(e_PairOperation.ReconfigureWiFi, null, _Device.GatewayMac, default)
                {
                    Device = new ApiService.Models.PairDevice(_Device.GatewayDevId)
                };
                _NavigationService.Navigate<DeviceFindViewModel, PairDeviceDetail>(pdd);
            }
            catch (Exception ex)
            {
                DEVICE_SET_E("reconfigure device connection error", ex);
            }
        }

        void FwUpdate()
        {
            try
            {
                // Unlike reconfiguration, no MAC is passed, and the flow carries the FwUpdate BLE
                // trigger.
                PairDeviceDetail pdd = new PairDeviceDetail(e_PairOperation.UpdateFw, null, null, e_BleTrigger.FwUpdate)
                {
                    Device = new ApiService.Models.PairDevice(_Device.GatewayDevId)
                };

                _NavigationService.Navigate<DeviceFindViewModel, PairDeviceDetail>(pdd);
            }
            catch (Exception ex)
            {
                DEVICE_SET_E("firmare update error", ex);
            }
        }

        void RemoveDevice()
        {
            try
            {
                // DeleteFullEnabled depends on GatewayDevices.Count, which can change while the
                // page is open. The three delete bindings are refreshed just before the popup
                // opens.
                RaisePropertyChanged(() => DeleteFullEnabled);
                RaisePropertyChanged(() => DeletePopupText);
                RaisePropertyChanged(() => DeleteFullText);
                OpenTemplatePopup("DeletePopup");
            }
            catch (Exception ex)
            {
                DEVICE_SET_E("opening remove popup error", ex);
            }
        }

        /// <summary>
        /// After a confirmation alert, this deletes the gateway (everyDevice true) or dissociates
        /// the device (false). It uses the id-token API for Galrelia devices and the Melnonex token
        /// otherwise. On success it returns to the main page in aggressive mode; every failure path
        /// clears the progress indicator and is reported.
        /// </summary>
        async void RemoveDevice(bool everyDevice)
        {
            try
            {
                bool ret = await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[IDs.ID_4228_SHARED], string.Format(LanguageManager.Instance[IDs.ID_4089_SHARED], ApiUtility.GetIotProductName(CoreApp.Customer, _Device.GatewayDevId)), LanguageManager.Instance[IDs.ID_4217_SHARED], LanguageManager.Instance[IDs.ID_4252_SHARED]));
                if (!ret) return;

                ProgressIsRunning = true;
                // The popup closes as soon as the user confirms, before the request runs, so it
                // does not stay open if the request fails.
                CloseTemplatePopup();
                ApiGateway gatewayRemoved = null;
                // Galrelia devices use the id-token endpoints; others need a Melnonex login, and
                // without one gatewayRemoved stays null and the generic failure below is shown.
                if (everyDevice)
                {
                    if (_Device.Galrelia)
                    {
                        gatewayRemoved = await Manager.Instance.DeleteGatewayAsyncGalrelia(new ApiGateway { mac_address = _Device.GatewayMac, type = _Device.DevId, number = _Device.DevNum }, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
                        _SessionService.SetIdToken(gatewayRemoved.IdToken);
                    }
                    else if (_SessionService.IsLoggedToMelnonex)
                        gatewayRemoved = await Manager.Instance.DeleteGatewayAsync(new ApiGateway { mac_address = _Device.GatewayMac, type = _Device.DevId, number = _Device.DevNum }, _SessionService.MelnonexToken);
                }
                else
                {
                    if (_Device.Galrelia)
                    {
                        gatewayRemoved = await Manager.Instance.DisassocGatewayAsyncGalrelia(new ApiGateway { mac_address = _Device.GatewayMac, type = _Device.DevId, number = _Device.DevNum }, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
                        _SessionService.SetIdToken(gatewayRemoved.IdToken);
                    }
                    else if (_SessionService.IsLoggedToMelnonex)
                        gatewayRemoved = await Manager.Instance.DisassocGatewayAsync(new ApiGateway { mac_address = _Device.GatewayMac, type = _Device.DevId, number = _Device.DevNum }, _SessionService.MelnonexToken);
                }

                // A null result, including a non-Galrelia device with no Melnonex login, becomes a
                // localized exception. The general catch shows it as an alert.
                if (gatewayRemoved == null) throw new Exception(LanguageManager.Instance[IDs.ID_4004_SHARED]);
                else
                {
                    DEVICE_SET_W("removed beagle=" + gatewayRemoved);
                    ProgressIsRunning = false;

                    DEVICE_SET_W("return to home and re-init gateways in aggressive mode");
                    // With Aggressive set to true, MainDetailViewModel starts from the home page
                    // and the gateways are loaded again.
                    await _NavigationService.Navigate<MainDetailViewModel, AggressiveMode>(new AggressiveMode() { Aggressive = true });
                }
            }
            catch (SessionException expx)
            {
                DEVICE_SET_E("session error", expx);
                ProgressIsRunning = false;
                await LogoutToRefreshSession();
            }
            catch (ApiException apix)
            {
                DEVICE_SET_E("API error", apix);
                ProgressIsRunning = false;
                await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[IDs.ID_4228_SHARED], IotUtility.ApiExceptionMessage(apix), LanguageManager.Instance[IDs.ID_4217_SHARED]));
            }
            catch (Exception apex)
            {
                DEVICE_SET_E("generic error", apex);
                ProgressIsRunning = false;
                await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[IDs.ID_4228_SHARED], apex.Message, LanguageManager.Instance[IDs.ID_4217_SHARED]));
            }
        }

        /// <summary>
        /// Loads the signed-in account so DeviceShare can reject the user's own email, and stores
        /// the refreshed id token. Any exception is logged, and _Account stays null if the request
        /// itself throws.
        /// </summary>
        private async void LoadUserEmail()
        {
            try
            {
                _Account = await Manager.Instance.LoadAccountAsyncGalrelia(false, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
                _SessionService.SetIdToken(_Account.idToken);
            }
            catch (Exception ex)
            {
                DEVICE_SET_E("get account error", ex);
            }
        }

        #region Logger
        /// <summary>
        /// Each helper prefixes the message with the calling member's name, filled in through
        /// CallerMemberName, so log lines show which method wrote them.
        /// </summary>
        void DEVICE_SET_I(string message, [CallerMemberName] string caller = "BEAGLE_SET_I")
        {
            Logger.I(caller + ": " + message);
        }
        void DEVICE_SET_W(string message, [CallerMemberName] string caller = "BEAGLE_SET_W")
        {
            Logger.W(caller + ": " + message);
        }
        void DEVICE_SET_E(string message, Exception ex = default, [CallerMemberName] string caller = "BEAGLE_SET_E")
        {
            Logger.E(caller + ": " + message, ex);
        }
        #endregion Logger
    }
}
