/*
 * Lets the user edit one relay channel of a gateway, received through Prepare, and shows its name,
 * group, time format, first weekday and timezone next to localized labels. ViewAppeared copies the
 * device values into bindable properties. ViewDisappearing compares them back and enqueues one
 * GatewayCommand per changed value, so edits reach the device only when the view is left. Other
 * commands open the share-by-email and removal popups, or navigate to gateway settings and to
 * device search for Wi-Fi reconfiguration or firmware update. Sharing and removal call the remote
 * API, store the id token returned with the response, and turn session, API and generic failures
 * into a logout or an alert. Prepare must run before the view appears, since nearly every member
 * reads the device without a null check.
 */
using ZALRAVEL.DataModels;
using ZALRAVEL.Functions;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.Models;
using ZALRAVEL.Resources;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Services;
using ApiService.Models;
using ApiService.Utility;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace ZALRAVEL.ViewModels
{
    public class SwitchSettingsViewModel : BaseContentViewModel<SwitchProgGS001M>
    {
        /// <summary>
        /// The channel being edited. It is set only by Prepare and read directly by the getters and
        /// save logic, so queued commands go to this same instance.
        /// </summary>
        private SwitchProgGS001M _Device;

        public SwitchProgGS001M SwitchProgItem { get { return _Device; } }
        /// <summary>
        /// Computed from the device phase on every read rather than stored. SessionChanged and
        /// DeviceChanged therefore raise PropertyChanged for it explicitly so the view reads it
        /// again.
        /// </summary>
        public bool SensorDisconnected { get { return IotUtility.DeviceIsNotConnected(_Device.Phase); } }

        // view
        private ApiAccount _Account;

        /// <summary>
        /// Fills the localized title with "DevNum/GatewayActiveDevicesNumber", for example "3/4"
        /// for channel 3 of a gateway with four active devices.
        /// </summary>
        public string ReleNameTitle { get { return string.Format(LanguageManager.Instance[(int)L1.Setting_Edit_Device_Title], (_Device.DevNum.ToString() + "/" + _Device.GatewayActiveDevicesNumber.ToString())); } }
        private string _ReleName;
        /// <summary>
        /// The setter trims before storing, so " Pump " becomes "Pump" and "   " becomes "", which
        /// SaveSettings ignores as empty; null is stored unchanged.
        /// </summary>
        public string ReleName
        {
            get { return _ReleName; }
            set
            {
                if (value != null)
                    value = value.Trim();

                SetProperty(ref _ReleName, value);
            }
        }

        /// <summary>
        /// Filled once in the constructor with the distinct valid groups of every device in the
        /// session's gateways; it is not refreshed afterwards.
        /// </summary>
        private ObservableCollection<string> _AccountGroupList;
        public ObservableCollection<string> AccountGroupList { get { return _AccountGroupList; } }

        private string _ReleGroup;
        /// <summary>
        /// Trimmed the same way as ReleName; an empty result is skipped by SaveSettings, so a group
        /// cannot be cleared from here.
        /// </summary>
        public string ReleGroup
        {
            get { return _ReleGroup; }
            set
            {
                if (value != null)
                    value = value.Trim();

                SetProperty(ref _ReleGroup, value);
            }
        }

        public string GwDeviceList { get { return string.Format(LanguageManager.Instance[(int)L1.Setting_Device_List_Title], LanguageManager.Instance[(int)L1.Rele]); } }

        public string TimeFormatTitle { get { return LanguageManager.Instance[(int)L1.Setting_Time_Format_Title] + ":"; } }
        /// <summary>
        /// The picker shows these strings, and SaveSettings maps the chosen one back with
        /// TimeUtility.StrToTimeHourFormat, so the list and that converter must agree.
        /// </summary>
        public List<string> TimeFormatListStr { get { return TimeUtility.TimeHourFormatsList; } }
        private string _TimeFormatSelected;
        public string TimeFormatSelected { get { return _TimeFormatSelected; } set { SetProperty(ref _TimeFormatSelected, value); } }

        public string FirstDayTitle { get { return LanguageManager.Instance[(int)L1.Setting_First_Week_Day_Title] + ":"; } }
        public List<string> FirstDayListStr { get { return TimeUtility.FirstDaysOfWeekList; } }
        private string _FirstDaySelected;
        public string FirstDaySelected { get { return _FirstDaySelected; } set { SetProperty(ref _FirstDaySelected, value); } }

        public string TimezoneTitle { get { return LanguageManager.Instance[(int)L1.Setting_Timezone_Title] + ":"; } }
        /// <summary>
        /// Rebuilt on every read from the keys of ApiConstants.TIMEZONES, passed through
        /// LanguageManager for display.
        /// </summary>
        public List<string> Timezones { get { return LanguageManager.Instance.Timezones(ApiConstants.TIMEZONES.Keys.ToList<string>()); } }
        private string _TimezoneSelected;
        public string TimezoneSelected { get { return _TimezoneSelected; } set { SetProperty(ref _TimezoneSelected, value); } }

        public string ReleTitle { get { return LanguageManager.Instance[(int)L1.Rele] + ":"; } }
        public string ReleNum { get { return SwitchProgItem.DevNum.ToString(); } }

        public string GwMacTitle { get { return LanguageManager.Instance[(int)L1.Setting_Gateway_MAC_Title] + ":"; } }
        public string FwWifiTitle { get { return LanguageManager.Instance[(int)L1.Setting_Fw_Wifi_Title] + ":"; } }

        public string GenericPopupTitle { get { return LanguageManager.Instance[(int)L1.Button_Send_Invitation]; } }
        public string GenericPopupEntryTitle { get { return LanguageManager.Instance[(int)L1.Setting_Email_Title]; } }
        public string GenericPopupEntryPholder { get { return LanguageManager.Instance[(int)L1.Setting_Email_Pholder]; } }
        public string GenericPopupEntryText { get; set; }
        /// <summary>
        /// A failed resource lookup is swallowed and null is returned, leaving the entry with its
        /// default style.
        /// </summary>
        public Style GenericPopupEntryStyle { get { try { return AppDictionary.TryGetResource<Style>("EntryEmailStyle"); } catch { } return null; } }

        /// <summary>
        /// True only when the gateway has exactly one device, meaning this channel is the last one.
        /// The popup then uses the "dissociate last" text and the Button_Dissociate label.
        /// </summary>
        public bool DeleteFullEnabled { get { return _Device.GatewayDevices.Count == 1; } }
        /// <summary>
        /// Both branches insert the same label, the product name followed by "(&lt;Rele text&gt;
        /// &lt;DevNum&gt;)"; only the format string differs.
        /// </summary>
        public string DeletePopupText
        {
            get
            {
                return DeleteFullEnabled ?
                    string.Format(
                        LanguageManager.Instance[(int)L1.Setting_Popup_Dissociate_Last], ApiUtility.GetIotProductName(CoreApp.Customer, _Device.GatewayDevId) + " (" + LanguageManager.Instance[(int)L1.Rele] + " " + _Device.DevNum.ToString() + ")")
                    :
                    string.Format(
                        LanguageManager.Instance[(int)L1.Setting_Popup_Dissociate], ApiUtility.GetIotProductName(CoreApp.Customer, _Device.GatewayDevId) + " (" + LanguageManager.Instance[(int)L1.Rele] + " " + _Device.DevNum.ToString() + ")");
            }
        }
        public string DeleteFullText { get { return DeleteFullEnabled ? LanguageManager.Instance[(int)L1.Button_Dissociate] : LanguageManager.Instance[(int)L1.Switch_Settings_Remove_Device]; } }


        // commands
        public ICommand GatewaySettingsCommand { get { return new Command(GatewaySettings); } }

        /// <summary>
        /// Command getters build a new Command on each read. PopupConfirmCommand is the confirm
        /// action of the entry popup that OpenInvitationPopup opens.
        /// </summary>
        public ICommand OpenInvitationPopupCommand { get { return new Command(OpenInvitationPopup); } }
        public ICommand PopupConfirmCommand { get { return new Command(DeviceShare); } }

        public ICommand ReconfigureDeviceConnectionCommand { get { return new Command(ReconfigureDeviceConnection); } }
        public ICommand FwUpdateCommand { get { return new Command(FwUpdate); } }

        /// <summary>
        /// RemoveDeviceCommand only opens the popup. The other two run the removal itself:
        /// DissociateDeviceCommand always passes false, and DeleteDeviceCommand passes true only
        /// for a single-device gateway. With a device count of 2, both commands dissociate the
        /// channel.
        /// </summary>
        public ICommand RemoveDeviceCommand { get { return new Command(RemoveDevice); } }
        public ICommand DissociateDeviceCommand { get { return new Command(() => RemoveDevice(false)); } }
        public ICommand DeleteDeviceCommand { get { return new Command(() => RemoveDevice(_Device.GatewayDevices.Count == 1)); } }


        /// <summary>
        /// Passes "SWITCHSET" to the base. For each device of each session gateway, its group is
        /// added if ApiUtility accepts it for the customer and FirstOrDefault finds no equal entry;
        /// groups "A", "A", "B" give ["A", "B"].
        /// </summary>
        public SwitchSettingsViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, IPrefService prefs, IUIDialog uiDialog) : base(logProvider, navigation, messenger, prefs, uiDialog, "SWITCHSET")
        {
            NavigationBarSecondaryText = LanguageManager.Instance[(int)L1.Setting_Devices_Title];

            _AccountGroupList = new ObservableCollection<string>();
            foreach (Gateway gw in _SessionService.Gateways)
                foreach (DeviceIot device in gw.Devices)
                    if (ApiUtility.DeviceValidGroup(CoreApp.Customer, device.Group))
                        if (_AccountGroupList.FirstOrDefault(group => group == device.Group) == null)
                            _AccountGroupList.Add(device.Group);
        }

        /// <summary>
        /// Stores only the reference; values are copied into the bindable properties later, in
        /// ViewAppeared.
        /// </summary>
        public override void Prepare(SwitchProgGS001M device)
        {
            _Device = device;
        }

        public override void ViewAppearing()
        {
            try
            {
                base.ViewAppearing();

                // The handler runs on the main thread and is registered under this instance's
                // ToString() key.
                SubscribeOnMainThread<MessageDeviceChanged>(DeviceChanged, this.ToString());
            }
            catch (Exception ex) { DEVICE_SET_E("appearing error", ex); }
        }
        public override void ViewAppeared()
        {
            try
            {
                base.ViewAppeared();

                // Re-read from _Device on every appearance, replacing whatever the properties held
                // before.
                ReleName = _Device.Name;
                ReleGroup = _Device.Group;
                TimeFormatSelected = TimeUtility.TimeHourFormatToString(SwitchProgItem.TimeFormat);
                FirstDaySelected = ApiTimeUtility.DayTranslation(SwitchProgItem.WeekFirstDay);
                // A null device timezone falls back to the local one, and a timezone equal to
                // ApiConstants.API_DEFAULT_TIMEZONE is shown as "Europe/Rome". SaveSettings
                // compares the selection with _Device.Timezone, so in both cases it enqueues
                // ChangeGatewayTimezone when the view disappears.
                string timezone = _Device.Timezone ?? LanguageManager.Instance.TimezoneLocal;
                TimezoneSelected = (timezone == ApiConstants.API_DEFAULT_TIMEZONE) ? "Europe/Rome" : timezone;

                // Not awaited: the view goes on while the account loads in the background.
                if (_Account == null)
                    Task.Run(LoadUserEmail).ConfigureAwait(false);
            }
            catch (Exception ex) { DEVICE_SET_E("appeared error", ex); }
        }

        public override void ViewDisappearing()
        {
            try
            {
                // Runs before base.ViewDisappearing each time the view disappears, including when
                // navigating to gateway settings or device search.
                SaveSettings();

                base.ViewDisappearing();
            }
            catch (Exception ex) { DEVICE_SET_E("disappearing error", ex); }
        }

        /// <summary>
        /// The progress indicator is shown for as long as the session is paused.
        /// </summary>
        protected override void SessionChanged(SessionStageChanged msg)
        {
            try
            {
                base.SessionChanged(msg);

                // aggiorno la visualizzazione info del gateway in base allo stato della sessione
                ProgressIsRunning = SessionPaused;
                RaisePropertyChanged(() => SensorDisconnected);

            }
            catch (Exception ex) { DEVICE_SET_E("session changed", ex); }
        }

        private void DeviceChanged(MessageDeviceChanged msg)
        {
            try
            {
                // Only PhaseChanged events are handled, since the phase is what SensorDisconnected
                // reads; other gateway events are ignored.
                if (msg.GatewayEvent == e_GatewayEvent.PhaseChanged)
                {
                    ProgressIsRunning = SessionPaused;
                    RaisePropertyChanged(() => SensorDisconnected);
                }               
            }
            catch (Exception ex) { DEVICE_SET_E("gateway changed", ex); }
        }

       // settings
        private void SaveSettings()
        {
            // Each check stands alone, so up to five commands are queued in this order: name,
            // group, timezone, time format, first day. Name, group and timezone are skipped when
            // empty. Time format and first day are compared after converting the selected string
            // back to the device type. Renaming "Relay 1" to "Pump" with nothing else changed
            // queues a single ChangeDeviceName carrying "Pump".
            try
            {
                DEVICE_SET_W("updating relè " + _Device.DMAC, "SaveSettings");

                if (!string.IsNullOrEmpty(ReleName) && _Device.Name != ReleName)
                {
                    _Device.Enqueue(new GatewayCommand(e_CommandType.ChangeDeviceName, _Device, ReleName));
                }
                if (!string.IsNullOrEmpty(ReleGroup) && _Device.Group != ReleGroup)
                {
                    _Device.Enqueue(new GatewayCommand(e_CommandType.ChangeDeviceGroup, _Device, ReleGroup));
                }
                if (!string.IsNullOrEmpty(TimezoneSelected) && _Device.Timezone != TimezoneSelected)
                {
                    _Device.Enqueue(new GatewayCommand(e_CommandType.ChangeGatewayTimezone, _Device, TimezoneSelected));
                }
                // The conversion runs once for the comparison and again to build the command
                // argument.
                if (_Device.TimeFormat != TimeUtility.StrToTimeHourFormat(TimeFormatSelected))
                {
                    _Device.Enqueue(new GatewayCommand(e_CommandType.ChangeDeviceTimeFormat, _Device, TimeUtility.StrToTimeHourFormat(TimeFormatSelected)));
                }
                if (_Device.WeekFirstDay != ApiTimeUtility.TranslationToDay(FirstDaySelected))
                {
                    _Device.Enqueue(new GatewayCommand(e_CommandType.ChangeDeviceWeekFirstDay, _Device, ApiTimeUtility.TranslationToDay(FirstDaySelected)));
                }
            }
            catch (Exception ex) { DEVICE_SET_E("save rele settings error", ex); }
        }

        private void GatewaySettings()
        {
            try
            {
                _NavigationService.Navigate<GatewaySettingsViewModel, DeviceIot>(_Device);
            }
            catch (Exception ex) { DEVICE_SET_E("open gateway settings error", ex); }
        }

        private void OpenInvitationPopup()
        {
            try
            {
                // Cleared so the popup always opens with an empty entry.
                GenericPopupEntryText = "";
                OpenTemplatePopup("EntryGenericPopup");
            }
            catch (Exception ex) { DEVICE_SET_E("open invitation popup error", ex); }
        }

        private async void DeviceShare()
        {
            // Each catch resets ProgressIsRunning, because an exception from the request skips the
            // reset that follows it. A SessionException leads to a logout to refresh the session;
            // an ApiException or any other exception shows an alert.
            try
            {
                // Trimmed before validation; a null entry stays null and fails the empty check.
                string mailToShare = GenericPopupEntryText?.Trim();
                if (string.IsNullOrEmpty(mailToShare) || !System.Text.RegularExpressions.Regex.Match(mailToShare, "^([\\w\\.\\-]+)@([\\w\\-]+)((\\.(\\w){2,63})+)$").Success)
                {
                    await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[(int)L1.Title_Attention], LanguageManager.Instance[(int)L1.Login_Message_Email], LanguageManager.Instance[(int)L1.Button_Ok], false));
                    return;
                }

                // Sharing with the account's own email is refused, using an exact, case-sensitive
                // comparison.
                if (_Account != null && !string.IsNullOrEmpty(_Account.email) && mailToShare == _Account.email)
                {
                    await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[(int)L1.Title_Attention], LanguageManager.Instance[(int)L1.Setting_Email_Same_User], LanguageManager.Instance[(int)L1.Button_Ok], false));
                    return;

                }

                // The confirmation shows the channel as "<Rele text> N/2" together with the
                // address. Cancel returns with the entry popup still open.
                bool ret = await PromptDisplayAlert(new AlertMessage("", string.Format(LanguageManager.Instance[(int)L1.Period_Popup_Share], LanguageManager.Instance[(int)L1.Rele] + " " + _Device.DevNum.ToString() + "/2", mailToShare), LanguageManager.Instance[(int)L1.Button_Ok], LanguageManager.Instance[(int)L1.Button_Cancel], false));
                if (!ret)
                    return;

                ProgressIsRunning = true;

                ApiGuestInvite guest = new ApiGuestInvite();
                guest.email = mailToShare;
                guest.mac_address = _Device.GatewayMac;
                // DevId is cast to byte and sent as decimal text.
                guest.type = ((byte)_Device.DevId).ToString();
                guest.number = _Device.DevNum.ToString();
                guest.isGalrelia = _Device.Galrelia;

                guest = await ApiService.Manager.Instance.RequestIotDeviceGuestAsyncGalrelia(guest, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
                // The id token returned with the response replaces the stored one for later calls.
                _SessionService.SetIdToken(guest.IdToken);

                ProgressIsRunning = false;

                // A Generic result becomes an exception, so the generic catch shows the
                // Error_Generic text. For an Error result, the two known codes, matched by
                // substring, each get their own alert and close the popup. Any other error is only
                // logged. Success shows a toast.
                if (ApiUtility.GetCallResult(guest?.result) == e_Result.Generic)
                {
                    throw new Exception(LanguageManager.Instance[(int)L1.Error_Generic]);
                }
                else if (ApiUtility.GetCallResult(guest.result) == e_Result.Error)
                {
                    if (guest.error.Contains(ApiConstants.ERR_INVITE_USER_NOT_VALID))
                    {
                        await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[(int)L1.Title_Attention], string.Format(LanguageManager.Instance[(int)L1.Setting_Invitation], mailToShare), LanguageManager.Instance[(int)L1.Button_Ok], false));
                        CloseTemplatePopup();
                        return;
                    }
                    else if (guest.error.Contains(ApiConstants.ERR_INVITE_DEVICE_ALREADY_SHARED))
                    {
                        await PromptDisplayAlert(new AlertMessage("", string.Format(LanguageManager.Instance[(int)L1.Setting_Share_Already_Shared], mailToShare), LanguageManager.Instance[(int)L1.Button_Ok], false));
                        CloseTemplatePopup();
                        return;
                    }
                    else
                        DEVICE_SET_E("request invitation ERR: " + guest.error, null);
                }
                else
                    PromptToast(LanguageManager.Instance[(int)L1.Toast_Share_Device_Sent]);

                // Reached on success and on unmatched errors, so the popup closes in both cases.
                CloseTemplatePopup();
            }
            catch (SessionException ex) { DEVICE_SET_E("session error", ex); ProgressIsRunning = false; await LogoutToRefreshSession(); }
            catch (ApiException ex) { DEVICE_SET_E("share API error", ex); ProgressIsRunning = false; await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[(int)L1.Title_Attention], IotUtility.ApiExceptionMessage(ex), LanguageManager.Instance[(int)L1.Button_Ok], false)); }
            catch (Exception ex) { DEVICE_SET_E("share generic error", ex); ProgressIsRunning = false; await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[(int)L1.Title_Attention], ex.Message, LanguageManager.Instance[(int)L1.Button_Ok], false)); }
        }

        private void ReconfigureDeviceConnection()
        {
            try
            {
                // Wi-Fi reconfiguration passes the gateway MAC to DeviceFindViewModel, with the
                // pairing device built from the gateway device id.
                PairDeviceDetail detail = new PairDeviceDetail(e_PairOperation.ReconfigureWiFi, null, _Device.GatewayMac, e_BleTrigger.None);
                detail.Device = new PairDevice(_Device.GatewayDevId);
                _NavigationService.Navigate<DeviceFindViewModel, PairDeviceDetail>(detail);
            }
            catch (Exception ex) { DEVICE_SET_E("reconfigure device connection error", ex); }
        }
        private void FwUpdate()
        {
            try
            {
                // Firmware update goes through device search over the FwUpdate trigger with no MAC,
                // while Wi-Fi reconfiguration passes the gateway MAC and no trigger.
                PairDeviceDetail detail = new PairDeviceDetail(e_PairOperation.UpdateFw, null, null, e_BleTrigger.FwUpdate);
                detail.Device = new PairDevice(_Device.GatewayDevId);
                _NavigationService.Navigate<DeviceFindViewModel, PairDeviceDetail>(detail);
            }
            catch (Exception ex) { DEVICE_SET_E("firmare update error", ex); }
        }

        private void RemoveDevice()
        {
            try
            {
                // The three removal properties depend on GatewayDevices.Count, which can change
                // after the view is bound, so they are raised before the popup reads them.
                RaisePropertyChanged(() => DeleteFullEnabled);
                RaisePropertyChanged(() => DeletePopupText);
                RaisePropertyChanged(() => DeleteFullText);
                OpenTemplatePopup("DeletePopup");
            }
            catch (Exception ex) { DEVICE_SET_E("opening remove popup error", ex); }
        }
        /// <summary>
        /// everyDevice true deletes the gateway, false dissociates this channel. Each path has an
        /// Galrelia variant using id and refresh tokens and one that needs a Melnonex login.
        /// </summary>
        private async void RemoveDevice(bool everyDevice)
        {
            try
            {
                // Cancelling here returns before CloseTemplatePopup, leaving the removal popup
                // open.
                bool ret = await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[(int)L1.Title_Attention], string.Format(LanguageManager.Instance[(int)L1.Setting_Confirm_Dissociate], ApiUtility.GetIotProductName(CoreApp.Customer, _Device.GatewayDevId) + " (" + LanguageManager.Instance[(int)L1.Rele] + " " + _Device.DevNum.ToString() + ")"), LanguageManager.Instance[(int)L1.Button_Ok], LanguageManager.Instance[(int)L1.Button_Cancel], false));
                if (!ret)
                    return;

                ProgressIsRunning = true;
                // The popup closes before the API call, so failures appear as alerts over the
                // settings view.
                CloseTemplatePopup();

                ApiGateway gatewayRemoved = null;
                if (everyDevice)
                {
                    if (_Device.Galrelia)
                    {
                        gatewayRemoved = await ApiService.Manager.Instance.DeleteGatewayAsyncGalrelia(new ApiGateway() { mac_address = _Device.GatewayMac, type = _Device.DevId, number = _Device.DevNum }, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
                        // The id token returned with the removal response replaces the stored one.
                        _SessionService.SetIdToken(gatewayRemoved.IdToken);
                    }
                    else
                    {
                        // Without a Melnonex login no call is made, gatewayRemoved stays null and
                        // the generic error below is raised.
                        if (_SessionService.IsLoggedToMelnonex)
                            gatewayRemoved = await ApiService.Manager.Instance.DeleteGatewayAsync(new ApiGateway() { mac_address = _Device.GatewayMac, type = _Device.DevId, number = _Device.DevNum }, _SessionService.MelnonexToken);
                    }
                }
                else
                {
                    if (_Device.Galrelia)
                    {
                        // Dissociation sends the same gateway fields as the full delete; only the
                        // API call differs.
                        gatewayRemoved = await ApiService.Manager.Instance.DisassocGatewayAsyncGalrelia(new ApiGateway() { mac_address = _Device.GatewayMac, type = _Device.DevId, number = _Device.DevNum }, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
                        _SessionService.SetIdToken(gatewayRemoved.IdToken);
                    }
                    else
                    {
                        if (_SessionService.IsLoggedToMelnonex)
                            gatewayRemoved = await ApiService.Manager.Instance.DisassocGatewayAsync(new ApiGateway() { mac_address = _Device.GatewayMac, type = _Device.DevId, number = _Device.DevNum }, _SessionService.MelnonexToken);
                    }
                }

                // Covers the non-Galrelia paths without a Melnonex login. The resulting exception
                // reaches the generic catch, which shows the Error_Generic text.
                if (gatewayRemoved == null)
                    throw new Exception(LanguageManager.Instance[(int)L1.Error_Generic]);

                DEVICE_SET_W("removed switch=" + gatewayRemoved.ToString(), "RemoveDevice");

                // Progress is cleared before navigating, since the navigation is awaited and
                // replaces this view.
                ProgressIsRunning = false;

                // go home aggressively
                DEVICE_SET_W("return to home and re-init gateways in aggressive mode", "RemoveDevice");
                // Goes to MainDetailViewModel with Aggressive set to true, the mode the log line
                // describes as re-initializing gateways.
                await _NavigationService.Navigate<MainDetailViewModel, AggressiveMode>(new AggressiveMode() { Aggressive = true });
            }
            catch (SessionException ex) { DEVICE_SET_E("session error", ex); ProgressIsRunning = false; await LogoutToRefreshSession(); }
            catch (ApiException ex) { DEVICE_SET_E("API error", ex); ProgressIsRunning = false; await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[(int)L1.Title_Attention], IotUtility.ApiExceptionMessage(ex), LanguageManager.Instance[(int)L1.Button_Ok], false)); }
            catch (Exception ex) { DEVICE_SET_E("generic error", ex); ProgressIsRunning = false; await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[(int)L1.Title_Attention], ex.Message, LanguageManager.Instance[(int)L1.Button_Ok], false)); }
        }

        // utility
        private async void LoadUserEmail()
        {
            try
            {
                // On success the account's id token replaces the stored one. On failure the error
                // is only logged and _Account stays null, so the next ViewAppeared tries again.
                _Account = await ApiService.Manager.Instance.LoadAccountAsyncGalrelia(false, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
                _SessionService.SetIdToken(_Account.idToken);
            }
            catch (Exception ex) { DEVICE_SET_E("get account error", ex); }
        }

        // log
        private void DEVICE_SET_I(string message, [CallerMemberName]string caller = "SWITCH_SET_I") { Logger.I(caller + ": " + message, "DEVICE_SET_I"); }
        /// <summary>
        /// CallerMemberName fills caller with the calling method's name unless one is given. For
        /// example, the error logged in DeviceChanged reads "DeviceChanged: gateway changed", while
        /// the SaveSettings warning passes "SaveSettings" explicitly.
        /// </summary>
        private void DEVICE_SET_W(string message, [CallerMemberName]string caller = "SWITCH_SET_W") { Logger.W(caller + ": " + message, "DEVICE_SET_W"); }
        private void DEVICE_SET_E(string message, Exception ex = null, [CallerMemberName]string caller = "SWITCH_SET_E") { Logger.E(caller + ": " + message, ex, "DEVICE_SET_E"); }
    }
}
