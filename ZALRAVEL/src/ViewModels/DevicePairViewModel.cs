/*
 * Drives the device-pairing screen: it connects to a device over Bluetooth LE, reads its Wi‑Fi MAC
 * address and visible access points, and fills a form with group, name, Wi‑Fi, timezone and, for
 * switches, relay settings. When a device is being added, ViewAppeared first creates or fetches
 * the device record on one of two clouds (Galrelia with id and refresh tokens, or Melnonex with
 * its own token) and prefills the form from it. DeviceButton then validates the form, saves the
 * record and relays to the cloud, writes the chosen SSID and password to the device over BLE, and
 * moves on to the main page. The _WifiScanning flag ties the lifecycle methods to the Wi‑Fi scan
 * page, so a trip to that page neither drops nor repeats the BLE connection.
 */
using System.Threading.Tasks;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using Serilog;
using MITEVEX.Utility.Core;
using MITEVEX.Lang.Core;
using ApiService.Models;
using ApiService.Utility;
using System.Runtime.CompilerServices;
using ZALRAVEL.Functions;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using ZALRAVEL.DataModels;
using ZALRAVEL.Services;
using Api = ApiService;

namespace ZALRAVEL.ViewModels
{
	public class DevicePairViewModel : BaseContentViewModel<Models.PairDeviceDetail>
	{
		/// <summary>
		/// Both services are resolved from the MvvmCross container in the constructor rather than
		/// injected through its parameters.
		/// </summary>
		readonly IBleClient _BleClient;
		readonly IWiFiManager _WiFiManager;

		/// <summary>
		/// Navigation parameter set in Prepare; every lifecycle method, property and command reads
		/// it, so Prepare must run before any of them.
		/// </summary>
		Models.PairDeviceDetail _PairDeviceDetail;
		string _PageTitle;
		string _DeviceGroup;
		string _WiFiSelected;
		string _WiFiPassword;
		string _TimezoneSelected;
		string _DeviceName;
		bool _NewSwitchRele1Checked;
		string _Rele1Name;
		bool _NewSwitchRele2Checked;
		string _Rele2Name;
		/// <summary>
		/// Distinct device groups collected in the constructor from all known gateways; it is never
		/// rebuilt afterwards.
		/// </summary>
		ObservableCollection<string> _AccountGroupList;
		/// <summary>
		/// Distinct, non-empty SSIDs reported by the device; this stays null until ViewAppeared has
		/// read the device.
		/// </summary>
		ObservableCollection<string> _WiFiNetworks;
		/// <summary>
		/// Set while the Wi‑Fi scan page is open, so that ViewDisappearing keeps the BLE link and
		/// the next ViewAppeared skips reconnecting.
		/// </summary>
		bool _WifiScanning;
		bool _WifiApsEnabled;

		public DevicePairViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, IUIDialog uiDialog, IPrefService prefs)
			: base(logProvider, navigation, messenger, prefs, uiDialog, "PAIR")
		{
			_BleClient = MvvmCross.Mvx.IoCProvider.Resolve<IBleClient>();
			_WiFiManager = MvvmCross.Mvx.IoCProvider.Resolve<IWiFiManager>();

			_AccountGroupList = new ObservableCollection<string>();
			// Walks every device of every gateway in the session and keeps only the groups the
			// customer's rules accept; the FirstOrDefault check drops duplicates, so two devices
			// in the same group add it once.
			foreach (Gateway gw in _SessionService.Gateways)
			{
				foreach (DeviceIot device in gw.Devices)
				{
					if (ApiUtility.DeviceValidGroup(CoreApp.Customer, device.Group) && _AccountGroupList.FirstOrDefault(group => group == device.Group) == null)
						_AccountGroupList.Add(device.Group);
				}
			}

			_WifiScanning = false;
		}

		/// <summary>
		/// Stores the navigation parameter and picks the title for the update and reconfigure
		/// flows; for AddDevice no title is set here.
		/// </summary>
		public override void Prepare(PairDeviceDetail pairDeviceDetail)
		{
			_PairDeviceDetail = pairDeviceDetail;
			NavigationBarSecondaryText = pairDeviceDetail.Home;

			if (!PairNewOrNotCompleteDevice)
			{
				if (TriggerFirmareUpdate)
					PageTitle = LanguageManager.Instance[LangConstants.UPDATE_DEV_TITLE];
				else
					PageTitle = LanguageManager.Instance[LangConstants.NEW_DEV_TITLE];
			}
		}

		/// <summary>
		/// Runs each time the page appears: it connects over BLE, checks the device, lists its
		/// networks, picks a default SSID and, when adding, creates and reads the cloud record.
		/// Every failure turns progress off. Connection and identity errors close the page, while a
		/// cloud result that is not Ok shows an alert and keeps the page open.
		/// </summary>
		public override async void ViewAppeared()
		{
			try
			{
				base.ViewAppeared();

				// Coming back from the scan page only clears the flag and returns; the BLE session
				// opened before the scan is kept.
				if (_WifiScanning)
				{
					_WifiScanning = false;
					return;
				}

				ProgressIsRunning = true;
				_PairDeviceDetail.Device.Data = await _BleClient.ConnectDevice(_PairDeviceDetail.Device.BleName, Constants.SS_CONN_TIMEOUT_MS);
				// Fails when nothing was read, or when the MAC is missing and the client is still
				// stuck in Connecting or Signing.
				if (_PairDeviceDetail.Device.Data == null || (_PairDeviceDetail.Device.Data.WifiMacAddress == null && (_BleClient.Status == e_BLEStatus.Connecting || _BleClient.Status == e_BLEStatus.Signing)))
				{
					PAIR_E("Can't get mac address for a connection error: " + _PairDeviceDetail.Device.BleName);
					ProgressIsRunning = false;
					await PromptDisplayAlert(new AlertMessage(
						LanguageManager.Instance[LangConstants.MULTIPLE_TITLE_ERROR],
						LanguageManager.Instance[LangConstants.PAIRING_CONNECTION_ERROR],
						LanguageManager.Instance[LangConstants.COMMON_OK_BUTTON]));
					await _NavigationService.Close(this);
					return;
				}

				// Reconfiguring checks that the connected device is the one requested. MACs are
				// compared without regard to case, and an empty expected MAC skips the check.
				if (_PairDeviceDetail.Operation == e_PairOperation.ReconfigureWiFi && !string.IsNullOrEmpty(_PairDeviceDetail.Mac) && !_PairDeviceDetail.Mac.Equals(_PairDeviceDetail.Device.Data.WifiMacAddress.Stringify(), StringComparison.InvariantCultureIgnoreCase))
				{
					PAIR_E("trying to reconfigure " + _PairDeviceDetail.Mac + " (so NOT " + _PairDeviceDetail.Device.Data.WifiMacAddress.Stringify() + ")");
					ProgressIsRunning = false;
					await PromptDisplayAlert(new AlertMessage(
						LanguageManager.Instance[4229],
						LanguageManager.Instance[LangConstants.PAIRING_DIFFERENT_DEVICE_ERROR],
						LanguageManager.Instance[LangConstants.COMMON_OK_BUTTON]));
					await _NavigationService.Close(this);
					return;
				}

				_WiFiNetworks = new ObservableCollection<string>();
				// Keeps the first occurrence of each non-empty SSID; for example, APs "A", "",
				// "A", "B" give the list A, B.
				foreach (AccessPoint ap in _PairDeviceDetail.Device.Data.AccessPoints)
				{
					if (!string.IsNullOrEmpty(ap.Ssid))
						if (_WiFiNetworks.FirstOrDefault(x => x == ap.Ssid) == null)
							_WiFiNetworks.Add(ap.Ssid);
				}
				// WiFiNetworks has no setter, so replacing the collection must be announced by
				// hand for the binding to pick it up.
				await RaisePropertyChanged(() => WiFiNetworks);

				// A default network is chosen only while none is selected.
				if (string.IsNullOrEmpty(WiFiSelected))
				{
					// If the device can report access points, the strongest SSID it saw is used.
					// Otherwise the phone's own Wi‑Fi manager starts a scan, when scanning is
					// enabled, and the network the phone is currently on becomes the default, or
					// an empty string.
					if (_PairDeviceDetail.Device.Data.AccessPointsEnabled)
					{
						WifiApsEnabled = true;
						WiFiSelected = _PairDeviceDetail.Device.Data.GetStrongestApSsid();
					}
					else
					{
						WifiApsEnabled = _WiFiManager.ScanIsEnabled();
						if (WifiApsEnabled)
							_WiFiManager.StartScanNetworks();

						AccessPointDetail ap = _WiFiManager.GetNetworkInfo();
						if (ap != null && !string.IsNullOrEmpty(ap.Ssid))
							WiFiSelected = ap.Ssid;
						else
							WiFiSelected = "";
					}
				}
				PAIR_I("Ble connection completed. WiFiSelected=" + WiFiSelected);

				// Cloud work happens only for AddDevice; update and reconfigure flows go straight
				// to the form.
				if (PairNewOrNotCompleteDevice)
				{
					// assuring gateway is created before updatind device info,
					string devMac = _PairDeviceDetail.Device.Data.WifiMacAddress.Stringify();
					e_DevId devType = _PairDeviceDetail.Device.DevId;
					// Each new device is registered as unit number 1 under its Wi‑Fi MAC and type.
					byte devNumber = 1;

					// create thermo if already exsists don't complain
					ApiGateway gateway;
					// Picks the cloud by the device's flag. Galrelia calls also return a new id
					// token, which is stored for later calls. If the device is not on Galrelia and
					// no Melnonex login exists, the exception falls through to the generic catch,
					// which alerts and closes the page.
					if (_PairDeviceDetail.Device.GalreliaCloud)
					{
						gateway = await Api.Manager.Instance.CreateGatewayAsyncGalrelia
							(new ApiGateway
							{
								mac_address = devMac,
								type = devType,
								number = devNumber,
								name = ApiUtility.GetIotProductName(CoreApp.Customer, devType, _PairDeviceDetail.Device.BleName)
							}, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
						_SessionService.SetIdToken(gateway.IdToken);
					}
					else if (!_PairDeviceDetail.Device.GalreliaCloud && _SessionService.IsLoggedToMelnonex)
					{
						gateway = await Api.Manager.Instance.CreateGatewayAsync
							(new ApiGateway
							{
								mac_address = devMac,
								type = devType,
								number = devNumber
							}, _SessionService.MelnonexToken);
					}
					else
						throw new Exception("user not logged to the device cloud, mac=" + devMac + ", galrelia=" + _PairDeviceDetail.Device.GalreliaCloud);

					// The null-conditional lets a null response reach GetCallResult instead of
					// throwing here; any result other than Ok stops pairing with the page still
					// open.
					if (ApiUtility.GetCallResult(gateway?.result) != e_Result.Ok)
					{
						PAIR_E("Can't create thermo: " + ApiUtility.GetCallResult(gateway?.result));
						ProgressIsRunning = false;
						await PromptDisplayAlert(new AlertMessage(
							LanguageManager.Instance[LangConstants.MULTIPLE_TITLE_ERROR],
							LanguageManager.Instance[LangConstants.SAVE_CHANGES_ERROR],
							LanguageManager.Instance[LangConstants.COMMON_OK_BUTTON]));
						return;
					}
					PAIR_I("Device created: " + ApiUtility.GetCallResult(gateway?.result));

					// update fields with device updated api data
					gateway = await GetApiDevice();
					if (ApiUtility.GetCallResult(gateway?.result) != e_Result.Ok)
					{
						PAIR_E("Can't get device: " + ApiUtility.GetCallResult(gateway?.result));
						ProgressIsRunning = false;
						await PromptDisplayAlert(new AlertMessage(
							LanguageManager.Instance[LangConstants.MULTIPLE_TITLE_ERROR],
							LanguageManager.Instance[LangConstants.SAVE_CHANGES_ERROR],
							LanguageManager.Instance[LangConstants.COMMON_OK_BUTTON]));
						return;
					}
					// A null group means the record has never been completed: it gets a default
					// name, and on the Melnonex cloud it is registered only at this first time.
					if (gateway.group == null)
					{
						PAIR_I("Device editing, assigning name " + _PairDeviceDetail.Device.BleName);
						gateway = await AssignDefaultName(gateway);
						if (ApiUtility.GetCallResult(gateway?.result) != e_Result.Ok)
						{
							PAIR_E("Can't edit device: " + ApiUtility.GetCallResult(gateway?.result));
							ProgressIsRunning = false;
							await PromptDisplayAlert(new AlertMessage(
								LanguageManager.Instance[LangConstants.MULTIPLE_TITLE_ERROR],
								LanguageManager.Instance[LangConstants.SAVE_CHANGES_ERROR],
								LanguageManager.Instance[LangConstants.COMMON_OK_BUTTON]));
							return;
						}
						if (!_PairDeviceDetail.Device.GalreliaCloud && _SessionService.IsLoggedToMelnonex)
						{
							PAIR_I("Device registration, only first time and only for melnonex, blename=" + _PairDeviceDetail.Device.BleName);
							await Api.Manager.Instance.RegisterDeviceAsync(new ApiGateway
							{
								mac_address = devMac,
								type = devType,
								number = devNumber
							}, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
						}
					}
					PAIR_I("Creation completed, device name " + gateway?.name);

					// complete fields 
					UpdateGatewayInput(gateway);
				}

				ProgressIsRunning = false;
			}
			catch (SessionException expx)
			{
				PAIR_E("session error", expx);
				ProgressIsRunning = false;
				await LogoutToRefreshSession();
			}
			catch (ApiException apix)
			{
				PAIR_E("API assoc error", apix);
				if (apix.ApiExceptionType == e_ApiExceptionType.DeviceAlreadyLinked)
				{
					// create thermostat case - api thermo already exists ignoring error
					ApiGateway gateway = null;
					try
					{
						PAIR_I("API thermostat already created");
						// update fields with device updated api data
						gateway = await GetApiDevice();
						UpdateGatewayInput(gateway);
						ProgressIsRunning = false;
					}
					catch (SessionException getApix)
					{
						PAIR_E("session error", getApix);
						ProgressIsRunning = false;
						await LogoutToRefreshSession();
					}
					catch (ApiException getApix)
					{
						PAIR_E("Can't get thermo: " + ApiUtility.GetCallResult(gateway?.result), getApix);
						ProgressIsRunning = false;
						await PromptDisplayAlert(new AlertMessage(
							LanguageManager.Instance[LangConstants.MULTIPLE_TITLE_ERROR],
							getApix.Message, // get device error
							LanguageManager.Instance[LangConstants.COMMON_OK_BUTTON]));
						await _NavigationService.Close(this);
						return;
					}
				}
				else
				{
					PAIR_E("API create thermostat error");
					ProgressIsRunning = false;
					await PromptDisplayAlert(new AlertMessage(
						LanguageManager.Instance[LangConstants.MULTIPLE_TITLE_ERROR],
						apix.ApiExceptionMessage(), // create device error
						LanguageManager.Instance[LangConstants.COMMON_OK_BUTTON]));
					await _NavigationService.Close(this);
					return;
				}
			}
			catch (Exception ex)
			{
				PAIR_E("appeared error", ex);
				ProgressIsRunning = false;
				await PromptDisplayAlert(new AlertMessage(
					LanguageManager.Instance[LangConstants.MULTIPLE_TITLE_ERROR],
					LanguageManager.Instance[LangConstants.SAVE_CHANGES_ERROR],
					LanguageManager.Instance[LangConstants.COMMON_OK_BUTTON]));
				await _NavigationService.Close(this);
			}
		}

		/// <summary>
		/// Leaving the page drops the BLE session, except while the user is on the scan page, which
		/// this view expects to return from.
		/// </summary>
		public override void ViewDisappearing()
		{
			try
			{
				base.ViewDisappearing();
				if (!_WifiScanning)
				{
					int result = _BleClient.ResetConnection("disappearing during pairing");
					// ResetConnection returns an int that is cast to e_BLEErrors only to make the
					// log readable.
					PAIR_I("reset result=" + ((e_BLEErrors)result));
					ProgressIsRunning = false;
				}
			}
			catch (Exception ex)
			{
				PAIR_E("disappearing error", ex);
			}
		}

		#region Properties

		/// <summary>
		/// True only for the AddDevice operation; group, timezone and relay fields are shown and
		/// required only in that case.
		/// </summary>
		public bool PairNewOrNotCompleteDevice
		{
			get => _PairDeviceDetail.Operation == e_PairOperation.AddDevice;
		}
		/// <summary>
		/// A switch being added is the only case where the two relay settings apply.
		/// </summary>
		public bool PairNewOrNotCompleteSwitch
		{
			get => PairNewOrNotCompleteDevice && _PairDeviceDetail.Device.DevId == e_DevId.GS001M_SWITCH;
		}

		public bool TriggerFirmareUpdate
		{
			get => _PairDeviceDetail.Operation == e_PairOperation.UpdateFw;
		}

		public string PageTitle
		{
			get => _PageTitle;
			set => SetProperty(ref _PageTitle, value);
		}

		public string GroupTitle
		{
			get => LanguageManager.Instance[LangConstants.NEW_DEV_GROUP];
		}

		public ObservableCollection<string> AccountGroupList
		{
			get => _AccountGroupList;
		}

		public string DeviceGroup
		{
			get => _DeviceGroup;
			set => SetProperty(ref _DeviceGroup, value);
		}

		public string WiFiTitle
		{
			get => LanguageManager.Instance[LangConstants.NEW_DEV_WIFI];
		}

		public ObservableCollection<string> WiFiNetworks
		{
			get => _WiFiNetworks;
		}

		public string WiFiSelected
		{
			get => _WiFiSelected;
			set => SetProperty(ref _WiFiSelected, value);
		}

		public bool WifiApsEnabled
		{
			get => _WifiApsEnabled;
			set => SetProperty(ref _WifiApsEnabled, value);
		}

		public string WiFiPasswordTitle
		{
			get => LanguageManager.Instance[LangConstants.NEW_DEV_WIFI_PASSWORD];
		}

		public string WiFiPassword
		{
			get => _WiFiPassword;
			set => SetProperty(ref _WiFiPassword, value);
		}

		public string TimezoneTitle
		{
			get => LanguageManager.Instance[LangConstants.NEW_DEV_TIMEZONE];
		}

		/// <summary>
		/// Rebuilds a translated list from the API timezone keys on every read.
		/// </summary>
		public List<string> Timezones
		{
			get => LanguageManager.Instance.Timezones(ApiConstants.TIMEZONES.Keys.ToList());
		}

		public string TimezoneSelected
		{
			get => _TimezoneSelected;
			set => SetProperty(ref _TimezoneSelected, value);
		}

		public string NameTitle
		{
			get => LanguageManager.Instance[LangConstants.NEW_DEV_NAME];
		}

		public string DeviceName
		{
			get => _DeviceName;
			set => SetProperty(ref _DeviceName, value);
		}

		public bool NewSwitchRele1Checked
		{
			get => _NewSwitchRele1Checked;
			set => SetProperty(ref _NewSwitchRele1Checked, value);
		}

		public string Rele1CheckboxTitle
		{
			// The " 1/2" and " 2/2" suffixes tell the two relay rows apart in the same translated
			// label.
			get => LanguageManager.Instance[LangConstants.NEW_DEV_RELE_ENABLE] + " 1/2";
		}

		public string Rele1NameTitle
		{
			get => string.Format(LanguageManager.Instance[LangConstants.NEW_DEV_RELE_NAME], "1/2");
		}

		public string Rele1Name
		{
			get => _Rele1Name;
			set => SetProperty(ref _Rele1Name, value);
		}

		public bool NewSwitchRele2Checked
		{
			get => _NewSwitchRele2Checked;
			set => SetProperty(ref _NewSwitchRele2Checked, value);
		}

		public string Rele2CheckboxTitle
		{
			get => LanguageManager.Instance[LangConstants.NEW_DEV_RELE_ENABLE] + " 2/2";
		}

		public string Rele2NameTitle
		{
			get => string.Format(LanguageManager.Instance[LangConstants.NEW_DEV_RELE_NAME], "2/2");
		}

		public string Rele2Name
		{
			get => _Rele2Name;
			set => SetProperty(ref _Rele2Name, value);
		}

		/// <summary>
		/// The label reads as a save action when adding and as a plain next step otherwise.
		/// </summary>
		public string DeviceButtonText
		{
			get => PairNewOrNotCompleteDevice ? LanguageManager.Instance[LangConstants.NEW_DEV_BUTTON] : LanguageManager.Instance[LangConstants.COMMON_NEXT];
		}

		#endregion

		#region Commands

		public ICommand ShowWifiNetworksCommand
		{
			// Each read returns a new Command around the handler, so bindings that read the
			// property twice get two different instances.
			get { return new Command(ShowWifiNetworks); }
		}

		public ICommand DeviceButtonCommand
		{
			get { return new Command(DeviceButton); }
		}

		/// <summary>
		/// Opens the scan page with the device's read data and waits for the access point picked
		/// there. Setting _WifiScanning first stops the lifecycle methods from resetting and
		/// reopening the BLE link during the trip.
		/// </summary>
		async void ShowWifiNetworks()
		{
			try
			{
				_WifiScanning = true;
				AccessPoint accessPoint = await _NavigationService.Navigate<DeviceWifiScanViewModel, PairDeviceReadData, AccessPoint>(_PairDeviceDetail.Device.Data);
				// A cancelled or empty pick keeps the current selection; an error clears it.
				if (accessPoint != null && !string.IsNullOrEmpty(accessPoint.Ssid))
					WiFiSelected = accessPoint.Ssid;
			}
			catch (Exception ex)
			{
				PAIR_E("get chosen network error", ex);
				WiFiSelected = "";
			}
		}

		/// <summary>
		/// Validates the form, saves the record when adding, writes the Wi‑Fi credentials to the
		/// device over BLE, then opens the next page.
		/// </summary>
		async void DeviceButton()
		{
			try
			{
				// Gathers the label of every missing or invalid setting, so a single alert lists
				// them all instead of stopping at the first.
				List<string> settings = new List<string>();

				if (PairNewOrNotCompleteDevice)
				{
					if (string.IsNullOrEmpty(DeviceGroup))
						settings.Add(LanguageManager.Instance[LangConstants.NEW_DEV_GROUP]);
				}

				if (string.IsNullOrEmpty(WiFiSelected))
					settings.Add(LanguageManager.Instance[LangConstants.NEW_DEV_WIFI]);

				if (!ApiUtility.DeviceWifiValidPassword(WiFiPassword))
					settings.Add(LanguageManager.Instance[LangConstants.NEW_DEV_WIFI_PASSWORD]);

				if (PairNewOrNotCompleteDevice)
				{
					if (string.IsNullOrEmpty(TimezoneSelected))
						settings.Add(LanguageManager.Instance[LangConstants.NEW_DEV_TIMEZONE]);

					if (PairNewOrNotCompleteSwitch && !NewSwitchRele1Checked && !NewSwitchRele2Checked)
						settings.Add(LanguageManager.Instance[LangConstants.NEW_DEV_RELE_ERROR]);
				}

				if (settings.Count > 0)
				{
					// not all settings selected/filled
					await PromptDisplayAlert(new AlertMessage(
						LanguageManager.Instance[LangConstants.MULTIPLE_TITLE_ERROR],
						LanguageManager.Instance[LangConstants.MULTIPLE_SETTING_ERROR] + ":" + Environment.NewLine + " - " + string.Join(Environment.NewLine + " - ", settings),
						LanguageManager.Instance[LangConstants.COMMON_OK_BUTTON]));
					return;
				}

				ProgressIsRunning = true;

				if (PairNewOrNotCompleteDevice)
				{
					// update gateway, mac_address here only as key value
					ApiGateway gateway = new ApiGateway
					{
						mac_address = _PairDeviceDetail.Device.Data.WifiMacAddress.Stringify(),
						type = _PairDeviceDetail.Device.DevId,
						number = 1,
						group = DeviceGroup,
						name = DeviceName,
						timezone = TimezoneSelected
					};

					// When the device is not on its own cloud and the user is not logged in to
					// Melnonex, gateway stays the local object with no result, and the result check
					// below reports a save error.
					if (_PairDeviceDetail.Device.GalreliaCloud)
					{
						// On Galrelia, PairGalreliaDevice also creates, edits or detaches the two
						// relays of a switch.
						gateway = await PairGalreliaDevice(gateway);
					}
					else if (_SessionService.IsLoggedToMelnonex)
					{
						gateway = await Api.Manager.Instance.EditGatewayAsync(gateway, _SessionService.MelnonexToken);
					}

					if (ApiUtility.GetCallResult(gateway?.result) != e_Result.Ok)
					{
						PAIR_E("Can't edit thermo: " + ApiUtility.GetCallResult(gateway?.result));
						ProgressIsRunning = false;
						await PromptDisplayAlert(new AlertMessage(
							LanguageManager.Instance[LangConstants.MULTIPLE_TITLE_ERROR],
							LanguageManager.Instance[LangConstants.SAVE_CHANGES_ERROR],
							LanguageManager.Instance[LangConstants.COMMON_OK_BUTTON]));
						return;
					}
					PAIR_I("gateway=" + gateway);
				}

				// write new ssid
				if (!_BleClient.ConnectedToDevice())
				{
					_BleClient.ResetConnection("setupping during pairing");
					PairDeviceReadData data = await _BleClient.ConnectDevice(_PairDeviceDetail.Device.BleName, Constants.SS_CONN_TIMEOUT_MS);
					if (data == null)
					{
						PAIR_E("Can't setup for no connection: " + _PairDeviceDetail.Device.BleName);
						ProgressIsRunning = false;
						await PromptDisplayAlert(new AlertMessage(
							LanguageManager.Instance[LangConstants.MULTIPLE_TITLE_ERROR],
							LanguageManager.Instance[LangConstants.PAIRING_SETUP_ERROR],
							LanguageManager.Instance[LangConstants.COMMON_OK_BUTTON]));
						return;
					}
				}

				bool res = await _BleClient.SetupDeviceNetwork(new AccessPoint
				{
					Ssid = WiFiSelected,
					Pw = WiFiPassword ?? ""
				},
					_PairDeviceDetail.Trigger,
					_PairDeviceDetail.Device.Dealer,
					Constants.SS_CONN_TIMEOUT_MS);

				if (!res)
				{
					PAIR_E("Can't setup: " + _PairDeviceDetail.Device.BleName);
					ProgressIsRunning = false;
					await PromptDisplayAlert(new AlertMessage(
						LanguageManager.Instance[LangConstants.MULTIPLE_TITLE_ERROR],
						LanguageManager.Instance[LangConstants.PAIRING_SETUP_ERROR],
						LanguageManager.Instance[LangConstants.COMMON_OK_BUTTON]));
					return;
				}
				PAIR_I("pairing completed, res=" + res);

				await NextPage();
			}
			catch (SessionException expx)
			{
				PAIR_E("session error", expx);
				ProgressIsRunning = false;
				await LogoutToRefreshSession();
			}
			catch (ApiException apix)
			{
				PAIR_E("API pair error", apix);
				ProgressIsRunning = false;
				await PromptDisplayAlert(new AlertMessage(
					LanguageManager.Instance[LangConstants.MULTIPLE_TITLE_ERROR],
					apix.ApiExceptionMessage(),
					LanguageManager.Instance[LangConstants.COMMON_OK_BUTTON]));
				await _NavigationService.Close(this);
			}
			catch (Exception apex)
			{
				PAIR_E("generic pair error", apex);
			}
		}

		#endregion

		/// <summary>
		/// Reads the device's record (Wi‑Fi MAC, type as a byte, unit 1) from the cloud the device
		/// uses, or returns null when neither cloud is available, which the callers' result check
		/// treats as a failure.
		/// </summary>
		async Task<ApiGateway> GetApiDevice()
		{
			string wifiMac = _PairDeviceDetail.Device.Data.WifiMacAddress.Stringify();
			if (_PairDeviceDetail.Device.GalreliaCloud)
			{
				return await Api.Manager.Instance.GetGatewayAsyncGalrelia(
					wifiMac, (byte)_PairDeviceDetail.Device.DevId, 1,
					_SessionService.GetIdToken(), _SessionService.GetRefreshToken());
			}
			else if (_SessionService.IsLoggedToMelnonex)
			{
				return await Api.Manager.Instance.GetGatewayAsync(
					wifiMac, (byte)_PairDeviceDetail.Device.DevId, 1,
					_SessionService.MelnonexToken);
			}
			return null;
		}

		// assing a default name if no name has been already assigned
		async Task<ApiGateway> AssignDefaultName(ApiGateway gw)
		{
			// Sends only the key fields and the generated product name, without group or timezone.
			ApiGateway gateway = new ApiGateway
			{
				mac_address = gw.mac_address,
				type = gw.type,
				number = gw.number,
				name = ApiUtility.GetIotProductName(CoreApp.Customer, gw.type, _PairDeviceDetail.Device.BleName)
			};
			if (_PairDeviceDetail.Device.GalreliaCloud)
				return await Api.Manager.Instance.EditGatewayAsyncGalrelia(gateway, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
			else if (_SessionService.IsLoggedToMelnonex)
				return await Api.Manager.Instance.EditGatewayAsync(gateway, _SessionService.MelnonexToken);
			return null;
		}

		/// <summary>
		/// Fills the form from a record that has a group, or from defaults when the record has no
		/// group yet.
		/// </summary>
		void UpdateGatewayInput(ApiGateway gateway)
		{
			if (gateway?.group != null)
			{
				DeviceGroup = gateway.group;
				DeviceName = gateway.name;
				// Existing relay names and states are loaded only for switches on the Galrelia
				// cloud.
				if (gateway.galrelia && gateway.DevId == e_DevId.GS001M_SWITCH)
					UpdateDeviceInput(gateway);
			}
			else
			{
				// A new device goes into the current home if the customer's rules accept it as a
				// group, otherwise into a generated home name.
				DeviceGroup = ApiUtility.DeviceValidGroup(CoreApp.Customer, _PairDeviceDetail.Home)
						? _PairDeviceDetail.Home
						: ApiUtility.GetHomeFakeName(CoreApp.Customer);
				DeviceName = ApiUtility.GetDeviceDefaultName(CoreApp.Customer, gateway.type, gateway.DevNum, _PairDeviceDetail.Device.BleName);

				// A new switch starts with relay 1 on and relay 2 off, each given its numbered
				// default name.
				if (gateway.DevId == e_DevId.GS001M_SWITCH)
				{
					NewSwitchRele1Checked = true;
					Rele1Name = ApiUtility.GetDeviceDefaultName(CoreApp.Customer, e_DevId.GS001M_SWITCH, 1);
					NewSwitchRele2Checked = false;
					Rele2Name = ApiUtility.GetDeviceDefaultName(CoreApp.Customer, e_DevId.GS001M_SWITCH, 2);
				}
			}
			// Without a stored timezone the phone's local zone is used; the API's default value is
			// shown as "Europe/Rome".
			string timezone = gateway?.timezone ?? LanguageManager.Instance.TimezoneLocal;
			TimezoneSelected = timezone == ApiConstants.API_DEFAULT_TIMEZONE ? "Europe/Rome" : timezone;

			PAIR_I("updating gateway, group=" + DeviceGroup + ", name=" + DeviceName);
		}

		/// <summary>
		/// Loads both relay records of a switch. Relay 1's request starts before relay 2's is
		/// awaited, so the two lookups run at the same time.
		/// </summary>
		async Task UpdateDeviceInput(ApiGateway gateway)
		{
			try
			{
				string idToken = _SessionService.GetIdToken();
				string refToken = _SessionService.GetRefreshToken();
				Task<ApiGateway> rele1Task = Api.Manager.Instance.GetGatewayAsyncGalrelia(gateway.mac_address, (byte)e_DevId.GS001M_RELE, 1, idToken, refToken);
				ApiGateway rele2 = await Api.Manager.Instance.GetGatewayAsyncGalrelia(gateway.mac_address, (byte)e_DevId.GS001M_RELE, 2, idToken, refToken);
				ApiGateway rele1 = await rele1Task;

				// Relay 1 is ticked when its record loads, or when relay 2's does not. So relay 2
				// loading alone gives relay 1 off and relay 2 on, while relay 1 loading alone
				// ticks relay 1 and leaves relay 2 off.
				if (ApiUtility.GetCallResult(rele1?.result) == e_Result.Ok || ApiUtility.GetCallResult(rele2?.result) != e_Result.Ok)
				{
					NewSwitchRele1Checked = true;
					Rele1Name = rele1.name;
				}
				else
					NewSwitchRele1Checked = false;

				if (ApiUtility.GetCallResult(rele2?.result) == e_Result.Ok)
				{
					NewSwitchRele2Checked = true;
					Rele2Name = rele2.name;
				}
				else
					NewSwitchRele2Checked = false;

				PAIR_I("updating gateway reles");
			}
			catch (Exception ex)
			{
				PAIR_E("get reles data error", ex);
			}
		}

		/// <summary>
		/// Saves the switch's main record, stores the returned id token, then sets up each relay as
		/// unit 1 or 2 of type GS001M_RELE under the same MAC address.
		/// </summary>
		async Task<ApiGateway> PairGalreliaDevice(ApiGateway apiGateway)
		{
			string idToken = _SessionService.GetIdToken();
			string refToken = _SessionService.GetRefreshToken();

			ApiGateway gateway = await Api.Manager.Instance.EditGatewayAsyncGalrelia(apiGateway, idToken, refToken);
			_SessionService.SetIdToken(gateway.IdToken);

			if (apiGateway.DevId == e_DevId.GS001M_SWITCH)
			{
				// conf relè 1
				ApiGateway rele1 = new ApiGateway
				{
					mac_address = apiGateway.mac_address,
					type = e_DevId.GS001M_RELE,
					number = 1,
					name = Rele1Name
				};

				// conf relè 2
				ApiGateway rele2 = new ApiGateway
				{
					mac_address = apiGateway.mac_address,
					type = e_DevId.GS001M_RELE,
					number = 2,
					name = Rele2Name
				};

				// Order matters: relay 1 is created before relay 2 when ticked, but detached only
				// after relay 2 is done when unticked. For example, relay 1 off and relay 2 on
				// sets up relay 2 first, then detaches relay 1.
				if (NewSwitchRele1Checked)
					await PairGalreliaRele(rele1, NewSwitchRele1Checked);
				await PairGalreliaRele(rele2, NewSwitchRele2Checked);
				if (!NewSwitchRele1Checked)
					await PairGalreliaRele(rele1, NewSwitchRele1Checked);
			}

			return gateway;
		}

		/// <summary>
		/// A ticked relay is created; if creation throws for any reason, the same data is sent as
		/// an edit, which covers relays that already exist. An unticked relay is detached from the
		/// account.
		/// </summary>
		async Task PairGalreliaRele(ApiGateway rele, bool releChecked)
		{
			string idToken = _SessionService.GetIdToken();
			string refToken = _SessionService.GetRefreshToken();

			if (releChecked)
			{
				try
				{
					ApiGateway ret = await Api.Manager.Instance.CreateGatewayAsyncGalrelia(rele, idToken, refToken);
					PAIR_I("pairing relè " + rele.number + ", creation result: " + ret?.result);
				}
				catch (Exception ex)
				{
					PAIR_I("pairing relè " + rele.number + ", creation falied, ex: " + ex.Message);
					ApiGateway ret = await Api.Manager.Instance.EditGatewayAsyncGalrelia(rele, idToken, refToken);
					PAIR_I("pairing relè " + rele.number + ", edit result: " + ret?.result);
				}
			}
			else
			{
				ApiGateway ret = await Api.Manager.Instance.DisassocGatewayAsyncGalrelia(rele, idToken, refToken);
				PAIR_I("pairing relè " + rele.number + ", dissociate result: " + ret?.result);
			}
		}

		/// <summary>
		/// Waits one second, then opens the main page with aggressive mode on; navigation errors
		/// are only logged.
		/// </summary>
		async Task NextPage()
		{
			try
			{
				await Task.Delay(1000);
				AggressiveMode aggressive = new AggressiveMode
				{
					Aggressive = true
				};
				await _NavigationService.Navigate<MainDetailViewModel, AggressiveMode>(aggressive);
			}
			catch (Exception ex)
			{
				PAIR_E("go to next page error", ex);
			}
		}

		/// <summary>
		/// CallerMemberName fills in the calling method, so PAIR_I("x") called from NextPage logs
		/// "NextPage: x" with the tag PAIR_I.
		/// </summary>
		private void PAIR_I(string message, [CallerMemberName] string caller = "PAIR_I")
		{
			Logger.I(caller + ": " + message, "PAIR_I");
		}

		private void PAIR_W(string message, [CallerMemberName] string caller = "PAIR_W")
		{
			Logger.W(caller + ": " + message, "PAIR_W");
		}

		private void PAIR_E(string message, Exception ex = null, [CallerMemberName] string caller = "PAIR_E")
		{
			Logger.E(caller + ": " + message, ex, "PAIR_E");
		}
	}
}
