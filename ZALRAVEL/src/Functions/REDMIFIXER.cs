/*
 * Logs the phone's maker and model once, adding a note when the maker string contains either of
 * the two names searched for. Any exception thrown while reading or logging the device data is
 * caught and logged as an error instead.
 */
using System;
using MITEVEX.Utility.Core;
using Xamarin.Essentials;

namespace ZALRAVEL.Functions
{
    /// <summary>
    /// Start-up check for Xiaomi/Redmi phones: logs whether the device is one of them.
    /// </summary>
    public static class REDMIFIXER
    {
        public static void FixDevice()
        {
            try
            {
                string maker = DeviceInfo.Manufacturer ?? "";
                // A null maker has already become empty, so neither search can throw. The match is
                // case-insensitive and may fall anywhere in the string, so a maker such as "XIAOMI
                // Inc" counts.
                bool isRedmi = maker.IndexOf("xiaomi", StringComparison.OrdinalIgnoreCase) >= 0 || maker.IndexOf("redmi", StringComparison.OrdinalIgnoreCase) >= 0;
                Logger.I("Device " + maker + " " + DeviceInfo.Model + (isRedmi ? ": Redmi device" : ""), nameof(REDMIFIXER));
            }
            catch (Exception ex)
            {
                Logger.E("Device check failed", ex, nameof(REDMIFIXER));
            }
        }
    }
}
