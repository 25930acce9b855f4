/*
 * Command codes as a 64-bit enum where each value after the first holds exactly one bit, so codes
 * can be combined into a mask.
 */
using System;

namespace ZALRAVEL.Interfaces
{
    public enum e_CommandType : UInt64
    {
        /// <summary>
        /// Zero sets no bit, so it cannot be detected inside a combined mask.
        /// </summary>
        WakeUpDevice = 0x0000UL,
        ChangeDeviceGroup = 0x0001UL,
        ChangeDeviceSubgroup = 0x0002UL,
        ChangeDeviceName = 0x0004UL,
        ChangeGatewayName = 0x0008UL,
        ChangeGatewayTimezone = 0x0010UL,
        SwitchOnOffDevice = 0x0020UL,
        RaiseTemp = 0x0040UL,
        ReduceTemp = 0x0080UL,
        ApplyBoost = 0x0100UL,
        ChangeLanguage = 0x0200UL,
        ChangeSummerWinterMode = 0x0400UL,
        ChangeFunctioning = 0x0800UL,
        ChangeManualMode = 0x1000UL,
        UpdateWeeklyAndSetpoint = 0x2000UL,
        ChangeDeviceTimeFormat = 0x4000UL,
        ChangeDeviceWeekFirstDay = 0x8000UL,
        /// <summary>
        /// This is bit 16, the highest one used; for example, ChangeGatewayName | ChangeLanguage
        /// gives 0x0208.
        /// </summary>
        ChangeThermostatTempUnit = 0x1_0000UL
    }
}
