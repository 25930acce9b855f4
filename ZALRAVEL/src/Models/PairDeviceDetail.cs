/*
 * Describes one pairing request: the operation, an optional home name and MAC, the BLE trigger,
 * and a new PairDevice that starts with device id 0.
 */
using ApiService.Models;
using ApiService.Utility;

namespace ZALRAVEL.Models
{
    public class PairDeviceDetail
    {
        public PairDeviceDetail(e_PairOperation operation, string? home = null, string? mac = null, e_BleTrigger trigger = e_BleTrigger.None)
        {
            Operation = operation;
            Home = home;
            Mac = mac;
            Trigger = trigger;
            Device = new PairDevice(0);
            // For an AddDevice operation, the trigger passed in is replaced by WifiStart.
            if (Operation == e_PairOperation.AddDevice)
                Trigger = e_BleTrigger.WifiStart;
        }

        public e_PairOperation Operation { get; }
        public string? Home { get; private set; }
        public string? Mac { get; private set; }
        public e_BleTrigger Trigger { get; private set; }
        public PairDevice Device { get; set; }
    }
}
