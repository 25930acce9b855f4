/*
 * Runs the signed-in session: it keeps the login tokens and the list of gateways and their
 * devices, and holds the list of guest invitations in step with the galrelia API. InitGateways
 * starts two background loops. GatewayLoader reloads and merges the Melnonex and galrelia gateway
 * lists on a timer and publishes device updates. HubManager keeps the SignalR hub open and drains
 * its queued messages. Updates the loader publishes come back on the main thread through
 * DeviceUpdated, which copies the fresh values into the stored device objects. The _Stop and
 * _Sleep flags, the stage and the refresh stopwatches are shared by both threads, and Stop, Sleep
 * and Resume change them to pause or end the loops.
 */
using ZALRAVEL.DataModels;
using ZALRAVEL.Functions;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using ZALRAVEL.ViewModels;
using ApiService;
using ApiService.Models;
using ApiService.Utility;
using Microsoft.AspNetCore.SignalR.Client;
using MvvmCross.Forms.Views;
using MvvmCross.IoC;
using MvvmCross.Plugin.Messenger;
using Serilog;
using Serilog.Events;
using MITEVEX.Lang;
using MITEVEX.Utility.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace ZALRAVEL.Services
{
    /// <summary>
    /// Implements ISessionService. One instance owns the Gateways list and the Invitations
    /// collection, and it talks to views only through messenger messages.
    /// </summary>
    public class SessionService : ISessionService
    {
        /// <summary>
        /// Messenger used both to publish stage, home and device messages and to receive logon,
        /// aggressive-mode and device-status messages.
        /// </summary>
        private readonly IMvxMessenger _Messenger;
        /// <summary>
        /// Preference store that persists the id, refresh and Melnonex tokens.
        /// </summary>
        private readonly IPrefService _Prefs;
        private readonly IBleClient _BleClient;
        private readonly ISignalRService _SignalR;
        private readonly INotificationService _Notification;

        /// <summary>
        /// Current stage; SetStage is the only path that both changes it and publishes
        /// SessionStageChanged, except the last-resort assignment at loader exit.
        /// </summary>
        private e_SessionStage _StageRO;
        /// <summary>
        /// Warning passed with the last accepted stage change; it is reset to null when a stage is
        /// set without a warning.
        /// </summary>
        private string _WarningMsg;

        /// <summary>
        /// The subscription tokens are kept as fields because an MvvmCross messenger subscription
        /// lives only as long as its token is referenced.
        /// </summary>
        private readonly MvxSubscriptionToken _LogonChangedToken;
        private readonly MvxSubscriptionToken _AggressiveModeToken;
        private readonly MvxSubscriptionToken _GatewayStatusToken;

        /// <summary>
        /// Starts true so that the first InitGateways call passes its if (_Stop) check and starts
        /// the loops; setting it to true makes both loops leave at their next while check.
        /// </summary>
        private bool _Stop = true;
        /// <summary>
        /// While true, SetStage accepts only Off, HubManager idles, and GatewayLoader skips reloads
        /// because the stage is Off.
        /// </summary>
        private bool _Sleep = true;
        /// <summary>
        /// When true, the next reload first fetches invitations; InitGateways and ResumeGateways
        /// set it again.
        /// </summary>
        private bool _FirstStart = true;

        /// <summary>
        /// Runs from construction; the CPU figure in the loader's STATS log divides process CPU
        /// time by this elapsed time.
        /// </summary>
        private Stopwatch _Begin = Stopwatch.StartNew();
        private Stopwatch _LastGatewayList;
        private Stopwatch _LastGalreliaRefresh;
        /// <summary>
        /// Null while aggressive mode is off; InitGateways(true) replaces it with a fresh running
        /// stopwatch, which restarts the aggressive window.
        /// </summary>
        private Stopwatch _AggressiveModeTimeout;

        /// <summary>
        /// Last view model handed to StoreTopStackedViewModel; only the iOS sleep and resume steps
        /// read it.
        /// </summary>
        private object _TopViewModelInstance;

        public SessionService(IMvxMessenger messenger, IPrefService prefService, IBleClient bleClient, ISignalRService signalRService, INotificationService notificationService)
        {
            _Messenger = messenger;
            _Prefs = prefService;
            _BleClient = bleClient;
            _SignalR = signalRService;
            _Notification = notificationService;

            // Both collections exist from the start, so the loader and the log helpers can read
            // Count before any load.
            Gateways = new List<Gateway>();
            Invitations = new ObservableCollection<ApiGuestInviteDetail>();

            _StageRO = e_SessionStage.LoadingGateways;

            // Created and then stopped right away, so IsRunning is false and the loader's first
            // pass reloads at once without waiting for GatewayManagerFrequency.
            _LastGatewayList = Stopwatch.StartNew();
            _LastGatewayList.Stop(); //Stop it for this task

            // Stopped so the first list load refreshes galrelia gateways through the API instead of
            // skipping them.
            _LastGalreliaRefresh = Stopwatch.StartNew();
            _LastGalreliaRefresh.Stop(); //Stop it for this task

            // SubscribeOnMainThread runs each handler on the UI thread, even when the message was
            // published from the loader thread.
            _LogonChangedToken = _Messenger.SubscribeOnMainThread<MessageUserLogonChanged>(LogonChanged);
            _AggressiveModeToken = _Messenger.SubscribeOnMainThread<MessageAggressiveMode>(AggressiveModeSet);
            _GatewayStatusToken = _Messenger.SubscribeOnMainThread<MessageDeviceStatusUpdated>(DeviceUpdated);
        }

        private bool AggressiveMode
        {
            get
            {
                // True only while the stopwatch runs and has not yet reached
                // AGGRESSIVE_MODE_DURATION_MS. On the first read after that, the else path logs,
                // stops and clears the stopwatch, so "Turning off" is logged once per aggressive
                // period and later reads skip straight to false.
                if ((_AggressiveModeTimeout?.IsRunning ?? false) && _AggressiveModeTimeout?.ElapsedMilliseconds < Constants.AGGRESSIVE_MODE_DURATION_MS)
                    return true;

                if (_AggressiveModeTimeout != null)
                {
                    SESS_W("Turning off aggressive mode");
                    _AggressiveModeTimeout?.Stop();
                    _AggressiveModeTimeout = null;
                }
                return false;
            }
        }
        /// <summary>
        /// Reload interval in milliseconds that the loader compares with _LastGatewayList; the
        /// shorter aggressive delay applies only while AggressiveMode reads true.
        /// </summary>
        private int GatewayManagerFrequency { get => AggressiveMode ? Constants.GATEWAYS_LIST_DELAY_AGGRESSIVE_MS : Constants.GATEWAYS_LIST_DELAY_MS; }

        public e_SessionStage Stage { get => _StageRO; }

        public string WarningMsg { get => _WarningMsg; }

        public bool SetIdToken(string idToken)
        {
            _Prefs.Set<Prefs.API_LOGIN_TOKEN_ID>(idToken);
            return true;
        }

        public string GetIdToken()
        {
            // An empty string means no token stored; IsLoggedToGalrelia relies on that.
            return _Prefs.Get<Prefs.API_LOGIN_TOKEN_ID>("", true);
        }

        public bool SetRefreshToken(string refreshToken)
        {
            _Prefs.Set<Prefs.API_LOGIN_TOKEN_REF>(refreshToken);
            return true;
        }

        public string GetRefreshToken()
        {
            return _Prefs.Get<Prefs.API_LOGIN_TOKEN_REF>("", true);
        }

        /// <summary>
        /// Login is judged by the galrelia tokens only; a session holding just a Melnonex token counts
        /// as logged out.
        /// </summary>
        public bool IsLogged() => IsLoggedToGalrelia();

        public bool IsLoggedToGalrelia()
        {
            // Both galrelia tokens must be non-empty; clearing either one, as Logout does, makes
            // the user count as logged out.
            return !string.IsNullOrEmpty(GetIdToken()) && !string.IsNullOrEmpty(GetRefreshToken());
        }

        /// <summary>
        /// Stored in the preferences like the galrelia tokens; an empty string means no Melnonex
        /// login.
        /// </summary>
        public string MelnonexToken { get => _Prefs.Get<Prefs.API_LOGIN_TOKEN_I>("", true); set => _Prefs.Set<Prefs.API_LOGIN_TOKEN_I>(value); }

        public bool IsLoggedToMelnonex { get => !string.IsNullOrEmpty(MelnonexToken); }

        /// <summary>
        /// Clearing the tokens and then publishing MessageUserLogonChanged makes LogonChanged see
        /// IsLogged false and call Stop("Logout"), so logging out also ends the loops.
        /// </summary>
        public void Logout()
        {
            SetIdToken("");
            SetRefreshToken("");
            MelnonexToken = "";

            _Messenger.Publish(new MessageUserLogonChanged(this));
        }

        /// <summary>
        /// Starts the loader and hub loops only when stopped, so repeated calls never start a
        /// second pair. With aggressiveMode it also stops both refresh stopwatches, forcing an
        /// immediate full reload including the galrelia gateways.
        /// </summary>
        public bool InitGateways(bool aggressiveMode)
        {
            try
            {
                // Runs even when the loops are already going. Stopping both stopwatches makes the
                // loader's next check see !IsRunning and reload at once, and the galrelia window
                // check then refreshes galrelia gateways as well.
                if (aggressiveMode) 
                {
                    SESS_D("Speeding up LIST refresh");

                    _AggressiveModeTimeout = Stopwatch.StartNew();
                    _LastGatewayList.Stop();
                    _LastGalreliaRefresh.Stop();
                }

                if (_Stop)
                {
                    // Both flags are cleared before SetStage, because SetStage ignores any stage
                    // other than Off while either flag is true.
                    _Stop = false;
                    _Sleep = false;
                    _FirstStart = true;
                    SetStage(e_SessionStage.LoadingGateways);

                    // The tasks are not awaited; each loop runs until _Stop becomes true, and
                    // neither loop's task is kept.
                    Task.Run(GatewayLoader).ConfigureAwait(false);
                    Task.Run(HubManager).ConfigureAwait(false);
                }

                return true;
            }
            catch (Exception ex)
            {
                SESS_E("init gateways", ex);
            }

            // Reached only when the try block threw; this SetStage is ignored unless the flags
            // were already cleared.
            SetStage(e_SessionStage.Disconnected);
            return false;
        }

        public void Stop(string caller)
        {
            try
            {
                SESS_W("Stopping... from " + caller);

                // The BLE connection is reset before the flags change, with the caller name passed
                // through.
                _BleClient.ResetConnection(caller);

                // Set before the hub is closed, so HubManager leaves its loop instead of reopening
                // the connection it sees closed.
                _Stop = true;
                _SignalR.Close();

                if (Gateways != null)
                {
                    foreach (Gateway gateway in Gateways)
                        gateway.Stop();

                    // Each gateway is stopped, then the list is replaced with an empty one; the
                    // next start adds every gateway again as new.
                    Gateways = new List<Gateway>();
                }

                // With both stopwatches stopped, a later InitGateways reloads at once, galrelia
                // gateways included.
                _LastGatewayList.Stop();
                _LastGalreliaRefresh.Stop();
                // Off is the one stage SetStage accepts while _Stop is true.
                SetStage(e_SessionStage.Off);

                SESS_D("Stop completed");
            }
            catch (Exception ex)
            {
                SESS_E("stop session", ex);
            }
        }

        /// <summary>
        /// Unlike Stop, Sleep keeps the gateways and the loops. It resets BLE, puts each gateway to
        /// sleep, sets the stage to Off so the loader pauses, and on iOS tells the top view model
        /// it has disappeared.
        /// </summary>
        public void Sleep()
        {
            try
            {
                SESS_W("Sleeping...");

                _BleClient.ResetConnection("sleeper");
                SleepGateways();
                SleepSessionIos();
            }
            catch (Exception ex)
            {
                SESS_E("sleep session", ex);
            }
        }

        /// <summary>
        /// Undoes Sleep in the reverse order of its parts: gateways and flags first, then the iOS
        /// view model.
        /// </summary>
        public void Resume()
        {
            try
            {
                SESS_W("Resuming...");

                ResumeGateways();
                ResumeSessionIos();
            }
            catch (Exception ex)
            {
                SESS_E("resume session", ex);
            }
        }

        public void StoreTopStackedViewModel(object viewModel)
        {
            try
            {
                // Only stored; the iOS branches of SleepSessionIos and ResumeSessionIos read it
                // later.
                _TopViewModelInstance = viewModel;
            }
            catch (Exception ex)
            {
                SESS_E("storing view model error", ex);
            }
        }

        public List<Gateway> Gateways { get; private set; }

        public ObservableCollection<ApiGuestInviteDetail> Invitations { get; private set; }

        /// <summary>
        /// Static, so invitation changes from every instance take turns on the same lock object.
        /// </summary>
        private static readonly object _Locker = new object();
        /// <summary>
        /// Removes the invitation whose id and mac_address both match, if one is present, and
        /// always refreshes the badge with the remaining count.
        /// </summary>
        public void RemoveInvitationsSafer(ApiGuestInvite invitation)
        {
            try
            {
                // The work runs inside Utility.SafeLocker with the shared lock and the value 1000;
                // exceptions inside the lambda are logged there and are not passed to the outer
                // catch.
                bool r = Utility.SafeLocker(_Locker, 1000, () =>
                {
                    try
                    {
                        ApiGuestInviteDetail existing = Invitations.FirstOrDefault(x => x.InviteInstance.id == invitation.id && x.InviteInstance.mac_address == invitation.mac_address);
                        if (existing != null) 
                            Invitations.Remove(existing);
                        _Notification.RefreshBadgeNumber(Invitations.Count);
                    }
                    catch (Exception ex)
                    {
                        SESS_E("locked remove invitations", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                SESS_E("safer remove invitations", ex);
            }
        }

        public void AddInvitationsSafer(ApiGuestInvite invitation)
        {
            try
            {
                bool r = Utility.SafeLocker(_Locker, 1000, () =>
                {
                    try
                    {
                        // An invitation counts as a duplicate when an entry with the same id and
                        // mac_address exists, so adding the same invitation twice leaves one
                        // entry; the badge is refreshed either way.
                        if (!Invitations.Any(x => x.InviteInstance.id == invitation.id && x.InviteInstance.mac_address == invitation.mac_address))
                        { 
                            Invitations.Add(new ApiGuestInviteDetail(invitation));
                        }
                        _Notification.RefreshBadgeNumber(Invitations.Count);
                    }
                    catch (Exception ex)
                    {
                        SESS_E("locked add invitations", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                SESS_E("safer add invitations", ex);
            }
        }

        /// <summary>
        /// Does nothing when the stage is unchanged, so setting the current stage again publishes
        /// no SessionStageChanged. While _Stop or _Sleep is true every stage but Off is dropped, so
        /// a loop finishing late cannot raise the stage again after a stop or sleep.
        /// </summary>
        private void SetStage(e_SessionStage stage, string warning = null)
        {
            if (_StageRO != stage)
            {
                if (_Stop && stage != e_SessionStage.Off)
                {
                    SESS_W("Ignoring late state because in stop mode: " + stage);
                    return;
                }

                if (_Sleep && stage != e_SessionStage.Off)
                {
                    SESS_W("Ignoring late state because in stop mode: " + stage);
                    return;
                }

                _StageRO = stage;
                _WarningMsg = warning;

                // Publishes the stored value read back through Stage, after the warning has been
                // saved, so listeners can read WarningMsg in their handler.
                _Messenger.Publish(new SessionStageChanged(this, Stage));
            }
        }

        #region === Private Methods ===

        private void LogonChanged(MessageUserLogonChanged m)
        {
            try
            {
                // The handler receives every logon change; it only acts when the galrelia tokens
                // are gone, and a login that is still valid leaves the session running.
                if (!IsLogged())
                {
                    SESS_W("Logged out: Stopping");
                    Stop("Logout");
                }
            }
            catch (Exception ex)
            {
                SESS_E("Generic", ex);
            }
        }

        private void SleepGateways()
        {
            try
            {
                // Set first so HubManager stops reopening the hub that is closed on the next line.
                _Sleep = true;

                _SignalR.Close();

                if (Gateways != null)
                    foreach (Gateway gateway in Gateways)
                        gateway.Sleep();

                // Stopping the stopwatches makes the first pass after Resume reload at once.
                _LastGatewayList.Stop();
                _LastGalreliaRefresh.Stop();
                // The loader tests for Off on each pass, so this stage keeps it from reloading
                // until Resume sets LoadingGateways.
                SetStage(e_SessionStage.Off);
            }
            catch (Exception ex)
            {
                SESS_E("sleepping gateways", ex);
            }
        }

        private void SleepSessionIos()
        {
            try
            {
                // Only on iOS, and only when the stored object is a BaseContentViewModel, are the
                // disappearing and disappeared calls made, in that order.
                if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS && _TopViewModelInstance is BaseContentViewModel pageView)
                {
                    SESS_D("sleepping iOS view model");
                    pageView.ViewDisappearing();
                    pageView.ViewDisappeared();
                }
            }
            catch (Exception ex)
            {
                SESS_E("sleepping device", ex);
            }
        }

        private void ResumeGateways()
        {
            try
            {
                // _Sleep is cleared before SetStage on purpose, since SetStage would drop
                // LoadingGateways while sleeping; _FirstStart makes the next reload fetch
                // invitations again.
                _Sleep = false;
                _FirstStart = true;
                if (Gateways != null)
                    foreach (Gateway gateway in Gateways)
                        gateway.Resume();

                // Any stage other than Off lets the loader's next check pass, and the stopwatches
                // stopped by SleepGateways make it reload at once.
                SetStage(e_SessionStage.LoadingGateways);
            }
            catch (Exception ex)
            {
                SESS_E("resuming gateways", ex);
            }
        }

        private void ResumeSessionIos()
        {
            try
            {
                // Same check as SleepSessionIos; the appearing and appeared calls mirror the ones
                // made on sleep.
                if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS && _TopViewModelInstance is BaseContentViewModel pageView)
                {
                    SESS_D("resuming iOS view model");
                    pageView.ViewAppearing();
                    pageView.ViewAppeared();
                }
            }
            catch (Exception ex)
            {
                SESS_E("resuming device", ex);
            }
        }

        /// <summary>
        /// Receives on the main thread the MessageDeviceStatusUpdated messages that GatewayLoader
        /// publishes. It copies values from the fresh device into the device object the gateway
        /// holds and then publishes MessageDeviceChanged for the view models.
        /// </summary>
        private void DeviceUpdated(MessageDeviceStatusUpdated msg)
        {
            try
            {
                SESS_D("MSG device updates, event=" + msg.UpdateEvent);

                Gateway gCurrent = msg.GatewayCurrent;
                // msg.Device comes from the loader's freshly parsed device list; when no fresh
                // device had that DMAC it is null, and the last else logs "Gateway or device not
                // valid".
                if (gCurrent != null && msg.Device is DeviceIot dFresh)
                {
                    // The stored device is matched by DMAC inside the gateway carried by the
                    // message.
                    DeviceIot dCurrent = gCurrent.Devices.FirstOrDefault(d => d.DMAC == dFresh.DMAC);
                    if (dCurrent != null)
                    {
                        #region === GLOBAL DATA ====
                        SESS_D($"MSG Refreshing api data from fresh devices={dCurrent.DMAC}");

                        // Group, subgroup, name, timezone and gateway name are copied for every
                        // device type and every event, including DeviceGatewayDataUpdatedAPI.
                        dCurrent.RefreshGroup(dFresh.Group);
                        dCurrent.RefreshSubgroup(dFresh.Subgroup);
                        dCurrent.RefreshName(dFresh.Name);
                        dCurrent.RefreshGatewayTimezone(dFresh.Timezone);
                        dCurrent.RefreshGatewayName(dFresh.GatewayName);
                        SESS_D($"MSG Refreshed api data from fresh devices={dFresh.DMAC} into current device={dCurrent}");
                        #endregion
                        #region === TERMOSTAT DATA ====
                        // Both devices must be ThermostatProg for the thermostat branch; if only
                        // one is, the type tests below run and, with no match, the mismatch is
                        // logged.
                        ThermostatProg termoCurrent = dCurrent as ThermostatProg;
                        ThermostatProg termoFresh = dFresh as ThermostatProg;
                        if (termoCurrent != null && termoFresh != null)
                        {
                            // Thermostats take measures on MeasuresUpdatedAPI or the combined
                            // event; for example, MeasuresAndParametersUpdatedAPI passes this test
                            // and the parameter test below, so both sets are copied.
                            if (msg.UpdateEvent == e_UpdateEvent.MeasuresUpdatedAPI || msg.UpdateEvent == e_UpdateEvent.MeasuresAndParametersUpdatedAPI)
                            {
                                SESS_D($"MSG Refreshing measures from fresh device={termoCurrent.DMAC}");
                                termoCurrent.RefreshValue(termoFresh.Value);
                                termoCurrent.RefreshBoilerIsOn(termoFresh.BoilerIsOn);
                                termoCurrent.RefreshRemoteRele1(termoFresh.RemoteRele1IsOn, termoFresh.RemoteRele1Error);
                                termoCurrent.RefreshRemoteRele2(termoFresh.RemoteRele2IsOn, termoFresh.RemoteRele2Error);
                                SESS_D($"MSG Refreshed measures from fresh device={termoCurrent.DMAC} into current device={termoCurrent}");
                            }

                            // Parameters cover on state, firmware and device data, gateway
                            // timezone and active devices, thermostat modes, weekly program and
                            // the nine setpoint levels.
                            if (msg.UpdateEvent == e_UpdateEvent.ParametersUpdatedAPI || msg.UpdateEvent == e_UpdateEvent.MeasuresAndParametersUpdatedAPI)
                            {
                                SESS_D($"MSG Refreshing parameters from fresh device={termoCurrent.DMAC}");
                                termoCurrent.RefreshIsOn(termoFresh.IsOn);
                                termoCurrent.RefreshDeviceData(termoFresh.TimeFormat, termoFresh.WeekFirstDay, termoFresh.GatewayFwCpu, termoFresh.GatewayFwWifi, termoFresh.FirmwareVersion);
                                termoCurrent.RefreshGatewayTimezone(termoFresh.GatewayTimezoneOffset);
                                termoCurrent.RefreshGatewayActiveDevices(termoFresh.GatewayActiveDevices);
                                termoCurrent.RefreshThermoData(termoFresh.FunctioningScheduled, termoFresh.ManualMode, termoFresh.SummerWinterMode, termoFresh.BoostCountdown, termoFresh.DefrostIsOn, termoFresh.Language, termoFresh.TemperatureUnit);
                                termoCurrent.RefreshWeeklyProg(termoFresh.WeeklyProg);
                                termoCurrent.RefreshParamSetpoints(termoFresh.SetPointParam(e_SetpointLevel.WarmDefrost), termoFresh.SetPointParam(e_SetpointLevel.WarmEconomy), termoFresh.SetPointParam(e_SetpointLevel.WarmMiddle), termoFresh.SetPointParam(e_SetpointLevel.WarmComfort), termoFresh.SetPointParam(e_SetpointLevel.CoolEconomy), termoFresh.SetPointParam(e_SetpointLevel.CoolMiddle), termoFresh.SetPointParam(e_SetpointLevel.CoolComfort), termoFresh.SetPointParam(e_SetpointLevel.WarmManual), termoFresh.SetPointParam(e_SetpointLevel.CoolManual));
                                SESS_D($"MSG Refreshed parameters from fresh device={termoCurrent.DMAC} into current device={termoCurrent}");
                            }

                            _Messenger.Publish(new MessageDeviceChanged(this, termoCurrent)); //Send update even if no changes, to spread to all VMs listening
                        }
                        #endregion
                        #region === SWITCH DATA ====
                        else if (dCurrent is SwitchProg switchCurrent && dFresh is SwitchProg switchFresh)
                        {
                            // Switches have no measures to copy; for these events only a debug
                            // line is logged.
                            if (msg.UpdateEvent == e_UpdateEvent.MeasuresUpdatedAPI || msg.UpdateEvent == e_UpdateEvent.MeasuresAndParametersUpdatedAPI)
                            {
                                SESS_D($"MSG Refreshed measures not supported for device={switchCurrent.DMAC} (type={switchCurrent.GetType()})");
                            }

                            // For switches only ParametersUpdatedAPI copies parameters; the
                            // combined event reaches here, logs the measures line above, and
                            // publishes without copying.
                            if (msg.UpdateEvent == e_UpdateEvent.ParametersUpdatedAPI)
                            {
                                SESS_D($"MSG Refreshing parameters from fresh device={switchCurrent.DMAC}");
                                switchCurrent.RefreshIsOn(switchFresh.IsOn);
                                switchCurrent.RefreshDeviceData(switchFresh.TimeFormat, switchFresh.WeekFirstDay, switchFresh.GatewayFwCpu, switchFresh.GatewayFwWifi, switchFresh.FirmwareVersion);
                                switchCurrent.RefreshGatewayTimezone(switchFresh.GatewayTimezoneOffset);
                                switchCurrent.RefreshGatewayActiveDevices(switchFresh.GatewayActiveDevices);
                                switchCurrent.RefreshSwitchData(switchFresh.FunctioningScheduled, switchFresh.FunctioningImpulse, switchFresh.ImpulseDurationSeconds);
                                switchCurrent.RefreshWeeklyProg(switchFresh.WeeklyProg);
                                SESS_D($"MSG Refreshed parameters from fresh device={switchCurrent.DMAC} into current device={switchCurrent}");
                            }

                            _Messenger.Publish(new MessageDeviceChanged(this, switchCurrent)); //Send update even if no changes, to spread to all VMs listening
                        }
                        #endregion
                        #region === PURE GATEWAY DATA ====
                        else if (dCurrent is BeagleGDMBX1R gwCurrent && dFresh is BeagleGDMBX1R gwFresh)
                        {
                            // A pure gateway device has no measures either; only the log line is
                            // written.
                            if (msg.UpdateEvent == e_UpdateEvent.MeasuresUpdatedAPI || msg.UpdateEvent == e_UpdateEvent.MeasuresAndParametersUpdatedAPI)
                            {
                                SESS_D($"MSG Refreshed measures not supported for device={gwCurrent.DMAC} (type={gwCurrent.GetType()})");
                            }

                            if (msg.UpdateEvent == e_UpdateEvent.ParametersUpdatedAPI)
                            {
                                SESS_D($"MSG Refreshing parameters from fresh device={gwCurrent.DMAC}");
                                gwCurrent.RefreshIsOn(gwFresh.IsOn);
                                // Only the WiFi firmware value is passed; the other four arguments
                                // are null.
                                gwCurrent.RefreshDeviceData(null, null, null, gwFresh.GatewayFwWifi, null);
                                gwCurrent.RefreshGatewayActiveDevices(gwFresh.GatewayActiveDevices);
                                SESS_D($"MSG Refreshed parameters from fresh device={gwCurrent.DMAC} into current device={gwCurrent}");
                            }

                            _Messenger.Publish(new MessageDeviceChanged(this, gwCurrent)); //Send update even if no changes, to spread to all VMs listening
                        }
                        #endregion
                        else
                            SESS_E($"MSG To manage device type='{dCurrent.GetType()}' / fresh='{dFresh.GetType()}'");
                    }
                    else
                        SESS_E("MSG Gateway " + gCurrent.GMAC + " without any device " + dFresh.DMAC); //This should never happen
                }
                else
                    SESS_E("MSG Gateway or device not valid");
            }
            catch (Exception ex)
            {
                SESS_E("Generic", ex);
            }
        }

        private void AggressiveModeSet(MessageAggressiveMode msg)
        {
            // Passing through InitGateways means an aggressive-mode message both shortens the
            // reload delay and starts the loops if they are stopped.
            InitGateways(msg.Aggressive);
        }

        /// <summary>
        /// Runs on its own thread until _Stop is true, keeping the SignalR hub open and draining
        /// its queue; it runs next to GatewayLoader and shares the flags with it.
        /// </summary>
        private void HubManager() 
        {
            try
            {
                while (!_Stop)
                {
                    try
                    {
                        SESS_I("SIGNALR galrelia hub state: " + _SignalR.State);

                        // While sleeping, the hub is neither checked nor opened; the loop only
                        // logs and waits 5 seconds.
                        if (!_Sleep)
                        {
                            if (!_SignalR.IsOpen())
                            { 
                                // A null state is read as a connection not yet created, so Open is
                                // called directly; a Disconnected connection is closed before it
                                // is opened again.
                                if (_SignalR.State == null) 
                                {
                                    _SignalR.Open();
                                }
                                else if (_SignalR.State == HubConnectionState.Disconnected)
                                {
                                    _SignalR.Close();
                                    _SignalR.Open();
                                }

                                // Other states that are not open lead only to this 3-second wait,
                                // so a connection that is still starting is left alone and checked
                                // again on the next pass.
                                Thread.Sleep(3000);
                            }
                            else if (_SignalR.EnqueuedMessages > 0)
                            {
                                // Queued messages are processed synchronously on this thread, and
                                // the short 200 ms pause lets the next pass drain any left
                                // quickly.
                                _SignalR.EnqueuedMessageManager().ConfigureAwait(false).GetAwaiter().GetResult();
                                Thread.Sleep(200);
                            }
                            else 
                            {
                                Thread.Sleep(3000);
                            }
                        }
                        else
                        {
                            SESS_W("SIGNALR sleeping");
                            Thread.Sleep(5000);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error in one pass is logged and followed by a 5-second pause; the
                        // loop keeps running until _Stop is set.
                        SESS_E("SIGNALR manager error", ex);
                        Thread.Sleep(5000);
                    }
                }
            }
            catch (Exception ex)
            {
                SESS_E("SIGNALR start manager error", ex);
            }
        }

        /// <summary>
        /// Main reload loop, started by InitGateways. On each pass whose interval has elapsed it
        /// fetches both gateway lists, merges them, removes gateways that are gone, adds or
        /// refreshes the others, and publishes device updates. It checks about once a second and
        /// leaves when _Stop is true.
        /// </summary>
        private void GatewayLoader()
        {
            try
            {
                while (!_Stop)
                {
                    try
                    {
                        // The first pass loads at once because the stopwatch is stopped; after
                        // that a reload runs once GatewayManagerFrequency has elapsed. An Off
                        // stage, set by sleep, pauses reloads without ending the loop.
                        if (Stage != e_SessionStage.Off && (!_LastGatewayList.IsRunning || _LastGatewayList.ElapsedMilliseconds > GatewayManagerFrequency))
                        {
                            SetStage(e_SessionStage.LoadingGateways);

                            SESS_I("Gateway API list... Last list=" + _LastGatewayList.ElapsedMilliseconds + "ms ago");
                            // Restarted before the API calls, so the interval counts from the
                            // start of a reload and the logged times show the time since this
                            // point.
                            _LastGatewayList.Restart();

                            if (_FirstStart)
                            {
                                // RefreshInvitations logs and handles its own errors, so the flag
                                // below is cleared whatever the result, and invitations load once
                                // per start or resume.
                                RefreshInvitations().GetAwaiter().GetResult();
                                _FirstStart = false;
                            }

                            // Without a Melnonex login an empty list stands in, so the merge below
                            // always has two results.
                            Task<ApiGatewayList> tMelnonex = IsLoggedToMelnonex ? Manager.Instance.GetMelnonexDeviceList(MelnonexToken) : Task.FromResult(new ApiGatewayList() { list = new List<ApiGateway>() }); //We can get disconnected from cloud, but still running via galrelia gateway, especially when invalid or fake login
                            SESS_I($"Awaiter melnonex in { (int)_LastGatewayList.ElapsedMilliseconds}ms");
                            
                            // The tokens are read once here, and the same values go to the list
                            // call and to every galrelia status call on this pass.
                            string sTmpIdToken = GetIdToken();
                            string sTmpRefToken = GetRefreshToken();
                            // Both list calls run at the same time; the galrelia call may return a
                            // renewed id token, which is saved right after.
                            var tGalrelia = Manager.Instance.GetIotDeviceListGalrelia(sTmpIdToken, sTmpRefToken);
                            SESS_I($"Awaiter galrelia in { (int)_LastGatewayList.ElapsedMilliseconds}ms");
                            
                            var resp = Task.WhenAll(tMelnonex, tGalrelia).GetAwaiter().GetResult();
                            SESS_I($"Resulted taskall in { (int)_LastGatewayList.ElapsedMilliseconds}ms");

                            // tGalrelia has finished by now, so Result returns at once. The
                            // returned id token is saved and also replaces sTmpIdToken, so the
                            // galrelia status calls below use the renewed token.
                            sTmpIdToken = tGalrelia.Result.IdToken;
                            SetIdToken(sTmpIdToken);

                            // resp[0] is Melnonex and resp[1] is galrelia. Galrelia entries win; a
                            // Melnonex gateway is added only when no entry has its GMAC. Example:
                            // galrelia {A,B} and Melnonex {B,C} give A, B(galrelia), C.
                            List<ApiGateway> gateways = resp[1].list;
                            foreach (ApiGateway dMelnonex in resp[0].list)
                                if (gateways.FirstOrDefault(dGalrelia => dGalrelia.GMAC == dMelnonex.GMAC) == null)
                                    gateways.Add(dMelnonex);
                            // Melnonex entries are appended to the galrelia result list itself,
                            // and the merged list is then copied into a new list sorted by name.
                            gateways = new List<ApiGateway>(gateways.OrderBy(d => d.name));

                            SESS_I($"Loaded fresh devices list[{gateways.Count}] in {(int)_LastGatewayList.ElapsedMilliseconds}ms");

                            // Only the entries ApiUtility.GetApiValidGateways returns are handled
                            // as gateways; the full merged list is still searched below for each
                            // gateway's associated devices.
                            IEnumerable<ApiGateway> groupedWithoutSingleton = ApiUtility.GetApiValidGateways(gateways);
                            if (groupedWithoutSingleton.Count() == 0)
                            {
                                if (Gateways.Count > 0)
                                {
                                    // RemoveAt(i--) followed by i++ always removes index 0; with
                                    // three gateways the loop runs three times and leaves the list
                                    // empty, and HomeUpdated(false) is published once.
                                    for (int i = 0; i < Gateways.Count; i++)
                                    {
                                        SESS_W($"Stopping and removing gateway {Gateways[i].GMAC} from home {Gateways[i].Group}");
                                        Gateways[i].Stop();
                                        Gateways.RemoveAt(i--);
                                    }
                                    _Messenger.Publish(new MessageHomeUpdated(this, false));
                                }
                            }
                            else
                            {
                                bool anyRemoved = false;
                                // The ToList snapshot allows Gateways.Remove inside the loop,
                                // which would otherwise end the enumeration with an exception.
                                foreach (Gateway gateway in Gateways.ToList())
                                {
                                    ApiGateway add = groupedWithoutSingleton.FirstOrDefault(agw => gateway.GMAC == agw.GMAC);
                                    if (add == null)
                                    {
                                        SESS_W($"Stopping and removing disappeared gateway {gateway.GMAC} from home {gateway.Group}");
                                        gateway.Stop();
                                        Gateways.Remove(gateway);
                                        anyRemoved = true;
                                    }
                                }

                                if (anyRemoved)
                                    _Messenger.Publish(new MessageHomeUpdated(this, false));

                                bool galreliaRefreshSkip = false;
                                // Galrelia gateways get a full API refresh at most once every
                                // GALRELIA_REFRESH_MS; in between they are left to the hub. Melnonex
                                // gateways refresh on every reload.
                                if (_LastGalreliaRefresh.IsRunning && _LastGalreliaRefresh.ElapsedMilliseconds < Constants.GALRELIA_REFRESH_MS)
                                    galreliaRefreshSkip = true;
                                else
                                    _LastGalreliaRefresh.Restart();

                                // Each valid gateway is either built new or refreshed from its
                                // real-time status, then checked for a phase in which its devices
                                // may be broadcast.
                                foreach (ApiGateway apiGW in groupedWithoutSingleton)
                                {
                                    if (apiGW.galrelia && galreliaRefreshSkip)
                                    {
                                        SESS_I($"Galrelia gateway={apiGW.GMAC} working via SignalR, skipped refresh");
                                    }
                                    else
                                    {
                                        SESS_I($"Galrelia gateway={apiGW.GMAC} refreshing via API");

                                        // A GMAC match means a known gateway is refreshed in
                                        // place; no match means one is created.
                                        Gateway gateway = Gateways.FirstOrDefault(gw => gw.GMAC == apiGW.GMAC);
                                        List<DeviceIot> devices;

                                        if (gateway == null)
                                        {
                                            ApiGatewayRealTimeStatus rtStatus = null;
                                            // Galrelia gateways use the galrelia tokens; the others
                                            // need a Melnonex login and are skipped with an error
                                            // without one.
                                            if (apiGW.galrelia)
                                                rtStatus = Manager.Instance.GetRealTimeStatusGalrelia(apiGW.mac_address, (byte)apiGW.DevId, apiGW.DevNum, sTmpIdToken, sTmpRefToken).GetAwaiter().GetResult();
                                            else if (IsLoggedToMelnonex)
                                                rtStatus = Manager.Instance.GetRealTimeStatus(apiGW.mac_address, (byte)apiGW.DevId, apiGW.DevNum, MelnonexToken).GetAwaiter().GetResult();
                                            else
                                            { 
                                                SESS_E($"api error for {apiGW.GMAC}, galrelia={apiGW.galrelia}, melnonex-logged={IsLoggedToMelnonex}");
                                                continue;
                                            }

                                            // Associated devices are the merged list entries that
                                            // share this gateway's mac_address and are not pure
                                            // gateways.
                                            IEnumerable<ApiGateway> associatedDevices = gateways.Where(agw => agw.mac_address == apiGW.mac_address && !ApiUtility.ApiDeviceIsPureGateway(agw.DevId));
                                            // ToGateway also fills devices with freshly parsed
                                            // device objects; they are matched to the gateway's
                                            // stored devices by DMAC further down.
                                            gateway = IotUtility.ToGateway(apiGW, rtStatus, associatedDevices, out devices);
                                            Gateways.Add(gateway);
                                            SESS_I($"Added new gateway={gateway.GMAC}, devices={gateway.Devices.Count}");

                                            // true marks that a gateway was added; one message is
                                            // published for each new gateway.
                                            _Messenger.Publish(new MessageHomeUpdated(this, true));
                                        }
                                        else
                                        {
                                            ApiGatewayRealTimeStatus rtStatus = null;
                                            if (apiGW.galrelia)
                                                rtStatus = Manager.Instance.GetRealTimeStatusGalrelia(apiGW.mac_address, (byte)apiGW.DevId, apiGW.DevNum, sTmpIdToken, sTmpRefToken).GetAwaiter().GetResult();
                                            else if (IsLoggedToMelnonex)
                                                rtStatus = Manager.Instance.GetRealTimeStatus(apiGW.mac_address, (byte)apiGW.DevId, apiGW.DevNum, MelnonexToken).GetAwaiter().GetResult();
                                            else
                                            {
                                                SESS_E($"api error for {apiGW.GMAC}, galrelia={apiGW.galrelia}, melnonex-logged={IsLoggedToMelnonex}");
                                                continue;
                                            }

                                            IEnumerable<ApiGateway> associatedDevices = gateways.Where(agw => agw.mac_address == apiGW.mac_address && !ApiUtility.ApiDeviceIsPureGateway(agw.DevId));
                                            // RefreshStatus fills devices the same way ToGateway
                                            // does, for a gateway that is already known.
                                            gateway.RefreshStatus(out devices, apiGW, rtStatus, associatedDevices);

                                            SESS_I($"Refreshed gateway={gateway.GMAC}, devices={gateway.Devices.Count}");
                                        }

                                        // Try to avoid refresh while actions are off
                                        if (gateway.Phase == e_GatewayPhase.Sleeping || gateway.Phase == e_GatewayPhase.Editing || gateway.Phase == e_GatewayPhase.Writing)
                                        {
                                            // While the gateway is sleeping, editing or writing,
                                            // its device updates are not broadcast on this pass;
                                            // the timestamps stay unchanged, so the next pass can
                                            // still pick them up.
                                            SESS_V(gateway + ">> Ignoring data updates while commanding. Gateway.Phase=" + gateway.Phase);
                                            continue;
                                        }

                                        // Check individual devices updates
                                        if (!gateway.RefreshGatewayPhase())
                                        {
                                            // A gateway whose phase cannot be refreshed is skipped
                                            // for this pass.
                                            SESS_E(gateway + ">> Can't refresh gateway phase for " + gateway.GMAC);
                                            continue;
                                        }

                                        // Broadcast device updates only while idle and without pending commands
                                        if (!((gateway.Phase == e_GatewayPhase.Pinging || gateway.Phase == e_GatewayPhase.Disconnected) && gateway.Commands.Count == 0))
                                        {
                                            // Broadcast happens only when the phase is Pinging or
                                            // Disconnected and no command is queued; a queued
                                            // command in either phase also skips it.
                                            SESS_W(gateway + ">> " + (gateway.Commands.Count > 0 ? "Commands arrived!" : $"Skipping update broadcast while gateway in {gateway.Phase} phase."));
                                            continue;
                                        }

                                        // Refresh devices on broadcast
                                        foreach (DeviceIot device in gateway.Devices)
                                        {
                                            // fresh can be null when the parsed list lacks this
                                            // DMAC; the message is still published and
                                            // DeviceUpdated logs it as not valid.
                                            DeviceIot fresh = devices.FirstOrDefault(d => d.DMAC == device.DMAC);
                                            // A device counts as updated when its last timestamp
                                            // is set and newer than the last one handled; for
                                            // example, 120 against 100 is true, 100 is stored as
                                            // 120 below, and the next pass with 120 again is
                                            // false.
                                            bool updatedMeasures = device.TimestampLastMeasures > 0 && device.TimestampLastMeasures > device.TimestampLastRefreshedMeasures;
                                            bool updatedParameters = device.TimestampLastParameters > 0 && device.TimestampLastParameters > device.TimestampLastRefreshedParameters;
                                            if (updatedMeasures)
                                            {
                                                device.TimestampLastRefreshedMeasures = device.TimestampLastMeasures;
                                                SESS_I(gateway + ">> Got a gateway/device measures Gmac=" + device.DMAC + ". Timestamp=" + device.TimestampLastMeasures);
                                            }
                                            if (updatedParameters)
                                            {
                                                // The counter is per gateway and grows for each
                                                // device whose parameters are newer, and it is reset
                                                // to 0 only when an update is accepted.
                                                gateway.ParametersDeadLockPrevention++;
                                                // Parameters are accepted when they carry no command
                                                // id or one at least the gateway's last command id.
                                                // For example, id 5 against LastCommandId 7 is
                                                // rejected, and the counter goes 1, 2, 3; on the
                                                // fourth rejection it is 4, which is above 3, so the
                                                // update is accepted anyway.
                                                bool accept = device.CommandIdLastParameters == 0 || device.CommandIdLastParameters >= gateway.LastCommandId;
                                                if (!accept && gateway.ParametersDeadLockPrevention > 3) //To avoid repeated device updates lockdown situation
                                                {
                                                    SESS_W(gateway + ">> Paramters deadlock detected=" + gateway.ParametersDeadLockPrevention);
                                                    accept = true;
                                                }
                                                if (accept)
                                                {
                                                    gateway.ParametersDeadLockPrevention = 0;
                                                    // The accepted command id becomes the gateway's
                                                    // floor for the next check; a 0 id also resets the
                                                    // floor to 0.
                                                    gateway.LastCommandId = device.CommandIdLastParameters;
                                                    SESS_I(gateway + ">> Got a gateway/device paramtrs Gmac=" + gateway.GMAC);
                                                }
                                                else
                                                    updatedParameters = false;

                                                // Parameters that are rejected leave the handled
                                                // timestamp unchanged, so the same update is checked
                                                // again on the next pass.
                                                if (updatedParameters)
                                                    device.TimestampLastRefreshedParameters = device.TimestampLastParameters;
                                            }

                                            // Exactly one message is published per device: the
                                            // combined event, measures only, parameters only, or
                                            // DeviceGatewayDataUpdatedAPI when neither kind is
                                            // new, so the device's general data is still copied.
                                            if (updatedMeasures && updatedParameters) _Messenger.Publish(new MessageDeviceStatusUpdated(this, gateway, fresh, e_UpdateEvent.MeasuresAndParametersUpdatedAPI));
                                            else if (updatedMeasures) _Messenger.Publish(new MessageDeviceStatusUpdated(this, gateway, fresh, e_UpdateEvent.MeasuresUpdatedAPI));
                                            else if (updatedParameters) _Messenger.Publish(new MessageDeviceStatusUpdated(this, gateway, fresh, e_UpdateEvent.ParametersUpdatedAPI));
                                            else _Messenger.Publish(new MessageDeviceStatusUpdated(this, gateway, fresh, e_UpdateEvent.DeviceGatewayDataUpdatedAPI));
                                        }
                                    }
                                }
                            }
                            // Published after every reload, even with nothing added or removed.
                            _Messenger.Publish(new MessageHomeUpdated(this, false)); //Even if same, to double check it's loaded

                            Process process = Process.GetCurrentProcess();
                            // CPU is 100 times process CPU time over time since construction; for
                            // example, 2000 ms over 100000 ms logs 2%. Memory is the working set
                            // in MB, so 157286400 bytes logs 150. LoopTime is the time since this
                            // reload began.
                            Logger.V("STATS|CPU={Cpu}%|Mem={Mem}MB|LoopTime={LoopTime}ms", (int)(100 * process.TotalProcessorTime.TotalMilliseconds / _Begin.ElapsedMilliseconds), (process.WorkingSet64 / 1024 / 1024), (int)_LastGatewayList.ElapsedMilliseconds);

                            // Ready is set only after a reload completes; SetStage drops it if a
                            // stop or sleep happened during the pass.
                            SetStage(e_SessionStage.Ready);
                        }

                        //Delay
                        Thread.Sleep(1000);
                    }
                    catch (SessionException ex)
                    {
                        // Each catch sets Disconnected, with the exception message as the warning
                        // where one is passed, and stops both stopwatches, so the pass after the
                        // 5-second pause reloads everything, galrelia gateways included.
                        SESS_E("session error", ex);
                        SetStage(e_SessionStage.Disconnected, ex.Message);
                        _LastGatewayList.Stop();
                        _LastGalreliaRefresh.Stop();

                        //Delay on exception
                        Thread.Sleep(5000);
                    }
                    catch (ApiException ex)
                    {
                        SESS_E("API call exception", ex);
                        SetStage(e_SessionStage.Disconnected, ex.Message);
                        _LastGatewayList.Stop();
                        _LastGalreliaRefresh.Stop();

                        //Delay on exception
                        Thread.Sleep(5000);
                    }
                    catch (Exception ex)
                    {
                        // Any other failure follows the same steps but sets no warning message.
                        SESS_E("Generic.inner", ex);
                        SetStage(e_SessionStage.Disconnected);
                        _LastGatewayList.Stop();
                        _LastGalreliaRefresh.Stop();
                        
                        //Delay on exception
                        Thread.Sleep(5000);
                    }
                }
            }
            catch (Exception ex)
            {
                SESS_E("Generic", ex);
            }

            try
            {
                // Runs once both loops have left; Off is accepted even though _Stop is true.
                SetStage(e_SessionStage.Off);
            }
            catch (Exception ex)
            {
                SESS_E("Generic.ExitException", ex);
                // If SetStage throws, the field is set directly, and no SessionStageChanged is
                // published.
                _StageRO = e_SessionStage.Off;
            }
        }

        /// <summary>
        /// Runs on the loader thread, which blocks on it. It fetches the guest invitations through
        /// galrelia and makes Invitations match them, then refreshes the badge and initialises the
        /// notification service. Errors are logged and not rethrown.
        /// </summary>
        private async Task RefreshInvitations()
        {
            try
            {
                SESS_I("refreshing invites");

                var deviceListGalrelia = await Manager.Instance.GetGuestDeviceListAsyncGalrelia(GetIdToken(), GetRefreshToken()).ConfigureAwait(false);
                // The call may return a renewed id token, which is saved before the list is used.
                SetIdToken(deviceListGalrelia.IdToken);

                SESS_I("galrelia invites working via signalR");

                // An empty server list replaces the collection with a new empty instance instead
                // of clearing the existing one.
                if (deviceListGalrelia.invites.Count == 0)
                    Invitations = new ObservableCollection<ApiGuestInviteDetail>();
                else
                {
                    #region === Caching / avoiding de-serailize penalizations ====
                    // Existing entries are kept and only differences are applied, matched on id
                    // and mac_address. For example, local {1,2} and server {2,3} add 3 and then
                    // remove 1, leaving {2,3}.
                    foreach (var item in deviceListGalrelia.invites)
                        if (!Invitations.Any(x => x.InviteInstance.id == item.id && x.InviteInstance.mac_address == item.mac_address))
                            Invitations.Add(new ApiGuestInviteDetail(item));

                    // ToList takes a snapshot so entries can be removed from the collection while
                    // it is being walked.
                    foreach (var item in Invitations.ToList())
                        if (!deviceListGalrelia.invites.Any(x => x.id == item.InviteInstance.id && x.mac_address == item.InviteInstance.mac_address))
                            Invitations.Remove(item);
                    #endregion
                }

                // The badge is set from the final count, and Init runs after each refresh that
                // succeeds.
                _Notification.RefreshBadgeNumber(Invitations.Count);
                _Notification.Init();
            }
            catch (SessionException ex1)
            {
                SESS_E("refresh invitations session error", ex1);
            }
            catch (ApiException ex2)
            {
                SESS_E("refresh invitations API error", ex2);
            }
            catch (Exception ex)
            {
                SESS_E("refresh invitations task error", ex);
            }
        }
        #endregion

        #region === Local Logs ====
        /// <summary>
        /// Each helper prefixes the message with the calling member, the stage and the gateway and
        /// invitation counts; for example, GatewayLoader in Ready with 2 gateways and no
        /// invitations writes "GatewayLoader[Ready|G2|I0]: ". A null collection leaves its count
        /// blank.
        /// </summary>
        private void SESS_I(string message, [CallerMemberName] string caller = "SESS_I")
        {
            Logger.I(caller + "[" + Stage + "|G" + Gateways?.Count + "|I" + Invitations?.Count + "]: " + message);
        }
        private void SESS_D(string message, [CallerMemberName] string caller = "SESS_D")
        {
            Logger.D(caller + "[" + Stage + "|G" + Gateways?.Count + "|I" + Invitations?.Count + "]: " + message);
        }
        private void SESS_V(string message, [CallerMemberName] string caller = "SESS_V")
        {
            Logger.V(caller + "[" + Stage + "|G" + Gateways?.Count + "|I" + Invitations?.Count + "]: " + message);
        }
        private void SESS_W(string message, [CallerMemberName] string caller = "SESS_W")
        {
            Logger.W(caller + "[" + Stage + "|G" + Gateways?.Count + "|I" + Invitations?.Count + "]: " + message);
        }
        /// <summary>
        /// The exception comes before the optional caller parameter, so calls that pass only a
        /// message still get the caller name filled in.
        /// </summary>
        private void SESS_E(string message, Exception ex = null, [CallerMemberName] string caller = "SESS_E")
        {
            Logger.E(caller + "[" + Stage + "|G" + Gateways?.Count + "|I" + Invitations?.Count + "]: " + message, ex);
        }
        #endregion
    }
}
