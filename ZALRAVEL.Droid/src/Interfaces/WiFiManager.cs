/*
 * Reads the phone's Wi-Fi state for shared code: the SSID and RSSI of the current connection and,
 * on Android versions below 10, a scan of nearby networks. The scan registers a WiFiReceiver for
 * scan-result broadcasts. Each broadcast adds newly seen SSIDs to an ObservableCollection that
 * GetScanNetworks hands out, so bound lists update as results arrive.
 */
using Android.Content;
using Android.Net.Wifi;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using ApiService.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using MITEVEX.Utility.Core;

namespace ZALRAVEL.Droid.Interfaces
{
    public class WiFiManager : IWiFiManager
    {
        /// <summary>
        /// Collects scan results into one list that this receiver only adds to: each broadcast adds
        /// the SSIDs not yet listed, with no password and RSSI 0.
        /// </summary>
        public class WiFiReceiver : BroadcastReceiver
        {
            private WifiManager _WiFi;
            private WiFiManager _Manager;
            private ObservableCollection<AccessPointDetail> _AccessPoints;

            public WiFiReceiver(WifiManager wifi, WiFiManager manager)
            {
                _WiFi = wifi;
                _Manager = manager;
                _AccessPoints = new ObservableCollection<AccessPointDetail>();
            }

            public ObservableCollection<AccessPointDetail> AccessPoints => _AccessPoints;

            public override void OnReceive(Context context, Intent intent)
            {
                foreach (var ap in _WiFi.ScanResults)
                {
                    // Hidden networks report an empty SSID and are skipped; matching is by exact
                    // SSID, so several access points sharing one name give one entry.
                    if (!String.IsNullOrEmpty(ap.Ssid))
                    {
                        if (_AccessPoints.FirstOrDefault(x => x.Ssid == ap.Ssid) == null)
                        {
                            Logger.W("WIFI, new scan result=" + ap.Ssid);
                            _AccessPoints.Add(new AccessPointDetail(ap.Ssid, null, 0));
                        }
                    }
                }
            }
        }

        private static WifiManager _WifiManager;
        private WiFiReceiver _Receiver;

        public WiFiManager()
        {
            _WifiManager = (WifiManager)Android.App.Application.Context.GetSystemService(Context.WifiService);
        }

        public AccessPointDetail GetNetworkInfo()
        {
            try
            {
                if (_WifiManager.IsWifiEnabled)
                {
                    // Android reports the SSID wrapped in double quotes, which are stripped here.
                    var ssid = _WifiManager.ConnectionInfo.SSID.Replace("\"", "");
                    var rssi = _WifiManager.ConnectionInfo.Rssi;
                    WIFI($"wifi connection found, {ssid} ({rssi.ToString()} dBm)");
                    // Convert.ToSByte throws for an RSSI outside -128..127, which ends in the
                    // catch and returns null.
                    return new AccessPointDetail(ssid, null, Convert.ToSByte(rssi));
                }
                else
                    throw new Exception("empty network configuration");
            }
            catch (Exception ex)
            {
                WIFI_ERR("no connection found", ex);
                return null;
            }
        }

        public bool ScanIsEnabled()
        {
            try
            {
                // Scanning is offered only below Android 10 (API level 29, Q); on later versions
                // StartScanNetworks does nothing.
                return Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.Q;
            }
            catch (Exception ex)
            {
                WIFI_ERR("wifi not enabled", ex);
                return false;
            }
        }

        [Obsolete]
        public bool StartScanNetworks()
        {
            if (ScanIsEnabled())
            {
                // Each call replaces _Receiver with a new receiver that has an empty list.
                _Receiver = new WiFiReceiver(_WifiManager, this);
                Android.App.Application.Context.RegisterReceiver(_Receiver, new IntentFilter(WifiManager.ScanResultsAvailableAction));

                _WifiManager.StartScan();
                return true;
            }

            return false;
        }

        /// <summary>
        /// The live list of the phone's scan; the scan is started here when no one started it yet.
        /// </summary>
        public ObservableCollection<AccessPointDetail> GetScanNetworks()
        {
            // The returned list starts empty and fills as scan broadcasts arrive.
            if (_Receiver == null)
                StartScanNetworks();
            return _Receiver.AccessPoints;
        }

        /// <summary>
        /// Warning-level log prefixed with the caller's member name.
        /// </summary>
        private void WIFI(string message, [System.Runtime.CompilerServices.CallerMemberName] String caller = "WIFI|")
        {
            Logger.W($"{caller}: {message}", "WIFI");
        }

        private void WIFI_ERR(string message, Exception ex = null, [System.Runtime.CompilerServices.CallerMemberName] String caller = "WIFI_ERR|")
        {
            Logger.E($"{caller}: {message}", null, "WIFI_ERR");
        }
    }
}
