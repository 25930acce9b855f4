// Stand-in for Android.Bluetooth and Android.Bluetooth.LE, with one simulated device in range.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Android.Bluetooth
{
    public enum State
    {
        Off = 10,
        On = 12,
    }

    public enum Bond
    {
        None = 10,
    }

    public enum ProfileType
    {
        Gatt = 7,
    }

    public enum ProfileState
    {
        Disconnected = 0,
        Connected = 2,
    }

    public enum GattStatus
    {
        Success = 0,
        ReadNotPermitted = 2,
        WriteNotPermitted = 3,
    }

    public enum BluetoothTransports
    {
        Auto = 0,
        Le = 2,
    }

    /// <summary>The phone's Bluetooth service: the adapter and the open GATT connections.</summary>
    public class BluetoothManager : Java.Lang.Object
    {
        private readonly List<BluetoothGatt> _Connections = new List<BluetoothGatt>();

        public BluetoothManager()
        {
            Adapter = new BluetoothAdapter(this);
        }

        public BluetoothAdapter Adapter { get; }

        /// <summary>
        /// This stub ignores the profile and lists the distinct devices of the open GATT
        /// connections. Android accepts only Gatt or GattServer here and throws for any other
        /// profile.
        /// </summary>
        public IList<BluetoothDevice> GetConnectedDevices(ProfileType profile)
        {
            lock (_Connections)
                return _Connections.Where(g => g.IsConnected).Select(g => g.Device).Distinct().ToList();
        }

        internal void Track(BluetoothGatt gatt, bool open)
        {
            lock (_Connections)
            {
                if (open)
                    _Connections.Add(gatt);
                else
                    _Connections.Remove(gatt);
            }
        }
    }

    /// <summary>The phone's Bluetooth radio: on, with the simulated devices in DevicesInRange around it.</summary>
    public class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";

        private volatile bool _Enabled = true;

        internal BluetoothAdapter(BluetoothManager manager)
        {
            Manager = manager;
            BluetoothLeScanner = new Android.Bluetooth.LE.BluetoothLeScanner(this);
        }

        internal BluetoothManager Manager { get; }

        public bool IsEnabled => _Enabled;

        public State State => _Enabled ? State.On : State.Off;

        public Android.Bluetooth.LE.BluetoothLeScanner BluetoothLeScanner { get; }

        /// <summary>The devices the radio can reach.</summary>
        public List<SimulatedDevice> DevicesInRange { get; } = new List<SimulatedDevice> { new SimulatedDevice() };

        /// <summary>
        /// The radio switches at once in this stub. Android turns it on or off asynchronously,
        /// passing through turning-on and turning-off states, and from Android 13 apps targeting
        /// that version get false with no change.
        /// </summary>
        public bool Enable()
        {
            _Enabled = true;
            return true;
        }

        public bool Disable()
        {
            _Enabled = false;
            return true;
        }
    }

    public class BluetoothDevice : Java.Lang.Object
    {
        internal BluetoothDevice(SimulatedDevice peripheral, BluetoothAdapter adapter)
        {
            Peripheral = peripheral;
            Adapter = adapter;
        }

        internal SimulatedDevice Peripheral { get; }

        internal BluetoothAdapter Adapter { get; }

        public string Name => Peripheral.Name;

        public string Address => Peripheral.Address;

        /// <summary>
        /// Always None in this stub, whatever the device has done; Android reports the device's
        /// real bonding state.
        /// </summary>
        public Bond BondState => Bond.None;

        /// <summary>Connects in the background; the callback hears of the connection after this returns.</summary>
        public BluetoothGatt ConnectGatt(Android.Content.Context context, bool autoConnect, BluetoothGattCallback callback, BluetoothTransports transport)
        {
            // This stub ignores context, autoConnect and transport. It makes one direct attempt
            // after a 150 ms delay and reports a failure once, while Android with autoConnect
            // keeps waiting for the device to come back into range.
            var gatt = new BluetoothGatt(this, callback);
            gatt.Connect();
            return gatt;
        }

        public override bool Equals(object obj) => obj is BluetoothDevice other && other.Address == Address;

        public override int GetHashCode() => Address.GetHashCode();

        public override string ToString() => Address;
    }

    public abstract class BluetoothGattCallback : Java.Lang.Object
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
        }

        public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
        }

        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
        }

        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
        }
    }

    public class BluetoothGattService : Java.Lang.Object
    {
        internal BluetoothGattService(string uuid, IEnumerable<BluetoothGattCharacteristic> characteristics)
        {
            Uuid = Java.Util.UUID.FromString(uuid);
            Characteristics = characteristics.ToList();
        }

        public Java.Util.UUID Uuid { get; }

        public IList<BluetoothGattCharacteristic> Characteristics { get; }
    }

    public class BluetoothGattCharacteristic : Java.Lang.Object
    {
        private byte[] _Value;

        internal BluetoothGattCharacteristic(string uuid)
        {
            Uuid = Java.Util.UUID.FromString(uuid);
        }

        public Java.Util.UUID Uuid { get; }

        public byte[] GetValue() => _Value;

        public bool SetValue(byte[] value)
        {
            _Value = value;
            return true;
        }
    }

    /// <summary>
    /// A GATT client connection. Like Android, it runs one operation at a time and reports each
    /// result to the callback on a background thread, in order.
    /// </summary>
    public class BluetoothGatt : Java.Lang.Object
    {
        private readonly BluetoothGattCallback _Callback;
        private readonly object _Sync = new object();
        private Task _Queue = Task.CompletedTask;
        private SimulatedDevice.Link _Link;
        private bool _Busy;
        private bool _Closed;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            Device = device;
            _Callback = callback;
        }

        public BluetoothDevice Device { get; }

        public IList<BluetoothGattService> Services { get; private set; } = new List<BluetoothGattService>();

        internal bool IsConnected => _Link != null;

        internal void Connect()
        {
            // Setting up the radio link takes a moment.
            Enqueue(() =>
            {
                var adapter = Device.Adapter;
                lock (adapter.DevicesInRange)
                    _Link = adapter.IsEnabled && adapter.DevicesInRange.Contains(Device.Peripheral) ? Device.Peripheral.Connect() : null;
                if (_Link != null)
                    adapter.Manager.Track(this, true);
                _Callback.OnConnectionStateChange(this, _Link != null ? GattStatus.Success : (GattStatus) 133, _Link != null ? ProfileState.Connected : ProfileState.Disconnected);
            }, 150);
        }

        public bool DiscoverServices()
        {
            if (!Begin())
                return false;
            Enqueue(() =>
            {
                Services = Device.Peripheral.Services();
                End();
                _Callback.OnServicesDiscovered(this, GattStatus.Success);
            });
            return true;
        }

        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if (characteristic == null || !Begin())
                return false;
            Enqueue(() =>
            {
                var value = _Link?.Read(characteristic.Uuid.ToString());
                if (value != null)
                    characteristic.SetValue(value);
                End();
                _Callback.OnCharacteristicRead(this, characteristic, value != null ? GattStatus.Success : GattStatus.ReadNotPermitted);
            });
            return true;
        }

        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if (characteristic == null || characteristic.GetValue() == null || !Begin())
                return false;
            var value = characteristic.GetValue().ToArray();
            Enqueue(() =>
            {
                bool written = _Link?.Write(characteristic.Uuid.ToString(), value) == true;
                End();
                _Callback.OnCharacteristicWrite(this, characteristic, written ? GattStatus.Success : GattStatus.WriteNotPermitted);
            });
            return true;
        }

        public void Disconnect()
        {
            lock (_Sync)
            {
                if (_Link == null)
                    return;
                _Link = null;
                _Busy = false;
            }
            Device.Adapter.Manager.Track(this, false);
            Enqueue(() => _Callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected));
        }

        /// <summary>Releases the connection; the callback hears nothing more.</summary>
        public void Close()
        {
            Disconnect();
            lock (_Sync)
                _Closed = true;
        }

        private bool Begin()
        {
            lock (_Sync)
            {
                if (_Link == null || _Busy || _Closed)
                    return false;
                _Busy = true;
                return true;
            }
        }

        private void End()
        {
            lock (_Sync)
                _Busy = false;
        }

        private void Enqueue(Action callback, int delayMs = 0)
        {
            lock (_Sync)
            {
                _Queue = _Queue.ContinueWith(_ =>
                {
                    if (delayMs > 0)
                        Thread.Sleep(delayMs);
                    lock (_Sync)
                        if (_Closed)
                            return;
                    try
                    {
                        callback();
                    }
                    catch (Exception ex)
                    {
                        Android.Util.Log.Error("BluetoothGatt", "Unhandled exception in callback: " + ex);
                    }
                }, TaskScheduler.Default);
            }
        }
    }

    /// <summary>
    /// The simulated Wi-Fi gateway in Bluetooth range. It advertises a name the app's product list
    /// knows and serves one GATT service: its Wi-Fi MAC (6 bytes; written, it takes the pairing
    /// trigger), the access points it sees (a count, then per access point the first 16 SSID bytes
    /// and the next 16 with the RSSI), and the SSID (2 packets) and password (4 packets) of the
    /// network to join.
    /// </summary>
    public sealed class SimulatedDevice
    {
        public const string ServiceUuid = "0a756f73-8a1f-4a62-a2a4-162d03ea720c";
        public const string MacUuid = "b381a8f8-9314-6e97-1d49-dfc1a166b031";
        public const string ApsUuid = "7687a2e3-7560-f489-2746-f6eab1782353";
        public const string SsidUuid = "d9c9eeb8-b38c-a78c-b646-a79ad3640127";
        public const string PwUuid = "8b02531e-edc1-12b5-b347-db4d9d62cd02";

        public string Name { get; set; } = "Wi-Time 5A3C";

        public string Address { get; set; } = "24:0A:C4:5A:3C:02";

        /// <summary>Signal strength at the phone, in dBm.</summary>
        public int Rssi { get; set; } = -62;

        public byte[] WifiMac { get; set; } = { 0x24, 0x0A, 0xC4, 0x5A, 0x3C, 0x00 };

        public List<(string Ssid, sbyte Rssi)> AccessPoints { get; } = new List<(string, sbyte)>
        {
            ("HomeNet", -48),
            ("HomeNet-Guest", -63),
            ("Neighbour-Wi-Fi-Extended-5GHz", -84),
        };

        /// <summary>The last trigger written to the MAC characteristic.</summary>
        public byte[] Trigger { get; private set; }

        /// <summary>The network the device was told to join.</summary>
        public string Ssid { get; private set; }

        public string Password { get; private set; }

        internal IList<BluetoothGattService> Services() => new List<BluetoothGattService>
        {
            new BluetoothGattService(ServiceUuid, new[] { MacUuid, ApsUuid, SsidUuid, PwUuid }.Select(u => new BluetoothGattCharacteristic(u))),
        };

        internal Link Connect() => new Link(this);

        /// <summary>One connection's state on the device side.</summary>
        internal sealed class Link
        {
            private readonly SimulatedDevice _Device;
            private readonly List<byte> _Ssid = new List<byte>();
            private readonly List<byte> _Pw = new List<byte>();
            private int _SsidPackets;
            private int _PwPackets;
            private int _ApsRead;

            public Link(SimulatedDevice device)
            {
                _Device = device;
            }

            /// <summary>The value read, or null when the characteristic can't be read.</summary>
            public byte[] Read(string uuid)
            {
                lock (_Device)
                {
                    switch (uuid)
                    {
                        case MacUuid:
                            return _Device.WifiMac.ToArray();
                        case ApsUuid:
                            // Read 0 gives the count; then two reads per access point; then it starts over.
                            var aps = _Device.AccessPoints;
                            int read = _ApsRead;
                            _ApsRead = read >= aps.Count * 2 ? 0 : read + 1;
                            if (read == 0)
                                return new[] { (byte) aps.Count };
                            var ap = aps[(read - 1) / 2];
                            var ssid = new byte[32];
                            var bytes = Encoding.UTF8.GetBytes(ap.Ssid);
                            Array.Copy(bytes, ssid, Math.Min(bytes.Length, 32));
                            return read % 2 == 1 ? ssid.Take(16).ToArray() : ssid.Skip(16).Append((byte) ap.Rssi).ToArray();
                        default:
                            return null;
                    }
                }
            }

            public bool Write(string uuid, byte[] value)
            {
                lock (_Device)
                {
                    switch (uuid)
                    {
                        case MacUuid:
                            _Device.Trigger = value;
                            return true;
                        case SsidUuid:
                            if (_SsidPackets == 2)
                            {
                                _Ssid.Clear();
                                _SsidPackets = 0;
                            }
                            _Ssid.AddRange(value);
                            _SsidPackets++;
                            return true;
                        case PwUuid:
                            _Pw.AddRange(value);
                            if (++_PwPackets == 4)
                            {
                                _Device.Ssid = Encoding.UTF8.GetString(_Ssid.ToArray()).TrimEnd('\0');
                                _Device.Password = Encoding.UTF8.GetString(_Pw.ToArray()).TrimEnd('\0');
                                Android.Util.Log.WriteLine(Android.Util.LogPriority.Info, "SimulatedDevice", $"{_Device.Name} joins Wi-Fi network {_Device.Ssid}");
                                _Pw.Clear();
                                _PwPackets = 0;
                            }
                            return true;
                        default:
                            return false;
                    }
                }
            }
        }
    }
}

namespace Android.Bluetooth.LE
{
    [Flags]
    public enum ScanCallbackType
    {
        AllMatches = 1,
    }

    public enum ScanMode
    {
        LowLatency = 2,
    }

    public abstract class ScanCallback : Java.Lang.Object
    {
        public virtual void OnScanResult([Android.Runtime.GeneratedEnum] ScanCallbackType callbackType, ScanResult result)
        {
        }
    }

    public class ScanResult : Java.Lang.Object
    {
        internal ScanResult(BluetoothDevice device, int rssi)
        {
            Device = device;
            Rssi = rssi;
        }

        public BluetoothDevice Device { get; }

        public int Rssi { get; }
    }

    public sealed class ScanFilter : Java.Lang.Object
    {
        internal string ServiceUuid { get; private set; }

        public sealed class Builder : Java.Lang.Object
        {
            private readonly ScanFilter _Filter = new ScanFilter();

            public Builder SetServiceUuid(Android.OS.ParcelUuid serviceUuid)
            {
                _Filter.ServiceUuid = serviceUuid.ToString();
                return this;
            }

            public ScanFilter Build() => _Filter;
        }
    }

    public sealed class ScanSettings : Java.Lang.Object
    {
        /// <summary>
        /// The scanner in this stub never reads this value, and results arrive every 300 ms
        /// whatever the mode. On Android, the mode sets how often and for how long the radio
        /// listens.
        /// </summary>
        public ScanMode ScanMode { get; private set; }

        public sealed class Builder : Java.Lang.Object
        {
            private readonly ScanSettings _Settings = new ScanSettings();

            public Builder SetScanMode(ScanMode scanMode)
            {
                _Settings.ScanMode = scanMode;
                return this;
            }

            public ScanSettings Build() => _Settings;
        }
    }

    /// <summary>
    /// Hears the advertisements of the devices in range, every 300 ms while a scan runs, and hands
    /// each to the scan's callback on the main thread.
    /// </summary>
    public class BluetoothLeScanner : Java.Lang.Object
    {
        private readonly BluetoothAdapter _Adapter;
        private readonly Dictionary<ScanCallback, CancellationTokenSource> _Scans = new Dictionary<ScanCallback, CancellationTokenSource>();
        private readonly Dictionary<SimulatedDevice, BluetoothDevice> _Devices = new Dictionary<SimulatedDevice, BluetoothDevice>();

        internal BluetoothLeScanner(BluetoothAdapter adapter)
        {
            _Adapter = adapter;
        }

        public void StartScan(ScanCallback callback) => StartScan(null, null, callback);

        public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
        {
            // Android throws Java's IllegalStateException with this message; this stub throws
            // InvalidOperationException instead.
            if (!_Adapter.IsEnabled)
                throw new InvalidOperationException("BT Adapter is not turned ON");
            var stop = new CancellationTokenSource();
            lock (_Scans)
            {
                // A second StartScan with a callback that is already scanning returns silently
                // here. Android instead reports an already-started failure to the callback's
                // OnScanFailed.
                if (_Scans.ContainsKey(callback))
                    return;
                _Scans[callback] = stop;
            }
            Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested && _Adapter.IsEnabled)
                {
                    List<SimulatedDevice> heard;
                    // A filter matches here when its service UUID is unset or equals
                    // SimulatedDevice.ServiceUuid, compared with that constant rather than with
                    // what each device advertises, as Android does. With an empty filter list, no
                    // device is heard.
                    lock (_Adapter.DevicesInRange)
                        heard = _Adapter.DevicesInRange.Where(d => filters == null || filters.Any(f => f.ServiceUuid == null || f.ServiceUuid == SimulatedDevice.ServiceUuid)).ToList();
                    foreach (var peripheral in heard)
                    {
                        BluetoothDevice device;
                        lock (_Devices)
                            if (!_Devices.TryGetValue(peripheral, out device))
                                _Devices[peripheral] = device = new BluetoothDevice(peripheral, _Adapter);
                        // Each result carries the device's set Rssi unchanged, whereas Android's
                        // readings vary from one advertisement to the next.
                        var result = new ScanResult(device, peripheral.Rssi);
                        Android.Content.Phone.RunOnMainThread(() =>
                        {
                            if (!stop.IsCancellationRequested)
                                callback.OnScanResult(ScanCallbackType.AllMatches, result);
                        });
                    }
                    try
                    {
                        await Task.Delay(300, stop.Token);
                    }
                    catch (TaskCanceledException)
                    {
                    }
                }
            });
        }

        public void StopScan(ScanCallback callback)
        {
            lock (_Scans)
            {
                if (_Scans.Remove(callback, out var stop))
                    stop.Cancel();
            }
        }
    }
}
