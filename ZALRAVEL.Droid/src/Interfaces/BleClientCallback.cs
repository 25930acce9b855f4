/*
 * Runs a BLE pairing session with a device as a state machine held in _Signin. SigninInit starts
 * each step, and the next step starts only from the GATT callback that reports the previous step's
 * result, so one operation is outstanding at a time. After connecting, the session discovers
 * services and reads a 6-byte MAC. It then reads an access-point count and two reads per access
 * point, and hands the collected PairDeviceReadData to ConnectionCompleted. A caller then runs
 * SetupDeviceNetwork, which writes an optional trigger, the SSID in two packets and the password
 * in four, and raises SigninCompleted(true) once the last write is confirmed. ResetConnection
 * closes the GATT link and returns the state to Free for a new session.
 */
using System;
using System.Linq;
using System.Threading;
using Android.Bluetooth;
using ZALRAVEL.Functions;
using MITEVEX.Utility.Core;
using ApiService.Models;
using ApiService.Utility;

namespace ZALRAVEL.Droid.Interfaces
{
    public class BleClientCallback : BluetoothGattCallback
    {
        /// <summary>
        /// GATT client of the current session, set on the first accepted connection and cleared by
        /// ResetConnection; GetCharacteristic and every read or write go through it.
        /// </summary>
        private BluetoothGatt _ServerDevice;
        /// <summary>
        /// Created by the MAC read and extended by the access-point reads; this is the object
        /// handed to ConnectionCompleted.
        /// </summary>
        private PairDeviceReadData _Data;
        /// <summary>
        /// Credentials given to SetupDeviceNetwork; the write steps split its Ssid and Pw into
        /// packets.
        /// </summary>
        private AccessPoint _Network;

        /// <summary>
        /// Current pairing step; every callback checks it together with the characteristic UUID
        /// before acting, so callbacks that don't fit the current step are ignored.
        /// </summary>
        private e_PairDeviceStep _Signin;
        /// <summary>
        /// Bytes written in the BleSendTrigger step: empty, one byte (the trigger) or two bytes
        /// (trigger and dealer).
        /// </summary>
        private Byte[] _Trigger;
        /// <summary>
        /// Sub-step of the access-point reads: the count, then the first and second part of each
        /// entry.
        /// </summary>
        private e_PairReadApsStep _ApsPhase;

        public BleClientCallback()
        {
            _Signin = e_PairDeviceStep.Free;
        }

        /// <summary>
        /// A session begins only on a Connected event while Free. A Connected event in any other
        /// state is logged and that gatt is closed, and disconnections are only logged, leaving the
        /// state unchanged.
        /// </summary>
        public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
            try
            {
                if (newState == ProfileState.Connected && _Signin == e_PairDeviceStep.Free)
                {
                    BLEC($"connected to {gatt.Device.Address}, status={status.ToString()}, bond={gatt.Device.BondState.ToString()}, discovering service...");
                    _Signin = e_PairDeviceStep.BleDiscovering;

                    // Stored before discovery starts, because GetCharacteristic searches this
                    // object's services once discovery completes.
                    _ServerDevice = gatt;
                    if (!_ServerDevice.DiscoverServices())
                        BLEC_ERR("can't start discovery service");
                }
                else
                {
                    BLEC_ERR($"[conn state {gatt.Device.Address} error, {newState.ToString()}]: {status.ToString()}");
                    if (newState == ProfileState.Connected)
                        gatt.Close();
                }
            }
            catch (Exception ex)
            {
                BLEC_ERR("generic connection state changed", ex);
            }
        }

        /// <summary>
        /// Moves on to the MAC read only when discovery succeeded, the session is waiting for it,
        /// and the MAC characteristic exists in the expected service; otherwise the session stays
        /// in BleDiscovering.
        /// </summary>
        public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
            try
            {
                if (status == GattStatus.Success)
                    BLEC("services discovered status=" + status.ToString());
                else
                    BLEC_ERR("services discovered status=" + status.ToString());

                if (status == GattStatus.Success && _Signin == e_PairDeviceStep.BleDiscovering
                        && GetCharacteristic(Constants.BLE_UUID_CH_READ_MAC) != null)
                {
                    SigninInit(e_PairDeviceStep.BleReadMac);
                }
            }
            catch (Exception ex)
            {
                BLEC_ERR("generic services discovered", ex);
            }
        }

        /// <summary>
        /// Each read here starts the next one. For example, with a count of 2 the reads are: count,
        /// part 1, part 2 (count now 1), part 1, part 2 (count now 0). After that, ApiSignin raises
        /// ConnectionCompleted.
        /// </summary>
        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            try
            {
                if (status == GattStatus.Success)
                    BLEC("characteristic read=" + status.ToString());
                else
                    BLEC_ERR("characteristic read=" + status.ToString());

                if (status == GattStatus.Success && _Signin == e_PairDeviceStep.BleReadMac
                    && characteristic.Uuid.ToString().ToUpperInvariant() == Constants.BLE_UUID_CH_READ_MAC.ToUpperInvariant())
                {
                    // Only a 6-byte value is accepted as a MAC; any other length logs an error,
                    // and no further step starts.
                    if (characteristic.GetValue().Length == 6)
                    {
                        _Data = new PairDeviceReadData(characteristic.GetValue());
                        BLEC($"characteristic read ({characteristic.Uuid.ToString()}), read data=" + _Data.WifiMacAddress.Stringify());

                        // Reset here so the access-point reads of every session start at the
                        // count.
                        _ApsPhase = e_PairReadApsStep.ApsNumber;
                        SigninInit(e_PairDeviceStep.BleReadAps);
                    }
                    else
                    {
                        BLEC_ERR("characteristic value not valid");
                    }
                }
                else if (status == GattStatus.Success && _Signin == e_PairDeviceStep.BleReadAps
                    && characteristic.Uuid.ToString().ToUpperInvariant() == Constants.BLE_UUID_CH_READ_APS.ToUpperInvariant())
                {
                    if (_ApsPhase == e_PairReadApsStep.ApsNumber)
                    {
                        // A value that is not exactly one byte is not used, and the same
                        // characteristic is read again while staying in the count sub-step.
                        if (characteristic.GetValue().Length == 1)
                        {
                            // The byte is unsigned, so the count ranges from 0 to 255; zero goes
                            // straight to ApiSignin.
                            _Data.ApsCount = characteristic.GetValue()[0];
                            if (_Data.ApsCount > 0)
                            {
                                _ApsPhase = e_PairReadApsStep.ApsData1;
                                SigninInit(e_PairDeviceStep.BleReadAps);
                            }
                            else
                            {
                                SigninInit(e_PairDeviceStep.ApiSignin);
                            }
                        }
                        else
                        {
                            SigninInit(e_PairDeviceStep.BleReadAps);
                        }
                    }
                    else if (_ApsPhase == e_PairReadApsStep.ApsData1)
                    {
                        var count = characteristic.GetValue().Length;
                        // The first part carries 16 bytes of SSID, which open a new AccessPoint; a
                        // shorter value ends the reading and reports what was collected so far.
                        if (_Data.ApsCount > 0 && count >= 16) { 
                            var ssid = BleUtility.Stringize(characteristic.GetValue(), 0, 16);
                            BLEC($"characteristic read ssid={ssid}");

                            _Data.AccessPoints.Add(new AccessPoint() { Ssid = ssid });
                            _ApsPhase = e_PairReadApsStep.ApsData2;
                            SigninInit(e_PairDeviceStep.BleReadAps);
                        }
                        else
                        {
                            SigninInit(e_PairDeviceStep.ApiSignin);
                        }
                    }
                    else if (_ApsPhase == e_PairReadApsStep.ApsData2)
                    {
                        var count = characteristic.GetValue().Length;
                        if (_Data.ApsCount > 0 && count >= 17)
                        {
                            // The second part carries 16 more SSID bytes, which are appended to
                            // the last entry, and a signed RSSI in byte 16; for example, 0xC4
                            // reads as -60.
                            var ssid = BleUtility.Stringize(characteristic.GetValue(), 0, 16);
                            var rssi = (SByte)(characteristic.GetValue()[16]);
                            BLEC($"characteristic read ssid={ssid}, rssi={rssi.ToString()}");

                            // Only a negative RSSI keeps the entry; zero or a positive value
                            // removes the entry opened by the first part, and the count still
                            // drops by one.
                            if (rssi < 0)
                            {
                                _Data.AccessPoints.Last().Ssid += ssid;
                                _Data.AccessPoints.Last().Rssi = rssi;
                            }
                            else
                            {
                                _Data.AccessPoints.RemoveAt(_Data.AccessPoints.Count - 1);
                            }
                            _Data.ApsCount--;


                            // Each completed pair decrements ApsCount, so the loop ends after the
                            // announced number of entries.
                            if (_Data.ApsCount > 0)
                            {
                                _ApsPhase = e_PairReadApsStep.ApsData1;
                                SigninInit(e_PairDeviceStep.BleReadAps);
                            }
                            else
                            {
                                SigninInit(e_PairDeviceStep.ApiSignin);
                            }
                        }
                        else
                        {
                            SigninInit(e_PairDeviceStep.ApiSignin);
                        }
                    }
                    // Logged after the step, so the count shown has already been decremented.
                    BLEC($"characteristic read ({characteristic.Uuid.ToString()}), read data=" + characteristic.GetValue().Stringify()
                        + ", count=" + _Data.ApsCount.ToString());
                }
                else
                {
                    BLEC_ERR("characteristic not valid");

                    // A failed read or an unexpected characteristic while reading access points
                    // still completes the connection, with AccessPointsEnabled false; in other
                    // states nothing further happens.
                    if (_Signin == e_PairDeviceStep.BleReadAps && _Data != null)
                    {
                        BLEC_ERR("skip reading APs");
                        _Data.AccessPointsEnabled = false;
                        SigninInit(e_PairDeviceStep.ApiSignin);
                    }
                }
            }
            catch (Exception ex)
            {
                BLEC_ERR("generic characteristic read", ex);
            }
        }   

        /// <summary>
        /// Advances the write chain each time the device confirms a write: trigger, SSID parts 1
        /// and 2, password parts 1 to 4, then Completed. A failed status or a UUID that doesn't
        /// match the current step leaves the state unchanged, and no further write starts.
        /// </summary>
        public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            try
            {
                if (status == GattStatus.Success)
                    BLEC("characteristic write=" + status.ToString());
                else
                    BLEC_ERR("characteristic write=" + status.ToString());

                if (status == GattStatus.Success)
                {
                    BLEC("characteristic write (" + characteristic.Uuid.ToString() + "), written response");

                    // The trigger is written to the MAC characteristic, so its confirmation is
                    // matched on that UUID.
                    if (_Signin == e_PairDeviceStep.BleSendTrigger
                        && characteristic.Uuid.ToString().ToUpperInvariant() == Constants.BLE_UUID_CH_READ_MAC.ToUpperInvariant())
                    {
                        SigninInit(e_PairDeviceStep.BleSendSsid1);
                    }
                    else if (_Signin == e_PairDeviceStep.BleSendSsid1
                        && characteristic.Uuid.ToString().ToUpperInvariant() == Constants.BLE_UUID_CH_WRITE_SSID.ToUpperInvariant())
                    {
                        SigninInit(e_PairDeviceStep.BleSendSsid2);
                    }
                    else if (_Signin == e_PairDeviceStep.BleSendSsid2
                        && characteristic.Uuid.ToString().ToUpperInvariant() == Constants.BLE_UUID_CH_WRITE_SSID.ToUpperInvariant())
                    {
                        SigninInit(e_PairDeviceStep.BleSendPw1);
                    }
                    else if (_Signin == e_PairDeviceStep.BleSendPw1
                        && characteristic.Uuid.ToString().ToUpperInvariant() == Constants.BLE_UUID_CH_WRITE_PW.ToUpperInvariant())
                    {
                        SigninInit(e_PairDeviceStep.BleSendPw2);
                    }
                    else if (_Signin == e_PairDeviceStep.BleSendPw2
                        && characteristic.Uuid.ToString().ToUpperInvariant() == Constants.BLE_UUID_CH_WRITE_PW.ToUpperInvariant())
                    {
                        SigninInit(e_PairDeviceStep.BleSendPw3);
                    }
                    else if (_Signin == e_PairDeviceStep.BleSendPw3
                        && characteristic.Uuid.ToString().ToUpperInvariant() == Constants.BLE_UUID_CH_WRITE_PW.ToUpperInvariant())
                    {
                        SigninInit(e_PairDeviceStep.BleSendPw4);
                    }
                    else if (_Signin == e_PairDeviceStep.BleSendPw4
                        && characteristic.Uuid.ToString().ToUpperInvariant() == Constants.BLE_UUID_CH_WRITE_PW.ToUpperInvariant())
                    {
                        SigninInit(e_PairDeviceStep.Completed);
                    }
                    else
                    {
                        BLEC_ERR("characteristic writing wrong");
                    }

                }
            }
            catch (Exception ex)
            {
                BLEC_ERR("generic characteristic write", ex);
            }
        }

        /// <summary>
        /// Expects a connected session: with no GATT client, both starting steps fail inside
        /// SigninInit and nothing is written.
        /// </summary>
        public void SetupDeviceNetwork(AccessPoint accessPoint, e_BleTrigger trigger, e_BleDealer dealer)
        {
            BLEC("Starting network setup for SSID " + accessPoint.Ssid);

            _Network = accessPoint;
            // Reset so that a trigger from an earlier setup is not sent again.
            _Trigger = new Byte[0];

            switch (trigger)
            {
                case e_BleTrigger.WifiStart:
                case e_BleTrigger.FwUpdate:
                    // The single trigger byte is the enum's own value.
                    _Trigger = new byte[] { (Byte)trigger };
                    break;
                case e_BleTrigger.Dealer:
                    // Dealer with no dealer (None) leaves _Trigger empty, and the
                    // privilege write is skipped.
                    if (dealer != e_BleDealer.None)
                        _Trigger = new byte[] { (Byte)trigger, (Byte)dealer };
                    break;
            }

            // SSID part 1 starts directly when there is no trigger to send or when the trigger
            // write could not be started.
            if (_Trigger.Length == 0 || !SigninInit(e_PairDeviceStep.BleSendTrigger))
                SigninInit(e_PairDeviceStep.BleSendSsid1);
        }

        /// <summary>
        /// Returns the int value of e_PairDeviceError.Success, or NetworkingFail when closing
        /// throws; _Trigger and _ApsPhase keep their values, and _ApsPhase is reset at the next MAC
        /// read.
        /// </summary>
        public int ResetConnection()
        {
            try
            {
                if (_ServerDevice != null)
                {
                    _ServerDevice.Disconnect();
                    _ServerDevice.Close();
                    _ServerDevice = null;
                }

                _Network = null;
                _Data = null;
                _Signin = e_PairDeviceStep.Free;
                return (int)e_PairDeviceError.Success;
            }
            catch (Exception ex)
            {
                BLEC_ERR("reset error", ex);
                return (int)e_PairDeviceError.NetworkingFail;
            }
        }

        /// <summary>
        /// Both callbacks can be set from outside but are read only in this class, where they are
        /// raised from within the GATT callbacks; SigninCompleted is raised only with true.
        /// </summary>
        public Action<PairDeviceReadData> ConnectionCompleted { private get; set; }
        public Action<bool> SigninCompleted { private get; set; }

        /// <summary>
        /// Searches only the service BLE_UUID_SE and compares UUID strings case-insensitively; it
        /// logs and returns null when there is no client, no discovered services or no match.
        /// </summary>
        private BluetoothGattCharacteristic GetCharacteristic(String uuid)
        {
            if (_ServerDevice == null || _ServerDevice.Services == null)
                return null;

            foreach (var se in _ServerDevice.Services)
            {
                if (se.Uuid.ToString().ToUpperInvariant() == Constants.BLE_UUID_SE.ToUpperInvariant())
                {
                    foreach (var ch in se.Characteristics)
                    {
                        if (ch.Uuid.ToString().ToUpperInvariant() == uuid.ToUpperInvariant())
                            return ch;
                    }
                }
            }

            BLEC_ERR("GETC-> characteristic NOT found");
            return null;
        }

        /// <summary>
        /// Starts one pairing step and returns true once it has started, or false when it throws; a
        /// phase not handled here returns true with no effect. Each step sets _Signin before its
        /// operation, so the callback that answers it finds the matching state.
        /// </summary>
        private bool SigninInit(e_PairDeviceStep phase)
        {
            try
            {
                BLEC("starting phase " + phase.ToString());

                if (phase == e_PairDeviceStep.BleReadMac)
                {
                    _Signin = phase;
                    // The ?. together with != true treats a missing client and a read that could
                    // not start the same way: both throw, and this step returns false.
                    if (_ServerDevice?.ReadCharacteristic(GetCharacteristic(Constants.BLE_UUID_CH_READ_MAC)) != true)
                        throw new Exception("readMAC=false");
                }
                else if (phase == e_PairDeviceStep.BleReadAps)
                {
                    _Signin = phase;
                    // If the read can't start, the access-point list is skipped and the connection
                    // completes at once; _Data is expected to exist from the MAC read.
                    if (_ServerDevice?.ReadCharacteristic(GetCharacteristic(Constants.BLE_UUID_CH_READ_APS)) != true)
                    {
                        BLEC_ERR("skip reading APs");
                        _Data.AccessPointsEnabled = false;
                        _Signin = e_PairDeviceStep.ApiSignin;
                        ConnectionCompleted?.Invoke(_Data);
                    }
                    else 
                    {
                        _Data.AccessPointsEnabled = true;
                    }
                }
                else if (phase == e_PairDeviceStep.ApiSignin)
                {
                    _Signin = phase;
                    ConnectionCompleted?.Invoke(_Data);
                }
                else if (phase == e_PairDeviceStep.BleSendTrigger)
                {
                    var ssid = GetCharacteristic(Constants.BLE_UUID_CH_READ_MAC);
                    if (ssid == null)
                        throw new Exception("null characteristic");

                    _Signin = phase;

                    Boolean setVal = false, setOut = false;
                    // The condition tests before incrementing, so the body sees attempt 1 to 4: up
                    // to four tries, sleeping 50, 100, 150 and 200 ms after each failure.
                    // WriteCharacteristic returns false when the write can't be started, such as
                    // while another GATT operation is pending.
                    for (int attempt = 0; attempt++ <= 3; )
                    {
                        setVal = ssid.SetValue(_Trigger);
                        if (setVal && _ServerDevice != null)
                            setOut = _ServerDevice.WriteCharacteristic(ssid);

                        if (setOut)
                        {
                            BLEC($"[{_Signin.ToString()}]write {_Trigger.Charify()} to ssid ch at attempt {attempt.ToString()}");
                            break;
                        }
                        else
                            BLEC_ERR("[" + _Signin.ToString() + "]write failure, setValue=" + setVal.ToString() + " write=" + setOut.ToString() + ", retry#" + attempt.ToString() + ", sleeping " + (50 * attempt).ToString() + "ms");

                        Thread.Sleep(50 * attempt);
                    }

                    // setValue is checked first, so the exception names the first thing that
                    // failed on the last try.
                    if (setVal != true)
                        throw new Exception($"[{_Signin.ToString()}]setValue=false");

                    if (setOut != true)
                        throw new Exception($"[{_Signin.ToString()}]write=false");
                }
                else if (phase == e_PairDeviceStep.BleSendSsid1 || phase == e_PairDeviceStep.BleSendSsid2)
                {
                    var ssid = GetCharacteristic(Constants.BLE_UUID_CH_WRITE_SSID);
                    if (ssid == null)
                        throw new Exception("null characteristic");

                    _Signin = phase;

                    // The SSID is split into 2 packets of 32 bytes; Ssid1 sends index 0 and Ssid2
                    // sends index 1.
                    var write = BleUtility.Packetize(_Network.Ssid, 32, 2)[(phase == e_PairDeviceStep.BleSendSsid1 ? 0 : 1)];
                    Boolean setVal = false, setOut = false;
                    for (int attempt = 0; attempt++ <= 3; )
                    {
                        setVal = ssid.SetValue(write);
                        if (setVal && _ServerDevice != null)
                            setOut = _ServerDevice.WriteCharacteristic(ssid);

                        if (setOut)
                        {
                            BLEC($"[{_Signin.ToString()}]write {write.Charify()} to ssid ch at attempt {attempt.ToString()}");
                            break;
                        }
                        else
                            BLEC_ERR("[" + _Signin.ToString() + "]write failure, setValue=" + setVal.ToString() + " write=" + setOut.ToString() + ", retry#" + attempt.ToString() + ", sleeping " + (50 * attempt).ToString() + "ms");

                        Thread.Sleep(50 * attempt);
                    }

                    if (setVal != true)
                        throw new Exception($"[{_Signin.ToString()}]setValue=false");

                    if (setOut != true)
                        throw new Exception($"[{_Signin.ToString()}]write=false");
                }
                else if (phase >= e_PairDeviceStep.BleSendPw1 && phase <= e_PairDeviceStep.BleSendPw4)
                {
                    // Any phase ordered between BleSendPw1 and BleSendPw4 in the enum lands here,
                    // so the four password steps must stay adjacent there.
                    var pw = GetCharacteristic(Constants.BLE_UUID_CH_WRITE_PW);
                    if (pw == null)
                        throw new Exception("null characteristic");

                    _Signin = phase;

                    // The password is cut into four 32-byte packets, and Pw1 to Pw4 write them in
                    // order, at indexes 0 to 3.
                    var packets = BleUtility.Packetize(_Network.Pw, 32, 4);
                    var write = packets[phase == e_PairDeviceStep.BleSendPw1 ? 0 : (phase == e_PairDeviceStep.BleSendPw2 ? 1 : (phase == e_PairDeviceStep.BleSendPw3 ? 2 : 3))];

                    Boolean setVal = false, setOut = false;
                    for (int attempt = 0; attempt++ <= 3; )
                    {
                        setVal = pw.SetValue(write);
                        if (setVal && _ServerDevice != null)
                            setOut = _ServerDevice.WriteCharacteristic(pw);

                        if (setOut)
                        {
                            // Only the byte count is logged here, which keeps the password bytes
                            // out of the log.
                            BLEC($"[{_Signin.ToString()}]write {write.Length.ToString()} bytes to pw ch at attempt {attempt.ToString()}");
                            break;
                        }
                        else
                            BLEC_ERR($"[" + _Signin.ToString() + "]write failure, setValue=" + setVal.ToString() + " write=" + setOut.ToString() + ", retry#" + attempt.ToString() + ", sleeping " + (50 * attempt).ToString() + "ms");

                        Thread.Sleep(50 * attempt);
                    }

                    if (setVal != true)
                        throw new Exception($"[{_Signin.ToString()}]setValue=false");

                    if (setOut != true)
                        throw new Exception($"[{_Signin.ToString()}]write=false");
                }
                else if (phase == e_PairDeviceStep.Completed)
                {
                    // Final step, reached from the callback that confirms the fourth password
                    // packet.
                    _Signin = phase;
                    BLEC("[" + _Signin.ToString() + "] complete");
                    SigninCompleted?.Invoke(true);
                }

                return true;
            }
            catch (Exception ex)
            {
                BLEC_ERR("Generic[" + phase.ToString() + "]", ex);
                return false;
            }
        }

        /// <summary>
        /// Logs at warning level, prefixed with the calling member's name supplied through
        /// CallerMemberName.
        /// </summary>
        private void BLEC(String message, [System.Runtime.CompilerServices.CallerMemberName] String caller = "BLEC")
        {
            Logger.W($"{caller}: {message}", "BLEC");
        }

        /// <summary>
        /// Logs at error level with the optional exception, prefixed the same way.
        /// </summary>
        private void BLEC_ERR(String message, Exception ex = null, [System.Runtime.CompilerServices.CallerMemberName] String caller = "BLEC")
        {
            Logger.E($"{caller}.{message}", ex, "BLEC_ERR");
        }
    }
}
