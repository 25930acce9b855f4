using System;
using System.Collections.Generic;
using ApiService.Models.DataStructs;
using ApiService.Utility;
using Xunit;
using ZALRAVEL.DataModels;
using ZALRAVEL.Functions;

namespace ZALRAVEL.Tests.Core
{
    /// <summary>
    /// The control frame the gateway sends for a device's pending changes (IotUtility.ToFreshedApiGatewayParameters):
    /// devId, devNum, 4-byte timestamp, then control id + value for each change, then 0.
    /// </summary>
    public class ControlFrameTests
    {
        private static Dictionary<byte, short> Controls(byte[] frame, out uint timestamp)
        {
            Assert.Equal((byte)e_DevId.GIW01MR_CHRONO, frame[0]);
            Assert.Equal(1, frame[1]);
            timestamp = BitConverter.ToUInt32(frame, 2);
            var controls = new Dictionary<byte, short>();
            int i = 6;
            for (; frame[i] != 0; i += 3)
                controls.Add(frame[i], BitConverter.ToInt16(frame, i + 1));
            Assert.Equal(frame.Length - 1, i);
            return controls;
        }

        [Fact]
        public void RaisedSetPointWithScheduleOnGivesTheSetPointFunctioningAndCommandIdControls()
        {
            var chrono = CoreSetup.Chrono("b00000000001", "Home", manualSetpoint: 215, scheduleOn: true);
            chrono.UserRaiseManualSetpoint(false);

            byte[] frame = IotUtility.ToFreshedApiGatewayParameters(new List<DeviceIot> { chrono });
            var controls = Controls(frame, out uint ts);

            Assert.Equal(3, controls.Count);
            Assert.Equal(216, controls[e_DevId.GIW01MR_CHRONO.GetControlsId(nameof(ThermoParameters.SetpointManual))]);
            // Schedule off, temporary manual mode, Celsius: only the time format bit may be set.
            Assert.Equal(0, controls[e_DevId.GIW01MR_CHRONO.GetControlsId(nameof(ThermoParameters.Functioning))] & 0x83);
            // Every frame ends with the next command id.
            Assert.True(controls[e_DevId.GIW01MR_CHRONO.GetControlsId(nameof(ThermoParameters.LastCommandIdParam))] > 0);
            Assert.InRange(ts, MITEVEX.Utility.Core.Utility.DateTimeToSNTP() - 60, MITEVEX.Utility.Core.Utility.DateTimeToSNTP() + 60);
        }

        [Fact]
        public void ADeviceWithoutParameterChangesAddsNothing()
        {
            var chrono = CoreSetup.Chrono("b00000000002", "Home");
            Assert.Empty(IotUtility.ToFreshedApiGatewayParameters(new List<DeviceIot> { chrono }));
        }
    }
}
