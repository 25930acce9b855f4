/*
 * Byte-backed pairing operations: adding a device, reconfiguring Wi-Fi, or updating firmware.
 */
namespace ZALRAVEL.Models
{
    public enum e_PairOperation : byte
    {
        AddDevice = 0,
        ReconfigureWiFi = 1,
        UpdateFw = 2
    }
}
