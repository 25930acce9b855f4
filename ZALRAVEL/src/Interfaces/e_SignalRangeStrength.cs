/*
 * Signal strength in four byte-backed grades, 0 weakest to 3 strongest.
 */
namespace ZALRAVEL.Interfaces
{
    public enum e_SignalRangeStrength : byte
    {
        Weak = 0,
        Fair = 1,
        Good = 2,
        Excellent = 3
    }
}
