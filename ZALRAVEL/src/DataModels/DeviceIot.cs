using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

using Xamarin.Forms;

using ApiService.Models;
using ApiService.Utility;

using ZALRAVEL.Functions;
using ZALRAVEL.Interfaces;
using System.Text.RegularExpressions;

namespace ZALRAVEL.DataModels
{
    /// <summary>
    /// Abstract base for one device behind a gateway. Timezone, gateway name, firmware, phase and
    /// active devices are read from and written to the shared Gateway object, while Group,
    /// Subgroup, Name, TimeFormat, WeekFirstDay and IsOn are held per device. A gateway-level set
    /// raises PropertyChanged only on the device it was called on.
    /// </summary>
    public abstract class DeviceIot : INotifyPropertyChanged
    {
        #region Properties various with IC

        /// <summary>
        /// Identifier of device (instance)
        /// </summary>
        public int ID { get; }

        /// <summary>
        /// To raise event when property value changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Properties used with API update

        /// <summary>
        /// Gateway object to which device belongs to
        /// </summary>
        protected Gateway _Gateway;

        /// <summary>
        /// Device identifier
        /// </summary>
        ApiService.Utility.e_DevId _DevId;

        /// <summary>
        /// Device number of its type (if type has several subnumbers)
        /// </summary>
        byte _DevNum;

        /// <summary>
        /// If device has been changed (from last known data on S3 or on New Gateway to be created)
        /// </summary>
        ZALRAVEL.Interfaces.e_CommandType _IsChangedForAPI = e_CommandType.WakeUpDevice;

        /// <summary>
        /// what is changed (to send to right AWS Lambda to do right updates on N3 and propagate to S3 (or create proper set of command to be executed upon new Gateway creation)
        /// </summary>
        public e_CommandType IsChangedForAPIDetails => _IsChangedForAPI;

        /// <summary>
        /// Set when something is changed for Device information to be reflected in application DB and in Alexa DB
        /// </summary>
        /// <param name="changedPropertType"></param>
        internal void IsChangedForApiSet(e_CommandType changedPropertType) => _IsChangedForAPI |= changedPropertType;

        /// <summary>
        /// After sending information to API (DynamoDB and S3 or to create Gateway
        /// </summary>
        internal void IsChangedForApiReset() => _IsChangedForAPI = e_CommandType.WakeUpDevice;

        /// <summary>
        /// Triggers change for Gateway (in case gateway propertie have been changed, the device call's this method to make it favourite device for this change)
        /// </summary>
        internal void GatewayIsChangedForApiSet() => _Gateway.IsChangedForAPI = true;

        #region Properties which represent API ApiDevice data to be transmitted to S3
        /// <summary>
        /// User defined group to where device belongs to (and to which it could be navigated)
        /// </summary>
        string _Group;

        /// <summary>
        /// Device's Group
        /// </summary>
        public string Group => _Group;

        /// <summary>
        /// Returns true only when the value actually changed, and only then raises the event.
        /// Comparison is ordinal and case-sensitive, so "Kitchen" to "kitchen" counts as a change,
        /// and null differs from an empty string. Callers decide whether to mark for sync: User*
        /// methods do, Refresh* methods do not.
        /// </summary>
        protected bool GroupSet(string group)
        {
            if (Group != group)
            {
                _Group = group;
                EventTrigger(nameof(Group));
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// User defined subgroup to where device belongs to (and to which it could be navigated)
        /// </summary>
        string _Subgroup;

        /// <summary>
        /// Device's Subgroup
        /// </summary>
        public string Subgroup => _Subgroup;

        protected bool SubgroupSet(string subgroup)
        {
            if (Subgroup != subgroup)
            {
                _Subgroup = subgroup;
                EventTrigger(nameof(Subgroup));
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// User defined name of device. Must be unique per because of Alexa alias name mapping
        /// </summary>
        string _Name;

        /// <summary>
        /// Device's Name
        /// </summary>
        public string Name => _Name;

        protected bool NameSet(string name)
        {
            if (Name != name)
            {
                _Name = name;
                EventTrigger(nameof(Name));
                return true;
            }
            else
                return false;
        }
        #endregion

        #region Properties which must be defined for device needed for better end user interaction with Gateway (to know extended information about Gateway - perhaps not so much needed but needed)
        /// <summary>
        /// Timezone where Gatway resides in string format
        /// </summary>
        public string Timezone => _Gateway.Timezone;

        /// <summary>
        /// forceTrigger raises the event even when the value is unchanged, yet still returns false,
        /// so callers do not treat it as an edit. Sibling devices use this to refresh their screens
        /// after the shared value was already written.
        /// </summary>
        protected bool GatewayTimezoneSet(string tz, bool forceTrigger = false)
        {
            if (Timezone != tz)
            {
                _Gateway.Timezone = tz;
                EventTrigger(nameof(Timezone));
                return true;
            }
            else
            {
                if (forceTrigger)
                    EventTrigger(nameof(Timezone));

                return false;
            }
        }

        /// <summary>
        /// Timezone where Gatway resides in the format of seconds offset 
        /// </summary>
        public int GatewayTimezoneOffset => _Gateway.TimezoneOffset;

        protected bool GatewayTimezoneOffsetSet(int tzOffset)
        {
            if (GatewayTimezoneOffset != tzOffset)
            {
                _Gateway.TimezoneOffset = tzOffset;
                EventTrigger(nameof(GatewayTimezoneOffset));
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// List of Active device (use to represent IoT with its sensors as one IoT and not as several devices
        /// </summary>
        public List<byte> GatewayActiveDevices => _Gateway.ActiveDevices;

        /// <summary>
        /// Number of Gateway devices
        /// </summary>
        public int GatewayActiveDevicesNumber => _Gateway.ActiveDevicesNumber;

        /// <summary>
        /// A null list is ignored and returns false. Any non-null list is written and returns true,
        /// even if its content is unchanged, and no PropertyChanged is raised.
        /// </summary>
        protected bool GatewayActiveDevicesSet(List<byte> devices)
        {
            if (devices != null)
            {
                _Gateway.ActiveDevices = devices;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// User defined name of Gateway
        /// </summary>
        public string GatewayName => _Gateway.Name;

        /// <summary>
        /// Same forceTrigger rule as GatewayTimezoneSet. The value lives on the gateway, so one
        /// write is seen by every device of that gateway.
        /// </summary>
        protected bool GatewayNameSet(string gatewayName, bool forceTrigger = false)
        {
            if (GatewayName != gatewayName)
            {
                _Gateway.Name = gatewayName;
                EventTrigger(nameof(GatewayName));
                return true;
            }
            else
            {
                if (forceTrigger)
                    EventTrigger(nameof(GatewayName));

                return false;
            }
        }
        #endregion


        #endregion

        #region Properties (identifier, gateway id, type, icons, shown on All Devices, Detail and Switch Confirmation pages

        /// <summary>
        /// Device Identifier
        /// </summary>
        public e_DevId DevId
        {
            get => _DevId;
            // Only the constructor assigns DevId and DevNum, so the device identity and the
            // derived DMAC stay fixed for the instance's lifetime.
            private set => _DevId = value;
        }

        /// <summary>
        /// Device DevNum
        /// </summary>
        public byte DevNum
        {
            get => _DevNum;
            private set
            {
                _DevNum = value;
            }
        }

        /// <summary>
        /// DevNum in currenct set
        /// </summary>
        public string DevNumDetail => DevNum.ToString() + "/" + GatewayActiveDevicesNumber.ToString();

        /// <summary>
        /// Device Number as a string padded with 0 to 2 positions
        /// </summary>
        public string DevNumPadded => string.Format("{0:D2}", DevNum); 

        /// <summary>
        /// Time set to gateway device at that moment (UTC time - it is calculated after change of timezone to appropriate time values)
        /// </summary>
        public DateTime Now => _Gateway.Now;
        /// <summary>
        /// Gateway device type
        /// </summary>
        public e_DevId GatewayDevId => _Gateway.DevId;

        /// <summary>
        /// Gateway Master's GMAC
        /// </summary>
        public string GatewayGMAC => _Gateway.GMAC;

        /// <summary>
        /// Gateway MAC
        /// </summary>
        public string GatewayMac => _Gateway.Mac;

        /// <summary>
        /// Inserts a colon after every two characters and drops the trailing one, so "A1B2C3"
        /// becomes "A1:B2:C3" and an odd length such as "A1B" gives "A1:B". Regex.Replace throws on
        /// a null input.
        /// </summary>
        public string GatewayMacStr => Regex.Replace(GatewayMac, ".{2}", "$0:").TrimEnd(':');

        /// <summary>
        /// Gateway devices
        /// </summary>
        public List<DeviceIot> GatewayDevices => _Gateway.Devices;

        /// <summary>
        /// CPU Firmware version
        /// </summary>
        public ushort GatewayFwCpu => _Gateway.FwCpuVersion;
        /// <summary>
        /// Plain decimal of the raw version number, so 105 shows as "105", not as a dotted version.
        /// </summary>
        public string GatewayFwCpuStr => GatewayFwCpu.ToString();
        /// <summary>
        /// WiFi Firmware version
        /// </summary>
        public ushort GatewayFwWifi => _Gateway.FwWifiVersion;
        public string GatewayFwWifiStr => GatewayFwWifi.ToString();

        /// <summary>
        /// Firmware version
        /// </summary>
        public UInt16 FirmwareVersion { get; private set; }

        public string FirmwareVersionStr => FirmwareVersion.ToString();
        #region Icons

        /// <summary>
        /// The base has no icons. A null result means none is shown until a derived class overrides
        /// it.
        /// </summary>
        public virtual string DeviceIcon { get => null; }

        public virtual string StateIcon { get => null; }

        public virtual string StateDetailIcon { get => null; }

        public virtual string CurrentStatusIcon { get => null; }
        #endregion

        #region Colors
        Xamarin.Forms.Color _PrimaryColor;

        Xamarin.Forms.Color _SecondaryColor;

        public Xamarin.Forms.Color PrimaryColor
        {
            get
            {
                return _PrimaryColor;
            }

            set {
                // The event is raised only on an actual change, and colour edits never mark the
                // device for sync.
                if (_PrimaryColor != value)
                {
                    _PrimaryColor = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrimaryColor)));
                }
            }
        }

        public Xamarin.Forms.Color SecondaryColor
        {
            get
            {
                return _SecondaryColor;
            }

            set {
                if (_SecondaryColor != value)
                {
                    _SecondaryColor = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SecondaryColor)));
                }
            }
        }
        #endregion
        #endregion

        #region Properties on which Logic is based.
        /// <summary>
        /// How Local Time is presented (12/24h)
        /// </summary>
        ApiService.Utility.e_TimeHourFormat _TimeFormat;

        /// <summary>
        /// How Local Time is presented (12/24h)
        /// </summary>
        public ApiService.Utility.e_TimeHourFormat TimeFormat => _TimeFormat;

        protected bool TimeFormatSet(e_TimeHourFormat timeFormat)
        {
            if (TimeFormat != timeFormat)
            {
                _TimeFormat = timeFormat;
                EventTrigger(nameof(TimeFormat));
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Calendar First day of week
        /// </summary>
        ApiService.Utility.e_DayOfWeek _WeekFirstDay;

        /// <summary>
        /// Calendar First day of week
        /// </summary>
        public ApiService.Utility.e_DayOfWeek WeekFirstDay => _WeekFirstDay;

        protected bool WeekFirstDaySet(e_DayOfWeek firstDay)
        {
            if (WeekFirstDay != firstDay)
            {
                _WeekFirstDay = firstDay;
                EventTrigger(nameof(WeekFirstDay));
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Is Device on or off (have effect on Gateway control parameters on how observed devices are counted into overall Gateway powerr
        /// </summary>
        bool _IsOn;

        /// <summary>
        /// Is Device on or off (have effect on Gateway control parameters on how observed devices are counted into overall Gateway powerr
        /// </summary>
        public virtual bool IsOn => _IsOn;
        /// <summary>
        /// The events go out before RaiseValues, so screens see IsOn and the opacity flags first.
        /// "SetpointOpacized" is a plain string because that property is not declared on this base
        /// class.
        /// </summary>
        protected virtual bool IsOnSet(bool isOn)
        {
            if (_IsOn != isOn)
            {
                _IsOn = isOn;
                EventTrigger(nameof(IsOn));
                EventTrigger(nameof(IsOpacized));
                EventTrigger("SetpointOpacized");
                EventTrigger(nameof(StateDetailIcon));

                RaiseValues();

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Depends only on the gateway phase here. It is still raised on IsOn changes because
        /// derived overrides may depend on IsOn.
        /// </summary>
        public virtual bool IsOpacized => IotUtility.DeviceIsNotConnected(Phase);

        /// <summary>
        /// State of gateway in working/initialization progress
        /// </summary>
        public e_GatewayPhase Phase => _Gateway.Phase;
        #endregion
        #region Entities used internally in derived class for Measures and Parameter retrieval (GateWay command Dequeue perspective - only fast local check)

        /// <summary>
        /// Last timestamp to retrieve measures
        /// </summary>
        public uint TimestampLastRefreshedMeasures { get; set; }

        /// <summary>
        /// Last timestamp to retrieve measures
        /// </summary>
        public uint TimestampLastMeasures { get; private set; }

        /// <summary>
        /// Last timestamp to retrieve measures
        /// </summary>
        public uint TimestampLastRefreshedParameters { get; set; }

        /// <summary>
        /// Last timestamp to retrieve measures
        /// </summary>
        public uint TimestampLastParameters { get; private set; }

        /// <summary>
        /// Last Command ID with which Gateway parameter had been updated
        /// </summary>
        public byte CommandIdLastParameters { get; private set; }

        /// <summary>
        /// True if against Gateway (thus Master there currently a command in progress) - in that case Polling is stopped
        /// </summary>
        public bool GatewayLongEditing => _Gateway.LongEditing;
        #endregion

        #region Public Methods

        /// <summary>
        /// Enqueue Command to right Master queue (highest/high/medium/low) against Gateway where  the device belongs to
        /// </summary>
        /// <param name="cmd"></param>
        public void Enqueue(GatewayCommand cmd)
        {
            // The command is only queued. It runs when the gateway dequeues it, or sooner after
            // ExecuteNow.
            DEVICE_D("New command " + cmd.CommandType, nameof(Enqueue));
            _Gateway.Commands.Enqueue(cmd);
        }

        /// <summary>
        /// Force to only dequeue commands against Gateway where device belongs to immediately, without waiting for Slave Status (Master Polling) interval to expire
        /// </summary>
        /// <param name="caller"></param>
        public void ExecuteNow(string caller) => _Gateway.ExecuteNow(caller);
        #endregion

        #region Extended (derived) Properties
        
        /// <summary>
        /// Get DMAC on demand
        /// </summary>
        public string DMAC => ApiUtility.GetGMAC(GatewayMac, DevId, DevNum);

        /// <summary>
        /// Get GMAC on Demand in Cloud format
        /// </summary>
        public string GMACCloud => ApiUtility.GetCloudGMAC(DMAC, Galrelia ? e_UserServer.GalreliaIot : e_UserServer.MelnonexIot);

        /// <summary>
        /// Is Gateway GALRELIA branded
        /// </summary>
        public bool Galrelia => _Gateway.Galrelia;
        #endregion

        #region Constructor

        /// <summary>
        /// MAIN Device constructor - for all devices
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="device"></param>
        /// <param name="group"></param>
        /// <param name="subgroup"></param>
        /// <param name="name"></param>
        /// <param name="timeZoneOffset"></param>
        /// <param name="activeDevices"></param>
        /// <param name="isOn"></param>
        internal DeviceIot(Gateway gateway, ApiGateway device, 
            string group, string subgroup, string name, Int32 timeZoneOffset, List<byte> activeDevices, 
            bool isOn, e_TimeHourFormat timeFormat, e_DayOfWeek firstDay, 
            UInt16 gatewayFwCpuVersion, UInt16 gatewayFwWifiVersion, UInt16 fwVersion)
        {
            // Each instance takes the next value of a shared counter, so IDs are unique only
            // within one run of the app and are not stable identifiers.
            ID = ++Constants.IDGenerator;

            _Gateway = gateway;

            #region Extract unique device properties
            DevId = device.DevId;
            DevNum = device.DevNum;
            #endregion

            #region Set user defined parameters (with control if changed - if changed mark factor for S3 DB update (internal, valid until new app start)

            // These setters only raise PropertyChanged and never mark the device for API sync, so
            // initial values from the cloud or random defaults are not reported back as edits. A
            // null argument leaves the field at its default null without an event.
            GroupSet(group);//Initialized from DynamoDB or randomly if first_time login with that Gateway
            SubgroupSet(subgroup);//Initialized from DynamoDB or randomly if first_time login with that Gateway
            NameSet(name);//Initialized from DynamoDB or randomly if first_time login with that Gateway

            TimeFormatSet(timeFormat);
            WeekFirstDaySet(firstDay);
            #endregion

            #region Initial state
            // Any exception in these steps skips the remaining ones, so firmware versions or
            // active devices may keep their defaults, and the device is then forced on.
            try
            {
                // IsOnSet is virtual and calls the virtual RaiseValues, so a derived override runs
                // here before the derived constructor body. Overrides must cope with derived
                // fields that are not yet initialised.
                IsOnSet(isOn);
                GatewayTimezoneOffsetSet(timeZoneOffset);
                GatewayActiveDevicesSet(activeDevices);

                _Gateway.FwCpuVersion = gatewayFwCpuVersion;
                _Gateway.FwWifiVersion = gatewayFwWifiVersion;
                FirmwareVersion = fwVersion;
            }
            catch(Exception ex)
            {
                // Assigned directly rather than through IsOnSet, so no PropertyChanged is raised
                // and derived overrides are not run on this fallback path.
                _IsOn = true;

                DEVICE_E("cnstr error", ex);
            }
            #endregion
        }
        #endregion

        #region Refresh functions for Accessing deriving class controls from Master Status

        /// <summary>
        /// Refresh IsOn/IsOff property
        /// </summary>
        /// <param name="isOn"></param>
        public void RefreshIsOn(bool isOn)
        {
            IsOnSet(isOn);
        }

        /// <summary>
        /// Refresh DeviceData
        /// </summary>
        /// <param name="timeFormat"></param>
        /// <param name="firstDay"></param>
        public void RefreshDeviceData(
            e_TimeHourFormat? timeFormat = null, e_DayOfWeek? firstDay = null,
            UInt16? gatewayFwCpu = null, UInt16? gatewayFwWifi = null, UInt16? fw = null)
        {
            // A null argument leaves that value untouched. Firmware versions are written without a
            // change check or an event, and the CPU and WiFi versions are shared by every device
            // of the gateway.
            if (timeFormat.HasValue)
                TimeFormatSet(timeFormat.Value);

            if (firstDay != null)
                WeekFirstDaySet(firstDay.Value);

            if (gatewayFwCpu.HasValue)
                _Gateway.FwCpuVersion = gatewayFwCpu.Value;

            if (gatewayFwWifi.HasValue)
                _Gateway.FwWifiVersion = gatewayFwWifi.Value;

            if (fw != null)
                FirmwareVersion = fw.Value;
        }

        /// <summary>
        /// Refreh Timezone Offset (which is common to all devices in Gateway simply)
        /// </summary>
        /// <param name="tzOffset"></param>
        public void RefreshGatewayTimezone(int tzOffset) => GatewayTimezoneOffsetSet(tzOffset);

        /// <summary>
        /// Refresh Active devices (which is common to all devices in Gateway simply)
        /// </summary>
        /// <param name="devices"></param>
        public void RefreshGatewayActiveDevices(List<byte> devices) => GatewayActiveDevicesSet(devices);
        #endregion

        #region Refresh functions for Push Updates from Lambda (ApiAWS)
        /// <summary>
        /// Refresh Group when changed somewhere else (other application user)
        /// </summary>
        /// <param name="value"></param>
        public void RefreshGroup(string value)
        {
            GroupSet(value);
        }

        /// <summary>
        /// Refresh Subroup when changed somewhere else (other application user)
        /// </summary>
        /// <param name="value"></param>
        public void RefreshSubgroup(string value)
        {
            SubgroupSet(value);
        }

        /// <summary>
        /// Refresh Name when changed somewhere else (other application user)
        /// </summary>
        /// <param name="value"></param>
        public void RefreshName(string value)
        {
            NameSet(value);
        }
        #endregion


        #region Gateway in Error
        /// <summary>
        /// Refresh Gateway Timezone when Gateway in error accessed
        /// </summary>
        public void RefreshGatewayTimezone(string value) => GatewayTimezoneSet(value);
        #endregion

        /// <summary>
        /// Refresh GatewayName when changed somewhere else (other application user)
        /// </summary>
        /// <param name="name"></param>
        public void RefreshGatewayName(string name) => GatewayNameSet(name);

        public override string ToString()
        {
            return "|T:" + ID
                + "|[" + DMAC + "]"
                + "Name=" + Name
                + (IsOn ? "(ON) " : "(OFF) ")
                + (_IsChangedForAPI != 0 ? "<CHGD>" : "");
        }

        /// <summary>
        /// Refresh device timestamps on every RefreshAll tick (because of issues when registered to Gateway and connected to multiple users simultaneously
        /// </summary>
        /// <param name="apiGatewayRealTimeStatus"></param>
        internal void RefreshTimestamps(ApiService.Models.ApiGatewayRealTimeStatus apiGatewayRealTimeStatus)
        {
            // Values from the status snapshot overwrite the stored ones on every call, with no
            // check that they are newer. The snapshot is keyed by DevId and DevNum.
            apiGatewayRealTimeStatus.TimestampLatestMeasuresUTCSeconds(DevId, DevNum, out UInt32 tsMeasures);
            TimestampLastMeasures = tsMeasures;

            apiGatewayRealTimeStatus.TimestampLatestParametersUTCSeconds(DevId, DevNum, out UInt32 tsParameters, out Int32 tzOffsetFirst, out byte lastCommandId);
            TimestampLastParameters = tsParameters;
            
            CommandIdLastParameters = lastCommandId;
        }


        #region Event invokes
        /// <summary>
        /// CallerMemberName supplies the calling member's name when prop is omitted. Blank names
        /// are dropped because an empty name in PropertyChangedEventArgs signals that every
        /// property changed.
        /// </summary>
        protected void EventTrigger([CallerMemberName]string prop = "")
        {
            if (!String.IsNullOrWhiteSpace(prop))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        /// <summary>
        /// The base raises only StateIcon. Derived classes extend this with their own value
        /// properties and should keep calling the base.
        /// </summary>
        internal virtual void RaiseValues()
        {
            EventTrigger(nameof(StateIcon));
        }
        
        /// <summary>
        /// Phase lives on the gateway, so nothing in this class raises it on its own; this must be
        /// called when the gateway phase changes, and it also refreshes the values derived from
        /// phase.
        /// </summary>
        internal virtual void RaisePhase()
        {
            EventTrigger(nameof(Phase));
            EventTrigger(nameof(IsOpacized));
            EventTrigger(nameof(StateDetailIcon));

            RaiseValues();
        }
        #endregion

        #region User controlled settings
        /// <summary>
        /// Device is switch on/off by User
        /// </summary>
        /// <param name="switchOn"></param>
        internal virtual bool UserSwitchOnDevice(bool switchOn)
        {
            DEVICE_D("SwitchedOn=" + IsOn, nameof(UserSwitchOnDevice));

            // The sync flag is ORed in only on an actual change, so flipping to the current state
            // sends nothing. The two log lines show the old and new state.
            if (IsOnSet(switchOn))
            {
                IsChangedForApiSet(e_CommandType.SwitchOnOffDevice);

                DEVICE_D("SwithcedOn=" + IsOn, nameof(UserSwitchOnDevice));
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Change user defined device grouping
        /// </summary>
        /// <param name="group"></param>
        internal bool UserChangeDeviceGroup(string group)
        {
            DEVICE_D("Group=" + Group + " for device " + DMAC, nameof(UserChangeDeviceGroup));

            // Flags accumulate in the command mask until IsChangedForApiReset, so several edits
            // before a sync are all sent.
            if (GroupSet(group))
            {
                IsChangedForApiSet(e_CommandType.ChangeDeviceGroup);
                DEVICE_D("Group=" + Group + " for device " + DMAC, nameof(UserChangeDeviceGroup));
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Change user defined device subgrouping
        /// </summary>
        /// <param name="subgroup"></param>
        internal bool UserChangeDeviceSubgroup(string subgroup)
        {
            DEVICE_D("Subroup=" + Subgroup + " for device " + DMAC, nameof(UserChangeDeviceSubgroup));

            if (SubgroupSet(subgroup))
            {
                IsChangedForApiSet(e_CommandType.ChangeDeviceSubgroup);

                DEVICE_D("Subroup=" + Subgroup + " for device " + DMAC, nameof(UserChangeDeviceSubgroup));
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Change user defined device group (this name is also alias name for Alexa 
        /// </summary>
        /// <param name="name"></param>
        internal bool UserChangeDeviceName(string name)
        {
            DEVICE_D("Name=" + Name + " for device " + DMAC, nameof(UserChangeDeviceName));

            if (NameSet(name))
            {
                IsChangedForApiSet(e_CommandType.ChangeDeviceName);
                DEVICE_D("Name=" + Name + " for device " + DMAC, nameof(UserChangeDeviceName));
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Change user defined Timezone
        /// </summary>
        /// <param name="tz"></param>
        internal bool UserChangeTimezone(string tz)
        {
            DEVICE_D("Timezone=" + Timezone, nameof(UserChangeTimezone));

            // Timezone belongs to the gateway, so only the gateway is flagged for sync, not this
            // device's command mask.
            if (GatewayTimezoneSet(tz))
            {
                //Executers - To propagate ONLY if edited inside one of Gateway's ID-Num - in o rder to prevent cascading triggerings
                if (DevId == e_DevId.GS001M_RELE)
                {
                    // For this type only the first other DevNum is updated. For
                    // DTD_THERMO every other DevNum is updated.
                    var fd = GatewayDevices?.FirstOrDefault(d => d.DevId == DevId && d.DevNum != DevNum);
                    fd?.GatewayTimezoneSet(tz, true);//AddForceTrigger Pill
                } else if (DevId == e_DevId.DTD_THERMO)
                {
                    var dw = GatewayDevices?.Where(d => d.DevId == DevId && d.DevNum != DevNum);
                    if(dw != null && dw.Count() > 0)
                    {
                        foreach (var d in dw)
                            d.GatewayTimezoneSet(tz, true);//AddForceTrigger Pill
                    }
                }

                // Marks the shared Gateway rather than this device, because the gateway name and
                // timezone are synced as gateway data.
                GatewayIsChangedForApiSet();

                DEVICE_D("Timezone=" + Timezone, nameof(UserChangeTimezone));

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Change user defined Gateway Name
        /// </summary>
        /// <param name="name"></param>
        internal bool UserChangeGatewayName(string name)
        {
            DEVICE_D("GatewayName=" + GatewayName + " for device " + DMAC, nameof(UserChangeGatewayName));

            // Same propagation as for the timezone, but only bboxMiniAutoremoto siblings are
            // refreshed. Other types rely on readers of GatewayName on this device alone getting
            // the event.
            if (GatewayNameSet(name))
            {
                //Executers - To propagate ONLY if edited inside one of Gatway's devices' Num-s (device represents one IoT) in order to prevent cascading triggerings
                if (DevId == e_DevId.GS001M_RELE)
                {
                    var fd = GatewayDevices?.FirstOrDefault(d => d.DevId == DevId && d.DevNum != DevNum);
                    fd?.GatewayNameSet(name, true);//Add a force trigger to warn UI with prop changed, since in set method it is a pill not to warn twice (automatically only once confined

                }

                GatewayIsChangedForApiSet();

                DEVICE_D("GatewayName=" + GatewayName + " for device " + DMAC, nameof(UserChangeGatewayName));

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Change user defined TimeFormat (12/24h)
        /// </summary>
        /// <param name="timeFormat"></param>
        internal bool UserChangeTimeFormat(e_TimeHourFormat timeFormat)
        {
            DEVICE_D("TimeFormat=" + TimeFormat + " for device " + DMAC, nameof(UserChangeTimeFormat));

            if (TimeFormatSet(timeFormat))
            {
                IsChangedForApiSet(e_CommandType.ChangeDeviceTimeFormat);

                DEVICE_D("TimeFormat=" + TimeFormat + " for device " + DMAC, nameof(UserChangeTimeFormat));
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Change user defined First Day of Week in Calendar
        /// </summary>
        /// <param name="firstDay"></param>
        internal bool UserChangeWeekFirstDay(e_DayOfWeek firstDay)
        {
            DEVICE_D("WeekFirstDay=" + WeekFirstDay + " for device " + DMAC, nameof(UserChangeWeekFirstDay));

            if (WeekFirstDaySet(firstDay))
            {
                IsChangedForApiSet(e_CommandType.ChangeDeviceWeekFirstDay);

                DEVICE_D("WeekFirstDay=" + WeekFirstDay + " for device " + DMAC, nameof(UserChangeWeekFirstDay));
                return true;
            }
            else
                return false;
        }
        #endregion

        #region Setter Domain
        /// <summary>
        /// Use by extending class for getting last device command id from Gateway
        /// </summary>
        /// <returns></returns>
        internal byte LastCommandIdGetNext() => _Gateway.LastCommandGetNext();
        #endregion

        #region Log and Error Management
        /// <summary>
        /// Without an explicit caller, the log prefix is the name of the member that called this.
        /// </summary>
        private void DEVICE_D(string message, [CallerMemberName]string caller = "DEVICE_D")
        {
            MITEVEX.Utility.Core.Logger.D(caller + ": " + message);
        }
        private void DEVICE_E(string message, Exception ex = null, [CallerMemberName]string caller = "DEVICE_E")
        {
            MITEVEX.Utility.Core.Logger.E(caller + ": " + message, ex);
        }
        #endregion
    }
}
