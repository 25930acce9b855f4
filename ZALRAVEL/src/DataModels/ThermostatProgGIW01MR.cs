/*
 * Builds a thermostat programming model by copying fields from a gateway device record, its
 * measurements and its parameters into the base ThermostatProg constructor, which holds all the
 * state; the subclass adds no logic of its own.
 */
using ApiService.Models;
using ApiService.Models.DataStructs;
using ApiService.Utility;
using MITEVEX.Lang;
using MITEVEX.Utility;

namespace ZALRAVEL.DataModels
{
    /// <summary>
    /// Its only member is the constructor.
    /// </summary>
    public class ThermostatProgGIW01MR : ThermostatProg
    {
        /// <summary>
        /// Internal, so only code in the same assembly can create it. Arguments go to the base
        /// positionally, so changing the base signature means rechecking the order here. The
        /// literal 0 and the first false fill base slots that have no matching source field. The
        /// Language value is cast to e_DeviceLanguage without any range check.
        /// </summary>
        internal ThermostatProgGIW01MR(
            Gateway gateway,
            ApiService.Models.ApiGateway device,
            ThermoMeasures measures,
            ThermoParameters parameters) :

            base(gateway, device, device.GroupVolatile, device.subgroup, device.name,
                parameters.TimeZoneOffset, parameters.GWActiveThermostats, parameters.DeviceIsOn,
                parameters.TimeFormat, parameters.WeekFirstDay,
                parameters.FwThermVersion,
                parameters.FwEsp32Version,
                0,
                measures.TempEnv, measures.BoilerIsOn, false,
                parameters.SetpointWarmDefrost, parameters.SetpointWarmRedux, parameters.SetpointWarmMiddle, parameters.SetpointWarmComfort,
                parameters.SetpointCoolRedux, parameters.SetpointCoolMiddle, parameters.SetpointCoolComfort,
                parameters.SetpointManual, parameters.SetpointManual, // Automatic setpoint ignore
                parameters.BoostCountdownMinutes,
                parameters.SummerWinterMode,
                parameters.ScheduleIsOn, parameters.ManualMode, false, // Automatic mode ignore
                parameters.ScheduleWeekSummer, parameters.ScheduleWeekWinter,
                (e_DeviceLanguage)parameters.Language,
                parameters.TemperatureUnit,
                measures.RemoteRele1IsOn, measures.RemoteRele2IsOn,
                measures.RemoteRele1IsError, measures.RemoteRele2IsError)
        {

        }
    }
}
