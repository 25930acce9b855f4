/*
 * Wraps an ApiGateway and its BeagleParameters as a DeviceIot. The alarm, error and GS1/GS2 remote
 * flags are copied once into private fields, and read-only properties expose them. Each private
 * setter changes its field only when the value differs and then raises a notification through
 * EventTrigger. The alarm and error setters also call RaiseValues, because CurrentStatusIcon
 * depends on those flags. The log helpers add the calling member's name to every message.
 */
using ZALRAVEL.Functions;
using ZALRAVEL.Resources;
using ApiService.Models;
using ApiService.Models.DataStructs;
using MITEVEX.Utility.Core;
using System;
using Xamarin.Forms;
using ApiService.Utility;

namespace ZALRAVEL.DataModels
{
    public class BeagleGDMBX1R : DeviceIot
    {
        private bool _AlarmIsOn = false;
        private bool _AnyError = false;
        private bool _GS1RemoteIsEnabled = false;
        private bool _GS2RemoteIsEnabled = false;

        private bool _GS1RemoteError = false;
        private bool _GS2RemoteError = false;

        /// <summary>
        /// The base arguments read from device and parameters before the try blocks run, so a null
        /// device or parameters object throws out of the constructor and is not logged here.
        /// </summary>
        public BeagleGDMBX1R(Gateway gateway, ApiGateway device, BeagleParameters parameters) :
            base(gateway, device, device.GroupVolatile, device.subgroup, device.name, 0, parameters.BeagleActiveDevices,
                parameters.ReleIsOn, TimeUtility.TimeHourFormatPref(), TimeUtility.FirstDayOfWeekPref(),
                0, parameters.FwEsp32Version, 0)
        {
            // If a read fails partway, the flags copied before it keep their new values and the
            // rest stay false. Construction still goes on to the color step.
            try
            {
                _AlarmIsOn = parameters.AlarmIsOn;
                _AnyError = parameters.ErrorIsOn;
                _GS1RemoteIsEnabled = parameters.GS1RemoteEnable;
                _GS2RemoteIsEnabled = parameters.GS2RemoteEnable;
                _GS1RemoteError = parameters.GS1RemoteError;
                _GS2RemoteError = parameters.GS2RemoteError;
            }
            catch (Exception ex)
            {
                BEAGLE_E("cnstr error", ex);
            }

            // Colors are set in their own try so that a resource lookup failure is logged but the
            // object is still built.
            try
            {
                PrimaryColor = AppDictionary.TryGetResource<Color>("DevicePrimaryColor");
                SecondaryColor = AppDictionary.TryGetResource<Color>("DeviceSecondaryColor");
            }
            catch (Exception ex)
            {
                BEAGLE_E("cnstr color error", ex);
            }

        }

        /// <summary>
        /// Checks run in order alarm, then error, then on/off. For example, with AlarmIsOn and
        /// AnyError both true the icon is "beagle_alarm"; with both false and IsOn true it is
        /// "switch_on".
        /// </summary>
        public override string CurrentStatusIcon
        {
            get
            {
                if (AlarmIsOn)
                    return "beagle_alarm";
                else if (AnyError)
                    return "beagle_error";
                else if (IsOn)
                    return "switch_on";
                else
                    return "switch_off";
            }
        }

        /// <summary>
        /// The icon is re-announced after the base values because it is computed from AlarmIsOn,
        /// AnyError and IsOn.
        /// </summary>
        internal override void RaiseValues()
        {
            base.RaiseValues();
            EventTrigger(nameof(this.CurrentStatusIcon));
        }

        #region PROPERTIES

        #region ALARM_IS_ON

        public bool AlarmIsOn => _AlarmIsOn;

        /// <summary>
        /// Returns true only when the value changed. It notifies AlarmIsOn first, then calls
        /// RaiseValues so bindings also refresh CurrentStatusIcon.
        /// </summary>
        private bool AlarmIsOnSet(bool value)
        {
            if (_AlarmIsOn != value)
            {
                _AlarmIsOn = value;
                EventTrigger(nameof(this.AlarmIsOn));
                RaiseValues();
                return true;
            }
            else
                return false;
        }

        #endregion

        #region BEAGLE_ANY_ERROR

        public bool AnyError => _AnyError;

        /// <summary>
        /// Same pattern as AlarmIsOnSet, because the error flag also feeds the status icon.
        /// </summary>
        private bool AnyErrorSet(bool value)
        {
            if (_AnyError != value)
            {
                _AnyError = value;
                EventTrigger(nameof(this.AnyError));
                RaiseValues();
                return true;
            }
            else
                return false;
        }

        #endregion

        #region GS1_REMOTE_IS_ENABLED

        public bool GS1RemoteIsEnabled => _GS1RemoteIsEnabled;

        /// <summary>
        /// The GS1/GS2 setters skip RaiseValues because CurrentStatusIcon does not read the remote
        /// flags.
        /// </summary>
        private bool GS1RemoteIsEnabledSet(bool value)
        {
            if (_GS1RemoteIsEnabled != value)
            {
                _GS1RemoteIsEnabled = value;
                EventTrigger(nameof(this.GS1RemoteIsEnabled));
                return true;
            }
            else
                return false;
        }

        #endregion

        #region GS2_REMOTE_IS_ENABLED

        public bool GS2RemoteIsEnabled => _GS2RemoteIsEnabled;

        private bool GS2RemoteIsEnabledSet(bool value)
        {
            if (_GS2RemoteIsEnabled != value)
            {
                _GS2RemoteIsEnabled = value;
                EventTrigger(nameof(this.GS2RemoteIsEnabled));
                return true;
            }
            else
                return false;
        }

        #endregion

        #region GS1_REMOTE_ERROR

        public bool GS1RemoteError => _GS1RemoteError;

        private bool GS1RemoteErrorSet(bool value)
        {
            if (_GS1RemoteError != value)
            {
                _GS1RemoteError = value;
                EventTrigger(nameof(this.GS1RemoteError));
                return true;
            }
            else
                return false;
        }

        #endregion

        #region GS2_REMOTE_ERROR

        public bool GS2RemoteError => _GS2RemoteError;

        private bool GS2RemoteErrorSet(bool value)
        {
            if (_GS2RemoteError != value)
            {
                _GS2RemoteError = value;
                EventTrigger(nameof(this.GS2RemoteError));
                return true;
            }
            else
                return false;
        }

        #endregion

        #endregion



        #region LOG

        /// <summary>
        /// The compiler fills caller with the calling member's name. For example, BEAGLE_E("cnstr
        /// error") in the constructor logs ".ctor: cnstr error".
        /// </summary>
        private void BEAGLE_D(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "BEAGLE_D")
        {
            Logger.D(caller + ": " + message, "BEAGLE_D");
        }

        private void BEAGLE_W(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "BEAGLE_W")
        {
            Logger.W(caller + ": " + message, "BEAGLE_W");
        }

        private void BEAGLE_E(string message, Exception ex = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = "BEAGLE_E")
        {
            Logger.E(caller + ": " + message, ex, "BEAGLE_E");
        }

        #endregion
    }

}
