/*
 * Checks three things. The parameter structs must marshal to fixed byte sizes. FromRawByte must
 * lay a raw buffer onto SwitchReleParameters so that each field and bit flag is read from its own
 * offset. GetCallResult must turn the server's result text, null included, into an e_Result.
 */
using System.Runtime.InteropServices;
using ApiService.Models.DataStructs;
using ApiService.Utility;
using Xunit;

namespace ZALRAVEL.Tests.Api
{
    /// <summary>The binary parameter structs and the server's result text.</summary>
    public class FrameTests
    {
        [Fact]
        public void Structs_HaveTheSizesTheHubFramesCarry()
        {
            // Each expected size pairs with the struct in the same position of the second array,
            // so a changed field layout fails here before any frame is misread.
            Assert.Equal(new[] { 12, 16, 400, 18, 94, 30, 374, 26 }, new[]
            {
                Marshal.SizeOf<ThermoMeasures>(), Marshal.SizeOf<GGDTDMeasures>(), Marshal.SizeOf<ThermoParameters>(), Marshal.SizeOf<SwitchMainParameters>(),
                Marshal.SizeOf<SwitchReleParameters>(), Marshal.SizeOf<GGGatewayParameters>(), Marshal.SizeOf<GGDTDParameters>(), Marshal.SizeOf<BeagleParameters>()
            });
        }

        [Fact]
        public void FromRawByte_ReadsFieldsAndFlagsAtTheirOffsets()
        {
            // The buffer is 94 bytes, the size asserted above for SwitchReleParameters, so it
            // fills the struct exactly and index 93 is its last byte.
            byte[] raw = new byte[94];
            raw[0] = (byte)e_DevId.GS001M_RELE; raw[1] = 2;
            raw[6] = 0x01 | 0x04; raw[7] = 30;           // Status: on, impulsive, 30 s
            raw[8] = 0x80 | (byte)e_DayOfWeek.Sunday;   // Parameters: 24h clock, week from Sunday
            raw[10] = 0xAA; raw[93] = 0x55;              // Schedule, first and last byte

            var rele = MITEVEX.Utility.Core.Utility.FromRawByte<SwitchReleParameters>(raw);

            Assert.Equal((e_DevId.GS001M_RELE, (byte)2, true, false, true, (byte)30), (rele.DeviceID, rele.DeviceNumber, rele.ReleIsOn, rele.ScheduleIsOn, rele.ImpulsiveIsOn, rele.ImpulseDuration));
            Assert.Equal((e_TimeHourFormat.Format_24h, e_DayOfWeek.Sunday), (rele.TimeFormat, rele.WeekFirstDay));
            // The schedule starts at byte 10 and runs to byte 93, which makes 93 - 10 + 1 = 84
            // bytes, so 0xAA lands in Schedule[0] and 0x55 in Schedule[83].
            Assert.Equal((84, (byte)0xAA, (byte)0x55), (rele.Schedule.Length, rele.Schedule[0], rele.Schedule[83]));
        }

        [Theory]
        [InlineData("success", e_Result.Ok)]
        [InlineData("deleted", e_Result.Deleted)]
        [InlineData("error", e_Result.Error)]
        [InlineData("something else", e_Result.Generic)]
        [InlineData(null, e_Result.Generic)]
        public void GetCallResult_MapsTheServersResultText(string result, e_Result expected)
        {
            Assert.Equal(expected, ApiUtility.GetCallResult(result));
        }
    }
}
