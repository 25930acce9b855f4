/*
 * Backs the settings screen of one programmable thermostat, whose device object arrives through
 * Prepare before the view's lifecycle calls read it. The constructor collects the valid group
 * names from every session gateway. ViewAppeared turns the device's values into display strings
 * for the pickers and starts a background load of the user account. ViewDisappearing compares
 * those strings back against the device and queues one gateway command for each value the user
 * changed. The rest of the class drives sharing by email, removing or dissociating the device,
 * Wi-Fi reconfiguration and firmware update, with the same progress, logging and alert handling
 * throughout.
 */
using ZALRAVEL.DataModels;
using ZALRAVEL.Functions;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using ZALRAVEL.Resources;
using ZALRAVEL.Services;
using ApiService;
using ApiService.Models;
using ApiService.Utility;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace ZALRAVEL.ViewModels
{
    /// <summary>
    /// The generic argument is the navigation parameter type, so the screen is opened with the
    /// device itself and Prepare stores it.
    /// </summary>
    public class ThermostatDTDSettingsViewModel : BaseContentViewModel<ThermostatProgDTD>
    {
        #region Private members

        /// <summary>
        /// Set only in Prepare. Properties, commands and lifecycle handlers all dereference it, so
        /// each of them needs Prepare to have run first.
        /// </summary>
        private ThermostatProgDTD _Device;
        /// <summary>
        /// Null until LoadUserEmail finishes. DeviceShare reads it to refuse an invite to the
        /// user's own email, and skips that check while it is still null or has no email.
        /// </summary>
        private ApiAccount _Account;
        //IotGroupList
        private ObservableCollection<string> _AccountGroupList;

        /// <summary>
        /// These fields hold the display strings shown in the pickers, not enum values.
        /// SaveSettings converts each one back to its enum or raw value before comparing it with
        /// the device.
        /// </summary>
        private string _DeviceName = null;
        private string _DeviceGroup = null;
        private string _FunctioningSelected = null;
        private string _ManualModeSelected = null;
        private string _TimeFormatSelected = null;
        private string _FirstDaySelected = null;
        private string _LanguageSelected = null;
        private string _TimezoneSelected = null;

        #endregion

        #region Constructor
        public ThermostatDTDSettingsViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, IPrefService prefs, IUIDialog uiDialog) :
            base(logProvider, navigation, messenger, prefs, uiDialog, "THERMOSET")
        {
            // Set once at construction from the current language, so a language switch while the
            // screen is open does not update it.
            NavigationBarSecondaryText = LanguageManager.Instance[(int)LanguageMapping.FIELD_THERMOSET];

            // The list is built only here, from the gateways the session holds when the view model
            // is created. Groups that appear later are not offered until a new instance is made.
            _AccountGroupList = new ObservableCollection<string>();
            foreach (Gateway gw in _SessionService.Gateways)
            {
                foreach (DeviceIot device in gw.Devices)
                {
                    // A group is added only if DeviceValidGroup accepts it for the current
                    // customer and it is not in the list yet. Two devices in the same group give a
                    // single entry, and entries keep the order in which gateways and devices are
                    // visited.
                    if (ApiUtility.DeviceValidGroup(CoreApp.Customer, device.Group))
                        if (_AccountGroupList.FirstOrDefault(group => group == device.Group) == null)
                            _AccountGroupList.Add(device.Group);
                }
            }
        }
        #endregion

        #region Base Override
        /// <summary>
        /// Receives the navigation parameter. Nothing else assigns _Device, so this must run before
        /// ViewAppeared.
        /// </summary>
        public override void Prepare(ThermostatProgDTD device)
        {
            _Device = device;
        }

        public override void ViewAppearing()
        {
            try {
                // Base call first, then the subscription. ToString() is passed as the subscription
                // tag for this view model.
                base.ViewAppearing();
                //Messages
                SubscribeOnMainThread<MessageDeviceChanged>(new Action<MessageDeviceChanged>(DeviceChanged), ToString());
            } catch (Exception ex) {
                // Any failure is only logged, so the screen still appears without the
                // device-changed subscription.
                DEVICE_SET_E("appearing error", ex);
            }
        }

        public override void ViewAppeared()
        {
            try {
                base.ViewAppeared();
                // The DeviceName setter trims the value, so a name with leading or trailing spaces
                // already differs from _Device.Name. SaveSettings would then send a rename on
                // leave.
                DeviceName = _Device.Name;
                // The device's group is shown only if it is valid for the customer and also
                // present in the account list. Otherwise the field is empty, and SaveSettings
                // never sends an empty group.
                string group = ApiUtility.DeviceValidGroup(CoreApp.Customer, _Device.Group) ? _Device.Group : "";
                DeviceGroup = _AccountGroupList.FirstOrDefault(g => g == group) != null ? group : "";
                // Each enum is turned into its localized string. SaveSettings maps the string back
                // with the matching Str function, so a value that does not survive this round trip
                // counts as a change and is sent.
                FunctioningSelected = IotUtility.SummerWinterModeToStr(ThermostatProgItem.SummerWinterMode);
                ManualModeSelected = IotUtility.ManualModeToStr(ThermostatProgItem.ManualMode);
                TimeFormatSelected = TimeUtility.TimeHourFormatToString(ThermostatProgItem.TimeFormat);
                FirstDaySelected = ApiTimeUtility.DayTranslation(ThermostatProgItem.WeekFirstDay);
                LanguageSelected = IotUtility.LanguageToStr(ThermostatProgItem.Language);
                // A device with no timezone shows the local timezone. _Device.Timezone is then
                // null and differs from TimezoneSelected, so leaving the screen queues
                // ChangeGatewayTimezone with the local zone even if the picker was not touched.
                string timezone = _Device!.Timezone ?? LanguageManager.Instance.TimezoneLocal;
                // The API's default timezone value is displayed as "Europe/Rome". Any other value
                // is shown as it is.
                TimezoneSelected = timezone == ApiConstants.API_DEFAULT_TIMEZONE ? "Europe/Rome" : timezone;
                // The account is loaded only while _Account is still null. The task is started and
                // not awaited, so ViewAppeared returns at once and LoadUserEmail runs on a pool
                // thread.
                if (_Account == null)
                    Task.Run(LoadUserEmail).ConfigureAwait(false);
            } catch (Exception ex) {
                DEVICE_SET_E("appeared error", ex);
            }
        }

        public override void ViewDisappearing()
        {
            try {
                //Send only changed settings
                SaveSettings();
                base.ViewDisappearing();
            } catch (Exception ex) {
                DEVICE_SET_E("disappearing error", ex);
            }
        }

        protected override void SessionChanged(SessionStageChanged msg)
        {
            try {
                base.SessionChanged(msg);
                // The progress indicator mirrors SessionPaused: it shows while the session is
                // paused and hides when it resumes.
                ProgressIsRunning = SessionPaused;
                // SensorDisconnected has no backing field, so its binding refreshes only when this
                // notification is raised here or in DeviceChanged.
                RaisePropertyChanged(() => SensorDisconnected);
            } catch (Exception ex) {
                DEVICE_SET_E("session changed", ex);
            }
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Returns the same object as _Device, typed as its base ThermostatProg. SaveSettings and
        /// ViewAppeared read the thermostat fields through this property.
        /// </summary>
        public ThermostatProg ThermostatProgItem { get => _Device; }

        public bool SensorDisconnected {
            get {
                // Recomputed from the device's Phase on every read. Bindings see a new value only
                // after RaisePropertyChanged.
                return IotUtility.DeviceIsNotConnected(_Device.Phase);
            }
        }
        public String DeviceName {
            get {
                return _DeviceName;
            }
            set {
                // A null value stays null, and " Hall " is stored as "Hall". SetProperty raises
                // PropertyChanged only when the trimmed value differs from the stored one.
                value = value?.Trim();
                SetProperty(ref _DeviceName, value);
            }
        }
        public ObservableCollection<string> AccountGroupList {
            get { return _AccountGroupList; }
        }
        public String DeviceGroup {
            get {
                return _DeviceGroup;
            }
            set {
                // Trimmed like DeviceName. An empty or null result leaves the group unchanged when
                // SaveSettings runs.
                value = value?.Trim();
                SetProperty(ref _DeviceGroup, value);
            }
        }
        /// <summary>
        /// Fills the localized template with the product name for the thermostat's own DevId. The
        /// titles further down use the gateway's DevId instead.
        /// </summary>
        public String GwDeviceList { get => string.Format(LanguageManager.Instance[(int)LanguageMapping.FIELD_THERMOSET_ALLOWED], ApiUtility.GetIotProductName(CoreApp.Customer, _Device.DevId)); }
        public string FunctioningTitle { get => LanguageManager.Instance[(int)LanguageMapping.FIELD_THERMOSET_FUNCTIONING] + ":"; }
        public List<string> FunctioningListStr { get => IotUtility.SummerWinterModeListStr; }
        public string FunctioningSelected {
            get => _FunctioningSelected;
            set => SetProperty(ref _FunctioningSelected, value);
        }
        public string ManualModeTitle { get => LanguageManager.Instance[(int)LanguageMapping.FIELD_THERMOSET_MODE] + ":"; }
        public List<string> ManualModeListStr { get => IotUtility.ManualModeListStr; }
        public string ManualModeSelected {
            get => _ManualModeSelected;
            set => SetProperty(ref _ManualModeSelected, value);
        }
        public string TimeFormatTitle { get => LanguageManager.Instance[(int)LanguageMapping.FIELD_THERMOSET_TIME_FORMAT] + ":"; }
        public List<string> TimeFormatListStr { get => TimeUtility.TimeHourFormatsList; }
        public string TimeFormatSelected {
            get => _TimeFormatSelected;
            set => SetProperty(ref _TimeFormatSelected, value);
        }
        public string FirstDayTitle { get => LanguageManager.Instance[(int)LanguageMapping.FIELD_FIRST_DAY_WEEK] + ":"; }
        public List<string> FirstDayListStr { get => TimeUtility.FirstDaysOfWeekList; }
        public string FirstDaySelected {
            get => _FirstDaySelected;
            set => SetProperty(ref _FirstDaySelected, value);
        }
        public string LanguageTitle { get => LanguageManager.Instance[(int)LanguageMapping.FIELD_THERMOSET_LANGUAGE] + ":"; }
        public List<string> Languages { get => IotUtility.LanguageListStr; }
        public string LanguageSelected {
            get => _LanguageSelected;
            set => SetProperty(ref _LanguageSelected, value);
        }
        public string TimezoneTitle { get => LanguageManager.Instance[(int)LanguageMapping.FIELD_PROFILE_TIMEZONE] + ":"; }
        /// <summary>
        /// Builds a new list of localized timezone names from the keys of ApiConstants.TIMEZONES on
        /// each read.
        /// </summary>
        public List<string> Timezones { get => LanguageManager.Instance.Timezones(ApiConstants.TIMEZONES.Keys.ToList()); }
        public string TimezoneSelected {
            get => _TimezoneSelected;
            set => SetProperty(ref _TimezoneSelected, value);
        }
        public string GwMacTitle { get => LanguageManager.Instance[(int)LanguageMapping.FIELD_THERMOSET_MAC_ADDRESS] + ":"; }
        /// <summary>
        /// Prefixes the title with the product name of the gateway the thermostat belongs to, as
        /// FwWifiTitle does.
        /// </summary>
        public string FwCpuTitle { get => ApiUtility.GetIotProductName(CoreApp.Customer, _Device.GatewayDevId) + " " + LanguageManager.Instance[(int)LanguageMapping.FIELD_THERMOSET_FW_CPU] + ":"; }
        public string FwWifiTitle { get => ApiUtility.GetIotProductName(CoreApp.Customer, _Device.GatewayDevId) + " " + LanguageManager.Instance[(int)LanguageMapping.FIELD_THERMOSET_FW_WIFI] + ":"; }
        public string FwDeviceTitle { get => LanguageManager.Instance[(int)LanguageMapping.FIELD_THERMOSET_FW_DEVICE] + ":"; }
        //Generic popup
        public string GenericPopupTitle { get => LanguageManager.Instance[(int)LanguageMapping.LABEL_POPUP_GENERIC]; }
        public string GenericPopupEntryTitle { get => LanguageManager.Instance[(int)LanguageMapping.LABEL_MAIL_INVITE]; }
        public string GenericPopupEntryPholder { get => LanguageManager.Instance[(int)LanguageMapping.FIELD_MAIL_PLACEHOLDER]; }
        /// <summary>
        /// Bound to the entry in the invitation popup. OpenInvitationPopup clears it and
        /// DeviceShare reads it.
        /// </summary>
        public string GenericPopupEntryText { get; set; }
        /// <summary>
        /// If the "EntryEmailStyle" resource is missing or the lookup throws, the exception is
        /// swallowed and the entry gets no style (null).
        /// </summary>
        public Style GenericPopupEntryStyle { get { try { return AppDictionary.TryGetResource<Style>("EntryEmailStyle"); } catch { } return null; } }
        /// <summary>
        /// True only when the gateway has exactly one device. For example, a Count of 2 gives
        /// false, and DeleteDeviceCommand then dissociates instead of deleting the gateway.
        /// </summary>
        public bool DeleteFullEnabled { get => _Device.GatewayDevices.Count == 1; }
        /// <summary>
        /// Chooses between two localized delete messages with DeleteFullEnabled, both filled with
        /// the gateway's product name.
        /// </summary>
        public string DeletePopupText { get => DeleteFullEnabled ? string.Format(LanguageManager.Instance[(int)LanguageMapping.LABEL_THERMOSET_DELETE1], ApiUtility.GetIotProductName(CoreApp.Customer, _Device.GatewayDevId)) : string.Format(LanguageManager.Instance[(int)LanguageMapping.LABEL_THERMOSET_DELETE], ApiUtility.GetIotProductName(CoreApp.Customer, _Device.GatewayDevId)); }
        public string DeleteFullText { get => DeleteFullEnabled ? LanguageManager.Instance[(int)LanguageMapping.FIELD_REMOVE2] : LanguageManager.Instance[(int)LanguageMapping.FIELD_REMOVE]; }
        #endregion

        #region Public Commands
        public ICommand GatewaySettingsCommand
        {
            // Each read of a command property builds a new Command wrapping the matching private
            // method.
            get { return new Command(GatewaySettings); }
        }

        public ICommand OpenInvitationPopupCommand
        {
            get { return new Command(OpenInvitationPopup); }
        }

        public ICommand PopupConfirmCommand
        {
            get { return new Command(DeviceShare); }
        }

        public ICommand ReconfigureDeviceConnectionCommand {
            get { return new Command(ReconfigureDeviceConnection); }
        }

        public ICommand FwUpdateCommand {
            get { return new Command(FwUpdate); }
        }

        public ICommand RemoveDeviceCommand {
            get { return new Command(RemoveDevice); }
        }

        public ICommand DissociateDeviceCommand {
            // Always dissociates, whatever DeleteFullEnabled says.
            get { return new Command(() => RemoveDevice(false)); }
        }

        public ICommand DeleteDeviceCommand {
            // DeleteFullEnabled is read when the command runs, not when it is created. The choice
            // between deleting the gateway and dissociating follows the gateway's device count at
            // that moment.
            get { return new Command(() => RemoveDevice(DeleteFullEnabled)); }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Handles device-changed messages on the main thread, through the subscription made in
        /// ViewAppearing.
        /// </summary>
        private void DeviceChanged(MessageDeviceChanged msg)
        {
            try {
                // Only phase changes matter on this screen. They update the progress flag and the
                // disconnected indicator the same way SessionChanged does.
                if (msg.GatewayEvent == e_GatewayEvent.PhaseChanged) {
                    ProgressIsRunning = SessionPaused;
                    RaisePropertyChanged(() => SensorDisconnected);
                }
            } catch (Exception ex) {
                DEVICE_SET_E("gateway changed", ex);
            }
        }

        /// <summary>
        /// Queues commands on the device only for fields that differ from the device's current
        /// values. Order: name, group, summer/winter, manual mode, time format, first day,
        /// language, timezone. Any exception stops the rest, and commands already queued stay
        /// queued.
        /// </summary>
        private void SaveSettings()
        {
            try {
                // An empty or null name is ignored, so clearing the field keeps the old name
                // instead of sending a blank one.
                if (!string.IsNullOrEmpty(DeviceName) && _Device.Name != DeviceName) {
                    _Device.Enqueue(new GatewayCommand(e_CommandType.ChangeDeviceName, _Device, DeviceName));
                }
                if (!string.IsNullOrEmpty(DeviceGroup) && _Device.Group != DeviceGroup) {
                    _Device.Enqueue(new GatewayCommand(e_CommandType.ChangeDeviceGroup, _Device, DeviceGroup));
                }
                // The selected string is converted twice, once for the comparison and once for the
                // value.
                if (ThermostatProgItem.SummerWinterMode != IotUtility.StrToSummerWinterMode(FunctioningSelected)) {
                    // The command carries a bool: true for Summer, false for every other mode.
                    bool value = IotUtility.StrToSummerWinterMode(FunctioningSelected) == e_SummerWinterMode.Summer;
                    _Device.Enqueue(new GatewayCommand(e_CommandType.ChangeSummerWinterMode, _Device, value));
                }
                if (ThermostatProgItem.ManualMode != IotUtility.StrToManualMode(ManualModeSelected)) {
                    // The manual-mode command also takes a bool: true means ManualPermanent, and every
                    // other mode is sent as false.
                    bool value = IotUtility.StrToManualMode(ManualModeSelected) == e_ThermostatManualMode.ManualPermanent;
                    _Device.Enqueue(new GatewayCommand(e_CommandType.ChangeManualMode, _Device, value));
                }
                if (ThermostatProgItem.TimeFormat != TimeUtility.StrToTimeHourFormat(TimeFormatSelected)) {
                    // Unlike the two mode commands, time format, first day and language are sent
                    // as their converted values, not as a bool.
                    _Device.Enqueue(new GatewayCommand(e_CommandType.ChangeDeviceTimeFormat, _Device, TimeUtility.StrToTimeHourFormat(TimeFormatSelected)));
                }
                if (ThermostatProgItem.WeekFirstDay != ApiTimeUtility.TranslationToDay(FirstDaySelected)) {
                    _Device.Enqueue(new GatewayCommand(e_CommandType.ChangeDeviceWeekFirstDay, _Device, ApiTimeUtility.TranslationToDay(FirstDaySelected)));
                }
                if (ThermostatProgItem.Language != IotUtility.StrToLanguage(LanguageSelected)) {
                    _Device.Enqueue(new GatewayCommand(e_CommandType.ChangeLanguage, _Device, IotUtility.StrToLanguage(LanguageSelected)));
                }
                // Compared as raw strings with the device's timezone, which may be null (see
                // ViewAppeared).
                if (!string.IsNullOrEmpty(TimezoneSelected) && _Device.Timezone != TimezoneSelected) {
                    _Device.Enqueue(new GatewayCommand(e_CommandType.ChangeGatewayTimezone, _Device, TimezoneSelected));
                }
            } catch (Exception ex) {
                DEVICE_SET_E("save settings", ex);
            }
        }

        private void GatewaySettings()
        {
            try {
                // Opens the gateway settings screen, passing the thermostat itself as the
                // DeviceIot parameter.
                NavigationService.Navigate<GatewaySettingsViewModel, DeviceIot>(_Device);
            } catch (Exception ex) {
                DEVICE_SET_E("open gateway settings error", ex);
            }
        }

        private void OpenInvitationPopup()
        {
            try {
                // Cleared first so an address typed in an earlier popup does not show up again.
                GenericPopupEntryText = "";
                OpenTemplatePopup(e_PopupTemplate.EntryGenericPopup.ToString());
            } catch (Exception ex) {
                DEVICE_SET_E("open invitation popup error", ex);
            }
        }

        /// <summary>
        /// async void because it runs straight from PopupConfirmCommand. Every failure is handled
        /// by the catch blocks, which reset ProgressIsRunning before showing an alert.
        /// </summary>
        private async void DeviceShare()
        {
            try {
                string mailToShare = GenericPopupEntryText?.Trim();
                // The trimmed entry must have a local part of word characters, dots or hyphens,
                // then "@", a label of word characters or hyphens, and one or more dot suffixes of
                // 2 to 63 word characters each. Otherwise a missing-mail alert is shown and the
                // popup stays open.
                if (string.IsNullOrEmpty(mailToShare) || !Regex.Match(mailToShare, @"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,63})+)$").Success) {
                    await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[(int)LanguageMapping.ALERT_ERROR_TITLE],
                                                              LanguageManager.Instance[(int)LanguageMapping.ALERT_MISSING_MAIL],
                                                              LanguageManager.Instance[(int)LanguageMapping.ALERT_OK_BUTTON],
                                                              false));
                    return;
                }
                // Inviting the account's own email is refused. This check needs LoadUserEmail to
                // have completed.
                if (_Account != null && !string.IsNullOrEmpty(_Account.email) && mailToShare == _Account.email) {
                    await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[(int)LanguageMapping.ALERT_ERROR_TITLE],
                                             LanguageManager.Instance[(int)LanguageMapping.ALERT_INVITE_SAME_MAIL],
                                             LanguageManager.Instance[(int)LanguageMapping.ALERT_OK_BUTTON],
                                             false));
                    return;
                }
                // Asks for confirmation with the email inserted into the share question.
                // Cancelling leaves the popup open.
                bool ret = await PromptDisplayAlert(new AlertMessage("",
                                                                     string.Format(LanguageManager.Instance[(int)LanguageMapping.ALERT_SHARE_QUESTION], LanguageManager.Instance[(int)LanguageMapping.ALERT_SHARE_QUESTION3], mailToShare),
                                                                     LanguageManager.Instance[(int)LanguageMapping.ALERT_OK_BUTTON],
                                                                     LanguageManager.Instance[(int)LanguageMapping.ALERT_CANCEL_BUTTON],
                                                                     false));
                if (!ret) return; //User cancelled
                ProgressIsRunning = true;
                // The device type is sent as the numeric value of DevId in text form, and the
                // device number as text too.
                ApiGuestInvite guest = new ApiGuestInvite() {
                    email = mailToShare,
                    mac_address = _Device.GatewayMac,
                    type = ((int)_Device.DevId).ToString(),
                    number = _Device.DevNum.ToString(),
                    isGalrelia = _Device.Galrelia
                };
                // The returned object replaces the request, and its IdToken is stored back into
                // the session before the result is checked.
                guest = await Manager.Instance.RequestIotDeviceGuestAsyncGalrelia(guest, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
                _SessionService.SetIdToken(guest.IdToken);
                // Progress is turned off before the result checks, so the alerts below appear
                // without the indicator.
                ProgressIsRunning = false;
                // A Generic result becomes an exception, and the last catch block shows its
                // message in an alert.
                if (ApiUtility.GetCallResult(guest?.result) == e_Result.Generic)
                    throw new Exception(LanguageManager.Instance[(int)LanguageMapping.ALERT_GENERIC_ERROR2]);
                if (ApiUtility.GetCallResult(guest.result) == e_Result.Error) {
                    // Known error codes are matched by substring in guest.error. Each one gets a
                    // specific alert and closes the popup.
                    if (guest.error.Contains(ApiConstants.ERR_INVITE_USER_NOT_VALID)) {
                        await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[(int)LanguageMapping.ALERT_ERROR_TITLE],
                                                                  string.Format(LanguageManager.Instance[(int)LanguageMapping.ALERT_INVITE_USER_NOT_VALID], mailToShare),
                                                                  LanguageManager.Instance[(int)LanguageMapping.ALERT_OK_BUTTON],
                                                                  false));
                        CloseTemplatePopup();
                        return;
                    } else if (guest.error.Contains(ApiConstants.ERR_INVITE_DEVICE_ALREADY_SHARED)) {
                        await PromptDisplayAlert(new AlertMessage("",
                                                                  string.Format(LanguageManager.Instance[(int)LanguageMapping.ALERT_INVITE_USER_ALREADY_ALLOWED], mailToShare),
                                                                  LanguageManager.Instance[(int)LanguageMapping.ALERT_OK_BUTTON],
                                                                  false));
                        CloseTemplatePopup();
                        return;
                    } else DEVICE_SET_E("request invitation ERR: " + guest.error, null);
                } else
                    PromptToast(LanguageManager.Instance[(int)LanguageMapping.TOAST_INVITE_SUCCESS]);
                CloseTemplatePopup();
            } catch (SessionException expx) {
                // A session failure logs the user out to renew the session, without showing an
                // alert.
                DEVICE_SET_E("session error", expx);
                ProgressIsRunning = false;
                await LogoutToRefreshSession();
            } catch (ApiException apix) {
                DEVICE_SET_E("share API error", apix);
                ProgressIsRunning = false;
                await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[(int)LanguageMapping.ALERT_ERROR_TITLE],
                                                          IotUtility.ApiExceptionMessage(apix),
                                                          LanguageManager.Instance[(int)LanguageMapping.ALERT_OK_BUTTON],
                                                          false));
            } catch (Exception apex) {
                DEVICE_SET_E("share generic error", apex);
                ProgressIsRunning = false;
                await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[(int)LanguageMapping.ALERT_ERROR_TITLE],
                                                          apex.Message, LanguageManager.Instance[(int)LanguageMapping.ALERT_OK_BUTTON],
                                                          false));
            }
        }

        private void ReconfigureDeviceConnection()
        {
            try {
                // Starts the device search flow to reconfigure Wi-Fi, passing the gateway MAC and
                // the gateway's device type, with no Bluetooth trigger.
                PairDeviceDetail param = new PairDeviceDetail(e_PairOperation.ReconfigureWiFi, null, _Device.GatewayMac, e_BleTrigger.None) { Device = new PairDevice(_Device.GatewayDevId) };
                _NavigationService.Navigate<DeviceFindViewModel, PairDeviceDetail>(param);
            } catch (Exception ex) {
                DEVICE_SET_E("reconfigure device connection error", ex);
            }
        }

        private void FwUpdate()
        {
            try {
                // Same search screen, but for a firmware update. No MAC is passed, and the
                // Bluetooth trigger is FwUpdate.
                PairDeviceDetail param = new PairDeviceDetail(e_PairOperation.UpdateFw, null, null, e_BleTrigger.FwUpdate) { Device = new PairDevice(_Device.GatewayDevId) };
                _NavigationService.Navigate<DeviceFindViewModel, PairDeviceDetail>(param);
            } catch (Exception ex) {
                DEVICE_SET_E("firmare update error", ex);
            }
        }

        /// <summary>
        /// Opens the delete popup. The three delete properties are raised first so the popup
        /// reflects the gateway's current device count, not values from an earlier read.
        /// </summary>
        private void RemoveDevice()
        {
            try {
                RaisePropertyChanged(() => DeleteFullEnabled);
                RaisePropertyChanged(() => DeletePopupText);
                RaisePropertyChanged(() => DeleteFullText);
                OpenTemplatePopup(e_PopupTemplate.DeletePopup.ToString());
            } catch (Exception ex) {
                DEVICE_SET_E("opening remove popup error", ex);
            }
        }

        /// <summary>
        /// async void, run from DissociateDeviceCommand or DeleteDeviceCommand. A true argument
        /// deletes the whole gateway and false only dissociates this device. Each outcome clears
        /// progress, either through navigation or through a catch block.
        /// </summary>
        private async void RemoveDevice(bool everyDevice)
        {
            try {
                bool ret = await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[(int)LanguageMapping.ALERT_ERROR_TITLE],
                                                                     string.Format(LanguageManager.Instance[(int)LanguageMapping.ALERT_REMOVE_QUESTION], ApiUtility.GetIotProductName(CoreApp.Customer, _Device.GatewayDevId)),
                                                                     LanguageManager.Instance[(int)LanguageMapping.ALERT_OK_BUTTON],
                                                                     LanguageManager.Instance[(int)LanguageMapping.ALERT_CANCEL_BUTTON],
                                                                     false));
                if (!ret) return; //User cancelled
                ProgressIsRunning = true;
                // The delete popup closes only after the user confirms. Cancelling leaves it open.
                CloseTemplatePopup();
                ApiGateway gatewayRemoved = null;
                // Devices marked Galrelia use the id and refresh tokens and store the refreshed
                // token. Other devices are removed only when logged in with the Melnonex token; if
                // not, gatewayRemoved stays null and the generic error is raised.
                if (everyDevice) {
                    if (_Device.Galrelia) {
                        gatewayRemoved = await Manager.Instance.DeleteGatewayAsyncGalrelia(new ApiGateway() {
                            mac_address = _Device.GatewayMac,
                            type = _Device.DevId,
                            number = _Device.DevNum
                        }, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
                        // As in DeviceShare, the refreshed id token from the response is stored in
                        // the session.
                        _SessionService.SetIdToken(gatewayRemoved.IdToken);
                    } else if (_SessionService.IsLoggedToMelnonex)
                        gatewayRemoved = await Manager.Instance.DeleteGatewayAsync(new ApiGateway() {
                            mac_address = _Device.GatewayMac,
                            type = _Device.DevId,
                            number = _Device.DevNum
                        }, _SessionService.MelnonexToken);
                } else {
                    if (_Device.Galrelia) {
                        gatewayRemoved = await Manager.Instance.DisassocGatewayAsyncGalrelia(new ApiGateway() {
                            mac_address = _Device.GatewayMac,
                            type = _Device.DevId,
                            number = _Device.DevNum
                        }, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
                        _SessionService.SetIdToken(gatewayRemoved.IdToken);
                    } else if (_SessionService.IsLoggedToMelnonex)
                        gatewayRemoved = await Manager.Instance.DisassocGatewayAsync(new ApiGateway() {
                            mac_address = _Device.GatewayMac,
                            type = _Device.DevId,
                            number = _Device.DevNum
                        }, _SessionService.MelnonexToken);
                }
                // Reached with null when the device is not Galrelia and there is no Melnonex
                // login. The message is then shown by the generic catch block.
                if (gatewayRemoved == null)
                    throw new Exception(LanguageManager.Instance[(int)LanguageMapping.ALERT_GENERIC_ERROR2]);
                DEVICE_SET_W("removed thermostat=" + gatewayRemoved);
                ProgressIsRunning = false;
                DEVICE_SET_W("return to home and re-init gateways in aggressive mode");
                // After a removal the app goes back to the main screen with Aggressive set to
                // true, which the log message above describes as re-initializing the gateways.
                await _NavigationService.Navigate<MainDetailViewModel, AggressiveMode>(new AggressiveMode() { Aggressive = true });
            } catch (SessionException expx) {
                DEVICE_SET_E("session error", expx);
                ProgressIsRunning = false;
                await LogoutToRefreshSession();
            } catch (ApiException apix) {
                DEVICE_SET_E("API error", apix);
                ProgressIsRunning = false;
                await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[(int)LanguageMapping.ALERT_ERROR_TITLE],
                                                          IotUtility.ApiExceptionMessage(apix),
                                                          LanguageManager.Instance[(int)LanguageMapping.ALERT_OK_BUTTON],
                                                          false));
            } catch (Exception apex) {
                DEVICE_SET_E("generic error", apex);
                ProgressIsRunning = false;
                await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[(int)LanguageMapping.ALERT_ERROR_TITLE],
                                                          apex.Message,
                                                          LanguageManager.Instance[(int)LanguageMapping.ALERT_OK_BUTTON],
                                                          false));
            }
        }

        private async void LoadUserEmail()
        {
            try {
                // Loads the account with the session tokens and keeps it for the self-invite check
                // in DeviceShare.
                _Account = await Manager.Instance.LoadAccountAsyncGalrelia(false, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
                // If the load fails, the error is only logged and _Account stays null. The next
                // ViewAppeared then starts another load.
                _SessionService.SetIdToken(_Account.idToken);
            } catch (Exception ex) {
                DEVICE_SET_E("get account error", ex);
            }
        }
        #endregion

        #region Log methods
        /// <summary>
        /// The language fills caller with the name of the calling method. A call from SaveSettings
        /// therefore logs "SaveSettings: save settings".
        /// </summary>
        private void DEVICE_SET_I(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "THERMO_SET_I")
        {
            Logger.I(caller + ": " + message);
        }

        private void DEVICE_SET_W(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "THERMO_SET_W")
        {
            Logger.W(caller + ": " + message);
        }

        private void DEVICE_SET_E(string message, Exception ex = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = "THERMO_SET_E")
        {
            Logger.E(caller + ": " + message, ex);
        }
        #endregion
    }
}
