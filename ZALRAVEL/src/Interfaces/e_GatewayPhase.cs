/*
 * Byte-backed gateway phases, from unpaired through pinging and sleeping to editing and writing.
 */
namespace ZALRAVEL.Interfaces
{
    public enum e_GatewayPhase : byte
    {
        Unpair = 0,
        Disconnected = 1,
        Pinging = 2,
        Sleeping = 3,
        Editing = 4,
        Writing = 5
    }
}
