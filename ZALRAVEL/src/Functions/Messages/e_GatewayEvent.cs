/*
 * Lists the two kinds of gateway event: phase change and device redraw.
 */
namespace ZALRAVEL.Functions.Messages
{
    public enum e_GatewayEvent
    {
        PhaseChanged,
        DeviceRedraw
    }
}
