/*
 * Keeps the app-side state of one gateway on top of an ApiGateway record: its device list, a phase
 * state machine, an estimate of the gateway clock and a queue of user commands. RefreshStatus
 * takes in fresh api data, real-time status and device lists, and RefreshDevices merges the
 * devices and starts CommandsQueueManager on a pool task once devices exist while the gateway is
 * stopped. That loop takes commands one at a time, moves Pinging to Editing, applies each command
 * to its device, and once the queue is empty and the edit window has run out or been cleared by
 * ExecuteNow, calls ApplyChangesAPI to push the changes through the api or as SignalR control
 * messages before going back to Pinging. RefreshGatewayPhase, called from outside, moves between
 * Unpair, Pinging and Disconnected by comparing the last update timestamps with SNTP time. Every
 * phase change is published through the MvvmCross messenger, and while stopping or sleeping every
 * phase except Sleeping is ignored.
 */
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using MITEVEX.Utility.Core;
using ZALRAVEL.Functions;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using ZALRAVEL.Services;
using ApiService.Models;
using ApiService.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ZALRAVEL.DataModels
{
    public class Gateway
    {
        /// <summary>
        /// These three are expression-bodied, so every read calls Resolve on the IoC container
        /// again; nothing is stored on the type or the instance, and the container must be set up
        /// before any member that logs, publishes or reads the session runs.
        /// </summary>
        private static IMvxMessenger _Messenger => Mvx.IoCProvider.Resolve<IMvxMessenger>();
        private static IPrefService _Prefs => Mvx.IoCProvider.Resolve<IPrefService>();
        private static ISessionService _SessionService => Mvx.IoCProvider.Resolve<ISessionService>();

        /// <summary>
        /// ID comes from pre-incrementing the shared Constants.IDGenerator, so each gateway built
        /// here gets the counter's previous value plus one. The gateway starts with _Stop true, so
        /// no command loop runs until RefreshDevices sees devices, and with _FirstStart true, so
        /// the first RefreshStatus in Unpair sends the wake-up. The phase is written to the field,
        /// which bypasses the Phase setter, so nothing is published or logged. _LastEditing stays
        /// null.
        /// </summary>
        public Gateway(ApiGateway apiGw)
        {
            ID = ++Constants.IDGenerator;
            LastCommandId = 0;
            _Stop = true;
            _Sleep = false;
            _FirstStart = true;
            _PhaseRO = e_GatewayPhase.Unpair;
            _ToastIdToShow = null;
            Instance = apiGw;
            Devices = new List<DeviceIot>();
            _NowUtcLastTimeFiller = new Stopwatch();
            Commands = new ConcurrentQueue<GatewayCommand>();
        }


        /// <summary>
        /// All fields keep their defaults here: ID is 0, _Stop is false, and Instance, Devices,
        /// Commands and the clock stopwatch are null.
        /// </summary>
        public Gateway() { }


        /// <summary>
        /// Backs IsChangedForAPI. When it is true, ApplyChangesAPI sends the gateway record itself
        /// through the api, and it is cleared at the end of every pass that had something to apply.
        /// </summary>
        private bool _IsChangedForAPI;
        /// <summary>
        /// Backing field of Phase. Only the constructor, the finalizer and the last-resort exit
        /// path of the command loop write it directly, which skips the guard, the log line and the
        /// notifications.
        /// </summary>
        private e_GatewayPhase _PhaseRO;
        /// <summary>
        /// Edit-window timer. A null value means no window, so the empty-queue branch of the loop
        /// applies changes at once. The loop starts it on Pinging to Editing, restarts it for each
        /// command that arrives during Editing, and ExecuteNow clears it.
        /// </summary>
        private Stopwatch _LastEditing;
        /// <summary>
        /// True while no command loop should run. The loop checks it on every pass, and the Phase
        /// setter accepts only Sleeping while it is set. Only RefreshDevices clears it, at the
        /// moment it starts the loop.
        /// </summary>
        private bool _Stop;
        /// <summary>
        /// Set by Sleep and cleared by Resume. While it is set, the Phase setter accepts only
        /// Sleeping, and the loop keeps waiting in its 500 ms Sleeping branch.
        /// </summary>
        private bool _Sleep;
        /// <summary>
        /// While this is true, RefreshStatus calls InitGateway whenever the phase is Unpair or
        /// Sleeping. InitGateway clears it only after the wake-up has been posted or enqueued, so a
        /// case it cannot handle is retried on the next refresh.
        /// </summary>
        private bool _FirstStart;
        /// <summary>
        /// Latest real-time status. It is kept so that later RefreshStatus calls that carry no
        /// status still build and refresh devices against the newest one received.
        /// </summary>
        private ApiGatewayRealTimeStatus _RealTimeStatus;
        /// <summary>
        /// Latest parameters timestamp in UTC seconds, taken from the status. RefreshGatewayPhase
        /// compares it with TimestampLastRefresh and uses the larger of the two.
        /// </summary>
        private uint _TimestampLastParameters;
        /// <summary>
        /// UTC time of the gateway as last received in a status message
        /// </summary>
        private DateTime _NowUtcLast;
        /// <summary>
        /// Restarted each time _NowUtcLast moves forward, so NowUtc equals the last gateway time
        /// plus the time elapsed since it arrived.
        /// </summary>
        private Stopwatch _NowUtcLastTimeFiller;

        /// <summary>
        /// Toast id published once after the next ApplyChangesAPI pass that applies changes; null
        /// means no toast. The weekly update sets it, and every other successful command clears it.
        /// </summary>
        private int? _ToastIdToShow;

        /// <summary>
        /// Writes the fields directly, so no log line, messenger publish or device notification
        /// happens during finalization.
        /// </summary>
        ~Gateway()
        {
            _Stop = true;
            _Sleep = true;
            _PhaseRO = e_GatewayPhase.Sleeping;
        }


        /// <summary>
        /// Assigned once in the constructor. It appears as G:&lt;ID&gt; in every log prefix and in
        /// ToString.
        /// </summary>
        public int ID { get; }

        public ApiGateway Instance { get; private set; }

        public List<DeviceIot> Devices { get; private set; }

        /// <summary>
        /// Other threads can enqueue while the loop dequeues. The loop is the single consumer,
        /// except that InitGateway drains the queue before enqueuing a wake-up.
        /// </summary>
        public ConcurrentQueue<GatewayCommand> Commands { get; private set; }

        /// <summary>
        /// RefreshGatewayPhase takes the larger of this and _TimestampLastParameters as the time of
        /// the last update. When both are 0, the gateway is treated as never having reported.
        /// </summary>
        public uint TimestampLastRefresh { get; set; }

        /// <summary>
        /// Current command id. LastCommandGetNext advances it and skips 0.
        /// </summary>
        public byte LastCommandId { get; set; }

        /// <summary>
        /// These pass-throughs read Instance on every access. Galrelia picks the transport in
        /// ApplyChangesAPI and InitGateway, and DevId and DevNum select the wake-up payload.
        /// </summary>
        public bool Galrelia => Instance.galrelia;

        public e_DevId DevId => Instance.DevId;

        public byte DevNum => Instance.DevNum;

        public string Mac => Instance.mac_address;

        /// <summary>
        /// The getter reads Instance.GroupVolatile while the setter writes Instance.group, so get
        /// and set use different members of Instance.
        /// </summary>
        public string Group
        {
            get => Instance.GroupVolatile;
            set => Instance.group = value;
        }

        public string Subgroup
        {
            get => Instance.subgroup;
            set => Instance.subgroup = value;
        }

        public string Name
        {
            get => Instance.name;
            set => Instance.name = value;
        }

        public string Timezone
        {
            get => Instance.timezone;
            set => Instance.timezone = value;
        }

        /// <summary>
        /// Treated as milliseconds: Now adds it with AddMilliseconds. It is not set in this class.
        /// </summary>
        public int TimezoneOffset { get; set; }

        public List<byte> ActiveDevices { get; set; }

        public int ActiveDevicesNumber => ActiveDevices.Count();

        public ushort FwCpuVersion { get; set; }

        public ushort FwWifiVersion { get; set; }

        public string GMAC => Instance.GMAC;

        /// <summary>
        /// Set to true after a successful raise or reduce of the setpoint. It goes back to false
        /// when the loop returns from Editing or Writing to Pinging.
        /// </summary>
        public bool LongEditing { get; private set; }

        public int ParametersDeadLockPrevention { get; set; }

        public bool IsChangedForAPI { get => _IsChangedForAPI; set => _IsChangedForAPI = value; }

        /// <summary>
        /// Changes are guarded, logged and published. A set that is refused or does nothing returns
        /// silently, apart from the warning log when a late state is ignored.
        /// </summary>
        public e_GatewayPhase Phase
        {
            get => _PhaseRO;
            internal set
            {
                // Setting the same value again returns here, so it causes no log line, no publish
                // and no device RaisePhase.
                if (_PhaseRO == value) return;

                // While stopping, or while sleeping, only Sleeping gets through. For example,
                // after Stop the Pinging that RefreshGatewayPhase tries to set is dropped with a
                // warning, while Stop's own Sleeping passes. If _Stop is still true when Resume
                // runs, its Unpair is dropped too and the phase stays Sleeping.
                if ((_Stop && value != e_GatewayPhase.Sleeping) || (_Sleep && !(value == e_GatewayPhase.Sleeping)))
                {
                    GW_W("Ignoring late state because stopping or sleeping: " + value.ToString(), nameof(Phase));
                    return;
                }

                // The log line is written before the assignment, so its [Phase] prefix still shows
                // the old phase.
                GW_W(_PhaseRO.ToString() + " --> " + value.ToString(), nameof(Phase));
                _PhaseRO = value;

                // The publish and the per-device RaisePhase run on the caller's thread, which can
                // be the command loop's pool task.
                _Messenger.Publish(new MessageDeviceChanged(this, this));
                foreach (var d in Devices) d.RaisePhase();
            }
        }

        /// <summary>
        /// Gateway local time is NowUtc plus TimezoneOffset in milliseconds. For example, a last
        /// status at 10:00:00 UTC, 30000 ms elapsed and an offset of 3600000 give 11:00:30.
        /// </summary>
        public DateTime Now
        {
            get
            {
                return this.NowUtc.AddMilliseconds(TimezoneOffset);
            }
        }

        /// <summary>
        /// Before any status arrives, _NowUtcLast is default(DateTime) and the stopwatch has not
        /// been started, so this returns default(DateTime).
        /// </summary>
        private DateTime NowUtc
        {
            get
            {
                return _NowUtcLast.AddMilliseconds(_NowUtcLastTimeFiller.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// _Stop is set before the phase, so the guard lets only Sleeping through and the loop's
        /// while condition ends the loop on its next pass. When the loop exits it sets Sleeping
        /// again, which is then a no-op.
        /// </summary>
        public void Stop()
        {
            try
            {
                GW_W("Stopping...", nameof(Stop));
                _Stop = true;
                Phase = e_GatewayPhase.Sleeping;
            }
            catch (Exception exc)
            { GW_E("stop gateway", exc, nameof(Stop)); }
        }

        /// <summary>
        /// _Stop is left as it is, so a running loop keeps going but only waits 500 ms per pass
        /// while in Sleeping.
        /// </summary>
        public void Sleep()
        {
            try
            {
                GW_W("Sleeping...", nameof(Sleep));
                _Sleep = true;
                Phase = e_GatewayPhase.Sleeping;
            }
            catch (Exception exc)
            { GW_E("sleep gateway", exc, nameof(Sleep)); }
        }

        /// <summary>
        /// _Sleep must be cleared before Unpair is set, or the guard drops the change. _FirstStart
        /// is set so that the next RefreshStatus sends the wake-up again; RefreshStatus accepts
        /// Sleeping as well as Unpair for this.
        /// </summary>
        public void Resume()
        {
            try
            {
                GW_W("Resuming...", nameof(Resume));
                _FirstStart = true;
                _Sleep = false;
                Phase = e_GatewayPhase.Unpair;
            }
            catch (Exception exc)
            { GW_E("resume gateway", exc, nameof(Resume)); }
        }

        /// <summary>
        /// Uses the enum name as the caller label in the log.
        /// </summary>
        public void ExecuteNow(e_CommandType commandCaller) => ExecuteNow(commandCaller.ToString());

        public void ExecuteNow(string caller)
        {
            GW_I("[" + caller + "] Don't wait 5s editing timeout, applying commands right now. Commands=" + Commands.Count.ToString(), nameof(ExecuteNow));
            // With the timer cleared, the empty-queue branch of the loop calls ApplyChangesAPI on
            // its next empty pass without waiting for EDIT_MODE_TIMEOUT_MS. Commands that are
            // still queued are handled first, because the apply happens only when the queue is
            // empty.
            _LastEditing = null;
        }

        /// <summary>
        /// Returns the next id in the sequence 1 to 255 and then 1 again. The value 0 is skipped,
        /// so it appears only as the starting value. For example, 255 becomes 0 on the first
        /// increment and 1 on the second. The unchecked block keeps the wrap from throwing even in
        /// a checked build.
        /// </summary>
        public byte LastCommandGetNext()
        {
            unchecked
            {
                LastCommandId++;
                if (LastCommandId == 0)
                    LastCommandId++;
                Logger.V("{Gateway} LastCommandGetNext={NextCommand}", this, LastCommandId);
                return LastCommandId;
            }
        }

        /// <summary>
        /// The steps run in this order: api fields, real-time status and clock, device merge,
        /// first-start wake-up, then device timestamps. freshedDevices is the list built from
        /// apiDevicesShowable in this call, or a new empty list when that is null; RefreshDevices
        /// may add its instances into Devices.
        /// </summary>
        internal void RefreshStatus(out List<DeviceIot> freshedDevices, ApiGateway apiGateway = null, ApiGatewayRealTimeStatus apiRealTimeStatus = null, IEnumerable<ApiGateway> apiDevicesShowable = null)
        {
            //Refresh gateway api data and bring here internal dependent values
            if (apiGateway != null)
            {
                RefreshApiData(apiGateway);
            }

            //Refresh real time status
            if (apiRealTimeStatus != null)
            {
                // The status is stored even when it is older than the current one, but the clock
                // below only moves forward.
                _RealTimeStatus = apiRealTimeStatus;
                var j = apiRealTimeStatus.ToUtcNow(this.DevId, this.DevNum);
                // Only a newer gateway time restarts the stopwatch, so NowUtc never jumps back.
                // For example, with _NowUtcLast at 12:00:00 and 5 s elapsed, a status saying
                // 11:59:58 is ignored and NowUtc stays at 12:00:05.
                if (_NowUtcLast < j)
                {
                    _NowUtcLastTimeFiller.Restart();
                    _NowUtcLast = j;
                }
                // This is overwritten on every status, even if the new value is smaller.
                apiRealTimeStatus.TimestampLatestUTCSeconds(this.DevId, this.DevNum, out uint k);
                _TimestampLastParameters = k;
            }

            if (apiDevicesShowable != null)
            {
                //Freshing devices from new api data
                freshedDevices = IotUtility.ToDeviceIotList(this, _RealTimeStatus, Instance, apiDevicesShowable);
                // This merge can start the command loop.
                RefreshDevices(freshedDevices);
            }
            else freshedDevices = new List<DeviceIot>();

            //Initial message send to show the device I'm logged to
            if (_FirstStart && (Phase == e_GatewayPhase.Unpair || Phase == e_GatewayPhase.Sleeping))
                InitGateway();

            //Refreshing devices rt status
            foreach (var d in Devices)
                d.RefreshTimestamps(_RealTimeStatus);
        }

        /// <summary>
        /// Returns false only when SNTP time cannot be read, and in that case the phase is left
        /// alone. Otherwise the delay is the SNTP time minus the later of the two update
        /// timestamps, never below 0, and 660 seconds is the threshold. Editing, Writing and
        /// Sleeping never change here, and neither does Disconnected once data is stale.
        /// </summary>
        internal bool RefreshGatewayPhase()
        {
            if (!SNTPProvider.SNTPCurrentTimestampUnixSeconds(out var timestampNowSeconds, null, null))
            {
                GW_E("Can't get SNTP from server", caller: nameof(RefreshGatewayPhase));
                return false;
            }

            // When both timestamps are 0, this is 0, and the delay below becomes the whole SNTP
            // value, which takes the stale branch unless that value is 660 or less.
            var timestampFreshed = this._TimestampLastParameters > this.TimestampLastRefresh ? this._TimestampLastParameters : this.TimestampLastRefresh;
            // If the timestamps are ahead of SNTP time, the delay is 0 instead of wrapping the
            // uint.
            var secondsDelay = (uint)(timestampNowSeconds > timestampFreshed ? timestampNowSeconds - timestampFreshed : 0);
            GW_D("Updating data... Gateway.NowUtc=" + this.NowUtc.ToString() + ".Now=, delay=" + timestampNowSeconds.ToString() + "-" + timestampFreshed.ToString() + "=" + secondsDelay.ToString() + "s", nameof(RefreshGatewayPhase));

            // 11 * 60 is 660 seconds. For example, SNTP 1000 and freshed 300 give a delay of 700,
            // which counts as stale; freshed 400 gives 600, which counts as fresh.
            if (secondsDelay > 11 * 60)
            {
                // From Unpair, stale data that did exist leads to Disconnected, while no data at
                // all keeps it in Unpair.
                if (Phase == e_GatewayPhase.Unpair)
                {
                    if (timestampFreshed != 0)
                    {
                        Phase = e_GatewayPhase.Disconnected;
                        GW_W("No more updates since " + (secondsDelay / 60).ToString() + " minutes. Going disconnected FROM UNPAIR after " + (11 * 60).ToString() + " seconds", nameof(RefreshGatewayPhase));
                    }
                }
                else if (Phase == e_GatewayPhase.Pinging)
                {
                    // From Pinging, a lack of any timestamp leads back to Unpair, and data that
                    // exists but is stale leads to Disconnected.
                    if (timestampFreshed == 0)
                    {
                        Phase = e_GatewayPhase.Unpair;
                        GW_W("Disappeared measure/paramters. Gone unpair", nameof(RefreshGatewayPhase));
                    }
                    else
                    {
                        Phase = e_GatewayPhase.Disconnected;
                        GW_W("No more updates since " + (secondsDelay / 60).ToString() + " minutes. Going disconnected after " + (11 * 60).ToString() + " seconds", nameof(RefreshGatewayPhase));
                    }
                }
            }
            else
            {
                // Fresh data turns Unpair or Disconnected into Pinging, for example a delay of 30
                // s while Disconnected. Pinging, Editing and Writing stay as they are.
                if (Phase == e_GatewayPhase.Unpair || Phase == e_GatewayPhase.Disconnected)
                {
                    // With fresh data, a freshed value of 0 is reachable only when the SNTP value
                    // itself is 660 or less.
                    if (timestampFreshed == 0)
                    {
                        Phase = e_GatewayPhase.Unpair;
                        GW_W("Disappeared measure/paramters. Gone unpair", nameof(RefreshGatewayPhase));
                    }
                    else
                    {
                        Phase = e_GatewayPhase.Pinging;
                        GW_W("Gateway returned alive! Update: " + secondsDelay.ToString() + " seconds. Going pinging", nameof(RefreshGatewayPhase));
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Produces text such as "|G:3|Hall[mac](G1, S1)&lt;CHGD&gt;", where the suffix appears
        /// only while IsChangedForAPI is set.
        /// </summary>
        public override string ToString()
        {
            return "|G:" + ID.ToString() + "|" + Name + "[" + Mac + "](" + Group + ", " + Subgroup + ")" + (IsChangedForAPI ? "<CHGD>" : "");
        }


        /// <summary>
        /// Runs on a pool task until _Stop is set. Each pass waits 500 ms while Sleeping, or 100 ms
        /// when the queue is empty. It then adjusts the phase for any queued commands and either
        /// dequeues and applies one command, or, when the queue is empty and the edit window has
        /// expired or been cleared, applies the pending changes.
        /// </summary>
        private void CommandsQueueManager()
        {
            try
            {
                GW_I("Starting command queue...", nameof(CommandsQueueManager));

                while (!_Stop)
                {
                    try
                    {
                        if (Phase == e_GatewayPhase.Sleeping)
                        {
                            Thread.Sleep(500);
                            continue;
                        }

                        // The count is checked again after the wait, because a command may have
                        // arrived during it.
                        if (Commands.Count == 0) Thread.Sleep(100);

                        if (Commands.Count > 0)
                        {
                            switch (Phase)
                            {
                                // The phase can become Sleeping between the check at the top of
                                // the pass and here. In that case every queued command is
                                // discarded, each one logged, and the pass starts over.
                                case e_GatewayPhase.Sleeping:
                                    GatewayCommand cmdToDelete;
                                    while (true)
                                    {
                                        if (Commands.TryDequeue(out cmdToDelete))
                                        {
                                            GW_E("Sleeping. Removing command " + cmdToDelete?.ToString(), caller: nameof(CommandsQueueManager));
                                            continue;
                                        }
                                        else
                                        {
                                            break;
                                        }

                                    }
                                    continue;
                                // In these phases commands are still applied, but no edit window
                                // starts. With _LastEditing null, the changes go out as soon as
                                // the queue is empty.
                                case e_GatewayPhase.Unpair:
                                case e_GatewayPhase.Disconnected:
                                    GW_I(Phase.ToString().ToUpper() + ". Should arrive only api commands, count=" + Commands.Count.ToString(), nameof(CommandsQueueManager));
                                    break;
                                // The first command after Pinging opens the edit window, and later
                                // commands reuse it.
                                case e_GatewayPhase.Pinging:
                                    GW_I("Starting editing. Queued commands=" + Commands.Count.ToString(), nameof(CommandsQueueManager));
                                    Phase = e_GatewayPhase.Editing;
                                    _LastEditing = Stopwatch.StartNew();
                                    break;
                                // Each command that arrives during Editing extends the window, so
                                // a burst of taps is written in one pass.
                                case e_GatewayPhase.Editing:
                                    GW_I("Restarting editing. Queued commands=" + Commands.Count.ToString(), nameof(CommandsQueueManager));
                                    _LastEditing?.Restart();
                                    break;
                                // continue leaves the command in the queue, and it is tried again
                                // on the next pass.
                                case e_GatewayPhase.Writing:
                                    GW_E("WRITING: Delaying command. Queued commands=" + Commands.Count.ToString(), caller: nameof(CommandsQueueManager));
                                    continue;
                                // The command is not dequeued before this throw, so the inner
                                // catch logs it and pauses 1 s on each pass while the phase stays
                                // unhandled.
                                default:
                                    throw new NotImplementedException("missing command pahse");
                            }
                        }

                        // Counted again because the Sleeping case or another consumer may have
                        // emptied the queue.
                        if (Commands.Count > 0)
                        {
                            // A failed dequeue only logs, and the next pass tries again.
                            if (Commands.TryDequeue(out GatewayCommand cmd))
                            {
                                switch (cmd.CommandType)
                                {
                                    // Sends nothing unless cmd.CommandGateway is set. For the two
                                    // listed DevIds, one control message is built from the
                                    // gateway's own DevId and DevNum. Otherwise one message goes
                                    // out per device, each addressed to the gateway Mac. No change
                                    // flag is set and the window is not cleared.
                                    case e_CommandType.WakeUpDevice:
                                        {
                                            GW_I("Gateway wakeup command to send to every connected device", nameof(CommandsQueueManager));

                                            if (cmd.CommandGateway != null)
                                            {
                                                //Wakeup melnonex gateway
                                                //Wakeup galrelia gateway
                                                if ((DevId == e_DevId.GS001M_SWITCH || DevId == e_DevId.GIW01MR_CHRONO))
                                                {
                                                    var awMsg = IotUtility.ToWakeupApiGatewayParameters(DevId, DevNum);
                                                    var params1 = IotMessage.FactoryMac(e_IotMessageType.Control, Mac, awMsg);
                                                    _Messenger.Publish(new MessageSignalRControl(this, params1));
                                                }
                                                else //Wakeup galrelia devices
                                                {
                                                    foreach (var d in Devices)
                                                    {
                                                        var awMsg = IotUtility.ToWakeupApiGatewayParameters(d.DevId, d.DevNum);
                                                        var params2 = IotMessage.FactoryMac(e_IotMessageType.Control, Mac, awMsg);
                                                        _Messenger.Publish(new MessageSignalRControl(this, params2));
                                                    }
                                                }
                                                GW_I("Gateway wakeup command sent", nameof(CommandsQueueManager));
                                            }
                                        }
                                        break;
                                    // UserData must be a boxed bool, because any other type makes
                                    // the unboxing cast throw into the inner catch. No ExecuteNow
                                    // is called, so repeated raises are gathered until the edit
                                    // window runs out.
                                    case e_CommandType.RaiseTemp:
                                        {
                                            GW_I("RAISING, fast mode=" + cmd.UserData?.ToString(), nameof(CommandsQueueManager));
                                            var res = cmd.ThermoProg.UserRaiseManualSetpoint((bool)cmd.UserData);
                                            if (res)
                                            {
                                                LongEditing = true;
                                                _Messenger.Publish(new MessageDeviceChanged(this, cmd.ThermoProg));
                                                _ToastIdToShow = null;
                                            }
                                            GW_I("Raised=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    // Works like the raise: a bool fast-mode flag, LongEditing on
                                    // success, and no early apply.
                                    case e_CommandType.ReduceTemp:
                                        {
                                            GW_I("LOWERING, fast mode=" + cmd.UserData?.ToString(), nameof(CommandsQueueManager));
                                            var res = cmd.ThermoProg.UserDecreaseManualSetpoint((bool)cmd.UserData);
                                            if (res)
                                            {
                                                LongEditing = true;
                                                _Messenger.Publish(new MessageDeviceChanged(this, cmd.ThermoProg));
                                                _ToastIdToShow = null;
                                            }
                                            GW_I("Lowered=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    // UserData is taken as a ProgWeek, and the runtime type of
                                    // CommandDevice chooses the switch or the thermostat path.
                                    // Success sets the toast id that ApplyChangesAPI will publish
                                    // and clears the edit window.
                                    case e_CommandType.UpdateWeeklyAndSetpoint:
                                        {
                                            GW_I("APPLYING WEEKLY=" + Utility.Stringify(((ProgWeek)cmd.UserData)?.ScheduleToArray(cmd.CommandDevice.DevId)), nameof(CommandsQueueManager));
                                            var res = false;
                                            if (cmd.CommandDevice is SwitchProg)
                                            {
                                                res = cmd.SwitchProg.UserUpdateWeekly((ProgWeek)cmd.UserData);
                                                if (res)
                                                {
                                                    _Messenger.Publish(new MessageDeviceChanged(this, cmd.SwitchProg));
                                                    _ToastIdToShow = 4056;
                                                    ExecuteNow(cmd.CommandType);
                                                }

                                            }
                                            else
                                            {
                                                res = cmd.ThermoProg.UserUpdateWeekly((ProgWeek)cmd.UserData);
                                                if (res)
                                                {
                                                    _Messenger.Publish(new MessageDeviceChanged(this, cmd.ThermoProg));
                                                    _ToastIdToShow = 4056;
                                                    ExecuteNow(cmd.CommandType);
                                                }
                                            }
                                            GW_I("Weekly=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    // UserData must be a boxed bool. On success the window is
                                    // cleared so the change is written on the next empty pass.
                                    case e_CommandType.ChangeSummerWinterMode:
                                        {
                                            GW_I("CHANGING SUMMER/WINTER MODE TO " + cmd.UserData?.ToString(), nameof(CommandsQueueManager));
                                            var res = cmd.ThermoProg.UserChangeSummerWinterMode((bool)cmd.UserData);
                                            if (res)
                                            {
                                                _Messenger.Publish(new MessageDeviceChanged(this, cmd.ThermoProg));
                                                _ToastIdToShow = null;

                                                ExecuteNow(cmd.CommandType);
                                            }
                                            GW_I("Changed summer/winter mode=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    // For switches, UserData is read with as, so data of another
                                    // type gives null and the member access that follows throws
                                    // into the inner catch. Thermostats take a boxed bool.
                                    case e_CommandType.ChangeFunctioning:
                                        {
                                            GW_I("CHANGING FUNCTIONING MANUAL/SCHEDULED TO " + cmd.UserData?.ToString(), nameof(CommandsQueueManager));
                                            var res = false;
                                            if (cmd.CommandDevice is SwitchProg)
                                            {
                                                var switchdata = cmd.UserData as SwitchProgFunctioningCommandData;
                                                res = cmd.SwitchProg.UserChangeFunctioning(switchdata.ToOn, switchdata.Scheduled, switchdata.Impulsive, switchdata.ImpulseDuration);
                                                if (res)
                                                {
                                                    // The page starts the impulse countdown at once, but it only runs once impulse mode is set here.
                                                    if (switchdata.Impulsive && switchdata.ToOn)
                                                        (cmd.SwitchProg as SwitchProgGS001M)?.StartLocalImpulseCountdown(true);
                                                    _Messenger.Publish(new MessageDeviceChanged(this, cmd.SwitchProg));
                                                    _ToastIdToShow = null;

                                                    ExecuteNow(cmd.CommandType);
                                                }
                                            }
                                            else
                                            {
                                                res = cmd.ThermoProg.UserChangeFunctioning((bool)cmd.UserData);
                                                if (res)
                                                {
                                                    _Messenger.Publish(new MessageDeviceChanged(this, cmd.ThermoProg));
                                                    _ToastIdToShow = null;

                                                    ExecuteNow(cmd.CommandType);
                                                }
                                            }
                                            GW_I("Changed manual/scheduled mode=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    // UserData must be a boxed bool. Success publishes the change
                                    // and clears the window.
                                    case e_CommandType.ChangeManualMode:
                                        {
                                            GW_I("CHANGING MANUAL MODE TEMPORARY/PERMANENT TO " + cmd.UserData?.ToString(), nameof(CommandsQueueManager));
                                            var res = cmd.ThermoProg.UserChangeManualMode((bool)cmd.UserData);
                                            if (res)
                                            {
                                                _Messenger.Publish(new MessageDeviceChanged(this, cmd.ThermoProg));
                                                _ToastIdToShow = null;

                                                ExecuteNow(cmd.CommandType);
                                            }
                                            GW_I("Changed manual mode=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    // The unboxing cast requires a boxed ushort exactly; a boxed
                                    // int would throw InvalidCastException.
                                    case e_CommandType.ApplyBoost:
                                        {
                                            GW_I("APPLYING BOOST=" + cmd.UserData?.ToString(), nameof(CommandsQueueManager));
                                            var res = cmd.ThermoProg.UserSetBoost((ushort)cmd.UserData);
                                            if (res)
                                            {
                                                _Messenger.Publish(new MessageDeviceChanged(this, cmd.ThermoProg));
                                                _ToastIdToShow = null;
                                                ExecuteNow(cmd.CommandType);
                                            }
                                            GW_I("Boosted=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    // The command goes to ThermoProg, while the change message is
                                    // sent for CommandDevice.
                                    case e_CommandType.ChangeLanguage:
                                        {
                                            GW_I("CHANGING LANGUAGE TO " + cmd.UserData?.ToString(), nameof(CommandsQueueManager));
                                            var res = cmd.ThermoProg.UserSetLanguage((e_DeviceLanguage)cmd.UserData);
                                            if (res)
                                            {
                                                _Messenger.Publish(new MessageDeviceChanged(this, cmd.CommandDevice));
                                                _ToastIdToShow = null;
                                                ExecuteNow(cmd.CommandType);
                                            }
                                            GW_I("Changed language=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    // This goes through CommandDevice, so it covers any device
                                    // type, and UserData must be a boxed bool.
                                    case e_CommandType.SwitchOnOffDevice:
                                        {
                                            GW_I("APPLYING SWITCH=" + cmd.UserData?.ToString(), nameof(CommandsQueueManager));
                                            var res = cmd.CommandDevice.UserSwitchOnDevice((bool)cmd.UserData);
                                            if (res)
                                            {
                                                _Messenger.Publish(new MessageDeviceChanged(this, cmd.CommandDevice));
                                                _ToastIdToShow = null;
                                                ExecuteNow(cmd.CommandType);
                                            }
                                            GW_I("Switched=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    // The string cast accepts null, and the device method decides
                                    // what to do with it. This case and the next four follow the
                                    // same pattern: publish, clear the toast and apply early.
                                    case e_CommandType.ChangeDeviceGroup:
                                        {
                                            GW_I("APPLYING DEV GROUP=" + cmd.UserData?.ToString(), nameof(CommandsQueueManager));
                                            var res = cmd.CommandDevice.UserChangeDeviceGroup((string)cmd.UserData);
                                            if (res)
                                            {
                                                _Messenger.Publish(new MessageDeviceChanged(this, cmd.CommandDevice));
                                                _ToastIdToShow = null;
                                                ExecuteNow(cmd.CommandType);
                                            }
                                            GW_I("Renamed=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    case e_CommandType.ChangeDeviceSubgroup:
                                        {
                                            GW_I("APPLYING DEV SUBGROUP=" + cmd.UserData?.ToString(), nameof(CommandsQueueManager));
                                            var res = cmd.CommandDevice.UserChangeDeviceSubgroup((string)cmd.UserData);
                                            if (res)
                                            {
                                                _Messenger.Publish(new MessageDeviceChanged(this, cmd.CommandDevice));
                                                _ToastIdToShow = null;
                                                ExecuteNow(cmd.CommandType);
                                            }
                                            GW_I("Renamed=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    case e_CommandType.ChangeDeviceName:
                                        {
                                            GW_I("APPLYING DEV NAME=" + cmd.UserData?.ToString(), nameof(CommandsQueueManager));
                                            var res = cmd.CommandDevice.UserChangeDeviceName((string)cmd.UserData);
                                            if (res)
                                            {
                                                _Messenger.Publish(new MessageDeviceChanged(this, cmd.CommandDevice));
                                                _ToastIdToShow = null;
                                                ExecuteNow(cmd.CommandType);
                                            }
                                            GW_I("Renamed=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    case e_CommandType.ChangeGatewayTimezone:
                                        {
                                            GW_I("APPLYING TIMEZONE=" + cmd.UserData?.ToString(), nameof(CommandsQueueManager));
                                            var res = cmd.CommandDevice.UserChangeTimezone((string)cmd.UserData);
                                            if (res)
                                            {
                                                _Messenger.Publish(new MessageDeviceChanged(this, cmd.CommandDevice));
                                                _ToastIdToShow = null;
                                                ExecuteNow(cmd.CommandType);
                                            }
                                            GW_I("Timezoned=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    case e_CommandType.ChangeGatewayName:
                                        {
                                            GW_I("APPLYING GW NAME=" + cmd.UserData?.ToString(), nameof(CommandsQueueManager));
                                            var res = cmd.CommandDevice.UserChangeGatewayName((string)cmd.UserData);
                                            if (res)
                                            {
                                                _Messenger.Publish(new MessageDeviceChanged(this, cmd.CommandDevice));
                                                _ToastIdToShow = null;
                                                ExecuteNow(cmd.CommandType);
                                            }
                                            GW_I("Renamed=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    // UserData must be a boxed e_TimeHourFormat.
                                    case e_CommandType.ChangeDeviceTimeFormat:
                                        {
                                            GW_I("APPLYING TIME FORMAT=" + cmd.UserData?.ToString(), nameof(CommandsQueueManager));
                                            var res = cmd.CommandDevice.UserChangeTimeFormat((e_TimeHourFormat)cmd.UserData);
                                            if (res)
                                            {
                                                _Messenger.Publish(new MessageDeviceChanged(this, cmd.CommandDevice));
                                                _ToastIdToShow = null;
                                                ExecuteNow(cmd.CommandType);
                                            }
                                            GW_I("Formatted=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    // UserData must be a boxed e_DayOfWeek.
                                    case e_CommandType.ChangeDeviceWeekFirstDay:
                                        {
                                            GW_I("APPLYING FIRST DAY=" + cmd.UserData?.ToString(), nameof(CommandsQueueManager));
                                            var res = cmd.CommandDevice.UserChangeWeekFirstDay((e_DayOfWeek)cmd.UserData);

                                            if (res)
                                            {
                                                _Messenger.Publish(new MessageDeviceChanged(this, cmd.CommandDevice));
                                                _ToastIdToShow = null;
                                                ExecuteNow(cmd.CommandType);
                                            }
                                            GW_I("FirstDayed=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    // The command goes to ThermoProg while the change message is
                                    // sent for CommandDevice, and UserData must be a boxed
                                    // e_TempUnit.
                                    case e_CommandType.ChangeThermostatTempUnit:
                                        {
                                            GW_I("APPLYING THERMO UNIT=" + cmd.UserData?.ToString(), nameof(CommandsQueueManager));
                                            var res = cmd.ThermoProg.UserSetTemperatureUnit((e_TempUnit)cmd.UserData);

                                            if (res)
                                            {
                                                _Messenger.Publish(new MessageDeviceChanged(this, cmd.CommandDevice));
                                                _ToastIdToShow = null;
                                                ExecuteNow(cmd.CommandType);
                                            }
                                            GW_I("TempUnited=" + res.ToString(), nameof(CommandsQueueManager));
                                        }
                                        break;
                                    // The command has already been dequeued, so an unknown type is
                                    // dropped after the inner catch logs it and pauses 1 s.
                                    default:
                                        throw new NotImplementedException("missing command type management for " + cmd.CommandType.ToString());
                                }
                            }
                            else GW_E("Can't pop the command from the queue! Count=" + Commands.Count.ToString(), caller: nameof(CommandsQueueManager));
                        }
                        else
                        {
                            //Get out of editing
                            if (_LastEditing == null || _LastEditing.ElapsedMilliseconds >= Constants.EDIT_MODE_TIMEOUT_MS)
                            {
                                // ApplyChangesAPI does nothing when no change flag is set. An
                                // expired timer is not reset, so this runs on every idle pass
                                // about 100 ms apart.
                                ApplyChangesAPI();
                                if (Phase == e_GatewayPhase.Editing || Phase == e_GatewayPhase.Writing)
                                {
                                    Phase = e_GatewayPhase.Pinging;
                                    LongEditing = false;
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // The inner catch keeps the loop alive after any command or apply error,
                        // with a 1 s pause before the next pass.
                        GW_E("Inner cmd engine", exc, caller: nameof(CommandsQueueManager));
                        Thread.Sleep(1000);
                    }
                }

                GW_W("Stopped command queue", nameof(CommandsQueueManager));
            }
            catch (Exception exc)
            {
                // Catches what escapes the inner block, such as errors from the start-up log line.
                GW_E("Generic", exc, caller: nameof(CommandsQueueManager));
            }
            // The loop always leaves the gateway in Sleeping. If the setter throws, the field is
            // written directly as a last resort.
            try { Phase = e_GatewayPhase.Sleeping; }
            catch (Exception exc)
            {
                GW_E("Generic.ExitException", exc, caller: nameof(CommandsQueueManager));
                _PhaseRO = e_GatewayPhase.Sleeping;
            }
        }

        /// <summary>
        /// Collects the gateway and device change flags, switches to Writing where the phase allows
        /// it, and then performs up to three independent pushes: the gateway record, the device
        /// records and the parameter bytes. After that it clears every flag, shows the pending
        /// toast, and for non-Galrelia gateways asks for aggressive refresh. An exception goes
        /// straight to the catch and skips the resets, so the same changes are attempted again on
        /// the next idle pass.
        /// </summary>
        private void ApplyChangesAPI()
        {
            try
            {
                var apiRefresh = false;
                var parametersRefresh = false;
                foreach (var d in Devices)
                {

                    // All devices are scanned, and any single device with changes is enough to
                    // raise either flag.
                    if (IotUtility.DeviceApiToRefresh(d.IsChangedForAPIDetails)) apiRefresh = true;
                    if (IotUtility.DeviceParametersToRefresh(d.IsChangedForAPIDetails)) parametersRefresh = true;
                }

                if (IsChangedForAPI || apiRefresh || parametersRefresh)
                {
                    // In Unpair or Disconnected the changes are still pushed, but the phase stays
                    // as it is, so the loop's return to Pinging does not happen.
                    if (Phase != e_GatewayPhase.Unpair && Phase != e_GatewayPhase.Disconnected)
                        Phase = e_GatewayPhase.Writing;

                    if (IsChangedForAPI)
                    {
                        Instance.name = Name;
                        Instance.timezone = Timezone;

                        // Galrelia gateways use the id and refresh tokens. Other gateways need a
                        // Melnonex login, and without one the change is only logged.
                        if (Galrelia)
                        {
                            // This blocks the loop thread until the api call finishes. A failure
                            // here skips the resets below, so the changes remain pending.
                            ApiService.Manager.Instance.EditGatewayAsyncGalrelia(Instance, _SessionService.GetIdToken(), _SessionService.GetRefreshToken()).GetAwaiter().GetResult();
                            GW_I("Galrelia gateway api changes applied", nameof(ApplyChangesAPI));
                        }
                        else if (_SessionService.IsLoggedToMelnonex)
                        {
                            ApiService.Manager.Instance.EditGatewayAsync(Instance, _SessionService.MelnonexToken).GetAwaiter().GetResult();
                            GW_I("Melnonex gateway api changes applied", nameof(ApplyChangesAPI));
                        }
                        else GW_E("Gateway error api changes, galrelia=" + Galrelia.ToString() + ", melnonex-logged=" + _SessionService.IsLoggedToMelnonex.ToString());
                    }

                    if (apiRefresh)
                    {
                        //modify only the fresh values... after reloading we need to display then the seleted one, and not update on server non changed values!
                        var apiFreshedDevices = IotUtility.ToFreshedApiGateway(this.Devices);

                        // Each freshed device record is sent in a separate blocking call, using
                        // the same transport rule as the gateway record.
                        foreach (var d in apiFreshedDevices)
                        {
                            if (Galrelia)
                            {
                                ApiService.Manager.Instance.EditGatewayAsyncGalrelia(d, _SessionService.GetIdToken(), _SessionService.GetRefreshToken()).GetAwaiter().GetResult();
                                GW_I("Galrelia device api changes applied", nameof(ApplyChangesAPI));
                            }
                            else if (_SessionService.IsLoggedToMelnonex)
                            {
                                ApiService.Manager.Instance.EditGatewayAsync(d, _SessionService.MelnonexToken).GetAwaiter().GetResult();
                                GW_I("Melnonex device api changes applied", nameof(ApplyChangesAPI));
                            }
                            else GW_E("Device error api changes, galrelia=" + Galrelia.ToString() + ", melnonex-logged=" + _SessionService.IsLoggedToMelnonex.ToString());
                        }
                    }

                    if (parametersRefresh)
                    {
                        //modify only the fresh values... after reloading we need to display then the seleted one, and not update on server non changed values!
                        var cont = IotUtility.ToFreshedApiGatewayParameters(this.Devices);
                        // Parameter bytes go out as a SignalR control message for Galrelia gateways.
                        // For Melnonex they are posted as base64 through the api.
                        if (Galrelia) //Send via SignalR provider
                        {
                            GW_I("Device parameters changes sending via SignalR", nameof(ApplyChangesAPI));
                            // The raw parameter bytes become a control message addressed to the
                            // gateway Mac, and the messenger hands it to whoever subscribes to
                            // SignalR control messages.
                            var params1 = IotMessage.FactoryMac(e_IotMessageType.Control, Mac, cont);
                            _Messenger.Publish(new MessageSignalRControl(this, params1));
                            GW_I("Galrelia device parameters changes applied", nameof(ApplyChangesAPI));
                        }
                        else if (_SessionService.IsLoggedToMelnonex) //Send melnoNex provider
                        {
                            // The same bytes are base64-encoded for the api body.
                            var cont2 = Convert.ToBase64String(cont);
                            ApiService.Manager.Instance.PublishParamsAsync(new ApiGatewayParameters() { mac_address = Mac, data = cont2 }, _SessionService.MelnonexToken).GetAwaiter().GetResult();
                            GW_I("Melnonex device parameters changes applied", nameof(ApplyChangesAPI));
                        }
                        else GW_E("Device error parameters changes, galrelia=" + Galrelia.ToString() + ", melnonex-logged=" + _SessionService.IsLoggedToMelnonex.ToString());
                    }

                    // Flags are cleared once the three attempts are done, even when a branch only
                    // logged an error because no login was available, so those changes are not
                    // sent later.
                    IsChangedForAPI = false;
                    foreach (var d in Devices) d.IsChangedForApiReset();
                    GW_I("Changes applied. RESETTED DEVICES CHANGES", nameof(ApplyChangesAPI));

                    // The toast is published at most once per apply, and the id is cleared right
                    // after.
                    if (_ToastIdToShow != null)
                    {
                        _Messenger.Publish(new MessageErrors(this, MessageErrors.e_ErrorStage.AppWideInfoMessage, MessageErrors.e_ErrorLevel.Info, (int)_ToastIdToShow, true));
                        _ToastIdToShow = null;
                    }

                    // This asks for faster polling after a write, for non-Galrelia gateways only.
                    if (!Galrelia) //Melnonex do not refresh quickly, let's do for them
                        _Messenger.Publish(new MessageAggressiveMode(this, true));
                }
            }
            catch (Exception exc)
            {
                GW_E("Generic", exc, caller: nameof(ApplyChangesAPI));
            }
        }

        /// <summary>
        /// Copies the four fields through the setters, so Group is taken from the fresh
        /// GroupVolatile and written into Instance.group. IsChangedForAPI is not touched.
        /// </summary>
        private void RefreshApiData(ApiGateway apiGwFresh)
        {
            Group = apiGwFresh.GroupVolatile;
            Subgroup = apiGwFresh.subgroup;
            Name = apiGwFresh.name;
            Timezone = apiGwFresh.timezone;
        }

        /// <summary>
        /// Merges by DMAC. Devices that are already known keep their existing instance and state,
        /// fresh devices with a new DMAC are appended, and devices missing from the fresh list are
        /// removed. A fresh instance for a DMAC that is already known is not kept.
        /// </summary>
        private void RefreshDevices(List<DeviceIot> devicesFresh)
        {
            #region REMOVE_OLD_DEV
            for (int i = 0; i < Devices.Count; i++)
            {
                var dToDelete = devicesFresh.FirstOrDefault(d => d.DMAC == Devices[i].DMAC);
                if (dToDelete == null)
                {
                    GW_I("Removing " + Devices[i].DMAC, caller: nameof(RefreshDevices));
                    // Decrementing i makes the loop check the element that shifted into this
                    // index. For example, in [A, B, C] with B missing, B is removed at i = 1, i
                    // goes back to 0 and then to 1, and C is checked next.
                    Devices.RemoveAt(i--);
                }
            }


            for (int i = 0; i < devicesFresh.Count; i++)
            {
                var d = Devices.FirstOrDefault(dd => dd.DMAC == devicesFresh[i].DMAC);
                if (d == null)
                {
                    GW_I("Adding " + devicesFresh[i].DMAC, caller: nameof(RefreshDevices));
                    Devices.Add(devicesFresh[i]);
                }
            }
            #endregion REMOVE_OLD_DEV

            // Starts the loop only while stopped and only once devices exist. After Stop, a later
            // refresh with devices starts a new loop. _Sleep is left as it is, so a new loop
            // started during sleep waits in Sleeping.
            if (_Stop && Devices.Count > 0)
            {
                GW_D(message: "Starting new gateway " + this);
                _Stop = false;
                // Fire and forget: the task is not awaited, and the loop catches its own
                // exceptions.
                Task.Run(CommandsQueueManager).ConfigureAwait(false);
                GW_I("Started new gateway " + this, caller: nameof(RefreshDevices));
            }
        }

        /// <summary>
        /// Sends the first wake-up after a start or resume. For Melnonex Wi-Time it posts the
        /// message directly. For Galrelia it empties the queue and enqueues one WakeUpDevice, which
        /// the loop sends. Any other case only logs, and _FirstStart stays set so the next refresh
        /// tries again.
        /// </summary>
        private void InitGateway()
        {
            try
            {
                // Only a non-Galrelia GIW01MR_CHRONO gateway with a Melnonex login takes the
                // direct api path. The payload is built from the gateway's DevId and DevNum, and
                // the result is not inspected.
                if (!Galrelia && DevId == e_DevId.GIW01MR_CHRONO && _SessionService.IsLoggedToMelnonex)
                {
                    GW_D("Sending first start wake-up command to melnonex Wi-Time", caller: nameof(InitGateway));
                    var message = IotUtility.ToWakeupApiGatewayParameters(DevId, DevNum);
                    var cont = Convert.ToBase64String(message);
                    var res = ApiService.Manager.Instance.PublishParamsAsync(new ApiGatewayParameters() { mac_address = Mac, data = cont }, _SessionService.MelnonexToken).GetAwaiter().GetResult();
                    //Ignore errors... could be a commands running from the last login...

                    _FirstStart = false;
                    GW_D("Sent first start wake-up command", caller: nameof(InitGateway));
                }
                else if (Galrelia)
                {
                    GW_D("Sending first start wake-up command to every galrelia device connected to the gateway", caller: nameof(InitGateway));
                    // Draining first makes the wake-up the only queued command, and it also throws
                    // away any user commands still pending.
                    if (!Commands.IsEmpty)
                        while (!Commands.IsEmpty)
                        { Commands.TryDequeue(out var gatewayCommand); }
                    // The loop's wake-up case sends only when the command has CommandGateway set.
                    Commands.Enqueue(new GatewayCommand(e_CommandType.WakeUpDevice, this));
                    _FirstStart = false;
                    GW_D("Sent first start wake-up command", caller: nameof(InitGateway));
                }
                else GW_W("Init gateway not valid, galrelia=" + Galrelia.ToString() + ", melnonex-logged=" + _SessionService.IsLoggedToMelnonex.ToString(), caller: nameof(InitGateway));
            }
            catch (Exception exc)
            { GW_E("Sent wake-up command error", exc, caller: nameof(InitGateway)); }
        }

        /// <summary>
        /// When caller is omitted, CallerMemberName fills it with the calling member's name. The
        /// line reads like "caller|G:id|[Phase][GMAC,Name]: message", and the Phase read has no
        /// side effects.
        /// </summary>
        private void GW_I(string message, [CallerMemberName] string caller = "GW_I")
        {
            Logger.I(caller + '|' + "G:" + ID.ToString() + '|' + '[' + Phase.ToString() + ']' + '[' + GMAC + ',' + Name + ']' + ": " + message, nameof(GW_I));
        }

        private void GW_D(string message, [CallerMemberName] string caller = "GW_D")
        {
            Logger.D(caller + '|' + "G:" + ID.ToString() + '|' + '[' + Phase.ToString() + ']' + '[' + GMAC + ',' + Name + ']' + ": " + message, nameof(GW_D));
        }

        private void GW_W(string message, [CallerMemberName] string caller = "GW_W")
        {
            Logger.W(caller + '|' + "G:" + ID.ToString() + '|' + '[' + Phase.ToString() + ']' + '[' + GMAC + ',' + Name + ']' + ": " + message, nameof(GW_W));
        }

        /// <summary>
        /// The exception is the second parameter, so calls that have none pass caller by name to
        /// keep it from being taken as the exception.
        /// </summary>
        private void GW_E(string message, Exception ex = null, [CallerMemberName] string caller = "GW_E")
        {
            Logger.E(caller + '|' + "G:" + ID.ToString() + '|' + '[' + Phase.ToString() + ']' + '[' + GMAC + ',' + Name + ']' + ": " + message, ex, nameof(GW_E));
        }
    }
}
