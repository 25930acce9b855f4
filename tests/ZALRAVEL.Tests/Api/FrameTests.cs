using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ApiService.estensions;
using ApiService.Models;
using ApiService.Models.DataStructs;
using ApiService.Services;
using ApiService.Utility;
using Xunit;

namespace ZALRAVEL.Tests.Api
{
    /// <summary>Control frames and the binary parameter structs.</summary>
    public class FrameTests
    {
        [Fact]
        public void Structs_HaveTheSizesTheHubFramesCarry()
        {
            Assert.Equal(new[] { 12, 16, 400, 18, 94, 30, 374, 26 }, new[]
            {
                Marshal.SizeOf<ThermoMeasures>(), Marshal.SizeOf<GGDTDMeasures>(), Marshal.SizeOf<ThermoParameters>(), Marshal.SizeOf<SwitchMainParameters>(),
                Marshal.SizeOf<SwitchReleParameters>(), Marshal.SizeOf<GGGatewayParameters>(), Marshal.SizeOf<GGDTDParameters>(), Marshal.SizeOf<BeagleParameters>()
            });
        }

        [Fact]
        public void ToControl_WritesHeaderControlsAndTerminator()
        {
            byte id = e_DevId.GIW01MR_CHRONO.GetControlsId(nameof(ThermoParameters.SetpointManual));
            string base64 = null;

            byte[] frame = ApiUtility.ToControl(3, 1, new Dictionary<byte, byte[]> { { id, BitConverter.GetBytes((short)215) } }, ref base64);

            Assert.NotEqual(0, id);
            Assert.Equal(new byte[] { 3, 1 }, frame[..2]);
            Assert.Equal(new byte[] { id, 215, 0, 0 }, frame[6..]);
            Assert.Equal(Convert.ToBase64String(frame), base64);
        }

        [Fact]
        public async Task ControlFrame_AppliedToTheStatus_IsReadBackByTheStructReader()
        {
            var provider = new RequestProviderRandom();
            e_DevId giw = e_DevId.GIW01MR_CHRONO;
            string unused;
            byte[] frame = ApiUtility.ToControl(3, 1, new Dictionary<byte, byte[]>
            {
                { giw.GetControlsId(nameof(ThermoParameters.SetpointManual)), BitConverter.GetBytes((short)215) },
                { giw.GetControlsId(nameof(ThermoParameters.LastCommandIdParam)), BitConverter.GetBytes((short)7) },
            }, out unused, 1000u);

            var published = await provider.PostAsync(ApiConstants.API_THERMO_PARAMS,
                new ApiGatewayParameters { mac_address = "aabbccddeeff", data = Convert.ToBase64String(frame) });
            var status = await provider.GetAsync<ApiGatewayRealTimeStatus>(ApiConstants.API_THERMO_RT_STATUS + "aabbccddeeff/3/1");
            ThermoParameters parameters = status.ToGIWParameters()[1];

            Assert.Equal(e_Result.Ok, ApiUtility.GetCallResult(published.result));
            Assert.Equal((215, 7), (parameters.SetpointManual, parameters.LastCommandIdParam));
        }

        [Fact]
        public void FromRawByte_ReadsFieldsAndFlagsAtTheirOffsets()
        {
            byte[] raw = new byte[94];
            raw[0] = (byte)e_DevId.GS001M_RELE; raw[1] = 2;
            raw[6] = 0x01 | 0x04; raw[7] = 30;           // Status: on, impulsive, 30 s
            raw[8] = 0x80 | (byte)e_DayOfWeek.Sunday;   // Parameters: 24h clock, week from Sunday
            raw[10] = 0xAA; raw[93] = 0x55;              // Schedule, first and last byte

            var rele = MITEVEX.Utility.Core.Utility.FromRawByte<SwitchReleParameters>(raw);

            Assert.Equal((e_DevId.GS001M_RELE, (byte)2, true, false, true, (byte)30), (rele.DeviceID, rele.DeviceNumber, rele.ReleIsOn, rele.ScheduleIsOn, rele.ImpulsiveIsOn, rele.ImpulseDuration));
            Assert.Equal((e_TimeHourFormat.Format_24h, e_DayOfWeek.Sunday), (rele.TimeFormat, rele.WeekFirstDay));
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
