/*
 * Backs the screen that shows and edits one day of a programmable device's weekly schedule, where
 * the device is either a thermostat program or a switch program. Prepare must run first, because
 * it stores the device, builds the hour and minute picker columns and picks the week program that
 * every later property and edit reads. The add, edit and delete popups share the start and end
 * slot fields. The end field is an exclusive picker position in which 0 means end of day, and it
 * becomes an inclusive last slot when written. The copy popup writes the current day's schedule
 * onto chosen weekdays of this device or of another device with the same DevId, and it queues a
 * gateway command only when the target is another device.
 */
using ApiService.Utility;
using ZALRAVEL.DataModels;
using ZALRAVEL.Functions;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using ZALRAVEL.Services;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MITEVEX.Lang.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using MITEVEX.Utility.Core;
using System.Runtime.CompilerServices;
using ZALRAVEL.Resources;

namespace ZALRAVEL.ViewModels
{
    /// <summary>
    /// Holds the device passed to Prepare and a working copy of its week program; slot edits change
    /// that working copy in place.
    /// </summary>
    public class DeviceScheduleDayViewModel : BaseContentViewModel<DeviceIot>
    {
        /// <summary>
        /// Set only in Prepare; almost every property and handler dereferences it, so nothing works
        /// before Prepare has run.
        /// </summary>
        private DeviceIot _Device;

        /// <summary>
        /// Taken from the device's WeeklyProgVolatile in Prepare; the popups edit the currently
        /// scheduled day of this object directly.
        /// </summary>
        private ProgWeek _ProgWeekVolatile = null;

        /// <summary>
        /// Bound list selection; reset to null on appearing and when the edit popup opens, so
        /// tapping the same slot again counts as a change.
        /// </summary>
        private ProgSlotAbstract _SlotSelected = null;
        /// <summary>
        /// Copy of the selected slot's program and range, made when the edit popup opens;
        /// EditTimeSlot clears that old range before writing the new one.
        /// </summary>
        private ProgSlotAbstract _SlotSelectedVolatile = null;

        /// <summary>
        /// Picker values, expected to be ObservableCollection&lt;object&gt; instances from
        /// GetTimePickerFromSlot; any other value disables confirmation.
        /// </summary>
        private object _StartTime;
        private object _EndTime;

        /// <summary>
        /// Start is an inclusive slot index. End is the picker's exclusive position, where 0 stands
        /// for the end of the day.
        /// </summary>
        private int _StartSlotIndex = 0;
        private int _EndSlotIndex = 0;

        /// <summary>
        /// Filled by PrimaryCommand with every device across all gateways whose DevId equals this
        /// device's DevId.
        /// </summary>
        private List<DeviceIot> _DevicesList;
        private DeviceIot _DeviceSelected = null;
        /// <summary>
        /// Maps each translated weekday name to its checked state. StrDayN and SelectedDayN read it
        /// by position with ElementAt, so they depend on the order PrimaryCommand adds entries in
        /// and throw if fewer than seven exist.
        /// </summary>
        private Dictionary<string, bool> _DaysListSelected;

        //Time picker collection
        private ObservableCollection<object> _Times;
        /// <summary>
        /// Hour column of the picker: 25 entries, 0 through 24, formatted with the device's hour
        /// format.
        /// </summary>
        private ObservableCollection<string> _Hours;
        /// <summary>
        /// Minute column of the picker: 0, 15, 30 and 45.
        /// </summary>
        private ObservableCollection<string> _Minutes;

        private e_TimeHourFormat _DeviceTimeFormat;

        //Popup add/edit time slot
        private bool _LeftButtonSelected;
        /// <summary>
        /// Left and right are kept mutually exclusive by their setters; left maps to economy and
        /// right to comfort on thermostats.
        /// </summary>
        private bool _RightButtonSelected;
        /// <summary>
        /// Switch devices only: true means the slot being added or edited turns the output on.
        /// </summary>
        private bool _SwitchButtonIsOn;

        private bool _ConfirmTimeSlotEnabled = false;
        private bool _ConfirmCopyEnabled = false;

        /// <summary>
        /// Sets the navigation bar's primary icon, whose command (PrimaryCommand) opens the copy
        /// popup.
        /// </summary>
        public DeviceScheduleDayViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, IPrefService prefs, IUIDialog uiDialog) : base(logProvider, navigation, messenger, prefs, uiDialog, "DSCHED")
        {
            NavigationBarPrimaryIcon = "copy_icon";

            NavigationBarSecondaryText = LanguageManager.Instance[4259];

            _DevicesList = new List<DeviceIot>();
            _DaysListSelected = new Dictionary<string, bool>();
        }

        /// <summary>
        /// Order matters. The time format has to be known before the picker columns are built, and
        /// the week program has to be chosen before SetAbstractSlotsDetail, which reads
        /// DayScheduleAbstract from it. Any exception is logged and leaves the later fields unset.
        /// </summary>
        public override void Prepare(DeviceIot device)
        {
            try
            {
                _Device = device;

                _DeviceTimeFormat = _Device.TimeFormat;

                PopulateTimeCollection(_DeviceTimeFormat);

                // Any device that is not a switch program is treated as a thermostat program.
                if (DeviceIsSwitchProg)
                    _ProgWeekVolatile = SwitchProgItem.WeeklyProgVolatile;
                else
                    _ProgWeekVolatile = ThermostatProgItem.WeeklyProgVolatile;

                // Gives every slot shown for the day its label text, such as a setpoint value or
                // an on/off string.
                SetAbstractSlotsDetail();

            }
            catch (Exception ex)
            {
                DAILY_E(@"prepare device error", ex);
            }
        }

        /// <summary>
        /// Subscribes to device change messages on the main thread, clears the list selection and
        /// may show the tutorial.
        /// </summary>
        public override void ViewAppearing()
        {
            try
            {
                base.ViewAppearing();

                this.SubscribeOnMainThread<MessageDeviceChanged>(DeviceChanged, ToString(), false);

                // Clearing the selection makes the next tap on any slot, including the last one
                // edited, pass the setter's change check and open the edit popup.
                SlotSelected = null;

                // The tutorial is shown only when the device's phase is not a not-connected phase
                // and the stored preference is true; the preference defaults to true when absent.
                if (!IotUtility.DeviceIsNotConnected(_Device.Phase))
                    if (_Prefs.Get<Prefs.APP_TUTORIAL_DAILY>(true))
                        ShowTutorialPopup(this);

            }
            catch (Exception ex)
            {
                DAILY_E(@"appearing error", ex);
            }
        }

        /// <summary>
        /// Shows the progress indicator while the session or the device is paused, and sets the
        /// disconnected message when the device phase is disconnected. DeviceChanged uses the same
        /// logic.
        /// </summary>
        protected override void SessionChanged(SessionStageChanged msg)
        {
            try
            {
                base.SessionChanged(msg);

                ProgressIsRunning = (SessionPaused || IotUtility.DeviceIsPaused(_Device.Phase)) ? true : false;
                if (IotUtility.DeviceIsDisconnected(_Device.Phase))
                    SessionPausedMsg = LanguageManager.Instance[4086];
            }
            catch (Exception ex)
            {
                DAILY_E(@"session changed", ex);
            }
        }

        /// <summary>
        /// Prepares and opens the copy popup: the candidate devices, the preselected target and the
        /// weekday checkboxes.
        /// </summary>
        protected override void PrimaryCommand()
        {
            try
            {
                _DevicesList.Clear();
                // This device is added too whenever it appears in a gateway, so it can be chosen
                // as its own copy target.
                foreach (Gateway gateway in BaseContentViewModel._SessionService.Gateways)
                    foreach (DeviceIot device in gateway.Devices)
                        if (_Device.DevId == device.DevId)
                            _DevicesList.Add(device);

                // Preselects the device with the same DMAC; if none matches, _DeviceSelected stays
                // null and the DeviceSelected getter falls back to _Device.
                DeviceSelected = _DevicesList.Where(d => d.DMAC == _Device.DMAC).FirstOrDefault();

                // Weekday names ordered from the device's first day of the week; this order
                // becomes the StrDay0..StrDay6 positions.
                List<string> orderedWeekDaysStr = TimeUtility.OrderedWeekDaysStr(_Device.WeekFirstDay);

                _DaysListSelected.Clear();
                for (int i = 0; i < orderedWeekDaysStr.Count; i++)
                {
                    // Only the day being edited starts checked. The match is by translated name
                    // string, so DayTranslation and OrderedWeekDaysStr must produce identical
                    // text.
                    bool state = (ApiTimeUtility.DayTranslation(_ProgWeekVolatile.SchedulingDay) == orderedWeekDaysStr[i]);

                    _DaysListSelected.Add(orderedWeekDaysStr[i], state);
                }

                // One day is always preselected here, so confirmation starts enabled.
                ConfirmCopyEnabled = true;

                OpenTemplatePopup("CopySchedulePopupTemplate");
            }
            catch
            {

            }
        }

        public DeviceIot DeviceItem => _Device;

        /// <summary>
        /// Null unless the device is a SwitchProgGS001M; DeviceIsSwitchProg is the same test as a
        /// flag.
        /// </summary>
        public SwitchProgGS001M SwitchProgItem => _Device as SwitchProgGS001M;

        /// <summary>
        /// Null unless the device is a ThermostatProg; LeftButtonDetail and the other thermostat
        /// readers use it only after checking DeviceIsThermostatProg.
        /// </summary>
        public ThermostatProg ThermostatProgItem => _Device as ThermostatProg;

        public bool DeviceIsSwitchProg => _Device as SwitchProgGS001M != null;

        public bool DeviceIsThermostatProg => _Device as ThermostatProg != null;

        /// <summary>
        /// Translated name of the day being edited, shown in the header and in DayCopyAdvice.
        /// </summary>
        public string ItemDayToStr => ApiTimeUtility.DayTranslation(_ProgWeekVolatile.SchedulingDay);

        /// <summary>
        /// The slot list shown for the day being edited, read live from the working week program
        /// each time.
        /// </summary>
        public ObservableCollection<ProgSlotAbstract> DayScheduleAbstract => _ProgWeekVolatile.GetDay(_ProgWeekVolatile.SchedulingDay).DayScheduleAbstract;

        /// <summary>
        /// Selecting a non-null slot snapshots it and opens the edit popup. Clearing, or
        /// reselecting the same object, does nothing beyond the change check.
        /// </summary>
        public ProgSlotAbstract SlotSelected
        {
            get
            {
                return _SlotSelected;
            }
            set
            {
                try
                {
                    if (SetProperty(ref _SlotSelected, value))
                        if (_SlotSelected != null)
                        {
                            // The snapshot keeps the slot's program and inclusive range exactly as
                            // selected, so EditTimeSlot still knows the old range after the
                            // pickers change.
                            _SlotSelectedVolatile = new ProgSlotAbstract(_Device.DevId, _SlotSelected.Program, _SlotSelected.StartSlotIndex, _SlotSelected.EndSlotIndex, _DeviceTimeFormat);

                            // EditTimeSlotPopup sets SlotSelected back to null, which re-enters
                            // this setter with null and stops at the null check.
                            EditTimeSlotPopup(_SlotSelected);
                        }

                }
                catch (Exception ex)
                {
                    DAILY_E(@"selection error", ex);
                }
            }
        }

        /// <summary>
        /// Two-column picker source: the hour collection followed by the minute collection.
        /// </summary>
        public ObservableCollection<object> TimesSource => _Times;

        /// <summary>
        /// Left and right titles appear only for thermostats; switch devices get null titles and
        /// use the icons instead.
        /// </summary>
        public string LeftButtonTitle
        {
            get { return (DeviceIsThermostatProg) ? LanguageManager.Instance[4054] : null; }
        }

        public string RightButtonTitle
        {
            get { return (DeviceIsThermostatProg) ? LanguageManager.Instance[4055] : null; }
        }

        public string LeftButtonDetail
        {
            // Shows the working economy setpoint in the thermostat's temperature unit;
            // SetAbstractSlotsDetail copies it onto economy slots.
            get { return (DeviceIsThermostatProg) ? IotUtility.ValuePrefToString(_ProgWeekVolatile.EconomySetpointVolatile, ThermostatProgItem.TemperatureUnit) : null; }
        }

        public string RightButtonDetail
        {
            // The working comfort setpoint, copied onto comfort slots by SetAbstractSlotsDetail.
            get { return (DeviceIsThermostatProg) ? IotUtility.ValuePrefToString(_ProgWeekVolatile.ComfortSetpointVolatile, ThermostatProgItem.TemperatureUnit) : null; }
        }

        public Xamarin.Forms.Color LeftButtonDetailColor
        {
            // Colour resources for economy and comfort on thermostats; white otherwise.
            get { return (DeviceIsThermostatProg) ? AppDictionary.TryGetResource<Xamarin.Forms.Color>("ThermoStateEconomy") : Xamarin.Forms.Color.White; }
        }

        public Xamarin.Forms.Color RightButtonDetailColor
        {
            get { return (DeviceIsThermostatProg) ? AppDictionary.TryGetResource<Xamarin.Forms.Color>("ThermoStateComfort") : Xamarin.Forms.Color.White; }
        }

        public string LeftButtonIcon
        {
            // Thermostats show economy and comfort icons, switches show off and on icons, and any
            // other device gets null.
            get { return (DeviceIsThermostatProg) ? "economy_icon_white" : (DeviceIsSwitchProg) ? "switch_off" : null; }
        }

        public string RightButtonIcon
        {
            get { return (DeviceIsThermostatProg) ? "comfort_icon_white" : (DeviceIsSwitchProg) ? "switch_on" : null; }
        }

        /// <summary>
        /// Choosing one side deselects the other through its backing field, which avoids
        /// re-entering the other setter. A mode is now chosen, so confirmation becomes possible.
        /// </summary>
        public bool LeftButtonSelected
        {
            get
            {
                return _LeftButtonSelected;
            }
            set
            {
                // Setting the same value again changes nothing, so repeated taps on an already
                // selected button have no effect.
                if (SetProperty(ref _LeftButtonSelected, value))
                {
                    _RightButtonSelected = !_LeftButtonSelected;

                    RaisePropertyChanged(() => RightButtonSelected);

                    ConfirmTimeSlotEnabled = true;
                }
            }
        }

        /// <summary>
        /// Mirror of LeftButtonSelected: selecting comfort clears economy and enables confirmation.
        /// </summary>
        public bool RightButtonSelected
        {
            get
            {
                return _RightButtonSelected;
            }
            set
            {
                if (SetProperty(ref _RightButtonSelected, value))
                {
                    _LeftButtonSelected = !_RightButtonSelected;

                    RaisePropertyChanged(() => LeftButtonSelected);

                    ConfirmTimeSlotEnabled = true;
                }
            }
        }

        public bool SwitchButtonIsOn
        {
            get
            {
                return _SwitchButtonIsOn;
            }
            set
            {
                SetProperty(ref _SwitchButtonIsOn, value);
            }
        }

        /// <summary>
        /// The picker supplies its selected hour and minute as a collection, which is turned into
        /// an inclusive start slot index.
        /// </summary>
        public object StartTime
        {
            get { return _StartTime; }
            set
            {
                if (SetProperty(ref _StartTime, value))
                {
                    if (_StartTime != null && _StartTime is ObservableCollection<object> pickerTime)
                    {
                        _StartSlotIndex = pickerTime.GetSlotFromTimePicker(_DeviceTimeFormat);

                        // For a switch any time is enough; a thermostat also needs economy or
                        // comfort chosen.
                        ConfirmTimeSlotEnabled = (DeviceIsSwitchProg || LeftButtonSelected || RightButtonSelected);
                    }
                    else
                        ConfirmTimeSlotEnabled = false;
                }
            }
        }

        /// <summary>
        /// Same conversion as StartTime, but the result is an exclusive end, so the slot written
        /// last is one less, or the last slot of the day when this is 0.
        /// </summary>
        public object EndTime
        {
            get { return _EndTime; }
            set
            {
                if (SetProperty(ref _EndTime, value))
                {
                    if (_EndTime != null && _EndTime is ObservableCollection<object> pickerTime)
                    {
                        _EndSlotIndex = pickerTime.GetSlotFromTimePicker(_DeviceTimeFormat);

                        ConfirmTimeSlotEnabled = (DeviceIsSwitchProg || LeftButtonSelected || RightButtonSelected);
                    }
                    else
                        ConfirmTimeSlotEnabled = false;
                }
            }
        }

        public bool ConfirmTimeSlotEnabled
        {
            get
            {
                return _ConfirmTimeSlotEnabled;
            }
            set
            {
                SetProperty(ref _ConfirmTimeSlotEnabled, value);
            }
        }

        /// <summary>
        /// Fills localized text 4069 with a device kind label (thermostat or other) and the name of
        /// the day being edited.
        /// </summary>
        public string DayCopyAdvice
        {
            get
            {
                return string.Format(LanguageManager.Instance[4069], ((DeviceIsThermostatProg) ? LanguageManager.Instance[4001] : LanguageManager.Instance[4009]), ItemDayToStr);
            }
        }

        public List<DeviceIot> DevicesList => _DevicesList;

        /// <summary>
        /// Falls back to the current device when no target is chosen, so DeviceSelectedName and
        /// ConfirmCopy always have a device to read.
        /// </summary>
        public DeviceIot DeviceSelected
        {
            get { return (_DeviceSelected == null) ? _Device : _DeviceSelected; }
            set
            {
                if (SetProperty(ref _DeviceSelected, value))
                    RaisePropertyChanged(() => DeviceSelectedName);
            }
        }
        public string DeviceSelectedName => DeviceSelected.Name;

        /// <summary>
        /// Weekday labels by position in _DaysListSelected; SelectDay compares against them to
        /// decide which SelectedDayN to notify.
        /// </summary>
        public string StrDay0 => _DaysListSelected.ElementAt(0).Key;
        public string StrDay1 => _DaysListSelected.ElementAt(1).Key;
        public string StrDay2 => _DaysListSelected.ElementAt(2).Key;
        public string StrDay3 => _DaysListSelected.ElementAt(3).Key;
        public string StrDay4 => _DaysListSelected.ElementAt(4).Key;
        public string StrDay5 => _DaysListSelected.ElementAt(5).Key;
        public string StrDay6 => _DaysListSelected.ElementAt(6).Key;

        /// <summary>
        /// Checked states by position, updated only through SelectDay.
        /// </summary>
        public bool SelectedDay0 => _DaysListSelected.ElementAt(0).Value;
        public bool SelectedDay1 => _DaysListSelected.ElementAt(1).Value;
        public bool SelectedDay2 => _DaysListSelected.ElementAt(2).Value;
        public bool SelectedDay3 => _DaysListSelected.ElementAt(3).Value;
        public bool SelectedDay4 => _DaysListSelected.ElementAt(4).Value;
        public bool SelectedDay5 => _DaysListSelected.ElementAt(5).Value;
        public bool SelectedDay6 => _DaysListSelected.ElementAt(6).Value;

        /// <summary>
        /// True while at least one weekday is checked; PrimaryCommand and SelectDay set it.
        /// </summary>
        public bool ConfirmCopyEnabled
        {
            get
            {
                return _ConfirmCopyEnabled;
            }
            set
            {
                SetProperty(ref _ConfirmCopyEnabled, value);
            }
        }

        /// <summary>
        /// Each command getter builds a new Command around its handler with no can-execute check;
        /// enabling relies on the separate Confirm...Enabled properties.
        /// </summary>
        public ICommand AddTimeSlotCommand
        {
            get
            {
                Command command = new Command(AddTimeSlotPopup);
                return command;
            }
        }

        public ICommand SetLeftButtonCommand
        {
            get
            {
                Command command = new Command(() => { LeftButtonSelected = true; });
                return command;
            }
        }

        public ICommand SetRightButtonCommand
        {
            get
            {
                Command command = new Command(() => { RightButtonSelected = true; });
                return command;
            }
        }

        public ICommand ConfirmAddTimeSlotCommand
        {
            get
            {
                Command command = new Command(AddTimeSlot);
                return command;
            }
        }

        public ICommand ConfirmEditTimeSlotCommand
        {
            get
            {
                Command command = new Command(EditTimeSlot);
                return command;
            }
        }

        public ICommand ConfirmDeleteTimeSlotCommand
        {
            get
            {
                Command command = new Command(DeleteTimeSlot);
                return command;
            }
        }

        /// <summary>
        /// The command parameter must be one of the weekday keys, as given by StrDay0..StrDay6.
        /// </summary>
        public Command<string> SelectDayCommand
        {
            get
            {
                return new Command<string>(SelectDay);
            }
        }

        public ICommand ConfirmCopyCommand
        {
            get
            {
                Command command = new Command(ConfirmCopy);
                return command;
            }
        }

        /// <summary>
        /// Deletes the slot passed as the parameter, using the slot's own range rather than the
        /// pickers.
        /// </summary>
        public Command<ProgSlotAbstract> DeleteSlotCommand
        {
            get
            {
                return new Command<ProgSlotAbstract>(DeleteSlot);
            }
        }

        /// <summary>
        /// Reacts to any phase-change message, yet reads the phase of this screen's device; other
        /// event types are ignored.
        /// </summary>
        private void DeviceChanged(MessageDeviceChanged msg)
        {
            try
            {
                if (msg.GatewayEvent == (e_GatewayEvent.PhaseChanged))
                {
                    ProgressIsRunning = (SessionPaused || IotUtility.DeviceIsPaused(_Device.Phase)) ? true : false;
                    if (IotUtility.DeviceIsDisconnected(_Device.Phase))
                        SessionPausedMsg = LanguageManager.Instance[4086];
                }
            }
            catch (Exception ex)
            {
                DAILY_E(@"device mode error", ex);
            }
        }

        /// <summary>
        /// Prepares the add popup. If an earlier end index is nonzero and the day has at least two
        /// slots, the new slot starts where that one ended; otherwise it starts at the device
        /// clock's current slot.
        /// </summary>
        private void AddTimeSlotPopup()
        {
            try
            {
                _StartSlotIndex = (_EndSlotIndex != 0 && _ProgWeekVolatile.GetDay(_ProgWeekVolatile.SchedulingDay).DayScheduleAbstract.Count >= 2)
                    ? _EndSlotIndex
                    : _Device.Now.CurrentSlot();

                // The default range is one slot long. Example: starting at the last slot
                // (TIME_SLOT_NUM - 1) gives end 0, which AddTimeSlot maps back to that same last
                // slot.
                _EndSlotIndex = (_StartSlotIndex < ApiTimeUtility.TIME_SLOT_NUM - 1)
                    ? _StartSlotIndex + 1
                    : 0;

                // Backing fields are written directly, so the StartTime and EndTime setters do not
                // recompute indices or enablement and raise no change notification.
                _StartTime = _StartSlotIndex.GetTimePickerFromSlot(_DeviceTimeFormat);
                _EndTime = _EndSlotIndex.GetTimePickerFromSlot(_DeviceTimeFormat);

                // New slots default to economy on thermostats and to on for switches, and can be
                // confirmed right away.
                _LeftButtonSelected = true;
                _RightButtonSelected = false;
                _SwitchButtonIsOn = true;
                _ConfirmTimeSlotEnabled = true;

                OpenTemplatePopup("AddSlotPopupTemplate");
            }
            catch (Exception ex)
            {
                DAILY_E(@"open add slot popup error", ex);
            }
        }

        /// <summary>
        /// Loads the selected slot into the edit popup. The slot stores an inclusive end, so the
        /// picker gets end + 1, or 0 when the slot reaches the last slot of the day.
        /// </summary>
        private void EditTimeSlotPopup(ProgSlotAbstract slot)
        {
            try
            {
                _StartSlotIndex = slot.StartSlotIndex;
                _EndSlotIndex = (slot.EndSlotIndex < ApiTimeUtility.TIME_SLOT_NUM - 1)
                    ? slot.EndSlotIndex + 1
                    : 0;

                _StartTime = _StartSlotIndex.GetTimePickerFromSlot(_DeviceTimeFormat);
                _EndTime = _EndSlotIndex.GetTimePickerFromSlot(_DeviceTimeFormat);

                // Clears the list selection so the same slot can be picked again; the setter
                // returns early on null.
                SlotSelected = null;

                if (DeviceIsThermostatProg)
                {
                    // A slot whose program is neither economy nor comfort leaves both buttons off,
                    // so confirmation starts disabled until one is chosen.
                    _LeftButtonSelected = ApiUtility.SetpointLevelIsEconomy((e_SetpointLevel)slot.Program);
                    _RightButtonSelected = ApiUtility.SetpointLevelIsComfort((e_SetpointLevel)slot.Program);
                }
                else if (DeviceIsSwitchProg)
                    _SwitchButtonIsOn = ApiUtility.ApiDeviceIsOn((e_DevicePower)slot.Program);

                _ConfirmTimeSlotEnabled = (DeviceIsSwitchProg || _LeftButtonSelected || _RightButtonSelected);

                OpenTemplatePopup("EditSlotPopupTemplate");
            }
            catch (Exception ex)
            {
                DAILY_E("open edit slot popup error", ex);
            }
        }


        /// <summary>
        /// Writes the chosen program over the picker range, start through end - 1. Example: start 8
        /// and end 12 write slots 8 to 11; end 0 writes from 8 to the last slot. The popup closes
        /// even when no program applies.
        /// </summary>
        private void AddTimeSlot()
        {
            try
            {
                byte? program = GetAddScheduleProgram();
                if (program != null)
                {
                    DAILY_W(@"adding time slot, program=" + program);
                    // The final argument is true here and false only for the clearing write in
                    // EditTimeSlot.
                    _ProgWeekVolatile.GetDay(_ProgWeekVolatile.SchedulingDay).SetSlotProg(_Device, (byte)program, _StartSlotIndex, (_EndSlotIndex > 0) ? _EndSlotIndex - 1 : ApiTimeUtility.TIME_SLOT_NUM - 1, true);

                    SetAbstractSlotsDetail();
                }

                CloseTemplatePopup();
            }
            catch (Exception ex)
            {
                DAILY_E(@"add time slot error", ex);
            }
        }

        /// <summary>
        /// Overwrites the picker range with the delete program, which is a defrost level for
        /// thermostats or 0 for switches; it does not use the selected slot.
        /// </summary>
        private void DeleteTimeSlot()
        {
            try
            {
                byte? program = GetDeleteScheduleProgram();
                if (program != null)
                {
                    DAILY_W(@"deleting time slot, program=" + program);
                    _ProgWeekVolatile.GetDay(_ProgWeekVolatile.SchedulingDay).SetSlotProg(_Device, (byte)program, _StartSlotIndex, (_EndSlotIndex > 0) ? _EndSlotIndex - 1 : ApiTimeUtility.TIME_SLOT_NUM - 1, true);

                    SetAbstractSlotsDetail();
                }

                CloseTemplatePopup();
            }
            catch (Exception ex)
            {
                DAILY_E(@"delete time slot error", ex);
            }
        }

        /// <summary>
        /// Clears the slot's original range first and then writes the new program over the picker
        /// range. With the order reversed, the clear would wipe any overlap between the old and new
        /// ranges.
        /// </summary>
        private void EditTimeSlot()
        {
            try
            {
                byte? del_program = null;
                if (_SlotSelectedVolatile != null)
                {
                    del_program = GetDeleteScheduleProgram();
                    if (del_program != null)
                    {
                        DAILY_W(@"deleting time slot, program=" + del_program);
                        // The snapshot's end is already inclusive, so unlike the picker range it
                        // is passed without subtracting 1.
                        _ProgWeekVolatile.GetDay(_ProgWeekVolatile.SchedulingDay).SetSlotProg(_Device, (byte) del_program, _SlotSelectedVolatile.StartSlotIndex, _SlotSelectedVolatile.EndSlotIndex, false);
                    }
                }

                byte? add_program = GetAddScheduleProgram();
                if (add_program != null)
                {
                    DAILY_W(@"adding time slot, program=" + add_program);
                    _ProgWeekVolatile.GetDay(_ProgWeekVolatile.SchedulingDay).SetSlotProg(_Device, (byte)add_program, _StartSlotIndex, (_EndSlotIndex > 0) ? _EndSlotIndex - 1 : ApiTimeUtility.TIME_SLOT_NUM - 1, true);
                }

                SetAbstractSlotsDetail();

                CloseTemplatePopup();

                // Drops the snapshot once the edit is applied; if an exception occurs earlier, it
                // stays until the next selection replaces it.
                _SlotSelectedVolatile = null;
            }
            catch (Exception ex)
            {
                DAILY_E(@"edit time slot error", ex);
            }
        }

        /// <summary>
        /// Clears the given slot's inclusive range in place; no popup is involved, so nothing is
        /// closed.
        /// </summary>
        private void DeleteSlot(ProgSlotAbstract slot)
        {
            try
            {
                byte? program = GetDeleteScheduleProgram();
                if (slot != null && program != null)
                {
                    DAILY_W(@"deleting time slot, program=" + program);
                    _ProgWeekVolatile.GetDay(_ProgWeekVolatile.SchedulingDay).SetSlotProg(_Device, (byte)program, slot.StartSlotIndex, slot.EndSlotIndex, true);

                    SetAbstractSlotsDetail();
                }
            }
            catch (Exception ex)
            {
                DAILY_E(@"delete time slot error", ex);
            }
        }

        /// <summary>
        /// Toggles one weekday, notifies the matching SelectedDayN and enables copy only while at
        /// least one day stays checked. A key that is not in the dictionary throws and is logged.
        /// </summary>
        private void SelectDay(string selectedDay)
        {
            try
            {
                _DaysListSelected[selectedDay] = !_DaysListSelected[selectedDay];
                if (selectedDay == StrDay0)
                    RaisePropertyChanged(() => SelectedDay0);
                else if (selectedDay == StrDay1)
                    RaisePropertyChanged(() => SelectedDay1);
                else if (selectedDay == StrDay2)
                    RaisePropertyChanged(() => SelectedDay2);
                else if (selectedDay == StrDay3)
                    RaisePropertyChanged(() => SelectedDay3);
                else if (selectedDay == StrDay4)
                    RaisePropertyChanged(() => SelectedDay4);
                else if (selectedDay == StrDay5)
                    RaisePropertyChanged(() => SelectedDay5);
                else if (selectedDay == StrDay6)
                    RaisePropertyChanged(() => SelectedDay6);

                bool state = false;
                foreach (KeyValuePair<string, bool> day in _DaysListSelected)
                    if (day.Value)
                    {
                        state = true;
                        break;
                    }
                ConfirmCopyEnabled = state;
            }
            catch (Exception ex)
            {
                DAILY_E(@"selection error", ex);
            }
        }

        /// <summary>
        /// Applies the copy popup. If the target is this device, the working week is edited in
        /// place; otherwise a week is built from the target device.
        /// </summary>
        private void ConfirmCopy()
        {
            try
            {
                CloseTemplatePopup();

                ProgWeek progWeekCopy = ((DeviceSelected.DMAC == _Device.DMAC) ? _ProgWeekVolatile : ProgWeek.DeviceProgWeekBuilder(DeviceSelected));

                // Serializes the day being edited using the target's DevId, so the bytes match the
                // target's format. WeekSchedule is indexed by the day enum's integer value.
                byte[] progArray = _ProgWeekVolatile.WeekSchedule[(int)_ProgWeekVolatile.SchedulingDay].ScheduleToArray(DeviceSelected.DevId);

                foreach (KeyValuePair<string, bool> day in _DaysListSelected)
                {
                    if (day.Value)
                    {
                        DAILY_W(@"copying schedule to day: " + day.Key + @", device: " + DeviceSelected.DMAC);

                        e_DayOfWeek dayOfWeek = ApiTimeUtility.TranslationToDay(day.Key);

                        // 12-byte program formats are rebuilt without summer mode; the others take
                        // the target week's SummerMode.
                        if (ApiUtility.ApiDeviceProgIs12Byte(DeviceSelected.DevId))
                            progWeekCopy.WeekSchedule[(int)dayOfWeek] = new ProgDay(DeviceSelected, progArray, dayOfWeek);
                        else
                            progWeekCopy.WeekSchedule[(int)dayOfWeek] = new ProgDay(DeviceSelected, progArray, dayOfWeek, progWeekCopy.SummerMode);
                    }
                }

                // Only another device gets a queued UpdateWeeklyAndSetpoint command carrying the
                // whole week; for this device the changes stay in the working week.
                if (DeviceSelected.DMAC != _Device.DMAC)
                {
                    DAILY_W(@"copying schedule to device: " + DeviceSelected.DMAC + @", schedule: " + Convert.ToBase64String(progArray));

                    DeviceSelected.Enqueue(new GatewayCommand(e_CommandType.UpdateWeeklyAndSetpoint, DeviceSelected, progWeekCopy));
                }
                else
                    DAILY_W(@"schedule of device: " + _Device.DMAC + @" updated later");
            }
            catch (Exception ex)
            {
                DAILY_E(@"confirm copy schedule error", ex);
            }
        }

        /// <summary>
        /// Maps the popup state to a program byte: the cool levels in summer mode and the warm
        /// levels otherwise, economy when left is selected. Switches get 1 for on and 0 for off,
        /// and any other device type gets null, which makes callers skip the write.
        /// </summary>
        private byte? GetAddScheduleProgram()
        {
            byte? program = null;

            if (DeviceIsThermostatProg)
            {
                if (_ProgWeekVolatile.SummerMode)
                    program = (LeftButtonSelected) ? (byte)e_SetpointLevel.CoolEconomy : (byte)e_SetpointLevel.CoolComfort;
                else
                    program = (LeftButtonSelected) ? (byte)e_SetpointLevel.WarmEconomy : (byte)e_SetpointLevel.WarmComfort;
            }
            else if (DeviceIsSwitchProg)
                program = (SwitchButtonIsOn) ? (byte)1 : (byte)0;
            
            return program;
        }

        /// <summary>
        /// The program that marks slots as empty: the cool or warm defrost level depending on
        /// summer mode for thermostats, 0 for switches and null otherwise.
        /// </summary>
        private byte? GetDeleteScheduleProgram()
        {
            byte? program = null;

            if (DeviceIsThermostatProg)
                program = (_ProgWeekVolatile.SummerMode) ? (byte)e_SetpointLevel.CoolDefrost : (byte)e_SetpointLevel.WarmDefrost;
            else if (DeviceIsSwitchProg)
                program = 0;

            return program;
        }

        /// <summary>
        /// Refreshes each slot's label after an edit. A thermostat slot that is neither economy nor
        /// comfort keeps whatever label it already had.
        /// </summary>
        private void SetAbstractSlotsDetail()
        {
            if (DayScheduleAbstract != null)
            {
                foreach (ProgSlotAbstract slot in DayScheduleAbstract)
                {
                    if (DeviceIsThermostatProg)
                    {
                        if (ApiUtility.SetpointLevelIsEconomy((e_SetpointLevel)slot.Program))
                            slot.SlotDetails = LeftButtonDetail;
                        else if (ApiUtility.SetpointLevelIsComfort((e_SetpointLevel)slot.Program))
                            slot.SlotDetails = RightButtonDetail;
                    }
                    else if (DeviceIsSwitchProg)
                    {
                        if (ApiUtility.ApiDeviceIsOn((e_DevicePower)slot.Program))
                            slot.SlotDetails = LanguageManager.Instance[4220];
                        else
                            slot.SlotDetails = LanguageManager.Instance[4219];
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds all three picker collections, so it replaces rather than appends if called
        /// again; TimesSource then points at the new instance.
        /// </summary>
        private void PopulateTimeCollection(e_TimeHourFormat format)
        {
            _Times = new ObservableCollection<object>();
            _Hours = new ObservableCollection<string>();
            _Minutes = new ObservableCollection<string>();
            for (int i = 0; i <= 24; i++)
                _Hours.Add(i.HourToString(format));
            _Minutes.Add((0).MinuteToString());
            _Minutes.Add((15).MinuteToString());
            _Minutes.Add((30).MinuteToString());
            _Minutes.Add((45).MinuteToString());

            _Times.Add(_Hours);
            _Times.Add(_Minutes);
        }

        /// <summary>
        /// CallerMemberName fills in the calling method's name, so each log line starts with the
        /// handler that wrote it.
        /// </summary>
        private void DAILY_W(string message, [CallerMemberName] string caller = "DAILY_W")
        {
            Logger.W(caller + @": " + message, "DAILY_W");
        }

        /// <summary>
        /// Error counterpart of DAILY_W that also passes the exception, when one is given, to the
        /// logger.
        /// </summary>
        private void DAILY_E(string message, Exception ex = null, [CallerMemberName] string caller = "DAILY_E")
        {
            Logger.E(caller + @": " + message, ex, "DAILY_E");
        }
    }
}
