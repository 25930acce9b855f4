/*
 * Checks the manual set point arrows on devices built by CoreSetup, with set points held in tenths
 * of a degree. Each UserRaiseManualSetpoint or UserDecreaseManualSetpoint call returns whether the
 * value moved, and SetPointParam reads it back for the level that matches the season.
 */
using ApiService.Utility;
using Xunit;
using ZALRAVEL.Interfaces;

namespace ZALRAVEL.Tests.Core
{
    /// <summary>
    /// The arrows of the device program page: the manual set point moves by 0.1 °C (1.0 °C in fast mode),
    /// stays within 5.0–40.0 °C, and a change turns the schedule off.
    /// </summary>
    public class SetpointTests
    {
        [Fact]
        public void RaiseStepsByOneDegreeInFastMode_FallsBackToATenthNearFortyAndStopsThere()
        {
            // Starting from 388, one fast step gives 398. The next fast step would give 408, which
            // is above 400, so it falls back to one tenth and gives 399. A normal step then
            // reaches 400, and the call after that returns false and leaves the value at 400.
            var chrono = CoreSetup.Chrono("a00000000001", "Home", manualSetpoint: 388);

            Assert.True(chrono.UserRaiseManualSetpoint(true));
            Assert.Equal(398, chrono.SetPointParam(e_SetpointLevel.WarmManual));
            Assert.True(chrono.UserRaiseManualSetpoint(true));
            Assert.Equal(399, chrono.SetPointParam(e_SetpointLevel.WarmManual));
            Assert.True(chrono.UserRaiseManualSetpoint(false));
            Assert.Equal(400, chrono.SetPointParam(e_SetpointLevel.WarmManual));
            Assert.False(chrono.UserRaiseManualSetpoint(false));
            Assert.Equal(400, chrono.SetPointParam(e_SetpointLevel.WarmManual));
        }

        [Fact]
        public void ReduceStopsAtFiveDegreesAndAValueBelowIsLiftedFirst()
        {
            var chrono = CoreSetup.Chrono("a00000000003", "Home", manualSetpoint: 55);
            // Starting from 55, a fast step would give 45, which is below the floor of 50. So only
            // one tenth is taken, and the result is 54.
            Assert.True(chrono.UserDecreaseManualSetpoint(true));
            Assert.Equal(54, chrono.SetPointParam(e_SetpointLevel.WarmManual));

            var low = CoreSetup.Chrono("a00000000004", "Home", manualSetpoint: 50);
            Assert.False(low.UserDecreaseManualSetpoint(false));
            Assert.Equal(50, low.SetPointParam(e_SetpointLevel.WarmManual));

            // A set point of 0 is below the 5.0 °C floor. The first decrease lifts it to 50 and
            // still reports a change.
            var unset = CoreSetup.Chrono("a00000000005", "Home", manualSetpoint: 0);
            Assert.True(unset.UserDecreaseManualSetpoint(false));
            Assert.Equal(50, unset.SetPointParam(e_SetpointLevel.WarmManual));
        }

        [Fact]
        public void SummerChangesTheCoolingSetPointAndTurnsTheScheduleOff()
        {
            var chrono = CoreSetup.Chrono("a00000000006", "Home", manualSetpoint: 260, scheduleOn: true, summer: true);
            Assert.True(chrono.FunctioningScheduled);

            // In summer the arrows act on CoolManual rather than WarmManual. The change also turns
            // the schedule off and flags ChangeFunctioning in IsChangedForAPIDetails.
            Assert.True(chrono.UserDecreaseManualSetpoint(false));

            Assert.Equal(259, chrono.SetPointParam(e_SetpointLevel.CoolManual));
            Assert.False(chrono.FunctioningScheduled);
            Assert.True((chrono.IsChangedForAPIDetails & e_CommandType.ChangeFunctioning) != 0);
        }
    }
}
