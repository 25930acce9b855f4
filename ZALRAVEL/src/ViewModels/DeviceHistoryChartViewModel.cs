/*
 * Loads a thermostat's stored status history and turns it into chart series, y-axis bounds, day
 * shading and boiler on/off summaries for a chosen date range. Prepare stores the device.
 * ViewAppeared then fetches the history from one of two clouds and, on the first successful load,
 * derives the date limits and picks the newest day. Finally it calls DrawChart. Changing FromDate
 * or ToDate keeps from no later than to and redraws from the cached history. Any load failure
 * resets both dates to today and shows an empty one-day chart.
 */
using ZALRAVEL.DataModels;
using ZALRAVEL.Functions;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using ZALRAVEL.Services;
using ApiService;
using ApiService.Models;
using ApiService.Utility;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MITEVEX.Lang;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace ZALRAVEL.ViewModels
{
    public class DeviceHistoryChartViewModel : BaseContentViewModel<ThermostatProg>
    {
        ThermostatProg _Device;
        ApiGatewayHistoryStatus _ThermoHistory;
        List<ChartSerieItem> _Temperatures;
        List<ChartSerieItem> _Setpoints;
        List<ChartPieItem> _BoilerTimePerc;
        List<ChartColumnItem> _BoilerUsePerc;
        List<ChartSerieItem> _BoilerHistory;
        List<ChartSerieItem> _DayBackground;
        List<ChartSerieItem> _DisconnectDarkness;
        /// <summary>
        /// Dates are kept as strings bound to the pickers and are parsed back with the invariant
        /// culture wherever a range is needed.
        /// </summary>
        string _FromMinDate, _FromMaxDate, _FromDate;
        string _ToMinDate, _ToMaxDate, _ToDate;
        /// <summary>
        /// Becomes true after the first successful load, so later reloads keep the dates the user
        /// picked instead of jumping back to the newest day.
        /// </summary>
        bool _OnResuming;
        /// <summary>
        /// Held in the same integer units as the series Value, and converted to the user's unit
        /// only by YMinValue and YMaxValue.
        /// </summary>
        short _YMinValue;
        short _YMaxValue;
        string _XMinDate;
        string _XMaxDate;
        int _ChartXInterval;

        /// <summary>
        /// "CHART" is passed to the base class. The secondary bar text comes from the language
        /// table.
        /// </summary>
        public DeviceHistoryChartViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, IPrefService prefs, IUIDialog uiDialog) : base(logProvider, navigation, messenger, prefs, uiDialog, "CHART")
        {
            _ThermoHistory = null;
            _OnResuming = false;
            NavigationBarSecondaryText = LanguageManager.Instance[4130];
        }

        /// <summary>
        /// Must run before ViewAppeared or any binding reads, because nearly every member
        /// dereferences _Device.
        /// </summary>
        public override void Prepare(ThermostatProg device)
        {
            _Device = device;
        }

        /// <summary>
        /// Fetches the history again and redraws the chart for the chosen dates.
        /// </summary>
        public ICommand ReloadCommand => new Command(ViewAppeared);

        /// <summary>
        /// Runs as async void, so every failure must be handled in the catch blocks below. Each
        /// catch block resets the dates, draws an empty chart for today and stops the progress
        /// indicator. A session error also logs out, and an API error also shows an alert.
        /// </summary>
        public override async void ViewAppeared()
        {
            try
            {
                base.ViewAppeared();
                ProgressIsRunning = true;

                // The device type decides which cloud and which tokens are used; a non-Galrelia
                // device also needs an active Imotion session, otherwise the generic handler shows
                // an empty chart.
                if (_Device.Galrelia)
                    _ThermoHistory = await Manager.Instance.GetHistoricalStatusGalrelia(_Device.GatewayMac, (byte)_Device.DevId, _Device.DevNum, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());

                else if (!_Device.Galrelia && _SessionService.IsLoggedToMelnonex)
                    _ThermoHistory = await Manager.Instance.GetHistoricalStatus(_Device.GatewayMac, (byte)_Device.DevId, _Device.DevNum, _SessionService.MelnonexToken);

                else
                    throw new Exception("user not logged to the correct device cloud, dmac=" + _Device.DMAC + ", galrelia=" + _Device.Galrelia);

                // The date limits come from the data only on the first load. Later calls only
                // redraw for _FromDate and _ToDate.
                if (!_OnResuming)
                {
                    Dictionary<e_ControlId, uint> minTimestamps = _ThermoHistory.ToMinTimestamp(_Device.DevId, _Device.DevNum);
                    Dictionary<e_ControlId, uint> maxTimestamps = _ThermoHistory.ToMaxTimestamp(_Device.DevId, _Device.DevNum);
                    // The minimum and maximum are taken across every control id's timestamps, so
                    // the limits cover all recorded data.
                    if (minTimestamps.Count == 0 || maxTimestamps.Count == 0) throw new Exception("empty data");
                    // Timestamps are SNTP values shifted by the gateway's timezone offset, so the
                    // limits are in the gateway's local time.
                    DateTime minDate = MITEVEX.Utility.Core.Utility.DateTimeFromSNTP(minTimestamps.Values.Min(), _Device.GatewayTimezoneOffset);
                    DateTime maxDate = MITEVEX.Utility.Core.Utility.DateTimeFromSNTP(maxTimestamps.Values.Max(), _Device.GatewayTimezoneOffset);
                    // forceMMDD writes month before day, which matches how the invariant culture
                    // reads these strings back with DateTime.Parse.
                    FromMinDate = minDate.ToDateString(LanguageManager.Instance.Culture.Name, forceMMDD: true);
                    FromMaxDate = maxDate.ToDateString(LanguageManager.Instance.Culture.Name, forceMMDD: true);
                    ToMinDate = FromMinDate;
                    ToMaxDate = FromMaxDate;
                    // Both selected dates start at the newest day, so the first chart shows a
                    // single day.
                    _FromDate = ToMaxDate;
                    _ToDate = ToMaxDate;
                    _OnResuming = true;
                }

                // One day is added to the end so the last chosen day is fully included. With from
                // and to both set to day D, the range is D 00:00 to D+1 00:00.
                DrawChart(DateTime.Parse(_FromDate, System.Globalization.CultureInfo.InvariantCulture), DateTime.Parse(_ToDate, System.Globalization.CultureInfo.InvariantCulture).AddDays(1));
                ProgressIsRunning = false;
            }
            catch (SessionException sex)
            {
                FUNC_E("session error", sex);
                await RaiseDefaultDates();
                DrawEmptyChart(DateTime.Today, DateTime.Today.AddDays(1));
                ProgressIsRunning = false;
                await LogoutToRefreshSession();
            }
            catch (ApiException ex)
            {
                FUNC_E("API status history error", ex);
                await RaiseDefaultDates();
                DrawEmptyChart(DateTime.Today, DateTime.Today.AddDays(1));
                ProgressIsRunning = false;
                await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228], LanguageManager.Instance[4135], LanguageManager.Instance[4217], false));
            }
            catch (Exception ex)
            {
                FUNC_E("appeared error", ex);
                await RaiseDefaultDates();
                DrawEmptyChart(DateTime.Today, DateTime.Today.AddDays(1));
                ProgressIsRunning = false;
            }
        }

        /// <summary>
        /// Picker display format built from the device's TimeFormat setting.
        /// </summary>
        public string DatePickerFormat => TimeUtility.DateFormatToString(_Device.TimeFormat);
        public string FromMinDate
        {
            get { return _FromMinDate; }
            set { SetProperty(ref _FromMinDate, value); }
        }
        public string FromMaxDate
        {
            get { return _FromMaxDate; }
            set { SetProperty(ref _FromMaxDate, value); }
        }
        public string FromDate
        {
            get { return _FromDate; }
            set
            {
                try
                {
                    // Redraws only when the value really changes and is not empty. If parsing
                    // fails, the new string is still stored but the chart stays unchanged.
                    if ((SetProperty(ref _FromDate, value)) && !string.IsNullOrEmpty(value))
                    {
                        FUNC_W("from date=" + value);
                        DateTime fromDate = DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                        // If to is unset or earlier than the new from date, to is moved onto from.
                        // For example, with to on day 5, picking from as day 7 sets to to day 7
                        // and the chart shows day 7 alone.
                        if (string.IsNullOrEmpty(_ToDate) || (fromDate - DateTime.Parse(_ToDate, System.Globalization.CultureInfo.InvariantCulture)).TotalDays > 0)
                        {
                            _ToDate = value;
                            RaisePropertyChanged(() => ToDate);
                        }
                        DrawChart(fromDate, DateTime.Parse(_ToDate, System.Globalization.CultureInfo.InvariantCulture).AddDays(1));
                    }
                }
                catch (Exception ex)
                {
                    FUNC_E("set from date error", ex);
                }
            }
        }
        public string ToMinDate
        {
            get { return _ToMinDate; }
            set { SetProperty(ref _ToMinDate, value); }
        }
        public string ToMaxDate
        {
            get { return _ToMaxDate; }
            set { SetProperty(ref _ToMaxDate, value); }
        }
        public string ToDate
        {
            get { return _ToDate; }
            set
            {
                try
                {
                    // Mirrors FromDate: an empty value or an unchanged value does nothing.
                    if ((SetProperty(ref _ToDate, value)) && !string.IsNullOrEmpty(value))
                    {
                        FUNC_W("to date=" + value);
                        DateTime toDate = DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                        // If from is unset or later than the new to date, from is moved onto to,
                        // so the range never runs backwards.
                        if (string.IsNullOrEmpty(_FromDate) || (DateTime.Parse(_FromDate, System.Globalization.CultureInfo.InvariantCulture) - toDate).TotalDays > 0)
                        {
                            _FromDate = value;
                            RaisePropertyChanged(() => FromDate);
                        }
                        DrawChart(DateTime.Parse(_FromDate, System.Globalization.CultureInfo.InvariantCulture), toDate.AddDays(1));
                    }
                }
                catch (Exception ex)
                {
                    FUNC_E("set to date error", ex);
                }
            }
        }
        public List<ChartSerieItem> Temperatures => _Temperatures;
        public List<ChartSerieItem> Setpoints => _Setpoints;
        public List<ChartSerieItem> DayBackground => _DayBackground;
        public List<ChartSerieItem> DisconnectDarkness => _DisconnectDarkness;
        public List<ChartPieItem> FlagsToBoilerTimePerc => _BoilerTimePerc;
        public List<ChartColumnItem> FlagsToBoilerUsePerc => _BoilerUsePerc;
        /// <summary>
        /// Time format string built from the device's TimeFormat by TimeFormatToString.
        /// </summary>
        public string DateFormat => TimeUtility.TimeFormatToString(_Device.TimeFormat);
        /// <summary>
        /// Turns the integer axis bound into the device's temperature unit as a double for the
        /// chart control.
        /// </summary>
        public double YMinValue => IotUtility.TempCelsiusToPref(_YMinValue, _Device.TemperatureUnit).ValueToDouble();
        public double YMaxValue => IotUtility.TempCelsiusToPref(_YMaxValue, _Device.TemperatureUnit).ValueToDouble();
        public string XMinDate
        {
            get { return _XMinDate; }
            set { SetProperty(ref _XMinDate, value); }
        }
        public string XMaxDate
        {
            get { return _XMaxDate; }
            set { SetProperty(ref _XMaxDate, value); }
        }
        public int ChartXInterval
        {
            get { return _ChartXInterval; }
            set { SetProperty(ref _ChartXInterval, value); }
        }
        /// <summary>
        /// The pie list is read as exactly three entries in this order: on, off, disconnected. Any
        /// other count gives empty strings here and in the next two properties.
        /// </summary>
        public string HistoryBoilerOnPeriod => ((_BoilerTimePerc != null) && (_BoilerTimePerc.Count == 3)) ? _BoilerTimePerc[0].SpanToString : "";
        public string HistoryBoilerOffPeriod => ((_BoilerTimePerc != null) && (_BoilerTimePerc.Count == 3)) ? _BoilerTimePerc[1].SpanToString : "";
        public string HistoryThermoDisPeriod => ((_BoilerTimePerc != null) && (_BoilerTimePerc.Count == 3)) ? _BoilerTimePerc[2].SpanToString : "";
        /// <summary>
        /// Shown only when the disconnected entry has a positive span.
        /// </summary>
        public bool HistoryThermoDisVisibled => ((_BoilerTimePerc != null) && (_BoilerTimePerc.Count == 3)) && _BoilerTimePerc[2].SpanToValue > 0.0;
        /// <summary>
        /// The text pair used for these labels is picked by SummerModeIsOn.
        /// </summary>
        public string BoilerCoolerOn => _Device.SummerModeIsOn ? LanguageManager.Instance[4199] : LanguageManager.Instance[4235];
        public string BoilerCoolerOff => _Device.SummerModeIsOn ? LanguageManager.Instance[4200] : LanguageManager.Instance[4236];

        /// <summary>
        /// Each series is read from the cached history for this device, using a control id chosen
        /// per DevId. The boiler history is built with the setpoints, and both the pie and column
        /// lists derive from it. The history must already be loaded; a null history throws and
        /// falls through to the empty chart.
        /// </summary>
        private void DrawChart(DateTime minDate, DateTime maxDate)
        {
            try
            {
                _Temperatures = _ThermoHistory.ToOrderedValues(_Device.DevId, _Device.DevNum, IotUtility.GetChartTemperatureControlId(_Device.DevId)).ValuesToChartTempList(minDate, maxDate, _Device);
                _Setpoints = _ThermoHistory.ToOrderedValues(_Device.DevId, _Device.DevNum, IotUtility.GetChartSetpointControlId(_Device.DevId)).ValuesToChartSetpointList(minDate, maxDate, _Device);
                _BoilerHistory = _ThermoHistory.ToOrderedValues(_Device.DevId, _Device.DevNum, IotUtility.GetChartFlagControlId(_Device.DevId)).BuildBoilerHistory(_Setpoints, minDate, maxDate, _Device);
                _BoilerTimePerc = _BoilerHistory.ValuesToChartPieList(minDate, maxDate);
                _BoilerUsePerc = _BoilerHistory.ValuesToChartPercList(minDate, maxDate, _Device);

                _YMinValue = Constants.CHART_TEMP_MIN;
                // Math.Min against the default means the axis is never narrower than the default
                // range, however flat the data is.
                if (Temperatures != null && Temperatures.Count > 0) _YMinValue = Math.Min(_YMinValue, Temperatures.OrderBy(x => x.Value).First().Value);
                // Setpoints equal to the off marker are skipped so they do not drag the axis down.
                // If every setpoint is the off marker, the setpoints do not affect the axis.
                var setpointsOn = Setpoints?.Where(x => x.ValueToMeasure != Constants.THERMO_CHART_OFF_TEMP).OrderBy(x => x.ValueToMeasure).ToList();
                if (setpointsOn?.Count > 0) _YMinValue = Math.Min(_YMinValue, setpointsOn.First().Value);
                // Rounds down to a multiple of 20, going one extra step lower when the value is
                // above 100. Integer division does the rounding. For example, 150 gives 150/10=15,
                // 15/2=7, 7-1=6, then 6*20=120; 87 gives 8/2=4, delta 0, so 80.
                int minYDelta = _YMinValue <= 100 ? 0 : 1;
                _YMinValue = Convert.ToInt16(((_YMinValue / 10 / 2) - minYDelta) * 10 * 2);

                _YMaxValue = Constants.CHART_TEMP_MAX;
                if (Temperatures != null && Temperatures.Count > 0) _YMaxValue = Math.Max(_YMaxValue, Temperatures.OrderBy(x => x.Value).Last().Value);
                if (setpointsOn?.Count > 0) _YMaxValue = Math.Max(_YMaxValue, setpointsOn.Last().Value);
                // Rounds up to a multiple of 20 with one extra step when below 400. For example,
                // 385 gives 38/2=19, 19+1=20, then 20*20=400.
                int maxYDelta = _YMaxValue >= 400 ? 0 : 1;
                _YMaxValue = Convert.ToInt16(((_YMaxValue / 10 / 2) + maxYDelta) * 10 * 2);

                // Adds one point per day starting at minDate, alternating between the lower and
                // upper bound so alternate days can be shaded. A one-day range has Days=1 and
                // gives two points, at i=0 and i=1.
                _DayBackground = new List<ChartSerieItem>();
                TimeSpan tsDelta = maxDate - minDate;
                for (int i = 0; i <= tsDelta.Days; i++)
                {
                    if (i % 2 == 0)
                        _DayBackground.Add(new ChartSerieItem(MITEVEX.Utility.Core.Utility.DateTimeToSNTP(minDate.AddDays(i)), 0, _YMinValue, _Device.TemperatureUnit));
                    else
                        _DayBackground.Add(new ChartSerieItem(MITEVEX.Utility.Core.Utility.DateTimeToSNTP(minDate.AddDays(i)), 0, _YMaxValue, _Device.TemperatureUnit));
                }

                // Adds one point per setpoint: at the upper bound where the setpoint equals the
                // disconnect marker, otherwise at the lower bound. This forms a band that rises
                // over disconnected periods.
                _DisconnectDarkness = new List<ChartSerieItem>();
                for (int i = 0; i < _Setpoints.Count; i++)
                {
                    if (_Setpoints[i].Value == Constants.THERMO_CHART_DIS_TEMP)
                        _DisconnectDarkness.Add(new ChartSerieItem(_Setpoints[i].Timestamp, _Device.GatewayTimezoneOffset, _YMaxValue, _Device.TemperatureUnit));
                    else
                        _DisconnectDarkness.Add(new ChartSerieItem(_Setpoints[i].Timestamp, _Device.GatewayTimezoneOffset, _YMinValue, _Device.TemperatureUnit));
                }

                // Year, month and day are written comma separated for the chart's x-axis limits.
                XMinDate = string.Format("{0:yyyy,MM,dd}", minDate);
                XMaxDate = string.Format("{0:yyyy,MM,dd}", maxDate);
                // The label interval depends on the span in days: more than 4 gives 24, 3 or 4
                // gives 12, 2 gives 6, and 1 or less gives 3. The usual one-day view therefore
                // gets 3.
                ChartXInterval = tsDelta.Days > 4 ? 24 : (tsDelta.Days > 2 ? 12 : (tsDelta.Days > 1 ? 6 : 3));
                // Runs only after every field is rebuilt, so bindings never read a half-updated
                // mix of old and new series.
                RaiseProperties();
            }
            catch (Exception ex)
            {
                FUNC_E("drawing chart error", ex);
                // Any failure while building leaves the axes and summaries in a consistent empty
                // state for the same range.
                DrawEmptyChart(minDate, maxDate);
            }
        }
        /// <summary>
        /// Uses the same x-axis and interval logic as DrawChart, but with the default y bounds and
        /// empty series.
        /// </summary>
        private void DrawEmptyChart(DateTime minDate, DateTime maxDate)
        {
            try
            {
                XMinDate = string.Format("{0:yyyy,MM,dd}", minDate);
                XMaxDate = string.Format("{0:yyyy,MM,dd}", maxDate);
                TimeSpan tsDelta = maxDate - minDate;
                ChartXInterval = tsDelta.Days > 4 ? 24 : (tsDelta.Days > 2 ? 12 : (tsDelta.Days > 1 ? 6 : 3));

                _YMinValue = Constants.CHART_TEMP_MIN;
                _YMaxValue = Constants.CHART_TEMP_MAX;
                _DayBackground = new List<ChartSerieItem>();
                _Temperatures = new List<ChartSerieItem>();
                _Setpoints = new List<ChartSerieItem>();
                _DisconnectDarkness = new List<ChartSerieItem>();
                // Keeps the three-entry on/off/disconnected shape that the summary properties
                // expect. The whole span is counted as disconnected, so HistoryThermoDisVisibled
                // is true whenever the range is positive.
                _BoilerTimePerc = new List<ChartPieItem>() { new ChartPieItem() { Span = new TimeSpan(0) }, new ChartPieItem() { Span = new TimeSpan(0) }, new ChartPieItem() { Span = maxDate - minDate } };
                // Null values are passed to the same column builder used for real data, so the
                // column chart keeps its layout.
                _BoilerUsePerc = IotUtility.ValuesToChartPercList(null, minDate, maxDate, _Device);

                RaiseProperties();
            }
            catch (Exception ex)
            {
                FUNC_E("drawing empty chart error", ex);
            }
        }
        private async Task RaiseDefaultDates()
        {
            try
            {
                // Writes the backing fields directly so the setters do not redraw from a history
                // that may be missing. Bindings are then notified by hand. Errors are ignored.
                _FromDate = _ToDate = DateTime.Today.ToDateString(LanguageManager.Instance.Culture.Name, forceMMDD: true);
                await RaisePropertyChanged(() => FromDate);
                await RaisePropertyChanged(() => ToDate);
            }
            catch
            {

            }
        }
        /// <summary>
        /// XMinDate, XMaxDate and ChartXInterval notify through their own setters, so they are not
        /// raised here.
        /// </summary>
        private void RaiseProperties()
        {
            try
            {
                RaisePropertyChanged(() => YMinValue);
                RaisePropertyChanged(() => YMaxValue);
                RaisePropertyChanged(() => DayBackground);
                RaisePropertyChanged(() => Temperatures);
                RaisePropertyChanged(() => Setpoints);
                RaisePropertyChanged(() => DisconnectDarkness);
                RaisePropertyChanged(() => FlagsToBoilerTimePerc);
                RaisePropertyChanged(() => FlagsToBoilerUsePerc);
                RaisePropertyChanged(() => HistoryBoilerOnPeriod);
                RaisePropertyChanged(() => HistoryBoilerOffPeriod);
                RaisePropertyChanged(() => HistoryThermoDisPeriod);
                RaisePropertyChanged(() => HistoryThermoDisVisibled);
                RaisePropertyChanged(() => BoilerCoolerOn);
                RaisePropertyChanged(() => BoilerCoolerOff);
            }
            catch (Exception ex)
            {
                FUNC_E("generic", ex);
            }
        }

        /// <summary>
        /// Log helpers prefix each message with the calling member's name, filled in by
        /// CallerMemberName.
        /// </summary>
        private void FUNC_W(string message, [CallerMemberName] string caller = "CHART_W") => Logger.W($"{caller}: {message}");
        private void FUNC_E(string message, Exception ex = null, [CallerMemberName] string caller = "CHART_E") => Logger.E($"{caller}: {message}", ex);
    }
}
