/*
 * Declares the contract for a Bluetooth LE client that scans for devices within a timeout,
 * connects to one by name, and sends it Wi‑Fi access point settings. It reports its state both as
 * readable properties and through assignable callbacks.
 */
using System;
using System.Threading.Tasks;
using ApiService.Models;
using ApiService.Utility;

namespace ZALRAVEL.Interfaces
{
    public enum e_BLEStatus : byte
    {
        PowerOff,
        Idle,
        Scanning,
        Connecting,
        Signing,
        Completed,
        Error,
        /// <summary>
        /// Scan refused: Bluetooth/GPS off or location permission missing.
        /// </summary>
        ERROR_POSITION
    }

    /// <summary>
    /// Each member other than None is a distinct single bit, so several errors can be held together
    /// in one byte by combining them with bitwise OR.
    /// </summary>
    public enum e_BLEErrors : byte
    {
        None = 0x00,
        Init = 0x01,
        Scan = 0x02,
        Connect = 0x04,
        No_device = 0x08,
        Setup = 0x10
    }

    public interface IBleClient
    {
        e_BLEStatus Status { get; }
        e_BLEErrors Errors { get; }

        Action<e_BLEStatus> StatusChanged { get; set; }
        Action<e_BLEErrors> StatusErrors { get; set; }

        int StartScan(int timeoutMs, bool filtered);

        int StopScan();

        Action<string, e_SignalRangeStrength> DeviceFound { get; set; }

        Action<string, e_SignalRangeStrength> DeviceRSSI { get; set; }

        Task<PairDeviceReadData> ConnectDevice(string name, int timeoutMs);

        bool ConnectedToDevice();

        Task<bool> SetupDeviceNetwork(AccessPoint wifiNetwork, e_BleTrigger trigger, e_BleDealer dealer, int timeoutMs);

        int ResetConnection(string caller);
    }
}
