using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

using Xamarin.Essentials;
using Xamarin.Forms;

using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;

using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;

using ApiService.Models;
using ApiService.Utility;

using ZALRAVEL.Interfaces;
using ZALRAVEL.Services;
using ZALRAVEL.Functions;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.DataModels;
using ZALRAVEL.Models;
using ZALRAVEL.Resources;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace ZALRAVEL.ViewModels
{
  public class DeviceScheduleWeekViewModel : BaseContentViewModel<DeviceIot>
  {
    private DeviceIot _Device;
    private ProgWeek _ProgWeekVolatile;
    private ProgDay _SelectedDay;
    private readonly ObservableCollection<ProgDay> _SensorOrderedWeekSchedule;

    private short _TempSetpoint;
    private e_TempUnit _TempUnit;
    private bool _EditingEconomySetpoint, _EditingSetpoint, _IncreasingSetpoint;
    private int _PressId;
    private readonly Stopwatch _StartEditing;

    public DeviceScheduleWeekViewModel(IMvxLogProvider logProvider,
                                       IMvxNavigationService navigation,
                                       IMvxMessenger messenger,
                                       IPrefService prefs,
                                       IUIDialog uiDialog)
      : base(logProvider, navigation, messenger, prefs, uiDialog, "TSCHED")
    {
      _SensorOrderedWeekSchedule = new ObservableCollection<ProgDay>();
      _EditingSetpoint = false;
      _StartEditing = new Stopwatch();
      _StartEditing.Stop();
    }

    public override void Prepare(DeviceIot device)
    {
      try
      {
        _Device = device;
        NavigationBarSecondaryText = _Device.Name;
        if (DeviceIsThermostatProg)
        {
          ThermostatProgItem.WeeklyProgVolatile = ProgWeek.DeviceProgWeekBuilder(ThermostatProgItem);
          _ProgWeekVolatile = ThermostatProgItem.WeeklyProgVolatile;
        }
        else if (DeviceIsSwitchProg)
        {
          SwitchProgItem.WeeklyProgVolatile = ProgWeek.DeviceProgWeekBuilder(SwitchProgItem);
          _ProgWeekVolatile = SwitchProgItem.WeeklyProgVolatile;
        }
      }
      catch (Exception excep)
      {
        SCHEDULE_E("prepare device error", excep);
      }
    }

    public override void ViewAppearing()
    {
      try
      {
        base.ViewAppearing();
        this.SubscribeOnMainThread<MessageDeviceChanged>(DeviceChanged, ToString(), false);
        IotUtility.ScheduleToOrderedWeek(_ProgWeekVolatile.WeekSchedule, _SensorOrderedWeekSchedule, _Device.WeekFirstDay);
        if (!IotUtility.DeviceIsNotConnected(_Device.Phase) && _Prefs.Get<Prefs.APP_TUTORIAL_SCHEDULE>(true))
          ShowTutorialPopup(this);
      }
      catch (Exception excep)
      {
        SCHEDULE_E("appearing error", excep);
      }
    }

    public override void ViewDisappearing()
    {
      try
      {
        base.ViewDisappearing();
        _EditingSetpoint = false;
        _StartEditing.Stop();
      }
      catch (Exception excep)
      {
        SCHEDULE_E("disappearing error", excep);
      }
    }

    protected override void SessionChanged(SessionStageChanged msg)
    {
      try
      {
        base.SessionChanged(msg);
        ProgressIsRunning = SessionPaused || IotUtility.DeviceIsPaused(_Device.Phase);
        if (IotUtility.DeviceIsDisconnected(_Device.Phase))
          SessionPausedMsg = LanguageManager.Instance[Lang_enUS.Alert_Unreachable_Message];
      }
      catch (Exception excep)
      {
        SCHEDULE_E("session changed", excep);
      }
    }

    public SwitchProgGS001M SwitchProgItem
    {
      get { return _Device as SwitchProgGS001M; }
    }

    public ThermostatProg ThermostatProgItem
    {
      get { return _Device as ThermostatProg; }
    }

    public bool DeviceIsSwitchProg
    {
      get { return _Device is SwitchProgGS001M; }
    }

    public bool DeviceIsThermostatProg
    {
      get { return _Device is ThermostatProg; }
    }

    public ObservableCollection<ProgDay> SensorOrderedWeekSchedule
    {
      get { return _SensorOrderedWeekSchedule; }
    }

    public string Timer00
    {
      get { return TimeUtility.HourToString(0, _Device.TimeFormat); }
    }

    public string Timer03
    {
      get { return TimeUtility.TimeHourFormat24h(_Device.TimeFormat) ? TimeUtility.HourToString(3, _Device.TimeFormat) : ""; }
    }

    public string Timer06
    {
      get { return TimeUtility.HourToString(6, _Device.TimeFormat); }
    }

    public string Timer09
    {
      get { return TimeUtility.TimeHourFormat24h(_Device.TimeFormat) ? TimeUtility.HourToString(9, _Device.TimeFormat) : ""; }
    }

    public string Timer12
    {
      get { return TimeUtility.HourToString(12, _Device.TimeFormat); }
    }

    public string Timer15
    {
      get { return TimeUtility.TimeHourFormat24h(_Device.TimeFormat) ? TimeUtility.HourToString(15, _Device.TimeFormat) : ""; }
    }

    public string Timer18
    {
      get { return TimeUtility.HourToString(18, _Device.TimeFormat); }
    }

    public string Timer21
    {
      get { return TimeUtility.TimeHourFormat24h(_Device.TimeFormat) ? TimeUtility.HourToString(21, _Device.TimeFormat) : ""; }
    }

    public string Timer24
    {
      get { return TimeUtility.HourToString(0, _Device.TimeFormat); }
    }

    public ProgDay SelectedDay
    {
      get { return _SelectedDay; }
      set
      {
        if (SetProperty(ref _SelectedDay, value, nameof(SelectedDay)))
          if (_SelectedDay != null)
          {
            try
            {
              _ProgWeekVolatile.SchedulingDay = _SelectedDay.Day;
              _NavigationService.Navigate<DeviceScheduleDayViewModel, DeviceIot>(_Device);
            }
            catch (Exception excep)
            {
              SCHEDULE_E("day selection error", excep);
            }
            finally
            {
              _SelectedDay = null;
              RaisePropertyChanged(() => SelectedDay);
            }
          }
      }
    }

    public string LeftButtonTitle
    {
      get
      {
#if !USE_MODE_ONLY
        if (DeviceIsThermostatProg)
          return LanguageManager.Instance[Lang_enUS.Thermostat_Economy];
#endif
        return null;
      }
    }

    public string RightButtonTitle
    {
      get
      {
#if !USE_MODE_ONLY
        if (DeviceIsThermostatProg)
          return LanguageManager.Instance[Lang_enUS.Thermostat_Comfort];
#endif
        return null;
      }
    }

    public string LeftButtonDetail
    {
      get
      {
#if !USE_MODE_ONLY
        if (DeviceIsThermostatProg)
          return IotUtility.ValuePrefToString(_ProgWeekVolatile.EconomySetpointVolatile, ThermostatProgItem.TemperatureUnit);
#endif
        return null;
      }
    }

    public string RightButtonDetail
    {
      get
      {
#if !USE_MODE_ONLY
        if (DeviceIsThermostatProg)
          return IotUtility.ValuePrefToString(_ProgWeekVolatile.ComfortSetpointVolatile, ThermostatProgItem.TemperatureUnit);
#endif
        return null;
      }
    }

    public Color LeftButtonDetailColor
    {
      get
      {
#if !USE_MODE_ONLY
        if (DeviceIsThermostatProg)
          return AppDictionary.TryGetResource<Color>("ThermoStateEconomy");
#endif
        return Color.Transparent;
      }
    }

    public Color RightButtonDetailColor
    {
      get
      {
#if !USE_MODE_ONLY
        if (DeviceIsThermostatProg)
          return AppDictionary.TryGetResource<Color>("ThermoStateComfort");
#endif
        return Color.Transparent;
      }
    }

    public string LeftButtonIcon
    {
      get
      {
#if !USE_MODE_ONLY
        if (DeviceIsThermostatProg)
          return "economy_icon_white";
#endif
        return null;
      }
    }

    public string RightButtonIcon
    {
      get
      {
#if !USE_MODE_ONLY
        if (DeviceIsThermostatProg)
          return "comfort_icon_white";
#endif
        return null;
      }
    }

    /// <summary>
    /// Draws the page header's oval in the main colour: centred on the top edge, 0.6 × width wide on each side.
    /// </summary>
    public void PaintEllipse(SKPaintSurfaceEventArgs args, out double radiusInPixels)
    {
      SKImageInfo info = args.Info;
      SKCanvas canvas = args.Surface.Canvas;
      canvas.Clear();
      radiusInPixels = info.Width * 0.6;
      using (var ellipsePaint = new SKPaint { Style = SKPaintStyle.Fill, Color = AppDictionary.TryGetResource<Color>("AppMain100Color").ToSKColor(), IsAntialias = true })
        canvas.DrawOval(info.Width / 2, 0, (float)radiusInPixels, info.Height, ellipsePaint);
    }

    public Color PopupTitleBackground
    {
      get { return _EditingEconomySetpoint ? IotUtility.GetModeColor(_Device.DevId, 1) : IotUtility.GetModeColor(_Device.DevId, 3); }
    }

    public string PopupTitle
    {
      get { return _EditingEconomySetpoint ? LanguageManager.Instance[Lang_enUS.Schedule_EconomyButton] :
                   LanguageManager.Instance[Lang_enUS.Schedule_ComfortButton]; }
    }

    public string SetpointIntegerValue
    {
      get { return IotUtility.ValueIntegerPrefToString(_TempSetpoint, _TempUnit).PadLeft(2); }
    }

    public string SetpointDecimalValue
    {
      get { return IotUtility.ValueDecimalPrefToString(_TempSetpoint, _TempUnit); }
    }

    public string ValueMeasureUnit
    {
      get { return ThermostatProgItem.ValueMeasureUnit; }
    }

    public ICommand SetEconomySetpointCommand
    {
      get { return new Command(SetEconomySetpoint); }
    }

    public ICommand SetComfortSetpointCommand
    {
      get { return new Command(SetComfortSetpoint); }
    }

    public ICommand PressedUpArrowCommand
    {
      get { return new Command(PressedUpArrow); }
    }

    public ICommand ReleasedUpArrowCommand
    {
      get { return new Command(ReleasedUpArrow); }
    }

    public ICommand PressedDownArrowCommand
    {
      get { return new Command(PressedDownArrow); }
    }

    public ICommand ReleasedDownArrowCommand
    {
      get { return new Command(ReleasedDownArrow); }
    }

    public ICommand ConfirmSetpointCommand
    {
      get { return new Command(ConfirmSetpoint); }
    }

    private void DeviceChanged(MessageDeviceChanged msg)
    {
      try
      {
        if (msg.GatewayEvent == e_GatewayEvent.PhaseChanged)
        {
          ProgressIsRunning = SessionPaused || IotUtility.DeviceIsPaused(_Device.Phase);
          if (IotUtility.DeviceIsDisconnected(_Device.Phase))
            SessionPausedMsg = LanguageManager.Instance[Lang_enUS.Alert_Unreachable_Message];
        }
      }
      catch (Exception excep)
      {
        SCHEDULE_E("gateway changed", excep);
      }
    }

    private void SetEconomySetpoint()
    {
      try
      {
        if (DeviceIsThermostatProg)
        {
          _EditingEconomySetpoint = true;
          _TempSetpoint = _ProgWeekVolatile.EconomySetpointVolatile;
          _TempUnit = ThermostatProgItem.TemperatureUnit;
          OpenTemplatePopup("SetSetpointPopup");
        }
      }
      catch (Exception excep)
      {
        SCHEDULE_E("open economy popup error", excep);
      }
    }

    private void SetComfortSetpoint()
    {
      try
      {
        if (DeviceIsThermostatProg)
        {
          _EditingEconomySetpoint = false;
          _TempSetpoint = _ProgWeekVolatile.ComfortSetpointVolatile;
          _TempUnit = ThermostatProgItem.TemperatureUnit;
          OpenTemplatePopup("SetSetpointPopup");
        }
      }
      catch (Exception excep)
      {
        SCHEDULE_E("open comfort popup error", excep);
      }
    }

    private void PressedUpArrow()
    {
      try
      {
        if (!_EditingSetpoint)
        {
          _EditingSetpoint = true;
          _IncreasingSetpoint = true;
          _StartEditing.Restart();
          var pressId = ++_PressId;
          Task.Run(() => PressionLengthCounter(pressId)).ConfigureAwait(false);
        }
      }
      catch (Exception excep)
      {
        SCHEDULE_E("start raise error", excep);
      }
    }

    private void ReleasedUpArrow()
    {
      try
      {
        _EditingSetpoint = false;
        _StartEditing.Stop();
      }
      catch (Exception excep)
      {
        SCHEDULE_E("end raise error", excep);
      }
    }

    private void PressedDownArrow()
    {
      try
      {
        if (!_EditingSetpoint)
        {
          _EditingSetpoint = true;
          _IncreasingSetpoint = false;
          _StartEditing.Restart();
          var pressId = ++_PressId;
          Task.Run(() => PressionLengthCounter(pressId)).ConfigureAwait(false);
        }
      }
      catch (Exception excep)
      {
        SCHEDULE_E("start decrease error", excep);
      }
    }

    private void ReleasedDownArrow()
    {
      try
      {
        _EditingSetpoint = false;
        _StartEditing.Stop();
      }
      catch (Exception excep)
      {
        SCHEDULE_E("end decrease error", excep);
      }
    }

    private void PressionLengthCounter(int pressId)
    {
      try
      {
        while (_EditingSetpoint && pressId == _PressId)
        {
          try
          {
            bool update = false;
            bool fastmode = _StartEditing.IsRunning ? _StartEditing.ElapsedMilliseconds > TimeUtility.START_FAST_MODE : false;
            if (_IncreasingSetpoint)
            {
              if (fastmode && ((_TempSetpoint + 10) <= 400))
              {
                _TempSetpoint = (short)(_TempSetpoint + 10);
                update = true;
              }
              else if ((_TempSetpoint + 1) <= 400)
              {
                _TempSetpoint++;
                update = true;
              }
            }
            else
            {
              if (fastmode && ((_TempSetpoint - 10) >= 50))
              {
                _TempSetpoint = (short)(_TempSetpoint - 10);
                update = true;
              }
              else if ((_TempSetpoint - 1) >= 50)
              {
                _TempSetpoint--;
                update = true;
              }
            }
            if (update)
            {
              _TempUnit = ThermostatProgItem.TemperatureUnit;
              RaisePropertyChanged(() => SetpointIntegerValue);
              RaisePropertyChanged(() => SetpointDecimalValue);
            }
            Thread.Sleep(250);
          }
          catch (Exception excep)
          {
            SCHEDULE_E("counter error", excep);
          }
        }
      }
      catch (Exception excep)
      {
        SCHEDULE_E("pression counter error", excep);
      }
    }

    private void ConfirmSetpoint()
    {
      try
      {
        CloseTemplatePopup();
        if (_EditingEconomySetpoint)
        {
          if (_ProgWeekVolatile.EconomySetpointVolatile != _TempSetpoint)
          {
            _ProgWeekVolatile.EconomySetpointVolatile = _TempSetpoint;
            RaisePropertyChanged(() => LeftButtonDetail);
          }
        }
        else
        {
          if (_ProgWeekVolatile.ComfortSetpointVolatile != _TempSetpoint)
          {
            _ProgWeekVolatile.ComfortSetpointVolatile = _TempSetpoint;
            RaisePropertyChanged(() => RightButtonDetail);
          }
        }
      }
      catch { }
    }

    private void SCHEDULE_W(string message, [CallerMemberName] string caller = "SCHEDULE_W")
    {
      Logger.W(caller + ": " + message, "SCHEDULE_W");
    }

    private void SCHEDULE_E(string message, Exception ex = null, [CallerMemberName] string caller = "SCHEDULE_E")
    {
      Logger.E(caller + ": " + message, ex, "SCHEDULE_E");
    }
  }
}
