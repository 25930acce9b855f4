/*
 * Byte-backed update kinds with fixed values 0–3, for measures, parameters or gateway data.
 */
namespace ZALRAVEL.Functions.Messages
{
    public enum e_UpdateEvent : byte
    {
        MeasuresUpdatedAPI = 0,
        ParametersUpdatedAPI = 1,
        MeasuresAndParametersUpdatedAPI = 2,
        DeviceGatewayDataUpdatedAPI = 3
    }
}
