/*
 * Converts the cloud API's gateway records into the app's device models, and encodes pending user
 * changes into the control bytes sent back to gateways. It also turns timestamped history into
 * chart series and maps device enums to localized strings, colors and icons. Incoming data flows
 * through ToGateway and ToDeviceIotList, which build one model per device and use empty-parameter
 * placeholders when real-time data is incomplete. Outgoing changes are selected by each device's
 * IsChangedForAPIDetails bits. Chart building chains ValuesToChartSetpointList into
 * BuildBoilerHistory, whose result feeds ValuesToChartPieList and ValuesToChartPercList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using MITEVEX.Utility.Core;
using MITEVEX.Lang.Core;
using Xamarin.Essentials;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Resources;
using ZALRAVEL.DataModels;
using ApiService;
using ApiService.Models;
using ApiService.Models.DataStructs;
using ApiService.Utility;
using ApiService.estensions;
using ZALRAVEL.Models;

namespace ZALRAVEL.Functions
{
    public static class IotUtility
    {
        /// <summary>
        /// Expression-bodied, so the MvvmCross IoC container is asked for the service on every
        /// access and nothing is cached in this static class.
        /// </summary>
        private static IUIDialog _UIDialog => MvvmCross.Mvx.IoCProvider.Resolve<IUIDialog>();
        /// <summary>
        /// Resolved per access in the same way; backs the temperature unit preference methods near
        /// the end of the class.
        /// </summary>
        private static Services.IPrefService _Prefs => MvvmCross.Mvx.IoCProvider.Resolve<Services.IPrefService>();

        /// <summary>
        /// The localized offline text replaces the exception message only when the exception
        /// carries an HTTP error description and the dialog service reports no network connection;
        /// in every other case the exception's own message is returned.
        /// </summary>
        public static string ApiExceptionMessage(ApiException ex)
        {
            if (!String.IsNullOrEmpty(ex.HttpErrorDescription) && !_UIDialog.CheckNetworkConnection())
                return LanguageManager.Instance[4085, false];
            return ex.Message;
        }

        /// <summary>
        /// Wraps the API record in a Gateway model and lets its RefreshStatus fill the out device
        /// list from the real-time status and the showable device records.
        /// </summary>
        public static Gateway ToGateway(ApiGateway apiGateway, ApiGatewayRealTimeStatus realTimeStatus, IEnumerable<ApiGateway> devicesShowable, out List<DeviceIot> devices)
        {
            var gateway = new Gateway(apiGateway);
            gateway.RefreshStatus(out devices, null, realTimeStatus, devicesShowable);
            return gateway;
        }

        /// <summary>
        /// Build the list of deviceIot associated with the gateway from the gateway's response
        /// </summary>
        /// <param name="gw"></param>
        /// <param name="realTimeStatus"></param>
        /// <param name="apiGateway"></param>
        /// <param name="apiShowable"></param>
        /// <returns></returns>
        public static List<DeviceIot> ToDeviceIotList(Gateway gw, ApiGatewayRealTimeStatus realTimeStatus, 
            ApiGateway apiGateway, IEnumerable<ApiGateway> apiShowable)
        {
            // The outer try turns any failure into an empty list, so callers never receive null.
            try
            {
                var res = new List<DeviceIot>();
                // The gateway's own type decides the shape of the result. Chrono and GDMBX1R
                // gateways yield one device for the gateway itself, while switch and controller
                // gateways yield one device per showable record. Any other type matches no case,
                // and the method returns an empty list.
                switch (apiGateway.DevId)
                {
                    case e_DevId.GIW01MR_CHRONO:
                        ThermostatProgGIW01MR thermost = null;
                        try
                        {
                            // Completeness is checked for the gateway's own type and number before
                            // the dictionaries are read. A missing DevNum key in either dictionary
                            // throws, and the catch below logs it, leaving thermost null.
                            if (realTimeStatus.ApiComplete(apiGateway.DevId, apiGateway.DevNum))
                            {
                                var measures = realTimeStatus.ToGIWMeasures();
                                var parameters = realTimeStatus.ToGIWParameters();
                                thermost = new ThermostatProgGIW01MR(gw, apiGateway, measures[apiGateway.DevNum], parameters[apiGateway.DevNum]);
                            }
                            else
                                Logger.E("APIGWRT: Gateway struct not valid for " + apiGateway?.GMAC, caller: "ToDeviceIotList");
                        }
                        catch (Exception e)
                        {
                            Logger.E("APIGWRT: Struct not valid for " + apiGateway?.GMAC, e, "ToDeviceIotList");
                        }
                        // A placeholder with default measures and parameters is still added, so
                        // the device stays listed when its real-time data is missing or malformed;
                        // this path is logged at debug level, the failures above at error level.
                        if (thermost == null)
                        {
                            thermost = new ThermostatProgGIW01MR(gw, apiGateway, new ThermoMeasures {  }, new ThermoParameters {  });
                            Logger.D("APIGWRT: Fake device for " + apiGateway?.GMAC, "ToDeviceIotList");
                        }
                        res.Add(thermost);
                        break;
                    case e_DevId.GS001M_SWITCH:
                        // Gateway-wide dictionaries are read once and shared by every relay in the
                        // loop below. Both stay null when the status is incomplete or reading it
                        // throws.
                        Dictionary<byte, SwitchMainParameters> gsMainParameters = null;
                        Dictionary<byte, SwitchReleParameters> gsReleParameterss = null;
                        try
                        {
                            if (realTimeStatus.ApiComplete(apiGateway.DevId, apiGateway.DevNum))
                            {
                                gsMainParameters = realTimeStatus.ToGSMainParameters();
                                gsReleParameterss = realTimeStatus.ToGSReleParameters();
                            }
                            else
                                Logger.E("APIGWRT: Gateway struct not valid for " + apiGateway?.GMAC, caller: "ToDeviceIotList");
                        }
                        catch (Exception e)
                        {
                            Logger.E("APIGWRT: Gateway struct not valid for " + apiGateway?.GMAC, e, "ToDeviceIotList");
                        }
                        // On success each showable record produces exactly one relay in res, real
                        // or placeholder, so the result has as many items as apiShowable.
                        foreach (var probableDevice in apiShowable)
                        {
                            SwitchProgGS001M switchProg = null;
                            // A relay gets real data only if both dictionaries were read and the
                            // status is also complete for this relay's own type and number.
                            if (gsMainParameters != null && gsReleParameterss != null)
                                if (realTimeStatus.ApiComplete(probableDevice.DevId, probableDevice.DevNum))
                                {
                                    try
                                    {
                                        // Relay parameters are indexed by the relay's DevNum, but
                                        // main parameters by the gateway's DevNum, so every relay
                                        // on one gateway shares the same main parameters.
                                        switchProg = new SwitchProgGS001M(gw, probableDevice, gsReleParameterss[probableDevice.DevNum], gsMainParameters[apiGateway.DevNum]);
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.E("APIGWRT: Struct not valid for " + probableDevice?.GMAC, e, "ToDeviceIotList");
                                    }
                                }
                            // Catches every failure for this relay: dictionaries not read,
                            // incomplete status for the relay, or a key lookup that threw.
                            if (switchProg == null)
                            {
                                switchProg = new SwitchProgGS001M(gw, probableDevice, new SwitchReleParameters { }, new SwitchMainParameters { });
                                Logger.D("APIGWRT: Fake device for " + probableDevice?.GMAC, "ToDeviceIotList");
                            }
                            res.Add(switchProg);
                        }
                        break;
                    case e_DevId.GG0315_CONTROLLER:
                        // All three gateway-wide dictionaries must be present before any
                        // thermostat on this controller can be built from real data.
                        Dictionary<byte, GGGatewayParameters> ggWwidthParameters = null;
                        Dictionary<byte, GGDTDMeasures> ggMeasure = null;
                        Dictionary<byte, GGDTDParameters> ggParameters = null;
                        try
                        {
                            if (realTimeStatus.ApiComplete(apiGateway.DevId, apiGateway.DevNum))
                            {
                                ggWwidthParameters = realTimeStatus.ToGGParameters();
                                ggMeasure = realTimeStatus.ToDTDMeasures();
                                ggParameters = realTimeStatus.ToDTDParameters();
                            }
                            else
                                Logger.E("APIGWRT: Gateway struct not valid for " + apiGateway?.GMAC, caller: "ToDeviceIotList");
                        }
                        catch (Exception e)
                        {
                            Logger.E("APIGWRT: Gateway struct not valid for " + apiGateway?.GMAC, e, "ToDeviceIotList");
                        }
                        foreach (var probableDevice in apiShowable)
                        {
                            ThermostatProgDTD thermostProg = null;
                            if (ggWwidthParameters != null && ggMeasure != null && ggParameters != null)
                                if (realTimeStatus.ApiComplete(probableDevice.DevId, probableDevice.DevNum))
                                {
                                    try
                                    {
                                        // Measures and parameters are indexed by each thermostat's
                                        // DevNum, while the controller-wide parameters are indexed
                                        // by the gateway's DevNum.
                                        thermostProg = new ThermostatProgDTD(gw, probableDevice,
                                            ggMeasure[probableDevice.DevNum], ggParameters[probableDevice.DevNum], ggWwidthParameters[apiGateway.DevNum]);
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.E("APIGWRT: Struct not valid for " + probableDevice?.GMAC, e, "ToDeviceIotList");
                                    }
                                }
                            // Same rule as for relays: one ThermostatProgDTD per showable record,
                            // with default structures whenever real data could not be used.
                            if (thermostProg == null)
                            {
                                thermostProg = new ThermostatProgDTD(gw, probableDevice, new GGDTDMeasures {  }, new GGDTDParameters {  }, new GGGatewayParameters {  });
                                Logger.D("APIGWRT: Fake device for " + probableDevice?.GMAC, "ToDeviceIotList");
                            }
                            res.Add(thermostProg);
                        }
                        break;
                    case e_DevId.GDMBX1R:
                        BeagleGDMBX1R beagle = null;
                        try
                        {
                            // A single device, as in the chrono case; the parameters dictionary is
                            // indexed by the gateway's own DevNum.
                            if (realTimeStatus.ApiComplete(apiGateway.DevId, apiGateway.DevNum))
                            {
                                var parameters = realTimeStatus.ToBeagleParameters();
                                beagle = new BeagleGDMBX1R(gw, apiGateway, parameters[apiGateway.DevNum]);
                            }
                            else
                                Logger.E("APIGWRT: Gateway struct not valid for " + apiGateway?.GMAC, caller: "ToDeviceIotList");
                        }
                        catch (Exception e)
                        {
                            Logger.E("APIGWRT: Struct not valid for " + apiGateway?.GMAC, e, "ToDeviceIotList");
                        }
                        // A placeholder with default parameters keeps the device visible when the
                        // status is incomplete or unreadable.
                        if (beagle == null)
                        {
                            beagle = new BeagleGDMBX1R(gw, apiGateway, new BeagleParameters { });
                            Logger.D("APIGWRT: Fake device for " + apiGateway?.GMAC, "ToDeviceIotList");
                        }
                        res.Add(beagle);
                        break;
                }
                return res;
            }
            catch (Exception e)
            {
                Logger.E("to device error", e, "ToDeviceIotList");
            }
            return new List<DeviceIot>();
        }

        /// <summary>
        /// e_CommandType is used as a bit set. This is true when any of the group, subgroup or name
        /// bits is set; those are the fields ToFreshedApiGateway carries in ApiGateway records
        /// rather than in the control stream.
        /// </summary>
        public static bool DeviceApiToRefresh(e_CommandType command) =>
            ((command & e_CommandType.ChangeDeviceGroup) != 0 ||
            (command & e_CommandType.ChangeDeviceSubgroup) != 0 ||
            (command & e_CommandType.ChangeDeviceName) != 0);

        /// <summary>
        /// True when any bit that maps to a device control is set. ToFreshedApiGatewayParameters
        /// skips devices for which this is false, so a new command bit meant for the control stream
        /// must also be listed here.
        /// </summary>
        public static bool DeviceParametersToRefresh(e_CommandType command) =>
            ((command & e_CommandType.SwitchOnOffDevice) != 0 ||
            (command & e_CommandType.RaiseTemp) != 0 ||
            (command & e_CommandType.ReduceTemp) != 0 ||
            (command & e_CommandType.ApplyBoost) != 0 ||
            (command & e_CommandType.ChangeLanguage) != 0 ||
            (command & e_CommandType.ChangeSummerWinterMode) != 0 ||
            (command & e_CommandType.ChangeFunctioning) != 0 ||
            (command & e_CommandType.ChangeManualMode) != 0 ||
            (command & e_CommandType.UpdateWeeklyAndSetpoint) != 0 ||
            (command & e_CommandType.ChangeDeviceTimeFormat) != 0 ||
            (command & e_CommandType.ChangeDeviceWeekFirstDay) != 0 ||
            (command & e_CommandType.ChangeThermostatTempUnit) != 0);

        /// <summary>
        /// Build the list of DeviceApi
        /// </summary>
        /// <param name="devices"></param>
        /// <returns></returns>
        public static List<ApiGateway> ToFreshedApiGateway(List<DeviceIot> devices)
        {
            // Only devices with a pending group, subgroup or name change are included, so an empty
            // result means nothing of that kind is pending. Each record carries the identity
            // (gateway MAC, type, number) plus the three editable fields.
            var list = new List<ApiGateway>();
            foreach (var device in devices)
            {
                if (!DeviceApiToRefresh(device.IsChangedForAPIDetails))
                    continue;

                var apiGw = new ApiGateway
                {
                    mac_address = device.GatewayMac,
                    type = device.DevId,
                    number = device.DevNum,
                    group = device.Group,
                    subgroup = device.Subgroup,
                    name = device.Name,
                };

                list.Add(apiGw);
            }
            return list;
        }

        public static byte[] ToFreshedApiGatewayParameters(List<DeviceIot> devices)
        {
            // Concatenates one encoded control block per changed device, in input order. Devices
            // without parameter bits contribute nothing, so the result can be an empty array.
            var res = new List<byte>();
            string controlError = null;
            foreach (var device in devices)
            {
                if (!DeviceParametersToRefresh(device.IsChangedForAPIDetails))
                    continue;
                // Maps control id to raw value bytes for this device. Dictionary.Add throws on a
                // duplicate key, so no two controls added for one device may share an id. Numbers
                // go through BitConverter and so come out in the platform's byte order.
                Dictionary<byte, byte[]> controls = new Dictionary<byte, byte[]>();
                if (device is ThermostatProgGIW01MR thermoGen)
                {
                    var devId = thermoGen.DevId;
                    var changeFlags = thermoGen.IsChangedForAPIDetails;
                    // On/off is sent as a two-byte word holding 1 or 0.
                    if ((changeFlags & e_CommandType.SwitchOnOffDevice) != 0)
                    {
                        ushort value = (ushort)(thermoGen.IsOn ? 1 : 0);
                        controls.Add(devId.GetControlsId(nameof(ThermoParameters.OnOff)), BitConverter.GetBytes(value));
                    }
                    // Functioning, manual mode, temperature unit and time format share one word,
                    // so a change to any of the four resends all of them from the model's current
                    // state.
                    if ((changeFlags & e_CommandType.ChangeFunctioning) != 0 ||
                        (changeFlags & e_CommandType.ChangeManualMode) != 0 ||
                        (changeFlags & e_CommandType.ChangeThermostatTempUnit) != 0 ||
                        (changeFlags & e_CommandType.ChangeDeviceTimeFormat) != 0)
                    {
                        // The word has bit 0 (1) set when scheduled, bit 1 (2) when
                        // ManualPermanent, bit 7 (128) for Fahrenheit and bit 8 (256) for 24h.
                        // Example: scheduled, permanent, Celsius and 24h give 1 | 2 | 256 = 259.
                        ushort functioning = (ushort)(thermoGen.FunctioningScheduled ? 1 : 0);
                        ushort manualMode = (ushort)(thermoGen.ManualMode == e_ThermostatManualMode.ManualPermanent ? 2 : 0);
                        ushort tempUnit = (ushort)(thermoGen.TemperatureUnit == e_TempUnit.Fahrenheit ? 128 : 0);
                        ushort timeFormat = (ushort)(thermoGen.TimeFormat == e_TimeHourFormat.Format_24h ? 256 : 0);
                        ushort values = (ushort)(functioning | manualMode | tempUnit | timeFormat);
                        controls.Add(devId.GetControlsId(nameof(ThermoParameters.Functioning)), BitConverter.GetBytes(values));
                    }
                    if ((changeFlags & e_CommandType.ChangeSummerWinterMode) != 0)
                    {
                        // The enum's numeric value is sent as a two-byte word.
                        ushort value = (ushort)thermoGen.SummerWinterMode;
                        controls.Add(devId.GetControlsId(nameof(ThermoParameters.SummerWinter)), BitConverter.GetBytes(value));
                    }
                    if ((changeFlags & e_CommandType.ApplyBoost) != 0)
                    {
                        // The boost countdown is already a ushort and is sent as two bytes.
                        ushort value = thermoGen.BoostCountdown;
                        controls.Add(devId.GetControlsId(nameof(ThermoParameters.BoostCountdownMinutes)), BitConverter.GetBytes(value));
                    }
                    // Raise and reduce both send the absolute manual setpoint. On this model one
                    // control carries the cool manual setpoint in summer mode and the warm one
                    // otherwise.
                    if ((changeFlags & e_CommandType.RaiseTemp) != 0 ||
                        (changeFlags & e_CommandType.ReduceTemp) != 0)
                    {
                        short value;
                        if (thermoGen.SummerModeIsOn)
                            value = thermoGen.SetPointParam(e_SetpointLevel.CoolManual);
                        else value = thermoGen.SetPointParam(e_SetpointLevel.WarmManual);
                        controls.Add(devId.GetControlsId(nameof(ThermoParameters.SetpointManual)), BitConverter.GetBytes(value));
                    }
                    // A schedule update sends both seasonal weekly schedules plus the four economy
                    // and comfort setpoints, even if only one of them changed. The Base64 strings
                    // serve only the log lines.
                    if ((changeFlags & e_CommandType.UpdateWeeklyAndSetpoint) != 0)
                    {
                        var scheduleWinter = thermoGen.WeeklyProgParam(e_SummerWinterMode.Winter).ScheduleToArray(device.DevId);
                        var scheduleWinterStr = Convert.ToBase64String(scheduleWinter);
                        Logger.VS("WinterSchedule[" + scheduleWinterStr + "]", scheduleWinter);
                        controls.Add(devId.GetControlsId(nameof(ThermoParameters.ScheduleWeekWinter)), scheduleWinter);

                        var scheduleSummer = thermoGen.WeeklyProgParam(e_SummerWinterMode.Summer).ScheduleToArray(device.DevId);
                        var scheduleSummerStr = Convert.ToBase64String(scheduleSummer);
                        Logger.VS("SummerSchedule[" + scheduleSummerStr + "]", scheduleSummer);
                        controls.Add(devId.GetControlsId(nameof(ThermoParameters.ScheduleWeekSummer)), scheduleSummer);

                        // Setpoints are shorts, so each goes out as two bytes in the same byte
                        // order as the other controls.
                        short ecoWinter = thermoGen.SetPointParam(e_SetpointLevel.WarmEconomy);
                        controls.Add(devId.GetControlsId(nameof(ThermoParameters.SetpointWarmRedux)), BitConverter.GetBytes(ecoWinter));

                        short comfWinter = thermoGen.SetPointParam(e_SetpointLevel.WarmComfort);
                        controls.Add(devId.GetControlsId(nameof(ThermoParameters.SetpointWarmComfort)), BitConverter.GetBytes(comfWinter));

                        short ecoSummer = thermoGen.SetPointParam(e_SetpointLevel.CoolEconomy);
                        controls.Add(devId.GetControlsId(nameof(ThermoParameters.SetpointCoolRedux)), BitConverter.GetBytes(ecoSummer));

                        short comfSummer = thermoGen.SetPointParam(e_SetpointLevel.CoolComfort);
                        controls.Add(devId.GetControlsId(nameof(ThermoParameters.SetpointCoolComfort)), BitConverter.GetBytes(comfSummer));
                    }
                    if ((changeFlags & e_CommandType.ChangeDeviceWeekFirstDay) != 0)
                    {
                        // The first day of the week is sent as its enum value through the
                        // ViewParams control.
                        ushort Value = (ushort)thermoGen.WeekFirstDay;
                        controls.Add(devId.GetControlsId(nameof(ThermoParameters.ViewParams)), BitConverter.GetBytes(Value));
                    }
                    if ((changeFlags & e_CommandType.ChangeLanguage) != 0)
                    {
                        ushort value = (ushort)thermoGen.Language;
                        controls.Add(devId.GetControlsId(nameof(ThermoParameters.Language)), BitConverter.GetBytes(value));
                    }

                    // Every block for this device ends with a command id taken from
                    // LastCommandIdGetNext. It is widened to short so it occupies two bytes like
                    // the other word controls.
                    byte lastCommandId = thermoGen.LastCommandIdGetNext();
                    var lastCommandIdByte = BitConverter.GetBytes((short)lastCommandId);
                    controls.Add(devId.GetControlsId(nameof(ThermoParameters.LastCommandIdParam)), lastCommandIdByte);
                    Logger.V("Sending LAST_COMMAND_ID={LastCommandId}. Byte[]={Bytes}", lastCommandId, Utility.Stringify(lastCommandIdByte, null, false));
                }
                else if (device is ThermostatProgDTD thermoDtd)
                {
                    var devId = thermoDtd.DevId;
                    var changeFlags = thermoDtd.IsChangedForAPIDetails;
                    // On DTD thermostats the OnOff word also carries the schedule state: bit 0 (1)
                    // when on and bit 8 (256) when scheduled, so on and scheduled gives 257. A
                    // functioning or boost change resends this word as well.
                    if ((changeFlags & e_CommandType.SwitchOnOffDevice) != 0 || (changeFlags & e_CommandType.ChangeFunctioning) != 0 || (changeFlags & e_CommandType.ApplyBoost) != 0)
                    {
                        ushort value = (ushort)(thermoDtd.IsOn ? 1 : 0);
                        value |= (ushort)(thermoDtd.FunctioningScheduled ? 256 : 0);
                        controls.Add(devId.GetControlsId(nameof(GGDTDParameters.OnOff)), BitConverter.GetBytes(value));
                    }
                    if ((changeFlags & e_CommandType.SwitchOnOffDevice) != 0 || (changeFlags & e_CommandType.ChangeFunctioning) != 0 || (changeFlags & e_CommandType.ChangeManualMode) != 0 || (changeFlags & e_CommandType.ApplyBoost) != 0)
                    {
                        // The functioning control is written only while the thermostat is on, not
                        // scheduled and not boosting. It sends 7 for ManualTemporary and 6 for any
                        // other manual mode; in every other state the control is left out.
                        if (thermoDtd.IsOn && !thermoDtd.FunctioningScheduled && !thermoDtd.BoostMode)
                        {
                            ushort functioning;
                            if (thermoDtd.ManualMode == e_ThermostatManualMode.ManualTemporary)
                                functioning = 7;
                            else functioning = 6;
                            controls.Add(devId.GetControlsId(nameof(GGDTDParameters.Functioning)), BitConverter.GetBytes(functioning));
                        }
                    }
                    if ((changeFlags & e_CommandType.ChangeSummerWinterMode) != 0)
                    {
                        ushort value = (ushort)thermoDtd.SummerWinterMode;
                        controls.Add(devId.GetControlsId(nameof(GGDTDParameters.SummerWinter)), BitConverter.GetBytes(value));
                    }
                    if ((changeFlags & e_CommandType.ApplyBoost) != 0)
                    {
                        ushort value = thermoDtd.BoostCountdown;
                        controls.Add(devId.GetControlsId(nameof(GGDTDParameters.BoostCountdownMinutes)), BitConverter.GetBytes(value));
                    }
                    // Unlike the chrono, DTD thermostats have separate cool and warm manual
                    // setpoint controls, so the control key follows the current season along with
                    // the value.
                    if ((changeFlags & e_CommandType.RaiseTemp) != 0 ||
                        (changeFlags & e_CommandType.ReduceTemp) != 0)
                    {
                        short value;
                        string controlKey;
                        if (thermoDtd.SummerModeIsOn)
                        {
                            value = thermoDtd.SetPointParam(e_SetpointLevel.CoolManual);
                            controlKey = nameof(GGDTDParameters.SetpointCoolManual);
                        }
                        else
                        {
                            value = thermoDtd.SetPointParam(e_SetpointLevel.WarmManual);
                            controlKey = nameof(GGDTDParameters.SetpointWarmManual);
                        }
                        controls.Add(devId.GetControlsId(controlKey), BitConverter.GetBytes(value));
                    }
                    // Same schedule and setpoint block as the chrono, addressed through the
                    // GGDTDParameters control names.
                    if ((changeFlags & e_CommandType.UpdateWeeklyAndSetpoint) != 0)
                    {
                        var scheduleWinter = thermoDtd.WeeklyProgParam(e_SummerWinterMode.Winter).ScheduleToArray(device.DevId);
                        var scheduleWinterStr = Convert.ToBase64String(scheduleWinter);
                        Logger.VS("WinterSchedule[" + scheduleWinterStr + "]", scheduleWinter);
                        controls.Add(devId.GetControlsId(nameof(GGDTDParameters.ScheduleWeekWinter)), scheduleWinter);

                        var scheduleSummer = thermoDtd.WeeklyProgParam(e_SummerWinterMode.Summer).ScheduleToArray(device.DevId);
                        var scheduleSummerStr = Convert.ToBase64String(scheduleSummer);
                        Logger.VS("SummerSchedule[" + scheduleSummerStr + "]", scheduleSummer);
                        controls.Add(devId.GetControlsId(nameof(GGDTDParameters.ScheduleWeekSummer)), scheduleSummer);

                        short ecoWinter = thermoDtd.SetPointParam(e_SetpointLevel.WarmEconomy);
                        controls.Add(devId.GetControlsId(nameof(GGDTDParameters.SetpointWarmRedux)), BitConverter.GetBytes(ecoWinter));

                        short comfWinter = thermoDtd.SetPointParam(e_SetpointLevel.WarmComfort);
                        controls.Add(devId.GetControlsId(nameof(GGDTDParameters.SetpointWarmComfort)), BitConverter.GetBytes(comfWinter));

                        short ecoSummer = thermoDtd.SetPointParam(e_SetpointLevel.CoolEconomy);
                        controls.Add(devId.GetControlsId(nameof(GGDTDParameters.SetpointCoolRedux)), BitConverter.GetBytes(ecoSummer));

                        short comfSummer = thermoDtd.SetPointParam(e_SetpointLevel.CoolComfort);
                        controls.Add(devId.GetControlsId(nameof(GGDTDParameters.SetpointCoolComfort)), BitConverter.GetBytes(comfSummer));
                    }
                    // Week first day, temperature unit, time format and manual mode share the
                    // ThermostatParams value, so a change to any of the four rewrites all of them.
                    if ((changeFlags & e_CommandType.ChangeDeviceWeekFirstDay) != 0 ||
                        (changeFlags & e_CommandType.ChangeThermostatTempUnit) != 0 ||
                        (changeFlags & e_CommandType.ChangeDeviceTimeFormat) != 0 ||
                        (changeFlags & e_CommandType.ChangeManualMode) != 0)
                    {
                        // Built as uint, so BitConverter yields four bytes here rather than two.
                        // The day's enum value is ORed with 8 when the unit is not Celsius, 16
                        // when the format is not 12h and 32 when the manual mode is not temporary.
                        // Example: day value 1, Fahrenheit, 24h and permanent give 1 | 8 | 16 | 32
                        // = 57.
                        uint value = (uint)thermoDtd.WeekFirstDay;
                        value |= (thermoDtd.TemperatureUnit == e_TempUnit.Celsius) ? (ushort)0 : (ushort)8;
                        value |= (thermoDtd.TimeFormat == e_TimeHourFormat.Format_12h) ? (ushort)0 : (ushort)16;
                        value |= (thermoDtd.ManualMode == e_ThermostatManualMode.ManualTemporary) ? (ushort)0 : (ushort)32;
                        controls.Add(devId.GetControlsId(nameof(GGDTDParameters.ThermostatParams)), BitConverter.GetBytes(value));
                    }

                    // As with the chrono, a fresh two-byte command id is added to every DTD block.
                    byte lastCommandId = thermoDtd.LastCommandIdGetNext();
                    var lastCommandIdByte = BitConverter.GetBytes((short)lastCommandId);
                    controls.Add(devId.GetControlsId(nameof(GGDTDParameters.LastCommandIdParam)), lastCommandIdByte);
                    Logger.V("Sending LAST_COMMAND_ID={LastCommandId}. Byte[]={Bytes}", lastCommandId, Utility.Stringify(lastCommandIdByte, null, false));
                }
                else if (device is SwitchProgGS001M switchGen)
                {
                    var devId = switchGen.DevId;
                    var changeFlags = switchGen.IsChangedForAPIDetails;
                    // The relay status word is resent for either an on/off or a functioning
                    // change.
                    if ((changeFlags & e_CommandType.SwitchOnOffDevice) != 0 || (changeFlags & e_CommandType.ChangeFunctioning) != 0)
                    {
                        ushort value = switchGen.ReleStatus;
                        controls.Add(devId.GetControlsId(nameof(SwitchReleParameters.Status)), BitConverter.GetBytes(value));
                    }
                    if ((changeFlags & e_CommandType.UpdateWeeklyAndSetpoint) != 0)
                    {
                        // ReleSchedule is already a byte array and is sent unchanged; Base64 is
                        // used only for the log line.
                        var schedule = switchGen.ReleSchedule;
                        var scheduleStr = Convert.ToBase64String(schedule);
                        Logger.VS("SWSchedule[" + scheduleStr + "]", schedule);
                        controls.Add(devId.GetControlsId(nameof(SwitchReleParameters.Schedule)), schedule);
                    }
                    if ((changeFlags & e_CommandType.ChangeDeviceTimeFormat) != 0 || (changeFlags & e_CommandType.ChangeDeviceWeekFirstDay) != 0)
                    {
                        // The first-day value is ORed with 128 when the time format is not 12h;
                        // for example, day value 2 with 24h gives 130.
                        ushort value = (ushort)switchGen.WeekFirstDay;
                        value |= switchGen.TimeFormat == e_TimeHourFormat.Format_12h ? (ushort)0 : (ushort)128;
                        controls.Add(devId.GetControlsId(nameof(SwitchReleParameters.Parameters)), BitConverter.GetBytes(value));
                    }

                    // Unlike the other branches, the command id key comes from the gateway's type,
                    // looked up by name. A new id is taken only when the key is absent; otherwise
                    // the bytes already present are just logged.
                    var lastCommandIdByteKey = device.GatewayDevId.GetControlsId("LastCommandIdParam");
                    if (!controls.ContainsKey(lastCommandIdByteKey))
                    {
                        byte lastCommandId = switchGen.LastCommandIdGetNext();
                        var lastCommandIdByte = BitConverter.GetBytes((short)lastCommandId);
                        controls.Add(lastCommandIdByteKey, lastCommandIdByte);
                        Logger.V("Sending LAST_COMMAND_ID={LastCommandId}. Byte[]={Bytes}", lastCommandId, Utility.Stringify(lastCommandIdByte, null, false));
                    }
                    else if (controls.TryGetValue(lastCommandIdByteKey, out var lastCommandIdByteValue))
                        Logger.V("LAST_COMMAND_ID Byte[]={Bytes}", Utility.Stringify(lastCommandIdByteValue, null, false));
                }
                else if (device is BeagleGDMBX1R beagleGen)
                {
                    // GDMBX1R devices send only the next command id, whatever change bits are set.
                    var devId = beagleGen.DevId;
                    byte lastCommandId = beagleGen.LastCommandIdGetNext();
                    var lastCommandIdByte = BitConverter.GetBytes((short)lastCommandId);
                    controls.Add(devId.GetControlsId(nameof(BeagleParameters.LastCommandIdParam)), lastCommandIdByte);
                    Logger.V("Sending LAST_COMMAND_ID={LastCommandId}. Byte[]={Bytes}", lastCommandId, Utility.Stringify(lastCommandIdByte, null, false));
                }
                // ToControl encodes this device's type, number and control dictionary into bytes.
                // The same controlError variable is passed by reference for every device in the
                // call.
                var deviceRes = ApiUtility.ToControl((byte)device.DevId, device.DevNum, controls, ref controlError);
                res.AddRange(deviceRes);
            }
            return res.ToArray();
        }

        /// <summary>
        /// Builds a block carrying a command id of zero for chrono, controller, DTD and switch
        /// types. Any other type passes an empty control dictionary to ToControl.
        /// </summary>
        public static byte[] ToWakeupApiGatewayParameters(e_DevId devId, byte devNum)
        {
            string controlError = null;
            Dictionary<byte, byte[]> controls = new Dictionary<byte, byte[]>();
            switch (devId)
            {
                case e_DevId.GIW01MR_CHRONO:
                case e_DevId.GG0315_CONTROLLER:
                case e_DevId.DTD_THERMO:
                case e_DevId.GS001M_SWITCH:
                    {
                        var lastCommandId = byte.MinValue;
                        var lastCommandIdByte = BitConverter.GetBytes((short)lastCommandId);
                        controls.Add(devId.GetControlsId("LastCommandIdParam"), lastCommandIdByte);
                        Logger.V("Sending LAST_COMMAND_ID={LastCommandId}. Byte[]={Bytes}", lastCommandId, Utility.Stringify(lastCommandIdByte, null, false));
                    }
                    break;
            }
            return ApiUtility.ToControl((byte)devId, devNum, controls, ref controlError);
        }

        /// <summary>
        /// True only when both volatile setpoints match and the given schedule bytes equal the
        /// week's own schedule serialized for this device type.
        /// </summary>
        public static bool ThermostatProgWeekCompare(e_DevId devId, ProgWeek progWeek, short ecoSetpoint, short cmfSetpoint, byte[] schedule) =>
            ecoSetpoint == progWeek.EconomySetpointVolatile &&
            cmfSetpoint == progWeek.ComfortSetpointVolatile &&
            ApiTimeUtility.SchedulesAreEqual(schedule, progWeek.ScheduleToArray(devId));

        /// <summary>
        /// DTD thermostats read chart history through the GG-prefixed control ids and every other
        /// type uses the generic ones; the two methods below follow the same rule.
        /// </summary>
        public static e_ControlId GetChartTemperatureControlId(e_DevId devId)
        {
            if (devId == e_DevId.DTD_THERMO)
                return e_ControlId.GG_Temperature;
            return e_ControlId.Temperature;
        }

        public static e_ControlId GetChartSetpointControlId(e_DevId devId)
        {
            if (devId == e_DevId.DTD_THERMO)
                return e_ControlId.GG_SetPointCurrent;
            return e_ControlId.SetPointCurrent;
        }

        public static e_ControlId GetChartFlagControlId(e_DevId devId)
        {
            if (devId == e_DevId.DTD_THERMO)
                return e_ControlId.GG_Flags;
            return e_ControlId.Flags;
        }

        /// <summary>
        /// The type of the end device that a gateway type drives (controller → thermostat, switch → relay).
        /// </summary>
        public static e_DevId GetDevFinalType(e_DevId devId)
        {
            switch (devId)
            {
                case e_DevId.GG0315_CONTROLLER: return e_DevId.DTD_THERMO;
                case e_DevId.GS001M_SWITCH: return e_DevId.GS001M_RELE;
                default: return devId;
            }
        }

        /// <summary>
        /// Keeps the samples that fall inside the window, with bounds inclusive. Filtering does not
        /// depend on order, so every sample is checked.
        /// </summary>
        public static List<ChartSerieItem> ValuesToChartTempList(this IOrderedEnumerable<KeyValuePair<uint, short>> temperatures, DateTime fromDateUtc, DateTime toDateUtc, ThermostatProg thermo) //questo è un array ordinbato on compare lambda expression
        {
            try
            {
                var items = new List<ChartSerieItem>();
                // Window bounds become gateway-local SNTP timestamps by subtracting the gateway
                // timezone offset, so they compare with the sample keys. Convert.ToUInt32 throws
                // on a negative result, and the catch then returns an empty list.
                uint fromTimestamp = Convert.ToUInt32(Utility.DateTimeToSNTP(fromDateUtc) - thermo.GatewayTimezoneOffset);
                uint toTimestamp = Convert.ToUInt32(Utility.DateTimeToSNTP(toDateUtc) - thermo.GatewayTimezoneOffset);
                foreach (var temperature in temperatures)
                {
                    if (temperature.Key < fromTimestamp || temperature.Key > toTimestamp)
                        continue;
                    items.Add(new ChartSerieItem(temperature.Key, thermo.GatewayTimezoneOffset, temperature.Value, thermo.TemperatureUnit));
                }
                return items;
            }
            catch (Exception e)
            {
                Logger.E("history to temp list error", e, "ValuesToChartTempList");
            }
            return new List<ChartSerieItem>();
        }

        /// <summary>
        /// Produces a step series of setpoints from fromDateUtc up to cutAfterMax. Where the device
        /// was unreachable it adds points valued Constants.THERMO_CHART_DIS_TEMP, which
        /// BuildBoilerHistory reads as disconnections.
        /// </summary>
        public static List<ChartSerieItem> ValuesToChartSetpointList(this IOrderedEnumerable<KeyValuePair<uint, short>> setpoints, DateTime fromDateUtc, DateTime toDateUtc, ThermostatProg thermo) //questo è un array ordinbato on compare lambda expression
        {
            try
            {
                var items = new List<ChartSerieItem>();
                uint fromTimestamp = Convert.ToUInt32(Utility.DateTimeToSNTP(fromDateUtc) - thermo.GatewayTimezoneOffset);
                uint toTimestamp = Convert.ToUInt32(Utility.DateTimeToSNTP(toDateUtc) - thermo.GatewayTimezoneOffset);
                // cutAfterMax is the least of the last sample's key, the window end and the
                // thermostat's current time. Example: last key 5000, window end 9000 and now 7000
                // give 5000, so the line stops at the last known sample. An empty input makes Last
                // throw, and the catch returns an empty list.
                uint cutAfterMax = Math.Min(setpoints.Last().Key, Math.Min(toTimestamp, Convert.ToUInt32(Utility.DateTimeToSNTP(thermo.Now) - thermo.GatewayTimezoneOffset)));
                var maxReachableTimestampFromPreviousSetpoint = Math.Max(fromTimestamp, setpoints.Count() > 0 ? setpoints.First().Key : 0);

                //Draw a line from left
                items.Add(new ChartSerieItem(fromTimestamp, thermo.GatewayTimezoneOffset, Constants.THERMO_CHART_DIS_TEMP, thermo.TemperatureUnit));
                // The first item starts at the window start as a disconnection point. Only a
                // sample at or shortly before the start replaces its value.
                foreach (var setpoint in setpoints)
                {
                    // A sample at or before the window start sets the opening value only if it
                    // lies within GATEWAY_DISCONNECTED_SECS of the start. Because samples are
                    // ordered, the latest qualifying one wins and becomes the reference point for
                    // the next reachability check.
                    if (setpoint.Key <= fromTimestamp)
                    {
                        if (setpoint.Key + ApiConstants.GATEWAY_DISCONNECTED_SECS >= fromTimestamp)
                        {
                            items[0] = new ChartSerieItem(items[0].Timestamp, items[0].TimeZoneOffset, setpoint.Value, thermo.TemperatureUnit);
                            maxReachableTimestampFromPreviousSetpoint = setpoint.Key;
                        }
                        continue;
                    }
                    // If DeviceReachable rejects the gap since the previous reachable sample, a
                    // disconnection point is added 60 seconds after that sample, so the line drops
                    // there before resuming.
                    if (setpoint.Key > fromTimestamp && setpoint.Key <= cutAfterMax)
                    {
                        //present into range
                        if (!ApiUtility.DeviceReachable(maxReachableTimestampFromPreviousSetpoint, setpoint.Key))
                            items.Add(new ChartSerieItem(maxReachableTimestampFromPreviousSetpoint + (60), thermo.GatewayTimezoneOffset, Constants.THERMO_CHART_DIS_TEMP, thermo.TemperatureUnit));

                        // A point is added only after a disconnection or when the value changes,
                        // so runs of equal setpoints collapse into one step; samples 200, 200 and
                        // 210 give two points.
                        if (items.Last().Value == Constants.THERMO_CHART_DIS_TEMP || items.Last().Value != setpoint.Value)
                            items.Add(new ChartSerieItem(setpoint.Key, thermo.GatewayTimezoneOffset, setpoint.Value, thermo.TemperatureUnit));
                        maxReachableTimestampFromPreviousSetpoint = setpoint.Key;
                        continue;
                    }
                    // The first sample past cutAfterMax ends the scan. If the gap from the last
                    // reachable sample to it is too long, a disconnection point is added first.
                    if (setpoint.Key > cutAfterMax)
                    {
                        if (maxReachableTimestampFromPreviousSetpoint < cutAfterMax)
                            if (!ApiUtility.DeviceReachable(maxReachableTimestampFromPreviousSetpoint, setpoint.Key))
                            {
                                items.Add(new ChartSerieItem(maxReachableTimestampFromPreviousSetpoint + 60, thermo.GatewayTimezoneOffset, Constants.THERMO_CHART_DIS_TEMP, thermo.TemperatureUnit));
                            }
                        break;
                    }
                }

                // The last value is carried forward to cutAfterMax so the final step reaches the
                // right edge of the drawn range.
                if (items.Last().Timestamp < cutAfterMax)
                    items.Add(new ChartSerieItem(cutAfterMax, thermo.GatewayTimezoneOffset, items.Last().Value, thermo.TemperatureUnit));
                return items;
            }
            catch (Exception e)
            {
                Logger.E("history to setpoint list error", e, "ValuesToChartSetpointList");
            }
            return new List<ChartSerieItem>();
        }

        /// <summary>
        /// Each item lasts until the next one, so the final item adds no time. Value 1 counts as on
        /// and 0 as off; anything else, such as the -1 written by BuildBoilerHistory, counts as
        /// disconnected.
        /// </summary>
        public static List<ChartPieItem> ValuesToChartPieList(this List<ChartSerieItem> boilerHistory, DateTime fromDateUtc, DateTime toDateUtc)
        {
            try
            {
                uint onTime = 0, offTime = 0, disconnectedTime = 0;
                for (int i = 0; i < boilerHistory.Count - 1; i++)
                {
                    var duration = boilerHistory[i + 1].Timestamp - boilerHistory[i].Timestamp;
                    if (boilerHistory[i].Value == 1)
                        onTime += duration;
                    else if (boilerHistory[i].Value == 0)
                        offTime += duration;
                    else
                        disconnectedTime += duration;
                }
                // On and disconnected times become whole minutes, dropping leftover seconds, and
                // off is whatever remains of the window. Example: a 24 h window with 30000 s on
                // and 3600 s disconnected gives 500 min on, 60 min disconnected and 14 h 40 min
                // off.
                var totalSpan = toDateUtc - fromDateUtc;
                var timeOnSpan = new TimeSpan(0, Convert.ToInt32(onTime) / 60, 0);
                var disconnectedSpan = new TimeSpan(0, Convert.ToInt32(disconnectedTime) / 60, 0);
                var timeOffSpan = totalSpan - timeOnSpan - disconnectedSpan;
                // When the summed on and disconnected times exceed the window, the remainder goes
                // negative and the summed off time is used instead.
                if (timeOffSpan.TotalSeconds < 0) //somwthing missing
                    timeOffSpan = new TimeSpan(0,Convert.ToInt32(offTime)/60,0);
                return new List<ChartPieItem>
                {
                    new ChartPieItem{ Span = timeOnSpan},
                    new ChartPieItem{ Span = timeOffSpan},
                    new ChartPieItem{ Span = disconnectedSpan}
                };
            }
            catch (Exception e)
            {
                Logger.E("history to percentage list error", e, "ValuesToChartPieList");
            }
            // On failure the whole window is reported as disconnected, keeping the on, off,
            // disconnected order of the normal result.
            return new List<ChartPieItem>
            {
                new ChartPieItem{ Span = new TimeSpan(0) },
                new ChartPieItem{ Span= new TimeSpan(0) },
                new ChartPieItem{ Span = toDateUtc-fromDateUtc }
            };
        }

        /// <summary>
        /// Gives one column per hour for each whole day of the window; each column's value is the
        /// percentage of that hour the boiler was on. The device supplies the current time,
        /// timezone offset and time format, so a null device ends in the catch with an empty list.
        /// </summary>
        public static List<ChartColumnItem> ValuesToChartPercList(this List<ChartSerieItem> boilerHistory, DateTime fromDateUtc, DateTime toDateUtc, DeviceIot device = null)
        {
            try
            {
                List<ChartColumnItem> items = new List<ChartColumnItem>();

                List<DateTime> histDays = new List<DateTime>();
                var totalSpan = toDateUtc - fromDateUtc;
                // TimeSpan.Days truncates, so a 36 h window yields one day and 24 columns. A null
                // boilerHistory still yields 24 columns per day, all at zero.
                for (int d = 0; d < totalSpan.Days; d++)
                    histDays.Add(fromDateUtc.AddDays(d));

                bool disconnectionDone = false;

                foreach (var day in histDays)
                {
                    for (int h = 0; h < 24; h++)
                    {
                        uint onTime = 0;
                        if (boilerHistory != null)
                        {
                            var startDateUtc = Utility.DateTimeToSNTP(day.AddHours(h));
                            var endDateUtc = Utility.DateTimeToSNTP(day.AddHours(h + 1));
                            // Each hour's end is capped at the device's current time, so the part
                            // of the current hour that lies in the future is not counted.
                            uint nowUtc = Utility.DateTimeToSNTP(device.Now);
                            var boundedEndDateUtc = Math.Min(endDateUtc, nowUtc);

                            // Once an hour ending after the device's current time has been
                            // computed, every later column is zero, since those hours have no
                            // history yet.
                            onTime = disconnectionDone ? 0 : CalculateBoilerOnDuration(boilerHistory, Convert.ToUInt32(startDateUtc - device.GatewayTimezoneOffset), Convert.ToUInt32(boundedEndDateUtc - device.GatewayTimezoneOffset));
                            if (!disconnectionDone && endDateUtc > Utility.DateTimeToSNTP(device.Now))
                                disconnectionDone = true;
                        }

                        // The divisor evaluates to 36 in integer arithmetic, so 1800 s on gives 50
                        // and a full hour gives 100.
                        items.Add(new ChartColumnItem(Convert.ToDouble(onTime) / (3600/100)/*3600 is the seconds to complete value then divide by 100 to get the percentage*/, day.AddHours(h), device.TimeFormat));
                    }
                }
                return items;
            }
            catch (Exception e)
            {
                Logger.E("history to percentage list error", e, "ValuesToChartPercList");
            }
            return new List<ChartColumnItem>();
        }

        /// <summary>
        /// Builds the boiler's on/off step series from bit 0 of each flag sample, then overlays the
        /// disconnection points found in the setpoint series from ValuesToChartSetpointList. The
        /// series ends at the earlier of the window end and the thermostat's current time.
        /// </summary>
        public static List<ChartSerieItem> BuildBoilerHistory(this IOrderedEnumerable<KeyValuePair<uint, short>> flags, List<ChartSerieItem> setpoints, DateTime fromDateUtc, DateTime toDateUtc, ThermostatProg thermo)
        {
            try
            {
                var boilerHist = new List<ChartSerieItem>();
                uint fromTimestamp = Convert.ToUInt32(Utility.DateTimeToSNTP(fromDateUtc) - thermo.GatewayTimezoneOffset);
                uint toTimestamp = Convert.ToUInt32(Utility.DateTimeToSNTP(toDateUtc) - thermo.GatewayTimezoneOffset);
                uint cutAfterMax = Math.Min(toTimestamp, Convert.ToUInt32(Utility.DateTimeToSNTP(thermo.Now) - thermo.GatewayTimezoneOffset));

                // The opening item is -1, so the window start reads as unknown unless a flag at or
                // before it sets a value; the latest such flag wins.
                boilerHist.Add(new ChartSerieItem(fromTimestamp, thermo.GatewayTimezoneOffset, -1, thermo.TemperatureUnit));
                foreach (var flag in flags)
                {
                    if (flag.Key <= fromTimestamp)
                        boilerHist[0] = new ChartSerieItem(boilerHist[0].Timestamp, boilerHist[0].TimeZoneOffset, (short)(flag.Value & 1), thermo.TemperatureUnit);
                    else if (flag.Key > fromTimestamp && flag.Key < cutAfterMax)
                        boilerHist.Add(new ChartSerieItem(flag.Key, thermo.GatewayTimezoneOffset, (short)(flag.Value & 1), thermo.TemperatureUnit));
                }
                // The closing item repeats the last value at cutAfterMax, giving the final state
                // an end time for the duration sums downstream.
                boilerHist.Add(new ChartSerieItem(cutAfterMax, thermo.GatewayTimezoneOffset, boilerHist.Last().Value, thermo.TemperatureUnit));

                for (int i = 0; i < setpoints.Count; i++)
                {
                    var sp = setpoints[i];
                    // A setpoint equal to THERMO_CHART_DIS_TEMP marks a disconnection. The boiler
                    // state just before it is remembered, or -1 when there is none.
                    if (sp.Value == Constants.THERMO_CHART_DIS_TEMP)
                    {
                        //sp is disconnection
                        //find onoff previous
                        var previous = boilerHist.FindLast(m => m.Timestamp < sp.Timestamp);
                        short luckyValue = previous != null ? previous.Value : (short)-1;

                        //find next sp
                        var nextSp = i + 1 < setpoints.Count ? setpoints[i + 1] : null;
                        // Inserts a -1 step at the disconnection time before the first later
                        // boiler entry, then a step back to the remembered state one second before
                        // the next setpoint. Example: a disconnection at 5000 with the next
                        // setpoint at 8000 adds (5000, -1) and (7999, previous state). If no
                        // boiler entry is later, nothing is inserted.
                        if (nextSp != null)
                        {
                            for (int b = 0; b < boilerHist.Count; b++)
                            {
                                if (boilerHist[b].Timestamp > sp.Timestamp)
                                {
                                    // Both b++ move the index past the inserted items before the
                                    // loop breaks.
                                    boilerHist.Insert(b++, new ChartSerieItem(sp.Timestamp, sp.TimeZoneOffset, -1, thermo.TemperatureUnit));
                                    boilerHist.Insert(b++, new ChartSerieItem(nextSp.Timestamp - 1, nextSp.TimeZoneOffset, luckyValue, thermo.TemperatureUnit));
                                    break;
                                }
                            }
                        }
                        else //there is no nextSp (then it is the last event) => add disconn stamp and remove last boiler value
                        {
                            // With no later setpoint, the closing item at cutAfterMax is replaced
                            // by a -1 step at the disconnection time, so the series ends as
                            // disconnected.
                            boilerHist.RemoveAt(boilerHist.Count - 1);
                            boilerHist.Add(new ChartSerieItem(sp.Timestamp, sp.TimeZoneOffset, -1, thermo.TemperatureUnit));
                        }
                    }
                }

                return boilerHist;
            }
            catch (Exception e)
            {
                Logger.E("boiler history error", e, "BuildBoilerHistory");
            }
            return new List<ChartSerieItem>();
        }

        /// <summary>
        /// Compute the total time in seconds that the boilerHistory is ON (can span 2 different days)
        /// </summary>
        /// <param name="boilerHistory"></param>
        /// <param name="fromTimeUtc">the start time UTC</param>
        /// <param name="toTimeUtc">the end time UTC</param>
        /// <returns></returns>
        private static uint CalculateBoilerOnDuration(List<ChartSerieItem> boilerHistory, uint fromTimeUtc, uint toTimeUtc)
        {
            uint onDurationSeconds = 0;

            int i = 1;
            for (; i < boilerHistory.Count; i++)
            {
                // Each on item lasts until the next item, and each span is clipped to the range.
                // Example: items (100,1), (200,0), (300,1), (500,1) with range 150 to 400 give 50
                // from the first span and 100 from the third, 150 in total.
                if (boilerHistory[i].Timestamp > fromTimeUtc
                    && boilerHistory[i - 1].Value == 1)
                {
                    uint startPeriodUtc = Math.Max(fromTimeUtc, boilerHistory[i - 1].Timestamp);
                    uint endPeriodUtc = Math.Min(toTimeUtc, boilerHistory[i].Timestamp);
                    onDurationSeconds += endPeriodUtc - startPeriodUtc;
                }
                // Scanning stops at the first item at or past the range end, since later items
                // cannot overlap the range.
                if (boilerHistory[i].Timestamp >= toTimeUtc)
                    break;
            }
            if (i < boilerHistory.Count && boilerHistory[i].Timestamp < toTimeUtc)
                if (boilerHistory[i].Value == 1)
                {
                    uint startPeriodUtc = Math.Max(fromTimeUtc, boilerHistory[i].Timestamp);
                    onDurationSeconds += toTimeUtc - startPeriodUtc;
                }

            return onDurationSeconds;
        }

        /// <summary>
        /// Return the device is not connected or off
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public static bool DeviceIsNotConnectedOrOn(DeviceIot device)
        {
            // True when the device is off, unpaired or disconnected.
            return !device.IsOn || DeviceIsNotConnected(device.Phase);
        }

        public static bool DeviceIsNotConnected(e_GatewayPhase phase)
        {
            return phase == e_GatewayPhase.Unpair || DeviceIsDisconnected(phase);
        }

        public static bool DeviceIsDisconnected(e_GatewayPhase phase)
        {
            return phase == e_GatewayPhase.Disconnected;
        }

        public static bool DeviceIsPaused(e_GatewayPhase phase)
        {
            // The Writing phase counts as paused in addition to the unpaired and disconnected
            // phases.
            return phase == e_GatewayPhase.Writing || DeviceIsNotConnected(phase);
        }

        /// <summary>
        /// Return true if schedule is significant
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public static bool ScheduleIsEnabled(object device)
        {
            // Only a ThermostatProg running its schedule without boost qualifies; any other
            // object, including null, gives false.
            if (device is ThermostatProg thermo)
                if (thermo.FunctioningScheduled && !thermo.BoostMode)
                    return true;
            return false;
        }

        public static void ScheduleToOrderedWeek(List<ProgDay> scheduleFromMonday, ObservableCollection<ProgDay> scheduleFromFirstDay, e_DayOfWeek firstDay)
        {
            // Rotates the week so the target starts at firstDay's index and wraps around to index
            // 0; the source needs at least seven entries. Example: with firstDay as 6 the order is
            // 6, 0, 1, 2, 3, 4, 5.
            scheduleFromFirstDay.Clear();
            for (int i = (int)firstDay; i < 7; i++)
                scheduleFromFirstDay.Add(scheduleFromMonday[i]);
            for (int i = 0; i < (int)firstDay; i++)
                scheduleFromFirstDay.Add(scheduleFromMonday[i]);
        }

        public static bool ScheduleToAbstractList(e_DevId devId, List<ProgSlot> dailySchedule, ObservableCollection<ProgSlotAbstract> dailyAbstractSchedule, e_TimeHourFormat format)
        {
            try
            {
                // Merges consecutive slots that share a Program into abstract slots given by
                // inclusive start and end indices. Example: programs A, A, B, B, B, A give
                // (A,0,1), (B,2,4) and (A,5,5). A list with fewer than two slots adds nothing,
                // since the loop body never runs.
                dailyAbstractSchedule.Clear();
                int s = 0;
                for (int i = 1; i < dailySchedule.Count; i++)
                {
                    if (dailySchedule[i].Program != dailySchedule[s].Program)
                    {
                        dailyAbstractSchedule.Add(new ProgSlotAbstract(devId, dailySchedule[s].Program, s, i - 1, format));
                        s = i;
                    }
                    if ((i + 1) == dailySchedule.Count)
                        dailyAbstractSchedule.Add(new ProgSlotAbstract(devId, dailySchedule[s].Program, s, i, format));
                }
                return true;
            }
            catch (Exception e)
            {
                // Any failure leaves the target partly filled and returns false.
                Logger.E("generic error" + e, caller: "ScheduleToAbstractList");
            }
            return false;
        }

        public static string ProgrammModeToStr(e_DevId devId, byte program)
        {
            // Only chrono and DTD thermostats read the program byte as a setpoint level. Other
            // types, and levels that are neither economy nor comfort, give null.
            if (devId == e_DevId.GIW01MR_CHRONO || devId == e_DevId.DTD_THERMO)
            {
                if (ApiUtility.SetpointLevelIsEconomy((e_SetpointLevel)program))
                    return LanguageManager.Instance[4054, false];
                if (ApiUtility.SetpointLevelIsComfort((e_SetpointLevel)program))
                    return LanguageManager.Instance[4055, false];
            }
            return null;
        }

        public static Color GetModeColor(e_DevId devId, byte program)
        {
            // Thermostat programs give the economy or comfort color, and relay programs give the
            // on color when the byte is an on power state. Everything else falls back to the
            // default app color.
            if (devId == e_DevId.GIW01MR_CHRONO || devId == e_DevId.DTD_THERMO)
            {
                if (ApiUtility.SetpointLevelIsEconomy((e_SetpointLevel)program))
                    return AppDictionary.TryGetResource<Color>("ThermoStateEconomy");
                if (ApiUtility.SetpointLevelIsComfort((e_SetpointLevel)program))
                    return AppDictionary.TryGetResource<Color>("ThermoStateComfort");
            }
            else if (devId == e_DevId.GS001M_RELE)
            {
                if (ApiUtility.ApiDeviceIsOn((e_DevicePower)program))
                    return AppDictionary.TryGetResource<Color>("SwitchStateOn");
            }
            return AppDictionary.TryGetResource<Color>("AppMain005Color");
        }

        public static string GetModeIcon(e_DevId devId, byte program)
        {
            // This method and GetModeWhiteIcon return the same white icon names for the same
            // inputs.
            if (devId == e_DevId.GIW01MR_CHRONO || devId == e_DevId.DTD_THERMO)
            {
                if (ApiUtility.SetpointLevelIsEconomy((e_SetpointLevel)program))
                    return "economy_icon_white";
                if (ApiUtility.SetpointLevelIsComfort((e_SetpointLevel)program))
                    return "comfort_icon_white";
            }
            return null;
        }

        public static string GetModeWhiteIcon(e_DevId devId, byte program)
        {
            if (devId == e_DevId.GIW01MR_CHRONO || devId == e_DevId.DTD_THERMO)
            {
                if (ApiUtility.SetpointLevelIsEconomy((e_SetpointLevel)program))
                    return "economy_icon_white";
                if (ApiUtility.SetpointLevelIsComfort((e_SetpointLevel)program))
                    return "comfort_icon_white";
            }
            return null;
        }

        public static string LanguageToStr(e_DeviceLanguage language)
        {
            // Each supported language maps to a localized label. StrToLanguage compares against
            // the same text ids, so the two methods round-trip; unknown values give an empty
            // string.
            if (language == e_DeviceLanguage.English)
                return LanguageManager.Instance[4122, false];
            if (language == e_DeviceLanguage.Italian)
                return LanguageManager.Instance[4123, false];
            if (language == e_DeviceLanguage.Spanish)
                return LanguageManager.Instance[4171, false];
            if (language == e_DeviceLanguage.Latvian)
                return LanguageManager.Instance[4088, false];
            if (language == e_DeviceLanguage.Danish)
                return LanguageManager.Instance[4234, false];
            if (language == e_DeviceLanguage.Czech)
                return LanguageManager.Instance[4197, false];
            return "";
        }

        public static e_DeviceLanguage StrToLanguage(string language)
        {
            // Matches against labels in the current UI language, so text saved under another UI
            // language will not match. Anything unmatched falls back to English.
            if (language == LanguageManager.Instance[4122, false])
                return e_DeviceLanguage.English;
            if (language == LanguageManager.Instance[4123, false])
                return e_DeviceLanguage.Italian;
            if (language == LanguageManager.Instance[4171, false])
                return e_DeviceLanguage.Spanish;
            if (language == LanguageManager.Instance[4088, false])
                return e_DeviceLanguage.Latvian;
            if (language == LanguageManager.Instance[4234, false])
                return e_DeviceLanguage.Danish;
            if (language == LanguageManager.Instance[4197, false])
                return e_DeviceLanguage.Czech;
            return e_DeviceLanguage.English;
        }

        public static List<string> LanguageListStr
        {
            // A new list is built on every access, in the same order as the checks in
            // StrToLanguage.
            get => new List<string>
            {
                LanguageToStr(e_DeviceLanguage.English),
                LanguageToStr(e_DeviceLanguage.Italian),
                LanguageToStr(e_DeviceLanguage.Spanish),
                LanguageToStr(e_DeviceLanguage.Latvian),
                LanguageToStr(e_DeviceLanguage.Danish),
                LanguageToStr(e_DeviceLanguage.Czech),
            };
        }

        public static string SummerWinterModeToStr(e_SummerWinterMode mode)
        {
            if (mode == e_SummerWinterMode.Summer)
                return LanguageManager.Instance[4098, false];
            if (mode == e_SummerWinterMode.Winter)
                return LanguageManager.Instance[4097, false];
            return "";
        }

        public static e_SummerWinterMode StrToSummerWinterMode(string mode)
        {
            // Unlike the other parsers here, an unknown string throws instead of falling back to a
            // default.
            if (mode == LanguageManager.Instance[4098, false])
                return e_SummerWinterMode.Summer;
            if (mode == LanguageManager.Instance[4097, false])
                return e_SummerWinterMode.Winter;
            throw new Exception("summer/winter mode not valid: " + mode);
        }

        public static List<string> SummerWinterModeListStr
        {
            get => new List<string>
            {
                SummerWinterModeToStr(e_SummerWinterMode.Summer),
                SummerWinterModeToStr(e_SummerWinterMode.Winter),
            };
        }

        public static string ManualModeToStr(e_ThermostatManualMode manualMode)
        {
            if (manualMode == e_ThermostatManualMode.ManualTemporary)
                return LanguageManager.Instance[4043, false];
            if (manualMode == e_ThermostatManualMode.ManualPermanent)
                return LanguageManager.Instance[4042, false];
            return "";
        }

        public static e_ThermostatManualMode StrToManualMode(string manualMode)
        {
            // Any string other than the temporary label, including null, maps to ManualPermanent.
            if (manualMode == LanguageManager.Instance[4043, false])
                return e_ThermostatManualMode.ManualTemporary;
            return e_ThermostatManualMode.ManualPermanent;
        }

        public static List<string> ManualModeListStr
        {
            get => new List<string>
            {
                ManualModeToStr(e_ThermostatManualMode.ManualTemporary),
                ManualModeToStr(e_ThermostatManualMode.ManualPermanent),
            };
        }

        public static List<string> TempUnitsList
        {
            get => new List<string>
            {
                TempUnitToString(e_TempUnit.Celsius),
                TempUnitToString(e_TempUnit.Fahrenheit)
            };
        }

        public static string TempUnitToString(e_TempUnit unit)
        {
            if (unit == e_TempUnit.Celsius)
                return LanguageManager.Instance[4079, false];
            if (unit == e_TempUnit.Fahrenheit)
                return LanguageManager.Instance[4080, false];
            return "";
        }

        public static e_TempUnit StrToTempUnit(string unit)
        {
            // Any string other than the Fahrenheit label maps to Celsius.
            if (unit == LanguageManager.Instance[4080, false])
                return e_TempUnit.Fahrenheit;
            return e_TempUnit.Celsius;
        }

        public static void SetTempUnitPref(e_TempUnit unit)
        {
            // Stored as an int. TempUnitPref reads it back with a default of 0 and narrows it
            // through byte before casting to the enum.
            _Prefs.Set<Prefs.APP_MEASURE_TEMP_UNIT>((int)unit);
        }

        public static e_TempUnit TempUnitPref()
        {
            return (e_TempUnit)(byte)_Prefs.Get<Prefs.APP_MEASURE_TEMP_UNIT>(0);
        }

        /// <summary>
        /// TempUnitPref is the desired temperature unit. value is the temperature in celsius.
        /// Then the returned value is the input value in the converted pref temp unit
        /// </summary>
        /// <param name="value"></param>
        /// <param name="tempUnitPref"></param>
        /// <returns></returns>
        public static string ValueIntegerPrefToString(short value, e_TempUnit tempUnitPref)
        {
            // value is in tenths of a degree, as the divisor 10 here and the scaling in
            // TempCelsiusToPref show. It is converted to the preferred unit first, and the integer
            // part is formatted from the result.
            return Utility.ValueIntegerify(TempCelsiusToPref(value, tempUnitPref), 10);
        }

        public static string ValueIntegerPrefToString(short value, e_TempUnit tempUnitPref, DeviceIot device)
        {
            // Devices that are off or not connected show dashes instead of a reading.
            return DeviceIsNotConnectedOrOn(device) ? "--" : ValueIntegerPrefToString(value, tempUnitPref);
        }

        public static string ValueDecimalPrefToString(short value, e_TempUnit tempUnitPref)
        {
            // Formats the decimal part of the converted tenths value with the current language's
            // decimal separator.
            return Utility.ValueDecimalfy(TempCelsiusToPref(value, tempUnitPref), LanguageManager.Instance.DecimalSeparator, 10);
        }

        public static string ValueDecimalPrefToString(short value, e_TempUnit tempUnitPref, DeviceIot device)
        {
            // The placeholder keeps the decimal separator, so with a comma separator an off device
            // reads "--" followed by ",-".
            return DeviceIsNotConnectedOrOn(device) ? LanguageManager.Instance.DecimalSeparator+"-" : ValueDecimalPrefToString(value, tempUnitPref);
        }

        public static string ValuePrefToString(short value, e_TempUnit tempUnitPref)
        {
            // Joins the integer part, the decimal part and the degree sign; no unit letter is
            // appended.
            return ValueIntegerPrefToString(value, tempUnitPref) + ValueDecimalPrefToString(value, tempUnitPref) + TempMeasureUnitPref;
        }

        public static string ValuePrefToString(short value, e_TempUnit tempUnitPref, DeviceIot device)
        {
            return ValueIntegerPrefToString(value, tempUnitPref, device) + ValueDecimalPrefToString(value, tempUnitPref, device) + TempMeasureUnitPref;
        }

        public static string TempMeasureUnitPref => "°";

        /// <summary>
        /// Works in tenths: the value is divided by 10, converted and scaled back by 10, then
        /// Convert.ToInt16 rounds to the nearest integer. Example: 215 (21.5 °C) becomes 707 if the
        /// converter applies F = C × 9/5 + 32. Celsius input passes through unchanged.
        /// </summary>
        public static short TempCelsiusToPref(short temp, e_TempUnit tempUnitPref) => tempUnitPref == e_TempUnit.Fahrenheit ? Convert.ToInt16(UnitConverters.CelsiusToFahrenheit(Convert.ToDouble(temp) / 10) * 10) : temp;

        /// <summary>
        /// Inverse of TempCelsiusToPref on the same tenths scale. Each direction rounds, so a round
        /// trip can differ by one tenth.
        /// </summary>
        public static short TempPrefToCelsius(short temp, e_TempUnit tempUnitPref) => tempUnitPref == e_TempUnit.Fahrenheit ? Convert.ToInt16(UnitConverters.FahrenheitToCelsius(Convert.ToDouble(temp) / 10) * 10) : temp;
    }
}
