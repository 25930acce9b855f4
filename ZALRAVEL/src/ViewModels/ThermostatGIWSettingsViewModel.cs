/*
 * Backs the settings page of a programmable thermostat. The page edits the device's name, group,
 * season mode, manual mode, temperature unit, time format, first day of the week, language and
 * timezone, and offers sharing, Wi-Fi reconfiguration, firmware update and removal. Prepare stores
 * the device, and ViewAppeared copies its current values into string-backed picker properties.
 * ViewDisappearing converts those strings back and enqueues one gateway command for each setting
 * that differs from the device. Sharing and removal call the remote API asynchronously, toggle
 * ProgressIsRunning around the call, and report failures through alerts.
 */
using ZALRAVEL.DataModels;
using ZALRAVEL.Functions;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.Models;
using ZALRAVEL.Resources;
using ApiService.Models;
using ApiService.Utility;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using MITEVEX.Lang.Core;
using static ZALRAVEL.Functions.IotUtility;
using static ZALRAVEL.Functions.TimeUtility;
using static ApiService.Utility.ApiConstants;
using static ApiService.Utility.ApiTimeUtility;
using static ApiService.Utility.ApiUtility;
using static MITEVEX.Utility.Core.Logger;
using ZALRAVEL.Services;
using ZALRAVEL.Interfaces;
using Xamarin.Forms;
using Windows = System.Windows;
using MvvmCross.Logging;
using System.Text.RegularExpressions;

namespace ZALRAVEL.ViewModels {
	/// <summary>
	/// The generic argument is the navigation parameter type that Prepare receives, and the same
	/// object is exposed as ThermostatProgItem.
	/// </summary>
	public class ThermostatGIWSettingsViewModel : BaseContentViewModel<ThermostatProgGIW01MR>
	{
		#region ========== Private Properties ==========

		/// <summary>
		/// The device being edited, set by Prepare. Every getter and action below reads it, so
		/// Prepare has to run before the view appears.
		/// </summary>
		private ThermostatProgGIW01MR _Device;

		/// <summary>
		/// Loaded in the background by LoadUserEmail. It stays null until that call completes or if
		/// it fails, and in that case DeviceShare skips its own-address check.
		/// </summary>
		private ApiAccount _Account;

		private ObservableCollection<string> _AccountGroupList;

		private string _DeviceName;

		private string _DeviceGroup;

		private string _FunctioningSelected;

		private string _ManualModeSelected;

		private string _TempUnitSelected;

		private string _TimeFormatSelected;

		private string _FirstDaySelected;

		private string _LanguageSelected;

		private string _TimezoneSelected;

		#endregion ========== Private Properties ==========

		/// <summary>
		/// The last base argument is passed as a fixed tag. Everything else is stored by the base
		/// class and used here through _SessionService, _NavigationService and the prompt helpers.
		/// </summary>
		public ThermostatGIWSettingsViewModel (IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger,
				IPrefService prefs, IUIDialog uiDialog) : base (logProvider, navigation, messenger, prefs, uiDialog, "THERMOSET")
		{
			//init UI binded properties
			NavigationBarSecondaryText = LanguageManager.Instance.gen_deviceSettings;

			// Collects every group name from all devices of all gateways into a picker list.
			// Groups that DeviceValidGroup rejects for the current customer are left out.
			_AccountGroupList = new ObservableCollection<string>();
			foreach (Gateway gateway in _SessionService.Gateways)
				foreach (DeviceIot device in gateway.Devices) {
					if (!DeviceValidGroup(CoreApp.Customer, device.Group))
						continue;
					// Adds a group only on its first occurrence, so two devices in group "Home"
					// give a single "Home" entry.
					if (_AccountGroupList.FirstOrDefault (group => group == device.Group) == null)
						_AccountGroupList.Add (device.Group);
				}
		}

		#region ----- Init & life-cycle Methods -----

		/// <summary>
		/// Only stores the device here. Reading its values into the bound properties is left to
		/// ViewAppeared.
		/// </summary>
		public override void Prepare (ThermostatProgGIW01MR device)
		{
			_Device = device;
		}

		public override void ViewAppearing ()
		{
			try {
				// The base call runs first, and then the DeviceChanged handler is registered on
				// the main thread with this instance's string as the subscription key.
				base.ViewAppearing ();

				//subscribe to messages
				SubscribeOnMainThread<MessageDeviceChanged> (DeviceChanged, ToString ());
			}
			catch (Exception e) { DEVICE_SET_E ("appearing error", e); }
		}

		/// <summary>
		/// Fills the bound properties each time the view appears, so the edits shown always start
		/// from the device's current state.
		/// </summary>
		public override void ViewAppeared ()
		{
			try {
				base.ViewAppeared ();

				DeviceName = _Device.Name;

				//check if group is valid group, because a device could be share outside our groups
				string group = DeviceValidGroup (CoreApp.Customer, _Device.Group) ? _Device.Group : "";
				// A group that fails validation, or that is missing from the picker list, is shown
				// as empty. SaveSettings then skips the group change because the value is empty.
				DeviceGroup = (_AccountGroupList.FirstOrDefault (g => g == group) != null) ? group : "";

				FunctioningSelected = SummerWinterModeToStr (ThermostatProgItem.SummerWinterMode);
				ManualModeSelected = ManualModeToStr (ThermostatProgItem.ManualMode);
				TempUnitSelected = TempUnitToString (ThermostatProgItem.TemperatureUnit);
				TimeFormatSelected = TimeHourFormatToString (ThermostatProgItem.TimeFormat);
				FirstDaySelected = DayTranslation (ThermostatProgItem.WeekFirstDay);
				LanguageSelected = LanguageToStr (ThermostatProgItem.Language);
				//the device sent us an unknown timezone (i.e. our timezone) -> we dont understand 0 as UTC timezone and we send back to API EUROPE/ROME (it's anyway the defult of Android) after update
				string tz = _Device.Timezone ?? LanguageManager.Instance.TimezoneLocal;
				TimezoneSelected = tz == API_DEFAULT_TIMEZONE ? "Europe/Rome" : tz;

				// Starts the account load only once per view model instance and does not wait for
				// it.
				if (_Account == null)
					Task.Run (LoadUserEmail).ConfigureAwait (false);
			}
			catch (Exception e) { DEVICE_SET_E ("appeared error", e); }
		}

		public override void ViewDisappearing ()
		{
			try {
				// Saves before the base teardown, so changes are enqueued every time the user
				// leaves the page and no explicit save button is needed.
				SaveSettings ();

				base.ViewDisappearing ();
			}
			catch (Exception e) { DEVICE_SET_E ("disappearing error", e); }
		}

		protected override void SessionChanged (SessionStageChanged msg)
		{
			try {
				// The progress indicator follows the paused session state, and the disconnected
				// flag is re-raised so the view re-evaluates the device phase.
				base.SessionChanged (msg);

				//check change UI status button triggers
				ProgressIsRunning = SessionPaused;
				RaisePropertyChanged (() => SensorDisconnected);
			}
			catch (Exception e) { DEVICE_SET_E ("session changed", e); }
		}

		#endregion ----- Init & life-cycle Methods -----




		#region --- UI Visual data properties ---

		/// THERMOSTAT_PROG_ITEM
		public ThermostatProg ThermostatProgItem {
			get { return _Device; }
		}

		/// SENSOR_DISCONNECTED
		public bool SensorDisconnected {
			// Evaluated on each read from the device's current phase. It changes in the view only
			// when a PropertyChanged for it is raised, as DeviceChanged and SessionChanged do.
			get { return DeviceIsNotConnected (_Device.Phase); }
		}



		// DEVICE NAME
		public string DeviceName {
			get { return _DeviceName; }
			set {
				// The trimmed value is what gets stored, so "  Kitchen " becomes "Kitchen" and an
				// all-space entry becomes empty. SaveSettings ignores an empty name.
				value = value?.Trim ();
				SetProperty (ref _DeviceName, value);
			}
		}


		// DEVICE GROUP
		public ObservableCollection<string> AccountGroupList {
			get { return _AccountGroupList; }
		}

		public string DeviceGroup {
			get { return _DeviceGroup; }
			set {
				// Trimmed in the same way as the name. An empty group is never sent to the device.
				value = value?.Trim ();
				SetProperty (ref _DeviceGroup, value);
			}
		}
		//----- ------


		//----- THERMOSTAT_FUNCTIONING -----
		public string FunctioningTitle {
			get { return LanguageManager.Instance.gen_functioning + ":"; }
		}

		public List<string> FunctioningListStr {
			get {
				return SummerWinterModeListStr;
			}
		}

		public string FunctioningSelected {
			get { return _FunctioningSelected; }
			set { SetProperty (ref _FunctioningSelected, value); }
		}
		//----- -----


		//----- THERMOSTAT_MANUAL_MODE -----
		public string ManualModeTitle {
			get { return LanguageManager.Instance.gen_selectMode + ":"; }
		}

		public List<string> ManualModeListStr {
			get {
				return IotUtility.ManualModeListStr;
			}
		}

		public string ManualModeSelected {
			get { return _ManualModeSelected; }
			set { SetProperty (ref _ManualModeSelected, value); }
		}
		//----- -----


		//----- TEMPERATURE_UNIT -----
		public string TempUnitTitle {
			get { return LanguageManager.Instance.gen_temperatureUnit + ":"; }
		}

		public List<string> TempUnitListStr {
			get {
				return TempUnitsList;
			}
		}

		public string TempUnitSelected {
			get { return _TempUnitSelected; }
			set { SetProperty (ref _TempUnitSelected, value); }
		}
		//----- -----


		//----- THERMOSTAT_TIME_FORMAT -----
		public string TimeFormatTitle {
			get { return LanguageManager.Instance.gen_timeFormat + ":"; }
		}

		public List<string> TimeFormatListStr {
			get {
				return TimeHourFormatsList;
			}
		}

		public string TimeFormatSelected {
			get { return _TimeFormatSelected; }
			set { SetProperty (ref _TimeFormatSelected, value); }
		}
		//----- -----


		//----- WEEKLY_FIRST_DAY -----
		public string FirstDayTitle {
			get { return LanguageManager.Instance.gen_firstDayOfWeek + ":"; }
		}

		public List<string> FirstDayListStr {
			get {
				return FirstDaysOfWeekList;
			}
		}

		public string FirstDaySelected {
			get { return _FirstDaySelected; }
			set { SetProperty (ref _FirstDaySelected, value); }
		}
		//----- -----


		//----- GATEWAY_LANGUAGE -----
		public string LanguageTitle {
			get { return LanguageManager.Instance.gen_language + ":"; }
		}

		public List<string> Languages {
			get {
				return LanguageListStr;
			}
		}

		public string LanguageSelected {
			get { return _LanguageSelected; }
			set { SetProperty (ref _LanguageSelected, value); }
		}
		//----- -----


		//----- TIMEZONE -----
		public string TimezoneTitle {
			get { return LanguageManager.Instance.gen_timezoneTitle + ":"; }
		}

		public List<string> Timezones {
			get {
				// Builds the displayed list from the keys of the TIMEZONES table through
				// LanguageManager on every read, so the list is not cached.
				return LanguageManager.Instance.Timezones (TIMEZONES.Keys.ToList ());
			}
		}

		public string TimezoneSelected {
			get { return _TimezoneSelected; }
			set { SetProperty (ref _TimezoneSelected, value); }
		}
		//----- -----

		public string GwMacTitle {
			get { return LanguageManager.Instance.gen_devMac + ":"; }
		}

		public string FwCpuTitle {
			get { return LanguageManager.Instance.gen_cpuRev + ":"; }
		}

		public string FwWifiTitle {
			get { return LanguageManager.Instance.gen_wiFiRev + ":"; }
		}
		//----- ------



		//----- GENERIC_POPUP -----
		public string GenericPopupTitle {
			get { return LanguageManager.Instance.gen_shareVia; }
		}

		public string GenericPopupEntryTitle {
			get { return LanguageManager.Instance.gen_shareMail; }
		}

		public string GenericPopupEntryPholder {
			get { return LanguageManager.Instance.gen_shareEmail; }
		}

		public string GenericPopupEntryText {
			get; set;
		}

		public Style GenericPopupEntryStyle {
			get {
				// Falls back to null when the resource lookup throws, which leaves the entry with
				// its default style.
				try {
					return AppDictionary.TryGetResource<Style> ("EntryEmailStyle");
				}
				catch { return null; }
			}
		}
		//----- ------



		//----- DELETE_POPUP -----
		public bool DeleteFullEnabled {
			// True when the gateway holds exactly this one device. Only in that case does deletion
			// remove the whole gateway configuration; otherwise deletion just removes this device.
			get { return _Device.GatewayDevices.Count == 1; }
		}

		public string DeletePopupText {
			get {
				// Text and button label both switch on DeleteFullEnabled. RemoveDevice raises all
				// three properties before opening the popup, so they reflect the current device
				// count.
				return DeleteFullEnabled
					?
						string.Format (LanguageManager.Instance.dev_alertFactoryReset, GetIotProductName (CoreApp.Customer, _Device.GatewayDevId))
					:
						string.Format (LanguageManager.Instance.dev_alertRemoved, GetIotProductName (CoreApp.Customer, _Device.GatewayDevId));
			}
		}

		public string DeleteFullText {
			get {
				return DeleteFullEnabled
					?
						LanguageManager.Instance.gen_resetConf
					:
						LanguageManager.Instance.gen_remove;
			}
		}
		//----- ------



		// COMMANDS
		public ICommand OpenInvitationPopupCommand {
			// Each read of a command property creates a new Command instance.
			get { return new Command (OpenInvitationPopup); }
		}

		public ICommand PopupConfirmCommand {
			get { return new Command (DeviceShare); }
		}

		public ICommand ReconfigureDeviceConnectionCommand {
			get { return new Command (ReconfigureDeviceConnection); }
		}

		public ICommand FwUpdateCommand {
			get { return new Command (FwUpdate); }
		}

		public ICommand RemoveDeviceCommand {
			get { return new Command (RemoveDevice); }
		}

		public ICommand DissociateDeviceCommand {
			// Always performs a plain dissociation, whatever the gateway's device count.
			get { return new Command (() => RemoveDevice (false)); }
		}

		public ICommand DeleteDeviceCommand {
			// Passes DeleteFullEnabled, so a gateway with a single device gets a full delete and
			// one with several devices gets a dissociation.
			get { return new Command (() => RemoveDevice (DeleteFullEnabled)); }
		}
		//----- ------

		#endregion --- UI Visual data properties ---




		#region --- UI Triggers ---

		private void DeviceChanged (MessageDeviceChanged msg)
		{
			try {
				// Only phase changes are handled. They refresh the progress indicator from the
				// session state and update the disconnected flag.
				if (msg.GatewayEvent == e_GatewayEvent.PhaseChanged) {
					ProgressIsRunning = SessionPaused;
					RaisePropertyChanged (() => SensorDisconnected);
				}
			}
			catch (Exception e) { DEVICE_SET_E ("gateway changed", e); }
		}

		#endregion --- UI Triggers ---




		#region --- Business Logic & Data Manipulation ---


		/// <summary>
		/// For each setting, the selected string is converted back to the device's type and
		/// compared with the current value. A command is enqueued only when they differ, so leaving
		/// the page without edits sends nothing. Commands are enqueued in field order: name, group,
		/// season, manual mode, unit, time format, first day, language, timezone.
		/// </summary>
		private void SaveSettings ()
		{
			try {
				// Empty name or group is treated as "no change" rather than as a request to clear
				// the value.
				if (!string.IsNullOrEmpty (DeviceName) && (_Device.Name != DeviceName)) {
					_Device.Enqueue (new GatewayCommand (e_CommandType.ChangeDeviceName, _Device, DeviceName));
				}
				if (!string.IsNullOrEmpty (DeviceGroup) && (_Device.Group != DeviceGroup)) {
					_Device.Enqueue (new GatewayCommand (e_CommandType.ChangeDeviceGroup, _Device, DeviceGroup));
				}

				if (ThermostatProgItem.SummerWinterMode != StrToSummerWinterMode (FunctioningSelected)) {
					// The command takes a bool: true means Summer, and any other mode is sent as
					// false.
					bool wintersolarMode = StrToSummerWinterMode (FunctioningSelected) == e_SummerWinterMode.Summer;
					_Device.Enqueue (new GatewayCommand (e_CommandType.ChangeSummerWinterMode, _Device, wintersolarMode));
				}
				if (ThermostatProgItem.ManualMode != StrToManualMode (ManualModeSelected)) {
					// Like the season mode, this command carries a bool: true for ManualPermanent,
					// and any other manual mode is sent as false.
					bool persistMode = StrToManualMode (ManualModeSelected) == e_ThermostatManualMode.ManualPermanent;
					_Device.Enqueue (new GatewayCommand (e_CommandType.ChangeManualMode, _Device, persistMode));
				}
				// The temperature unit, time format, first day and language commands carry the
				// converted value itself rather than a bool.
				if (ThermostatProgItem.TemperatureUnit != StrToTempUnit (TempUnitSelected)) {
					_Device.Enqueue (new GatewayCommand (e_CommandType.ChangeThermostatTempUnit, _Device, StrToTempUnit (TempUnitSelected)));
				}
				if (ThermostatProgItem.TimeFormat != StrToTimeHourFormat (TimeFormatSelected)) {
					_Device.Enqueue (new GatewayCommand (e_CommandType.ChangeDeviceTimeFormat, _Device, StrToTimeHourFormat (TimeFormatSelected)));
				}
				if (ThermostatProgItem.WeekFirstDay != TranslationToDay (FirstDaySelected)) {
					_Device.Enqueue (new GatewayCommand (e_CommandType.ChangeDeviceWeekFirstDay, _Device, TranslationToDay (FirstDaySelected)));
				}
				if (ThermostatProgItem.Language != StrToLanguage (LanguageSelected)) {
					_Device.Enqueue (new GatewayCommand (e_CommandType.ChangeLanguage, _Device, StrToLanguage (LanguageSelected)));
				}
				// Compared with the raw device timezone. If the device reported
				// API_DEFAULT_TIMEZONE, ViewAppeared displayed a different name, so this check
				// differs and the substituted zone is sent back.
				if (!string.IsNullOrEmpty (TimezoneSelected) && (_Device.Timezone != TimezoneSelected)) {
					_Device.Enqueue (new GatewayCommand (e_CommandType.ChangeGatewayTimezone, _Device, TimezoneSelected));
				}
			}
			catch (Exception e) { DEVICE_SET_E ("save settings", e); }
		}


		//POPUP
		private void OpenInvitationPopup ()
		{
			try {
				// Clears the address from any earlier share before showing the entry popup.
				GenericPopupEntryText = "";

				OpenTemplatePopup ("EntryGenericPopup");
			}
			catch (Exception e) { DEVICE_SET_E ("open invitation popup error", e); }
		}

		/// <summary>
		/// Runs from the popup's confirm button. It validates the address and blocks sharing with
		/// the user's own address. After the user confirms, it sends the invitation and then maps
		/// the API result to an alert or toast.
		/// </summary>
		private async void DeviceShare ()
		{
			try {
				string mailToShare = GenericPopupEntryText?.Trim ();

				if (string.IsNullOrEmpty (mailToShare) || !(Regex.Match (mailToShare, @"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,63})+)$").Success)) {
					await PromptDisplayAlert (new AlertMessage (LanguageManager.Instance.gen_warning, LanguageManager.Instance.gen_typeCorrectMail, LanguageManager.Instance.gen_ok, false));
					return;
				}

				// Skipped while the account is still loading, because _Account is null then.
				if (_Account != null && !string.IsNullOrEmpty (_Account.email) && mailToShare == this._Account.email) {
					await PromptDisplayAlert (new AlertMessage (LanguageManager.Instance.gen_warning, LanguageManager.Instance.gen_errShareDevWithYou, LanguageManager.Instance.gen_ok, false));
					return;
				}

				// Returns false when the user cancels, and in that case nothing is sent and the
				// popup stays open.
				bool ret = await PromptDisplayAlert (new AlertMessage ("",
						string.Format (LanguageManager.Instance.gen_wantToShareDev,
								LanguageManager.Instance.gen_thisDevice, mailToShare),
						LanguageManager.Instance.gen_ok, LanguageManager.Instance.gen_cancel, false));
				if (!ret)
					return;

				ProgressIsRunning = true;

				// The device type is sent as the numeric value of DevId converted to a byte and
				// then to text, together with the gateway MAC and the device number.
				ApiGuestInvite guest = new ApiGuestInvite () {
					email = mailToShare, mac_address = _Device.GatewayMac,
					type = ((byte)_Device.DevId).ToString (), number = _Device.DevNum.ToString (), isGalrelia = _Device.Galrelia
				};
				guest = await ApiService.Manager.Instance.RequestIotDeviceGuestAsyncGalrelia (guest, _SessionService.GetIdToken (), _SessionService.GetRefreshToken ());
				_SessionService.SetIdToken (guest.IdToken);

				// Progress stops before the result is examined, so every later branch returns with
				// the indicator off.
				ProgressIsRunning = false;

				// A generic or missing result becomes an exception. It is handled by the generic
				// catch below, which shows gen_apiIntError to the user.
				if (GetCallResult (guest?.result) == e_Result.Generic)   //could be null
					throw new Exception (LanguageManager.Instance.gen_apiIntError);
				// Two known error texts get specific messages and close the popup. Any other error
				// text is only logged, and the popup then closes below without a message.
				if (GetCallResult (guest?.result) == e_Result.Error) {
					if (guest.error.Contains (ERR_INVITE_USER_NOT_VALID)) {
						await PromptDisplayAlert (new AlertMessage (LanguageManager.Instance.gen_warning, string.Format (LanguageManager.Instance.gen_userNotRegistered, mailToShare), LanguageManager.Instance.gen_ok, false));
						CloseTemplatePopup ();
						return;
					}
					else if (guest.error.Contains (ERR_INVITE_DEVICE_ALREADY_SHARED)) {
						await PromptDisplayAlert (new AlertMessage ("", string.Format (LanguageManager.Instance.gen_devAlrSharedWith, mailToShare), LanguageManager.Instance.gen_ok, false));
						CloseTemplatePopup ();
						return;
					}
					else
						DEVICE_SET_E ("request invitation ERR: " + guest.error);
				}
				else PromptToast (LanguageManager.Instance.gen_devSharedWithUser);

				// Reached after a success toast or after an unrecognised error.
				CloseTemplatePopup ();
			}
			catch (SessionException expx) {
				DEVICE_SET_E ("session error", expx);
				ProgressIsRunning = false;
				await LogoutToRefreshSession ();
			}
			catch (ApiException apix) {
				DEVICE_SET_E ("share API error", apix);
				ProgressIsRunning = false;
				await PromptDisplayAlert (new AlertMessage (LanguageManager.Instance.gen_warning, IotUtility.ApiExceptionMessage (apix), LanguageManager.Instance.gen_ok, false));
			}
			catch (Exception apex) {
				DEVICE_SET_E ("share generic error", apex);
				ProgressIsRunning = false;
				await PromptDisplayAlert (new AlertMessage (LanguageManager.Instance.gen_warning, apex.Message, LanguageManager.Instance.gen_ok, false));
			}
		}


		//RECONFIGURE WIFI
		private void ReconfigureDeviceConnection ()
		{
			try {
				// Opens the device search flow for Wi-Fi reconfiguration, passing the gateway MAC
				// and the gateway's product id.
				PairDeviceDetail msg = new PairDeviceDetail (e_PairOperation.ReconfigureWiFi, null, _Device.GatewayMac) {
					Device = new PairDevice (_Device.GatewayDevId)
				};
				_NavigationService.Navigate<DeviceFindViewModel, PairDeviceDetail> (msg);
			}
			catch (Exception e) { DEVICE_SET_E ("reconfigure device connection error", e); }
		}


		//FW UPDATE
		private void FwUpdate ()
		{
			try {
				// Uses the same search flow, but with no MAC and with the firmware-update BLE
				// trigger, so the device is located by product id.
				PairDeviceDetail msg = new PairDeviceDetail (e_PairOperation.UpdateFw, null, null, e_BleTrigger.FwUpdate) {
					Device = new PairDevice (_Device.GatewayDevId)
				};
				_NavigationService.Navigate<DeviceFindViewModel, PairDeviceDetail> (msg);
			}
			catch (Exception e) { DEVICE_SET_E ("firmare update error", e); }
		}


		//REMOVE DEVICE BY APPLICATION
		private void RemoveDevice ()
		{
			// Raises the three delete properties first so the popup binds values for the current
			// device count. The actual removal happens in RemoveDevice(bool), run from the popup's
			// commands.
			try {
				//show popup and the exec RemoveDevice(bool)
				RaisePropertyChanged (() => DeleteFullEnabled);
				RaisePropertyChanged (() => DeletePopupText);
				RaisePropertyChanged (() => DeleteFullText);
				OpenTemplatePopup ("DeletePopup");
			}
			catch (Exception e) { DEVICE_SET_E ("opening remove popup error", e); }
		}

		/// <summary>
		/// When everyDevice is true it deletes the gateway, and when false it dissociates it.
		/// Within each, the endpoint is chosen by the device's Galrelia flag, then by a Melnonex
		/// login. On success it returns to the main page with aggressive re-initialisation.
		/// </summary>
		private async void RemoveDevice (bool everyDevice)
		{
			try {
				//show alert
				bool ret = await PromptDisplayAlert (new AlertMessage (
						LanguageManager.Instance.gen_warning, string.Format (LanguageManager.Instance.dev_wantToDissociateDev,
								GetIotProductName (CoreApp.Customer, _Device.GatewayDevId)),
						LanguageManager.Instance.gen_ok, LanguageManager.Instance.gen_cancel, false));
				if (!ret)
					return;

				// The popup closes only after confirmation, so a cancelled alert leaves the delete
				// popup open.
				ProgressIsRunning = true;
				CloseTemplatePopup ();

				// It stays null when the account is neither Galrelia nor logged to Melnonex, or when
				// the API returns nothing. Both cases are reported as an internal API error below.
				ApiGateway gatewayRemoved = null;
				if (everyDevice) {
					if (_Device.Galrelia) {
						gatewayRemoved = await ApiService.Manager.Instance.DeleteGatewayAsyncGalrelia (new ApiGateway () {
							mac_address = _Device.GatewayMac, type = _Device.DevId, number = _Device.DevNum
						}, _SessionService.GetIdToken (), _SessionService.GetRefreshToken ());
						_SessionService.SetIdToken (gatewayRemoved.IdToken);
					}
					else if (_SessionService.IsLoggedToMelnonex)
						gatewayRemoved = await ApiService.Manager.Instance.DeleteGatewayAsync (new ApiGateway () {
							mac_address = _Device.GatewayMac, type = _Device.DevId, number = _Device.DevNum
						}, _SessionService.MelnonexToken);
				}
				else {//dissociate
					if (_Device.Galrelia) {
						gatewayRemoved = await ApiService.Manager.Instance.DisassocGatewayAsyncGalrelia (new ApiGateway () {
							mac_address = _Device.GatewayMac, type = _Device.DevId, number = _Device.DevNum
						}, _SessionService.GetIdToken (), _SessionService.GetRefreshToken ());
						_SessionService.SetIdToken (gatewayRemoved.IdToken);
					}
					else if (_SessionService.IsLoggedToMelnonex)
						gatewayRemoved = await ApiService.Manager.Instance.DisassocGatewayAsync (new ApiGateway () {
							mac_address = _Device.GatewayMac, type = _Device.DevId, number = _Device.DevNum
						}, _SessionService.MelnonexToken);
				}
				// The resulting exception goes to the generic catch, which stops progress and
				// shows the message text.
				if (gatewayRemoved == null)
					throw new Exception (LanguageManager.Instance.gen_apiIntError);

				DEVICE_SET_W ("removed thermostat=" + gatewayRemoved);

				ProgressIsRunning = false;

				DEVICE_SET_W ("return to home and re-init gateways in aggressive mode");
				// Aggressive = true asks the main page to reload the gateways, so the removed
				// device disappears from the list.
				await _NavigationService.Navigate<MainDetailViewModel, AggressiveMode> (new AggressiveMode () { Aggressive = true });
			}
			catch (SessionException expx) {
				DEVICE_SET_E ("session error", expx);
				ProgressIsRunning = false;
				await LogoutToRefreshSession ();
			}
			catch (ApiException apix) {
				DEVICE_SET_E ("API error", apix);
				ProgressIsRunning = false;
				await PromptDisplayAlert (new AlertMessage (LanguageManager.Instance.gen_warning, IotUtility.ApiExceptionMessage (apix), LanguageManager.Instance.gen_ok, false));
			}
			catch (Exception apex) {
				DEVICE_SET_E ("generic error", apex);
				ProgressIsRunning = false;
				await PromptDisplayAlert (new AlertMessage (LanguageManager.Instance.gen_warning, apex.Message, LanguageManager.Instance.gen_ok, false));
			}
		}

		#endregion --- Business Logic & Data Manipulation ---




		#region --- API methods ---
		//load user email
		private async void LoadUserEmail ()
		{
			// Also refreshes the stored id token from the response, as the other Galrelia calls
			// here do.
			try {
				_Account = await ApiService.Manager.Instance.LoadAccountAsyncGalrelia (false, _SessionService.GetIdToken (), _SessionService.GetRefreshToken ());
				_SessionService.SetIdToken (_Account.idToken);
			}
			catch (Exception ex) { DEVICE_SET_E ("get account error", ex); }
		}
		#endregion --- API methods ---




		#region --- SysLog reporting ---
		/// <summary>
		/// The three helpers prefix the message with the calling member's name, which the compiler
		/// supplies through CallerMemberName. They then forward it to the info, warning or error
		/// logger. The error helper also passes on the optional exception.
		/// </summary>
		private void DEVICE_SET_I (string message, [CallerMemberName] string caller = "THERMO_SET_I")
		{
			I (caller + ": " + message);
		}

		private void DEVICE_SET_W (string message, [CallerMemberName] string caller = "THERMO_SET_W")
		{
			W (caller + ": " + message);
		}

		private void DEVICE_SET_E (string message, Exception ex = null, [CallerMemberName] string caller = "THERMO_SET_E")
		{
			E (caller + ": " + message, ex);
		}
		#endregion --- SysLog reporting ---
	}
}
