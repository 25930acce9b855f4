/*
 * Drives a Bluetooth LE device scan screen. Prepare stores the pairing details, ViewAppeared
 * starts a background scan, and the BLE client's callbacks (wired in the constructor) fill Devices
 * and update HeaderText. Picking a device from the list navigates to DevicePairViewModel. The
 * _ScanEnabled flag is shared by the background first-scan loop, the refresh command and
 * ViewDisappearing, and setting it true ends the retry loop. Prepare must run before scanning,
 * because DeviceFound and selection both read _PairDeviceDetail.
 */
using MvvmCross;
using MvvmCross.Navigation;
using MvvmCross.Logging;
using ZALRAVEL.Services;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Base;
using System.Threading.Tasks;
using System;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using System.Windows.Input;
using System.Linq;
using ZALRAVEL.Functions;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using System.Threading;
using ApiService.Utility;

namespace ZALRAVEL.ViewModels
{
    public class DeviceScanViewModel : BaseContentViewModel<PairDeviceDetail>
    {
        /// <summary>
        /// Resolved from the IoC container in the constructor, which then points its callbacks at
        /// this instance.
        /// </summary>
        readonly IBleClient _BleClient;

        ObservableCollection<BleDevice> _Devices;
        /// <summary>
        /// Makes the permission request happen only on the first ViewAppeared of this instance.
        /// </summary>
        bool _PermissionsAlreadyAsked;
        bool _Selected;
        /// <summary>
        /// While false, StartFirstScan keeps retrying; any path that sets it true stops that loop.
        /// </summary>
        bool _ScanEnabled;
        bool _ScanInError;
        string _ScanInErrorMsg;

        PairDeviceDetail _PairDeviceDetail;

        public DeviceScanViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, IPrefService prefs, IUIDialog uiDialog) :
            base(logProvider, navigation, messenger, prefs, uiDialog, "SCAN")
        {
            HeaderText = LanguageManager.Instance[id: 4010];

			_BleClient = Mvx.IoCProvider.Resolve<IBleClient>();
            _Devices = new ObservableCollection<BleDevice>();

            // Plain assignment replaces whatever handlers this client instance held before.
            _BleClient.DeviceFound = DeviceFound;
            _BleClient.DeviceRSSI = DeviceRssi;
            _BleClient.StatusChanged = StatusChanged;

            _PermissionsAlreadyAsked = false;
        }
        public override void Prepare(PairDeviceDetail pairDeviceDetail)
        {
            _PairDeviceDetail = pairDeviceDetail;
            NavigationBarSecondaryText = pairDeviceDetail.Home;
        }
        public override void ViewAppearing()
        {
            try
            {
                // Resets state on every appearance, so that returning from the pairing screen lets
                // the first-scan loop run again with an empty list.
                _Selected = false;
                ScanInError = false;
                _ScanEnabled = false;

                _Devices.Clear();
                // DeviceSelected always reads null, so raising it clears any selection the view
                // still shows.
                RaisePropertyChanged(() => DeviceSelected);
                RaisePropertyChanged(() => Devices);

                base.ViewAppearing();
            }
            catch (Exception ex)
            {
                SCAN_E("appearing error", ex, "ViewAppearing");
            }
        }
        public override void ViewAppeared()
        {
            try
            {
                base.ViewAppeared();

				if(!_PermissionsAlreadyAsked)
				{
					_PermissionsAlreadyAsked = true;
					_UIDialog.RequestBleAndLocation();
				}

                // StartFirstScan clears this when its loop ends.
                ProgressIsRunning = true;
                Task.Run(StartFirstScan).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ProgressIsRunning = false;
                SCAN_E("appeared error", ex, "ViewAppeared");
            }
        }
        public override void ViewDisappearing()
        {
            try
            {
                // Set true before stopping so that a pending first-scan loop stops retrying.
                _ScanEnabled = true;
                StopScan();

                base.ViewDisappearing();
            }
            catch (Exception ex)
            {
                SCAN_E("disappearing error", ex, "ViewDisappearing");
            }
        }
        public ObservableCollection<BleDevice> Devices
        {
            get => _Devices;
        }
        public BleDevice DeviceSelected
        {
            // Always null, so a tap never stays selected: each tap runs the setter, and the raise
            // below resets the view.
            get => null;
            set
            {
                try
                {
                    if (value != null)
                    {
                        SCAN_W($"selected:{value.BleName} galrelia={value.GalreliaCloud.ToString()}");
                        // Once true, StatusChanged stops rewriting HeaderText.
                        _Selected = true;

                        // The chosen device's name and dealer are written into the same detail
                        // object passed on to the pairing view.
                        _PairDeviceDetail.Device.SetName(value.BleName, value.Dealer);
                        _NavigationService.Navigate<DevicePairViewModel, PairDeviceDetail>(_PairDeviceDetail);
                    }
                    RaisePropertyChanged(() => DeviceSelected);
                }
                catch (Exception ex)
                {
                    SCAN_E("selection error", ex, "DeviceSelected");
                }
            }
        }
        public bool ScanInError
        {
            get => _ScanInError;
            set => this.SetProperty(ref _ScanInError, value);
        }
        public string ScanInErrorMsg
        {
            get => _ScanInErrorMsg;
            set => this.SetProperty(ref _ScanInErrorMsg, value);
        }
        public bool ScanIsRefreshing
        {
            // Always false; the setter only raises a change so that a pull-to-refresh indicator
            // reads false and stops.
            get => false;
            set => this.RaisePropertyChanged(() => ScanIsRefreshing);
        }
        public bool RssiVisibled
        {
            // RSSI is shown only when the app logging mode preference is true, defaulting to
            // false.
            get => _Prefs.Get<Prefs.APP_LOGGING_MODE>(false);
        }
        public ICommand ScanRefreshCommand
        {
            // A new Command is built on each get; setting _ScanEnabled true ends any first-scan
            // loop still running.
            get => new Command(async () =>
            {
                _ScanEnabled = true;
                await StartScan();
            });
        }
        async void StartFirstScan()
        {
            try
            {
                // Retries every 500 ms until StartScan returns 0 or an exception sets the flag.
                // For example, with Bluetooth off StartScan returns ERROR_POSITION and the loop
                // sleeps and tries again.
                while (_ScanEnabled == false)
                {
                    try
                    {
                        // Thread.Sleep blocks the thread-pool thread that Task.Run started.
                        Thread.Sleep(500);

                        var res = await StartScan();
                        _ScanEnabled = res == 0;
                        SCAN_W($"first scan res={res.ToString()}");
                    }
                    catch (Exception ex)
                    {
                        // ignora errori in attesa di scan possibile
                        _ScanEnabled = true;
                        SCAN_E("first scan while error", ex, "StartFirstScan");
                    }
                }
                ProgressIsRunning = false;
            }
            
            catch (Exception ex)
            {
                ProgressIsRunning = false;
                SCAN_E("start first scan error", ex, "StartFirstScan");
            }
        }
        async Task<int> StartScan()
        {
            try
            {
                // The bound collection is changed only on the UI thread; BeginInvoke queues the
                // clear, so it may run after the checks below.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => _Devices.Clear());

                // Bluetooth and GPS must both be enabled, and this is checked before permissions.
                if (!Mvx.IoCProvider.Resolve<IDevicePh>().BtIsEnable() || !Mvx.IoCProvider.Resolve<IDevicePh>().GpsIsEnable())
                {
                    ScanInError = true;
                    ScanInErrorMsg = LanguageManager.Instance[id: 4140]; // "Enable BlueTooth and GPS to use device "

					return (int)e_BLEStatus.ERROR_POSITION;
                }

                // A permission failure returns the same status code as disabled radios, but sets a
                // different message.
                if (!await _UIDialog.CheckPermissionsStatus())
                {
                    ScanInError = true;
                    ScanInErrorMsg = $"{LanguageManager.Instance[id: 4254]}\n - {LanguageManager.Instance[id: 4255]}\n{LanguageManager.Instance[id: 4141]}"; // Service unable

					return (int)e_BLEStatus.ERROR_POSITION;
                }

                ScanInError = false;
                ScanInErrorMsg = "";

                // The client's result is returned unchanged, and StartFirstScan treats 0 as
                // success.
                return _BleClient.StartScan(Constants.SS_SCAN_TIMEOUT_MS, false);
            }
            catch (Exception ex)
            {
                SCAN_E("start scan error", ex, "StartScan");
                return (int)e_BLEStatus.Error;
            }
        }
        int StopScan()
        {
            try
            {
                // Only raises a change on DeviceSelected, which clears the view's selection
                // without navigating.
                DeviceSelected = null;
                
                return _BleClient.StopScan();
            }
            catch (Exception ex)
            {
                SCAN_E("stop scan error", ex, "StopScan");
                return (int)e_BLEStatus.Error;
            }
        }
        void DeviceFound(string name, e_SignalRangeStrength rssi)
        {
            try
            {
                // Derives a device type from the advertised name and outputs a flag, which is
                // stored as the device's GalreliaCloud value.
                var devTypeName = ApiUtility.GetBleDeviceType(name, out bool _svi);
                if(devTypeName == _PairDeviceDetail.Device.DevId)
                {
					// A device of the right type is listed only if the flag is true or the session
					// is logged in.
					if (!_svi && !_SessionService.IsLoggedToMelnonex)
                    {
                        SCAN_W($"wrong device {name}: not in galrelia and user not logged in imotion");
                        return;
                    }
                    SCAN_W($"adding device: {name} ({rssi.ToString()}) GalreliaCloud={_svi.ToString()}");
                    // Nothing here prevents the same name from being added twice.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() => _Devices.Add(new BleDevice(name, _svi, rssi)));
                }
                else
                    SCAN_E($"wrong device: type={_PairDeviceDetail.Device.DevId.ToString()}, name={name}");
            }
            catch (Exception ex)
            {
                SCAN_E($"Can't add {name} ({rssi.ToString()})", ex, "DeviceFound");
            }
        }
        void DeviceRssi(string name, e_SignalRangeStrength rssi)
        {
            try
            {
                // Updates the first entry whose BleName matches, and does nothing for names not in
                // the list.
                var d = _Devices.FirstOrDefault(x => x.BleName == name);
                if (d != null)
                    d.Rssi = rssi;
            }
            catch (Exception ex)
            {
                SCAN_E($"Can't rssi {name} dB={rssi.ToString()}", ex, "DeviceRssi");
            }
        }
        void StatusChanged(e_BLEStatus status)
        {
            try
            {
                if (_Selected == false)
                {
                    // Scanning or progress shows the searching header; otherwise an empty list
                    // shows "No devices found" and a non-empty list shows "Connect your device".
                    if (status == e_BLEStatus.Scanning || ProgressIsRunning)
                        HeaderText = LanguageManager.Instance[id: 4010];
                    else if (_Devices.Count == 0)
                        HeaderText = LanguageManager.Instance[id: 4165]; // "No devices found"
                    else
                        HeaderText = LanguageManager.Instance[id: 4164];  // "Connect your device"
                }
            }
            catch (Exception ex)
            {
                SCAN_E("BLE status error", ex, "StatusChanged");
            }
        }

        /// <summary>
        /// CallerMemberName fills caller, so each log line is prefixed with the calling method's
        /// name.
        /// </summary>
        void SCAN_W(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "SCAN_W") { Logger.W($"{caller}: {message}"); }
        /// <summary>
        /// ex defaults to null, which allows plain error messages such as the wrong-device log.
        /// </summary>
        void SCAN_E(string message, Exception ex = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = "SCAN_E") { Logger.E($"{caller}: {message}", ex); }
    }
}
