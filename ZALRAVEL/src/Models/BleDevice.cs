using System;
using System.ComponentModel;
using ZALRAVEL.Interfaces;
using ApiService.Utility;
using MITEVEX.Utility.Core;

namespace ZALRAVEL.Models
{
    /// <summary>
    /// Device BLE rilevato nelle vicinanze
    /// </summary>
    public class BleDevice : INotifyPropertyChanged
    {
        string _ProductName;
        string _BleName;
        e_SignalRangeStrength _Rssi;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="bleName">Nome BLE del device</param>
        /// <param name="galreliaCloud">True se è un device fidato del cloud</param>
        /// <param name="signal">Intensità del segnale</param>
        public BleDevice(string bleName, bool galreliaCloud, e_SignalRangeStrength signal)
        {
            _BleName = bleName;
            // The display name comes from the raw BLE name. The HID_TC prefix is rewritten the
            // same way for every customer; the GIWXXMR and GS001M prefixes get a replacement
            // chosen by CoreApp.CustomerIsJalnetro. Replace ignores case and swaps every
            // occurrence, not only the prefix: "hid_tc_7" gives "HID-TC_7". Other names are kept
            // unchanged.
            _ProductName = GetIotProductName(bleName);

            // This goes through the property, but no handler can be attached yet, so the events
            // reach no one here.
            Rssi = signal;
            GalreliaCloud = galreliaCloud;
            // Stays DealerUndefined unless the name matches one of the prefixes below.
            Dealer = e_BleDealer.None;

            // Both branches test the same prefix list; the flag only selects which dealer a match
            // records, and a warning is logged either way.
            if (CoreApp.CustomerIsJalnetro)
            {
                // The first prefix is compared with exact case; the others are compared
                // upper-cased, so they match in any case.
                if (bleName.StartsWith("Wi-Time") ||
                    bleName.ToUpperInvariant().StartsWith("GIWXXMR".ToUpperInvariant()) ||
                    bleName.ToUpperInvariant().StartsWith("HID_TC".ToUpperInvariant()) ||
                    bleName.ToUpperInvariant().StartsWith("GS001M".ToUpperInvariant()) ||
                    bleName.ToUpperInvariant().StartsWith("SwitchConnect".ToUpperInvariant()) ||
                    bleName.ToUpperInvariant().StartsWith("SwitchON".ToUpperInvariant()))
                {
                    Logger.W("BleDevice writing dealer jalnetro, blename=" + bleName);
                    Dealer = e_BleDealer.Jalnetro;
                }
                else
                    Logger.W("BleDevice not writing dealer jalnetro, blename=" + bleName);
            }
            else
            {
                if (bleName.StartsWith("Wi-Time") ||
                    bleName.ToUpperInvariant().StartsWith("GIWXXMR".ToUpperInvariant()) ||
                    bleName.ToUpperInvariant().StartsWith("HID_TC".ToUpperInvariant()) ||
                    bleName.ToUpperInvariant().StartsWith("GS001M".ToUpperInvariant()) ||
                    bleName.ToUpperInvariant().StartsWith("SwitchConnect".ToUpperInvariant()) ||
                    bleName.ToUpperInvariant().StartsWith("SwitchON".ToUpperInvariant()))
                {
                    Logger.W("BleDevice writing dealer galrelia, blename=" + bleName);
                    Dealer = e_BleDealer.Galrelia;
                }
                else
                    Logger.W("BleDevice not writing dealer galrelia, blename=" + bleName);
            }
        }

        /// <summary>
        /// Product name of the BLE device
        /// </summary>
        public string ProductName
        {
            get { return _ProductName; }
        }

        /// <summary>
        /// Bluetooth name of the BLE device
        /// </summary>
        public string BleName
        {
            get { return _BleName; }
        }

        /// <summary>
        /// RSSI of the device
        /// </summary>
        public e_SignalRangeStrength Rssi
        {
            get
            { 
                return _Rssi; 
            }

            set
            {
                // Skipping equal values avoids redundant change notifications.
                if (_Rssi == value)
                    return;

                _Rssi = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Rssi)));
                // RssiSummary is derived from Rssi, so bindings on it must be notified as well.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RssiSummary)));
            }
        }

        /// <summary>
        /// True if is trusted device of Galrelia Cloud
        /// </summary>
        public bool GalreliaCloud { get; }

        /// <summary>
        /// Dealer
        /// </summary>
        public e_BleDealer Dealer { get; }

        /// <summary>
        /// RSSI summary for user
        /// </summary>
        public string RssiSummary
        {
            get
            {
                // The enum value is added to a base string index, so its members must stay in step
                // with consecutive language entries.
                return MITEVEX.Lang.Core.LanguageManager.Instance[4104, false] + ": " + MITEVEX.Lang.Core.LanguageManager.Instance[4105 + (byte)Rssi, false];
            }
        }

        /// <summary>
        /// Property changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Restituisce il nome del product del device Iot
        /// </summary>
        /// <param name="bleName">Nome BLE del device</param>
        /// <returns>Nome con il valore sostituito. dipende se è o meno un Jalnetro</returns>
        string GetIotProductName(string bleName)
        {
            // Esiste un nome da sostituire altrimenti ritorna quello standard
            if (bleName.ToUpperInvariant().StartsWith("HID_TC".ToUpperInvariant()))
                // E' HID, allora lo cambio subito
                return bleName.Replace("HID_TC", "HID-TC", StringComparison.OrdinalIgnoreCase);
            else if (bleName.ToUpperInvariant().StartsWith("GIWXXMR".ToUpperInvariant()))
            {
                // E' WI quindi se devo metterlo in rosso allora devo mettre HID
                if (CoreApp.CustomerIsJalnetro)
                    return bleName.Replace("GIWXXMR", "HID-TC", StringComparison.OrdinalIgnoreCase);
                else
                    // Metto Wi-Time normalmente
                    return bleName.Replace("GIWXXMR", "Wi-Time", StringComparison.OrdinalIgnoreCase);
            }
            else if (bleName.ToUpperInvariant().StartsWith("GS001M".ToUpperInvariant()))
            {
                // E' GS001 quindi se devo metterlo in rosso allora devo mettre SC
                if (CoreApp.CustomerIsJalnetro)
                    return bleName.Replace("GS001M", "SwitchConnect", StringComparison.OrdinalIgnoreCase);
                else
                    // Metto SwitchON normalmente
                    return bleName.Replace("GS001M", "SwitchON", StringComparison.OrdinalIgnoreCase);
            }
            else 
                return bleName;
        }
    }
}
