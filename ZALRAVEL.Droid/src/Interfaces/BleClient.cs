/*
 * Scans for nearby Bluetooth LE peripherals, connects to one by name over GATT and then sends it
 * Wi-Fi credentials, reporting progress through Status, StatusChanged and the DeviceFound and
 * DeviceRSSI callbacks. StartScan and ConnectDevice both call Init first, which creates the
 * Bluetooth objects on first use and then stops any scan and connection and clears errors.
 * OnScanResult fills _Devices, and LeConnect looks the requested name up in that list, so a scan
 * must come before ConnectDevice. ConnectDevice and SetupDeviceNetwork wait on a one-slot
 * semaphore that ConnectionCompleted, SigninCompleted or ResetConnection releases. Methods
 * returning int give 0 on success and a nonzero code on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using ApiService.Models;
using ApiService.Utility;

using ZALRAVEL.Functions;
using ZALRAVEL.Interfaces;

using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Runtime;

using MITEVEX.Utility.Core;

namespace ZALRAVEL.Droid.Interfaces
{
    /// <summary>
    /// Inherits ScanCallback so that the instance itself is handed to the LE scanner and receives
    /// every scan result in OnScanResult.
    /// </summary>
    public class BleClient : ScanCallback, IBleClient
    {
        public BleClient()
        {
            Status = e_BLEStatus.Idle;
            Errors = e_BLEErrors.None;
        }

        #region Interface of IBleClient
        private e_BLEStatus _Status;

        public e_BLEStatus Status
        {
            get => _Status;
            private set
            {
                // Assigning the current status again neither logs nor raises StatusChanged, so
                // subscribers only see transitions.
                if (_Status != value)
                {
                    _Status = value;
                    BLE("Status: " + _Status, "Status");
                    // Runs synchronously on whichever thread set the status, which for a scan
                    // timeout is the thread-pool thread that runs the timer callback.
                    StatusChanged?.Invoke(_Status);
                }
            }
        }

        private e_BLEErrors _Errors;

        public e_BLEErrors Errors
        {
            get => _Errors;
            private set
            {
                // Setting any error other than None forces Error, which fires StatusChanged;
                // errors are combined with |=, and only Init clears them back to None.
                _Errors = value;
                if (Errors != e_BLEErrors.None)
                    Status = e_BLEStatus.Error;
            }
        }

        public Action<e_BLEStatus> StatusChanged { get; set; }
        public Action<e_BLEErrors> StatusErrors { get; set; }

        /// <summary>
        /// Checks GPS and the adapter, resets through Init, arms the timeout and starts the scan.
        /// Returns 2 when the radios are off or the scan fails, or Init's code (1) when the reset
        /// fails.
        /// </summary>
        public int StartScan(int timeoutMs, bool filtered)
        {
            try
            {
                if (!CommIsEnable())
                {
                    BLE_ERR("can't start scan, cm=" + _CentralManager?.Adapter?.State, null, "StartScan");
                    Status = e_BLEStatus.PowerOff;
                    return 2;
                }

                int res = Init();
                if (res != 0)
                {
                    BLE_ERR("can't start scan, init failed", null, "StartScan");
                    return res;
                }

                // Period -1 makes the timer fire once: with timeoutMs 10000 it stops the scan
                // after 10 s, but only if the status is still Scanning, so a scan already stopped
                // or replaced by a connection is left alone. Init has already disabled any earlier
                // timer.
                _ScanTimeout = new Timer(obj =>
                {
                    if (Status == e_BLEStatus.Scanning)
                        LeStopScan();
                }, null, timeoutMs, -1);

                // LeScan sets Scanning only after the scanner accepted the request, so a failed
                // start never leaves the timeout armed against a Scanning status.
                res = LeScan(filtered);
                return res;
            }
            catch (Exception ex)
            {
                BLE_ERR("scan error", ex, "StartScan");
                Errors |= e_BLEErrors.Scan;
            }
            return 2;
        }

        public int StopScan()
        {
            try
            {
                // The scan is stopped before the timer is disabled. LeStopScan sets Idle first, so
                // a timer firing in between finds no Scanning status and does nothing.
                int res = LeStopScan();
                _ScanTimeout?.Change(-1, -1);
                return res;
            }
            catch (Exception ex)
            {
                BLE_ERR("stop scan error", ex, "StopScan");
                Errors |= e_BLEErrors.Scan;
            }
            return 2;
        }

        public Action<string, e_SignalRangeStrength> DeviceFound { get; set; }
        public Action<string, e_SignalRangeStrength> DeviceRSSI { get; set; }

        public async Task<PairDeviceReadData> ConnectDevice(string name, int timeoutMs)
        {
            try
            {
                BLE($"connecting to { name}", "ConnectDevice");
                if (!CommIsEnable())
                {
                    BLE_ERR("can't start connection, cm=" + _CentralManager?.Adapter?.State, null, "ConnectDevice");
                    Status = e_BLEStatus.PowerOff;
                    return null;
                }
                if (string.IsNullOrEmpty(name))
                {
                    BLE_ERR("can't start connection, ble device not valid", null, "ConnectDevice");
                    Errors |= e_BLEErrors.Connect;
                    return null;
                }
                // Init stops the scan and clears _Device but keeps _Devices, which only LeScan
                // empties, so the name can still be found in the previous scan's results.
                int res = Init();
                if (res != 0)
                {
                    BLE_ERR("can't start connection, init failed", null, "ConnectDevice");
                    return null;
                }

                res = LeConnect(name);
                if (res == 0)
                {
                    // Created with count 0 and maximum 1, so WaitAsync blocks until
                    // ConnectionCompleted or ResetConnection releases it, or returns false once
                    // timeoutMs has passed.
                    _EndSemaphore = new SemaphoreSlim(0, 1);
                    bool completed = await _EndSemaphore.WaitAsync(timeoutMs);
                    _EndSemaphore = null;

                    // A release from ResetConnection also makes completed true, but Connected
                    // stays false, so data is returned only when ConnectionCompleted accepted the
                    // connection.
                    if ((completed) && (_Device != null) && _Device.Connected)
                    {
                        BLE($"successfully connected to { _Device.BleName }", "ConnectDevice");
                        return _Device.Data;
                    }
                }
                // Reached when LeConnect failed (res 8 for an unknown name, 4 for an exception),
                // on timeout or after a reset. In the last two cases res is 0.
                BLE_ERR($"connection failed, res={res}", null, "ConnectDevice");
            }
            catch (Exception ex)
            {
                BLE_ERR("connection error", ex, "ConnectDevice");
                Errors |= e_BLEErrors.Connect;
            }
            return null;
        }

        /// <summary>
        /// Matches by name, not address, against the devices the system reports as GATT-connected.
        /// Returns false whenever no connection has been attempted since the last Init.
        /// </summary>
        public bool ConnectedToDevice()
        {
            try
            {
                if ((_CentralManager == null) || (_Device == null) || string.IsNullOrEmpty(_Device.BleName))
                    return false;

                bool res = false;
                foreach (var d in _CentralManager.GetConnectedDevices(ProfileType.Gatt))
                    if ( !string.IsNullOrEmpty(d.Name) && (d.Name == _Device.BleName))
                    {
                        res = true;
                        break;
                    }
                BLE("peripheral status=" + res, "ConnectedToDevice");
                return res;
            }
            catch (Exception ex)
            {
                BLE_ERR("peripheral status error", ex, "ConnectedToDevice");
                Errors |= e_BLEErrors.Setup;
            }
            return false;
        }

        /// <summary>
        /// Needs a connection made by ConnectDevice and, unlike the other entry points, does not
        /// call Init, so that connection is kept. An empty password passes the check; only a null
        /// one is rejected.
        /// </summary>
        public async Task<bool> SetupDeviceNetwork(AccessPoint wifiNetwork, e_BleTrigger trigger, e_BleDealer dealer, int timeoutMs)
        {
            try
            {
                if (!CommIsEnable())
                {
                    BLE_ERR("can't start scan, cm=" + _CentralManager?.Adapter?.State, null, "SetupDeviceNetwork");
                    Status = e_BLEStatus.PowerOff;
                    return false;
                }

                if (string.IsNullOrEmpty(wifiNetwork.Ssid) || wifiNetwork.Pw == null)
                {
                    BLE_ERR("can't start sign in, wifi network not valid", null, "SetupDeviceNetwork");
                    Errors |= e_BLEErrors.Connect;
                    return false;
                }
                
                bool completed = false;
                if ((_Device != null) && _Device.Connected)
                {
                    _EndSemaphore = new SemaphoreSlim(0, 1);
                    // The credentials are sent by the callback object, and the wait ends when
                    // SigninCompleted releases the semaphore. That release counts only while the
                    // status is Completed or Signing.
                    _ConnectCallback.SetupDeviceNetwork(wifiNetwork, trigger, dealer);

                    completed = await _EndSemaphore.WaitAsync(timeoutMs);
                    _EndSemaphore = null;

                    if (completed && (_Device != null) && _Device.SignedIn)
                    {
                        BLE($"{ _Device.BleName} successfully signed in", "SetupDeviceNetwork");
                        return true;
                    }
                }

                // The value printed as SignedIn is the wait result, not the device flag.
                BLE_ERR($"Setup failed. Device={_Device?.Connected}. SignedIn= {completed}. Device.SignedIn={_Device?.SignedIn}", null, "SetupDeviceNetwork");
            }
            catch (Exception ex)
            {
                BLE_ERR("sign in device error", ex, "SetupDeviceNetwork");
                Errors |= e_BLEErrors.Setup;
            }
            return false;
        }

        /// <summary>
        /// Disconnects, which sets Idle, and releases any pending wait so that ConnectDevice or
        /// SetupDeviceNetwork returns a failure now instead of at its timeout. Clearing the field
        /// makes later completion callbacks ignored.
        /// </summary>
        public int ResetConnection(string caller)
        {
            try
            {
                BLE($"Resetting... by {caller}", "ResetConnection");
                int res = LeDisconnect();
                if (_EndSemaphore != null)
                {
                    BLE("Resetting connection. Semaphore=" + _EndSemaphore, "ResetConnection");
                    _EndSemaphore.Release();
                    _EndSemaphore = null;
                }
                return res;
            }
            catch (Exception ex)
            {
                BLE_ERR("stop connection error", ex, "ResetConnection");
                Errors |= e_BLEErrors.Connect;
            }
            return 4;
        }

        #endregion

        #region ble utility

        /// <summary>
        /// Creates the manager, callback object and device list once; later calls only reset state.
        /// The timer is disabled first so it cannot stop a scan during the reset. Errors are
        /// cleared last, which also discards any error raised by the stop and disconnect calls just
        /// before. Returns 1 and flags Init when anything throws.
        /// </summary>
        private int Init()
        {
            try
            {
                if (_CentralManager == null)
                {
                    _CentralManager = (BluetoothManager)Application.Context.GetSystemService(Context.BluetoothService);

                    _ConnectCallback = new BleClientCallback
                    {
                        ConnectionCompleted = ConnectionCompleted,
                        SigninCompleted = SigninCompleted,
                    };
                    _Devices = new List<BluetoothDevice>();
                }
                _ScanTimeout?.Change(-1, -1);

                _EndSemaphore = null;
                _Device = null;

                LeStopScan();
                LeDisconnect();
                Errors = e_BLEErrors.None;
                BLE(nameof(Init) + " OK");
            }
            catch (Exception ex)
            {
                BLE_ERR("init error", ex);
                Errors |= e_BLEErrors.Init;
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Both the GPS provider and the Bluetooth adapter must be on. Any exception while querying
        /// them counts as off, and callers turn false into PowerOff.
        /// </summary>
        private bool CommIsEnable()
        {
            try
            {
                LocationManager lm = (LocationManager)Application.Context.GetSystemService(Context.LocationService);
                BluetoothManager cm = (BluetoothManager)Application.Context.GetSystemService(Context.BluetoothService);
                return (lm.IsProviderEnabled(LocationManager.GpsProvider) && (cm.Adapter.IsEnabled));
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Empties the device list so each scan rebuilds it. The filtered scan only reports
        /// peripherals advertising the BLE_UUID_SE service, in low-latency mode; the unfiltered one
        /// uses default settings.
        /// </summary>
        private int LeScan(bool filtered)
        {
            try
            {
                BLE("start ble scan", "LeScan");
                _Devices.Clear();
                if (filtered)
                {
                    ScanFilter filter = new ScanFilter.Builder().SetServiceUuid(ParcelUuid.FromString(Constants.BLE_UUID_SE)).Build();
                    ScanSettings settings = new ScanSettings.Builder().SetScanMode(Android.Bluetooth.LE.ScanMode.LowLatency).Build();
                    _CentralManager.Adapter.BluetoothLeScanner.StartScan(new List<ScanFilter> { filter }, settings, this);
                }
                else
                {
                    _CentralManager.Adapter.BluetoothLeScanner.StartScan(this);
                }
                Status = e_BLEStatus.Scanning;
                return 0;
            }
            catch (Exception ex)
            {
                BLE_ERR("start ble scan", ex);
                Errors |= e_BLEErrors.Scan;
                return 2;
            }
        }

        private int LeStopScan()
        {
            try
            {
                BLE("stop ble scan", "LeStopScan");
                _CentralManager.Adapter.BluetoothLeScanner.StopScan(this);
                // Any stop, including a timeout stop, resets the status to Idle rather
                // than a separate stopped state.
                Status = e_BLEStatus.Idle;
                return 0;
            }
            catch (Exception ex)
            {
                BLE_ERR("stop ble scan", ex);
                Errors |= e_BLEErrors.Scan;
                return 2;
            }
        }

        /// <summary>
        /// Picks the first scanned device whose name matches exactly and returns 8 if there is
        /// none. ConnectGatt with autoConnect false makes a direct LE connection whose events go to
        /// _ConnectCallback. The Connecting status set here is what ConnectionCompleted requires.
        /// </summary>
        private int LeConnect(string name)
        {
            try
            {
                BLE("connecting=" + name, "LeConnect");
                var device = _Devices.Find(x => x.Name == name);
                if (device == null)
                {
                    BLE_ERR("no device, count=" + _Devices.Count, null, "LeConnect");
                    return 8;
                }

                BLE("start connection", "LeConnect");
                _Device = new PairDevice();
                _Device.SetName(name, e_BleDealer.None);
                device.ConnectGatt(Application.Context, false, _ConnectCallback, BluetoothTransports.Le);

                Status = e_BLEStatus.Connecting;
                return 0;
            }
            catch (Exception ex)
            {
                BLE_ERR("start connection", ex, "LeConnect");
                Errors |= e_BLEErrors.Connect;
                return 4;
            }
        }

        /// <summary>
        /// Sets Idle before delegating, so the status changes even before Init has created the
        /// callback object; in that case there is nothing to close and 0 is returned.
        /// </summary>
        private int LeDisconnect()
        {
            try
            {
                BLE("stop connection", "LeDisconnect");
                Status = e_BLEStatus.Idle;

                if ((_CentralManager != null) && (_ConnectCallback != null) )
                    return _ConnectCallback.ResetConnection();
                return 0;
            }
            catch (Exception ex)
            {
                BLE_ERR("stop connection", ex, "LeDisconnect");
                Errors |= e_BLEErrors.Connect;
                return 4;
            }
        }

        void ConnectionCompleted(PairDeviceReadData data)
        {
            BLE($"Address={MITEVEX.Utility.Core.Utility.Stringify(data.WifiMacAddress, null, false)}. APs={data.AccessPoints.Count}. Semaphore={_EndSemaphore?.CurrentCount}", "ConnectionCompleted");
            // A connection report is accepted only while Connecting and a caller is waiting; one
            // arriving after the wait timed out or after ResetConnection cleared the semaphore is
            // ignored, so Connected and Data stay unset. The semaphore is read once, as the
            // waiter may clear the field meanwhile.
            if ((Status == e_BLEStatus.Connecting) && (_EndSemaphore is SemaphoreSlim endSemaphore))
            {
                _Device.Data = data;
                _Device.Connected = true;
                endSemaphore.Release();
                Status = e_BLEStatus.Completed;
            }
        }

        /// <summary>
        /// A false result is only logged, so the waiting SetupDeviceNetwork runs until its timeout.
        /// A success is accepted in Signing as well as Completed.
        /// </summary>
        void SigninCompleted(bool completed)
        {
            BLE($"Completed={completed}. Semaphore={_EndSemaphore?.CurrentCount}", "SigninCompleted");

            if (completed)
            { 
                if ((Status == e_BLEStatus.Completed) || (Status == e_BLEStatus.Signing))
                    if (_EndSemaphore is SemaphoreSlim endSemaphore)
                    {
                        _Device.SignedIn = true;
                        endSemaphore.Release();
                        Status = e_BLEStatus.Signing;
                    }
            }
        }

        #endregion

        #region Logger

        /// <summary>
        /// CallerMemberName fills caller with the calling method's name when it is omitted, so
        /// calls such as the ones in Init are tagged with that method. Each line also carries the
        /// current status.
        /// </summary>
        void BLE(string message, [CallerMemberName] string caller = "BLE|")
        {
            Logger.W(caller + "[" + Status + "]: " + message, "BLE");
        }

        void BLE_ERR(string message, Exception ex = null, [CallerMemberName] string caller = "BLE_ERR|")
        {
            Logger.E(caller + "[" + Status + "]: " + message, ex, "BLE_ERR");
        }

        #endregion

        #region Members

        /// <summary>
        /// Null until the first Init. ConnectedToDevice and LeDisconnect use this as the sign that
        /// setup has happened.
        /// </summary>
        BluetoothManager _CentralManager;
        BleClientCallback _ConnectCallback;

        /// <summary>
        /// Filled by OnScanResult with one entry per address, and emptied at the start of each
        /// scan.
        /// </summary>
        List<BluetoothDevice> _Devices;    // BLE SW Devices
        Timer _ScanTimeout;

        /// <summary>
        /// Non-null only while a connect or setup call is waiting. The completion handlers treat it
        /// as the gate for accepting a result.
        /// </summary>
        SemaphoreSlim _EndSemaphore;
        /// <summary>
        /// Replaced by LeConnect for each attempt and set to null by Init.
        /// </summary>
        PairDevice _Device;                // Connected device
        #endregion 


        /// <summary>
        /// Ignores devices whose name GetValidBleDevice rejects. A new address is added and
        /// reported through DeviceFound; a repeated address only reports its new signal level
        /// through DeviceRSSI. Exceptions are logged without setting Errors.
        /// </summary>
        public override void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result)
        {
            try
            {
                var valid = ApiService.Utility.ApiUtility.GetValidBleDevice(result.Device.Name, out _);
                if (!valid)
                {
                    Logger.V("Ignoring {DeviceName}", result.Device.Name);
                    return;
                }

                // If existing not present add and call DeviceFound callback
                if (!_Devices.Any((x) => x.Address.Equals(result.Device.Address)))
                {
                    _Devices.Add(result.Device);
                    // The raw RSSI in dB is turned into a signal-strength level by
                    // BleUtility.BleSignalStrength before it is reported.
                    DeviceFound?.Invoke(result.Device.Name, BleUtility.BleSignalStrength(result.Rssi));
                    BLE("scan added " + result.Device.Address + " dB=" + result.Rssi, "OnScanResult");
                }
                else
                {
                    // If existing present just update DeviceRSSI callback,
                    // in that cases DeviceFound isn't updating Level string on list (based on notification)
                    var level = BleUtility.BleSignalStrength(result.Rssi);
                    Logger.V("[ERR]Scan RSSI update {Address}, dB={DB}, Level {Level}",
                                result.Device.Address, result.Rssi, level);
                    DeviceRSSI?.Invoke(result.Device.Name, level);
                }
            }
            catch (Exception ex)
            {
                BLE_ERR("generic scan result", ex);
            }
        }
    }
}
