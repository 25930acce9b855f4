/*
 * Keeps one SignalR hub connection for the app and translates between it and the app's messenger
 * and session. Open builds a WebSockets-only connection with automatic reconnect and blocks until
 * it is Connected. Each handshake gets its id token from LoadIdToken, which refreshes the token
 * through the session service when it is no longer valid. Outgoing commands arrive as messenger
 * messages and are either invoked on the hub at once or held in a concurrent queue, which callers
 * drain one item per EnqueuedMessageManager call. Incoming PushToClient pushes update the
 * session's invitations and its gateway/device tree, and each binary frame is applied only when
 * its timestamp is newer than the one stored. Changes are announced back through the messenger,
 * and every log line carries the connection state read at logging time.
 */
using ZALRAVEL.Functions.Messages;
using ApiService.Models;
using ApiService.Models.DataStructs;
using ApiService.Services;
using ApiService.Utility;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using MITEVEX.Utility.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;


namespace ZALRAVEL.Services
{
    /// <summary>
    /// Implements ISignalRService around a single HubConnection held in _HubConnection. Open
    /// assigns a freshly built connection to that field each time it runs, and Close stops it and
    /// sets the field back to null. Sending, queueing, push handling and logging all read that one
    /// field, so its null state decides what IsOpen, State and the log prefix report.
    /// </summary>
    public class SignalRService : ISignalRService
    {
        /// <summary>
        /// The same messenger instance delivers the incoming MessageSignalRControl commands and
        /// carries every MessageHomeUpdated and MessageDeviceChanged that this class publishes
        /// after applying a push.
        /// </summary>
        private readonly IMvxMessenger _Messenger;
        /// <summary>
        /// Holding the token in a field keeps the subscription alive. MvvmCross messenger
        /// subscriptions end once their token is disposed or garbage collected, and after that
        /// commands would silently stop reaching HubConnectionSendCommand.
        /// </summary>
        private readonly MvxSubscriptionToken _SignalRControlToken;
        //
        private HubConnection _HubConnection = null;
        /// <summary>
        /// Holds the registration returned by HubConnection.On for PushToClient. Disposing it
        /// removes that handler from the connection, which both Open, before registering a new one,
        /// and Close do.
        /// </summary>
        private IDisposable _HubOnIotmessageHandler = null;
        //
        public ConcurrentQueue<IotMessage> Messages { get; private set; }
        //

        //
        //--- constructors ------------------------------------------------------------------------
        //
        public SignalRService(IMvxMessenger messenger)
        {
            // The messenger is stored before the subscription is made, so it is already set when
            // HubConnectionSendCommand or the push handler publish through it.
            _Messenger = messenger;
            // Commands published through the messenger arrive on the main thread. They are either
            // sent at once or queued in Messages when the hub is not connected.
            _SignalRControlToken = _Messenger.SubscribeOnMainThread<MessageSignalRControl>(HubConnectionSendCommand);
            // Messages has a private setter and is assigned only here, so the same queue object
            // lasts for the whole life of the service across any number of Open and Close calls.
            // ConcurrentQueue lets enqueue and dequeue come from different threads without a lock.
            Messages = new ConcurrentQueue<IotMessage>();
        }

        /// <summary>
        /// This is null when no connection exists, either before Open or after Close, so IsOpen is
        /// false in both cases.
        /// </summary>
        public HubConnectionState? State => _HubConnection?.State;



        //
        public void Open()
        {
            // Everything in Open, building the connection, registering handlers and the wait loop,
            // sits in one try, so Open never throws to its caller. A failure is only logged, and
            // _HubConnection may by then already hold the new, unconnected connection.
            try
            {
                //
                SIGNALR_I("init", nameof(Open));
                //
                // new connection
                _HubConnection = new HubConnectionBuilder()
                    .WithUrl(ApiConstants.API_ROOT_GALRELIA + ApiConstants.SR_HUB_PATH_GALRELIA, options =>
                    {
                        // SignalR calls this provider on every connect and on every automatic
                        // reconnect, so a token that expires while the app is running is refreshed
                        // before the next handshake instead of being sent stale.
                        options.AccessTokenProvider = () => LoadIdToken();
                        // Only WebSockets is allowed, so the client never falls back to another
                        // transport. A network that blocks WebSockets leaves Open polling in its
                        // loop.
                        options.Transports = HttpTransportType.WebSockets;
                    })
                    .WithAutomaticReconnect()
                    .Build();
                //
                SIGNALR_I("init:"
                    + " HandshakeTimeout[ms]=" + _HubConnection.HandshakeTimeout.Milliseconds.ToString()
                    + ", KeepAliveInterval[ms]=" + _HubConnection.KeepAliveInterval.Milliseconds.ToString()
                    + ", ServerTimeout[ms]=" + _HubConnection.ServerTimeout.Milliseconds.ToString()
                    , nameof(Open));
                //
                //Hub on events callback
                _HubConnection.Closed -= HubConnectionOnClosedHandler;
                // The handlers are removed before they are added, so calling Open again does not
                // subscribe the same handler twice.
                _HubConnection.Closed += HubConnectionOnClosedHandler;
                // Reconnecting is raised when the automatic reconnect starts after the connection
                // was lost. Its handler only logs, and the remove-then-add order matches the
                // Closed handler above.
                _HubConnection.Reconnecting -= HubConnectionOnReconnectingHandler;
                _HubConnection.Reconnecting += HubConnectionOnReconnectingHandler;
                // Reconnected is raised with the new connection id once an automatic reconnect
                // succeeds. Nothing in this class drains Messages at that point, so queued
                // commands still wait for EnqueuedMessageManager.
                _HubConnection.Reconnected -= HubConnectionOnReconnectedHandler;
                _HubConnection.Reconnected += HubConnectionOnReconnectedHandler;
                // Disposing the previous registration before adding a new one means a second Open
                // never leaves two PushToClient handlers registered, which would apply every push
                // twice.
                _HubOnIotmessageHandler?.Dispose();
                // On<IotMessageData> takes the single argument of each server invocation named
                // PushToClient, deserializes it into IotMessageData and calls the handler. The
                // string must match the method name the server invokes, or pushes never reach this
                // class.
                _HubOnIotmessageHandler = _HubConnection.On<IotMessageData>("PushToClient", HubConnectionOnIotmessageHandler);
                //
                // starting service
                SIGNALR_I("starting...", nameof(Open));
                // StartAsync is not awaited; the loop below polls State every 250 ms until
                // Connected, blocking the calling thread, and restarts the start whenever the
                // state falls back to Disconnected. If the hub never becomes reachable, Open does
                // not return.
                _HubConnection.StartAsync().ConfigureAwait(false);
                //
                while (_HubConnection != null && _HubConnection.State != HubConnectionState.Connected)
                {
                    // Thread.Sleep blocks the thread that called Open for each 250 ms step. When
                    // the connection is already Connected on the first check, the loop body never
                    // runs and no sleep happens at all.
                    Thread.Sleep(250);
                    // Connecting and Reconnecting mean the connection is still working on its own,
                    // so these states only log and the loop keeps waiting without starting
                    // anything new.
                    if (_HubConnection.State == HubConnectionState.Connecting|| _HubConnection.State == HubConnectionState.Reconnecting)
                    {
                        SIGNALR_I("connecting...", nameof(Open));
                    }
                    else if (_HubConnection.State == HubConnectionState.Disconnected)
                    {
                        SIGNALR_I("restarting...", nameof(Open));
                        // A start that failed leaves the connection Disconnected, so this retries
                        // it. Nothing here limits the number of retries.
                        _HubConnection.StartAsync().ConfigureAwait(false);
                    }
                }
                //
                SIGNALR_I("init, connection state: " + _HubConnection?.State.ToString(), nameof(Open));
            }
            catch (Exception ex)
            {
                // The state is read with ?. because the exception can arrive before the new
                // connection is assigned, when _HubConnection still holds whatever it held before,
                // possibly null.
                SIGNALR_E("starting websocket client error, state: " + _HubConnection?.State.ToString(), ex, nameof(Open));
            }
        }

        /// <summary>
        /// Tears the connection down in a fixed order: log, start the stop, detach the three event
        /// handlers and the push registration, start the dispose, then clear the field. From that
        /// point IsOpen is false and new commands go to Messages.
        /// </summary>
        public void Close()
        {
            try
            {
                // _HubConnection is dereferenced without a null check. Calling Close when there is
                // no connection throws, and the exception is caught and logged below.
                SIGNALR_I("disconnecting hub, connection state: " + _HubConnection.State.ToString(), nameof(Close));
                //
                _HubConnection.StopAsync().ConfigureAwait(false);
                //
                _HubConnection.Closed -= HubConnectionOnClosedHandler;
                // StopAsync was only started, not awaited, so the Closed event from this stop may
                // run before or after its handler is removed just above. The close log line may
                // therefore appear or not.
                _HubConnection.Reconnecting -= HubConnectionOnReconnectingHandler;
                _HubConnection.Reconnected -= HubConnectionOnReconnectedHandler;
                // Once the registration is disposed, any push still reaching the old connection is
                // no longer applied to the session, even while that connection finishes stopping.
                _HubOnIotmessageHandler?.Dispose();
                // Stop and dispose are started but not awaited. _HubConnection is cleared at once,
                // so State reads null even while the old connection is still shutting down.
                _HubConnection.DisposeAsync().ConfigureAwait(false);
                // With the field null, HubConnectionSendCommand sees IsOpen as false and queues
                // each command, and the SIGNALR_ loggers print an empty state in their brackets.
                _HubConnection = null;
            }
            catch (Exception ex)
            {
                // When the throw came from the first line because no connection existed,
                // _HubConnection is null here and the state part of this log line is empty.
                SIGNALR_E("disposing hub error, state: " + _HubConnection?.State.ToString(), ex, nameof(Close));
            }
        }

        /// <summary>
        /// Compares the nullable State with Connected. A null State, meaning no connection,
        /// compares false, and Connecting, Reconnecting and Disconnected also give false, so only a
        /// fully connected hub counts as open.
        /// </summary>
        public bool IsOpen()
        {
            return State == HubConnectionState.Connected;
        }

        /// <summary>
        /// Reads the queue count at the moment of the call. With other threads enqueuing or
        /// dequeuing, the value can already differ by the time the caller uses it.
        /// </summary>
        public int EnqueuedMessages
        {
            get
            {
                return Messages.Count;
            }
        }

        /// <summary>
        /// Sends at most one queued message per call. It returns the hub's result, or -1 when the
        /// queue is empty or the send fails. A message that fails to send has already been dequeued
        /// and is not put back.
        /// </summary>
        public async Task<int> EnqueuedMessageManager()
        {
            try
            {
                // TryDequeue removes the head of the queue, so messages leave in the order
                // HubConnectionSendCommand queued them. The hub's int reply is returned unchanged
                // to the caller.
                if (Messages.TryDequeue(out IotMessage iotMsg))
                    return await HubConnectionSendMessage(iotMsg);
                // Reached only when the queue was empty at the moment of TryDequeue. It logs a
                // warning and falls through to the same -1 a failed send returns, so the return
                // value alone does not tell the two cases apart.
                SIGNALR_W("try dequeue message error, messages=" + Messages.Count.ToString(), nameof(EnqueuedMessageManager));
            }
            catch (Exception ex)
            {
                // Invoke failures land here, including a missing connection or one that is not
                // connected. The count in the log no longer includes the failed message, because
                // it was taken off the queue before the send.
                SIGNALR_E("dequeue message error, messages=" + Messages.Count.ToString(), ex, nameof(EnqueuedMessageManager));
            }
            //
            return -1;
        }



        //
        //--- private ----------------------------------------------------------------------
        //
        
        private async Task<string> LoadIdToken()
        {
            // Gets its result in one of three ways. A token that JwtUtility accepts is returned as
            // stored. A rejected one is exchanged for a new token using the refresh token, and
            // that token is stored and returned. Any exception gives null.
            try
            {
                // The session service is resolved from the MvvmCross container on every call
                // rather than held in a field, so each handshake reads the session's current
                // tokens.
                ISessionService sessionService = Mvx.IoCProvider.Resolve<ISessionService>();
                string validIdToken = sessionService.GetIdToken();
                // Only a token that JwtIsValid rejects triggers the network refresh. An accepted
                // token is returned with no API call, which keeps repeated reconnect handshakes
                // cheap.
                if (!JwtUtility.Instance.JwtIsValid(validIdToken))
                {
                    string refToken = sessionService.GetRefreshToken();
                    // Both the refresh token and the rejected id token go to RefreshTokenAsync.
                    // Because of ConfigureAwait(false), the SetIdToken call below may run on a
                    // thread pool thread instead of the caller's context.
                    validIdToken = await ApiService.Manager.Instance.RefreshTokenAsync(refToken, validIdToken).ConfigureAwait(false);
                    // The new token is saved before it is returned, so the next handshake and the
                    // GetIdToken calls in the push handler use it instead of asking for another
                    // refresh.
                    sessionService.SetIdToken(validIdToken);
                }

                return validIdToken;
            }
            catch (Exception ex)
            {
                // Errors from resolving the session or from the refresh call are logged and
                // swallowed, so the token provider itself never throws into the connection and
                // null is returned instead.
                SIGNALR_E("Load id token error", ex, nameof(LoadIdToken));
            }
            //
            return null;
        }

        /// <summary>
        /// A null exception means the close was intentional. A non-null one carries the cause. In
        /// both cases this only logs.
        /// </summary>
        private Task HubConnectionOnClosedHandler(Exception closeEx)
        {
            try
            {
                // Both branches log at error level. They differ only in whether an exception is
                // attached, and ConnectionId may be empty here, since the connection has already
                // closed.
                if (closeEx == null)
                    SIGNALR_E("connection intentionally closed by client or server, connectionId=" + _HubConnection?.ConnectionId, null, nameof(HubConnectionOnClosedHandler));
                else
                    SIGNALR_E("connection closed by error, connectionId=" + _HubConnection?.ConnectionId, closeEx, nameof(HubConnectionOnClosedHandler));
            }
            catch (Exception ex)
            {
                SIGNALR_E("connection closed, handler error", ex, nameof(HubConnectionOnClosedHandler));
            }
            //
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs when automatic reconnect begins. Both branches log the same text, at error level,
        /// and differ only in the attached exception. A completed task is returned, so the
        /// connection does not wait on anything before it retries.
        /// </summary>
        private Task HubConnectionOnReconnectingHandler(Exception reconnectingEx)
        {
            try
            {
                if(reconnectingEx == null)
                    SIGNALR_E("reconnecting error, connectionId=" + _HubConnection?.ConnectionId, null, nameof(HubConnectionOnReconnectingHandler));
                else
                    SIGNALR_E("reconnecting error, connectionId=" + _HubConnection?.ConnectionId, reconnectingEx, nameof(HubConnectionOnReconnectingHandler));
            }
            catch (Exception ex)
            {
                SIGNALR_E("reconnecting, handler error", ex, nameof(HubConnectionOnReconnectingHandler));
            }
            //
            return Task.CompletedTask;
        }

        /// <summary>
        /// connectionId is the id the connection received on reconnecting. It is logged beside the
        /// id the current _HubConnection reports, which can differ if the field was replaced or
        /// cleared in the meantime.
        /// </summary>
        private Task HubConnectionOnReconnectedHandler(string connectionId)
        {
            try
            {
                SIGNALR_I("reconnected, connectionId=" + connectionId + ", hubConnectionId=" + _HubConnection?.ConnectionId, nameof(HubConnectionOnReconnectedHandler));
            }
            catch (Exception ex)
            {
                SIGNALR_E("reconnected, handler error", ex, nameof(HubConnectionOnReconnectedHandler));
            }
            //
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handles every push from the hub. The type picks the branch, and an empty or null
        /// payload, or an unknown type, is thrown and then logged by the catch at the end. Nothing
        /// is reported back to the hub.
        /// </summary>
        private async Task HubConnectionOnIotmessageHandler(IotMessageData data)
        {
            // All message types share this one try, so an exception in any branch, including a
            // failed network call in the associate branch, is only logged. The next push is then
            // handled as usual.
            try
            {
                // Message is either a BSON document, for the invite, associate, dissociate and
                // edit types, or a raw binary frame whose first byte is the device profile, for
                // the measures and parameters types.
                if (data?.Message?.Length > 0)
                {
                    // The session service is resolved per push from the container. Every branch
                    // below reads or changes its Invitations or Gateways through this one
                    // reference.
                    ISessionService sessionService = Mvx.IoCProvider.Resolve<ISessionService>();
                    //
                    e_IotMessageType type = data.Type;
                    // The envelope's Type selects the branch. An unknown value reaches the default
                    // case and throws, so it ends up in the error log at the end of the method.
                    switch (type)
                    {
                        //--- guest -----------------------------------------------------------------------
                        case e_IotMessageType.ApiGuestInviteSent:
                            // an invitation was created
                            {
                                // BsonDeserialize turns the payload bytes into an ApiGuestInvite.
                                // A payload that is not a valid document throws and is logged by
                                // the outer catch, and the session stays unchanged.
                                ApiGuestInvite invite = MITEVEX.Utility.Core.Utility.BsonDeserialize<ApiGuestInvite>(data.Message);
                                // An invite without a mac address is logged as wrong and is
                                // neither added nor removed.
                                if (!string.IsNullOrEmpty(invite?.mac_address))
                                {
                                    // The invite goes to the session service exactly as received.
                                    // This method does not look for an invitation it already holds
                                    // before adding.
                                    sessionService.AddInvitationsSafer(invite);
                                    //
                                    SIGNALR_I("received invite from hub"
                                        + ", from: " + invite.from
                                        + ", device mac: " + invite.mac_address
                                        , nameof(HubConnectionOnIotmessageHandler));
                                }
                                else
                                {
                                    // The ?. operators are needed here because this branch is also
                                    // reached when deserialization produced null, not only when
                                    // the mac is empty.
                                    SIGNALR_E("received wrong invite from hub"
                                        + ", from: " + invite?.from
                                        + ", device mac: " + invite?.mac_address
                                        , null, nameof(HubConnectionOnIotmessageHandler));
                                }
                                invite = null;
                            }
                            break;
                        case e_IotMessageType.ApiGuestInviteAccepted:
                            // an invitation was accepted or refused, or deleted by den
                            {
                                // Uses the same ApiGuestInvite shape and the same mac check as the
                                // sent case, so a push without a mac removes nothing.
                                ApiGuestInvite invite = MITEVEX.Utility.Core.Utility.BsonDeserialize<ApiGuestInvite>(data.Message);
                                if (!string.IsNullOrEmpty(invite?.mac_address))
                                {
                                    sessionService.RemoveInvitationsSafer(invite);
                                    // This flag only changes the log line. The invitation has
                                    // already been removed whether it was accepted or refused.
                                    if (invite.accept)
                                        SIGNALR_I("accepted invite from hub"
                                            + ", from: " + invite.from
                                            + ", device mac: " + invite.mac_address
                                            , nameof(HubConnectionOnIotmessageHandler));
                                    else
                                        SIGNALR_I("refused invite from hub"
                                            + ", from: " + invite.from
                                            + ", device mac: " + invite.mac_address
                                            , nameof(HubConnectionOnIotmessageHandler));
                                }
                                else
                                {
                                    // Reached for a null invite or an empty mac. Nothing is
                                    // removed, and the error is logged with whatever from and mac
                                    // values were present.
                                    SIGNALR_E("wrong accepted/refused invite from hub"
                                        + ", from: " + invite?.from
                                        + ", device mac: " + invite?.mac_address
                                        , null, nameof(HubConnectionOnIotmessageHandler));
                                }
                                invite = null;
                            }
                            break;
                        //--- associate and dissociate ------------------------------------------------
                        case e_IotMessageType.ApiDeviceAssociate:
                            // an accessory has been associate to den
                            {
                                // Every associate, delete and edit push is read as an ApiGateway,
                                // whether it describes a gateway or a child device. DevId and
                                // DevNum tell the two apart further down.
                                ApiGateway apiDevice = MITEVEX.Utility.Core.Utility.BsonDeserialize<ApiGateway>(data.Message);
                                // An empty mac leaves no way to find or place the device, so it
                                // goes straight to the error log with the raw payload.
                                if (!string.IsNullOrEmpty(apiDevice?.mac_address))
                                {
                                    // Gateways are matched by Mac alone. A device pushed under its
                                    // gateway's mac falls into the branch for an existing gateway.
                                    ZALRAVEL.DataModels.Gateway gateway = sessionService
                                        .Gateways
                                        .Where(g => g.Mac == apiDevice.mac_address)
                                        .FirstOrDefault();

                                    // No local gateway has this mac, so only a push that is itself
                                    // a gateway can go further. The server list is then loaded to
                                    // build the whole gateway at once.
                                    if (gateway == null)
                                    {
                                        // Only a device that is itself a gateway can create a new
                                        // gateway entry. A plain device whose gateway is not yet
                                        // known is dropped with a warning.
                                        if (ApiUtility.ApiDeviceIsAlsoGateway(apiDevice))
                                        {
                                            // a new gateway
                                            SIGNALR_I("adding new gateway=" + apiDevice.GMAC, nameof(HubConnectionOnIotmessageHandler));
                                            //
                                            string idTokenGatewaysList = sessionService.GetIdToken();
                                            // The tokens are read straight from the session,
                                            // without the JwtIsValid check that LoadIdToken makes,
                                            // and both go to the list and status calls below.
                                            string refreshTokenGatewaysList = sessionService.GetRefreshToken();
                                            ApiGatewayList listGateways = await ApiService.Manager.Instance.GetIotDeviceListGalrelia(idTokenGatewaysList, refreshTokenGatewaysList)
                                                .ConfigureAwait(false);
                                            // The pushed entry is confirmed against a fresh device
                                            // list from the server, matched on mac, DevId and
                                            // DevNum, before anything is added locally. If it is
                                            // not in the list, an exception aborts the add.
                                            ApiGateway apiGateway = ApiUtility
                                                .GetApiValidGateways(listGateways.list)
                                                .Where(d => d.mac_address == apiDevice.mac_address && d.DevId == apiDevice.DevId && d.DevNum == apiDevice.DevNum)
                                                .FirstOrDefault();
                                            if (apiGateway == null)
                                                throw new Exception("gateway not in the device list, mac=" + apiDevice.mac_address);
                                            // The real-time status is fetched only after the
                                            // gateway is confirmed in the list. DevId is narrowed
                                            // to a byte for this call.
                                            ApiGatewayRealTimeStatus gatewayStatus = await ApiService.Manager.Instance
                                                .GetRealTimeStatusGalrelia(apiGateway.mac_address, (byte)apiGateway.DevId, apiGateway.DevNum, idTokenGatewaysList, refreshTokenGatewaysList)
                                                .ConfigureAwait(false);
                                            // The gateway's child devices are every listed entry
                                            // with the same mac that is not a pure gateway.
                                            IEnumerable<ApiGateway> apiGatewayDevices = listGateways
                                                .list
                                                .Where(d => d.mac_address == apiGateway.mac_address && !ApiUtility.ApiDeviceIsPureGateway(d.DevId));

                                            // ToGateway builds one Gateway model from three
                                            // inputs: the confirmed list entry, its real-time
                                            // status and the child entries that share its mac. The
                                            // result is then appended to the session's Gateways.
                                            gateway = ZALRAVEL.Functions.IotUtility.ToGateway(apiGateway, gatewayStatus, apiGatewayDevices, out List<ZALRAVEL.DataModels.DeviceIot> devicesIdentified);
                                            //
                                            sessionService.Gateways.Add(gateway);
                                            //

                                            SIGNALR_I("added new gateway=" + gateway.GMAC
                                                + ", devices=" + gateway.Devices.Count.ToString()
                                                , nameof(HubConnectionOnIotmessageHandler));
                                            // MessageHomeUpdated is published only after the
                                            // gateway is already in Gateways, so subscribers that
                                            // read the session find it. Every MessageHomeUpdated
                                            // in this file passes false.
                                            _Messenger.Publish(new MessageHomeUpdated(this, false));
                                        }
                                        else
                                            SIGNALR_W("no gateway for device with id=" + apiDevice.GMAC, nameof(HubConnectionOnIotmessageHandler));
                                    }
                                    else
                                    {
                                        // When DevId equals the gateway's own, the push is the
                                        // gateway itself and is already known, so nothing is
                                        // added.
                                        if (gateway.DevId != apiDevice.DevId)
                                        {
                                            // Children are matched by the pair DevId and DevNum
                                            // within this gateway. Two devices of the same model
                                            // are told apart by DevNum alone.
                                            ZALRAVEL.DataModels.DeviceIot device = gateway
                                                .Devices
                                                .Where(d => d.DevId == apiDevice.DevId && d.DevNum == apiDevice.DevNum)
                                                .FirstOrDefault();
                                            // Only an unknown child leads to the list and status
                                            // calls. An already known one is just logged below, so
                                            // repeated associate pushes cost no network calls.
                                            if (device == null)
                                            {
                                                // a new device
                                                SIGNALR_I("adding new device=" + apiDevice.GMAC + " to gateway=" + gateway.GMAC,
                                                    nameof(HubConnectionOnIotmessageHandler));

                                                // Fresh tokens are read again from the session for
                                                // this path, just as in the new-gateway path above.
                                                string idTokenGatewaysList = sessionService.GetIdToken();
                                                string refreshTokenGatewaysList = sessionService.GetRefreshToken();
                                                ApiGatewayList listGateways = await ApiService.Manager.Instance.GetIotDeviceListGalrelia(idTokenGatewaysList, refreshTokenGatewaysList)
                                                    .ConfigureAwait(false);
                                                // Here the gateway is looked up in the fresh list by
                                                // mac, limited to entries that are also gateways,
                                                // because apiDevice is the child device and not the
                                                // gateway.
                                                ApiGateway apiGateway = ApiUtility
                                                    .GetApiValidGateways(listGateways.list)
                                                    .Where(d => ApiUtility.ApiDeviceIsAlsoGateway(d) && d.mac_address == apiDevice.mac_address)
                                                    .FirstOrDefault();
                                                // As in the new-gateway case, a missing entry
                                                // throws. The local gateway then keeps its current
                                                // children, and nothing is published.
                                                if (apiGateway == null)
                                                    throw new Exception("gateway not in the device list, mac=" + apiDevice.mac_address);
                                                // The status is requested for the gateway entry
                                                // found in the list, not for the pushed child, since
                                                // apiDevice holds the child's DevId and DevNum.
                                                ApiGatewayRealTimeStatus gatewayStatus = await ApiService.Manager.Instance
                                                    .GetRealTimeStatusGalrelia(apiGateway.mac_address, (byte)apiGateway.DevId, apiGateway.DevNum, idTokenGatewaysList, refreshTokenGatewaysList)
                                                    .ConfigureAwait(false);
                                                // The child set is taken again from the fresh list,
                                                // every non-pure-gateway entry with this mac, so it
                                                // includes the newly associated device if the server
                                                // already lists it.
                                                IEnumerable<ApiGateway> apiGatewayDevices = listGateways
                                                    .list
                                                    .Where(d => d.mac_address == apiGateway.mac_address && !ApiUtility.ApiDeviceIsPureGateway(d.DevId));
                                                // The whole gateway is rebuilt from the fresh list
                                                // and status rather than the single pushed device
                                                // being inserted, so other children change too if
                                                // the server list differs.
                                                gateway.RefreshStatus(out List<ZALRAVEL.DataModels.DeviceIot> devicesIdentified, apiGateway, gatewayStatus, apiGatewayDevices);
                                                //
                                                SIGNALR_I("added new device=" + apiDevice.GMAC + " to gateway=" + gateway.GMAC
                                                    + ", devices=" + gateway.Devices.Count.ToString()
                                                    , nameof(HubConnectionOnIotmessageHandler));
                                                // Published after RefreshStatus, so the logged
                                                // device count and what subscribers read both
                                                // reflect the rebuilt gateway.
                                                _Messenger.Publish(new MessageHomeUpdated(this, false));
                                            }
                                            else
                                            {
                                                // A device already known is only logged. Its fields
                                                // are not refreshed from this push.
                                                SIGNALR_I("device already exist with id=" + apiDevice.GMAC
                                                    , nameof(HubConnectionOnIotmessageHandler));
                                            }
                                        }
                                        else
                                        {
                                            // The push carried the gateway's own DevId, so the
                                            // gateway is already present and nothing is added or
                                            // refreshed.
                                            SIGNALR_I("gateway already exist with id=" + apiDevice.GMAC
                                                , nameof(HubConnectionOnIotmessageHandler));
                                        }
                                    }
                                }
                                else
                                {
                                    // Stringify writes the raw payload into the log, because the
                                    // deserialized object gave no usable mac to report.
                                    SIGNALR_E("wrong associate device from hub. Message=" + MITEVEX.Utility.Core.Utility.Stringify(data.Message), null, nameof(HubConnectionOnIotmessageHandler));
                                }
                            }
                            break;
                        case e_IotMessageType.ApiDeviceDelete:
                            // an accessory has been dissociated from den
                            {
                                // Same ApiGateway shape as the associate case. DevId and DevNum
                                // decide below whether the gateway itself or one child is removed.
                                ApiGateway apiDevice = MITEVEX.Utility.Core.Utility.BsonDeserialize<ApiGateway>(data.Message);
                                if (!string.IsNullOrEmpty(apiDevice?.mac_address))
                                {
                                    // The gateway is found by mac alone. A push for a mac with no
                                    // local gateway falls to the warning below and changes
                                    // nothing.
                                    ZALRAVEL.DataModels.Gateway gateway = sessionService.Gateways
                                        .Where(g => g.Mac == apiDevice.mac_address)
                                        .FirstOrDefault();
                                    if (gateway != null)
                                    {
                                        // DevId and DevNum both matching the gateway means the
                                        // gateway itself was dissociated. It is stopped and all
                                        // its devices go with it.
                                        if (gateway.DevId == apiDevice.DevId && gateway.DevNum == apiDevice.DevNum)
                                        {
                                            // The order is stop the gateway, remove it from
                                            // Gateways, then publish one MessageHomeUpdated, so
                                            // subscribers do not find the removed gateway in the
                                            // session.
                                            SIGNALR_I("stopping and removing gateway " + gateway.GMAC, nameof(HubConnectionOnIotmessageHandler));
                                            gateway.Stop();
                                            sessionService.Gateways.Remove(gateway);
                                            _Messenger.Publish(new MessageHomeUpdated(this, false));
                                        }
                                        else
                                        {
                                            // associated device
                                            ZALRAVEL.DataModels.DeviceIot device = gateway
                                                .Devices
                                                .Where(d => d.DevId == apiDevice.DevId && d.DevNum == apiDevice.DevNum)
                                                .FirstOrDefault();
                                            // A child that is not found is only logged. The
                                            // gateway and its other devices stay untouched, and
                                            // nothing is published.
                                            if (device != null)
                                            {
                                                // remove
                                                SIGNALR_I("removing device " + device.DMAC + " from gateway " + gateway.GMAC,
                                                    nameof(HubConnectionOnIotmessageHandler));
                                                //
                                                gateway.Devices.Remove(device);
                                                // A gateway left with no devices is also stopped and
                                                // removed, so Gateways never holds an empty gateway
                                                // after a dissociation.
                                                if (gateway.Devices.Count == 0)
                                                {
                                                    SIGNALR_I("stopping and removing empty gateway " + gateway.GMAC, nameof(HubConnectionOnIotmessageHandler));
                                                    gateway.Stop();
                                                    sessionService.Gateways.Remove(gateway);
                                                }
                                                //
                                                _Messenger.Publish(new MessageHomeUpdated(this, false));
                                            }
                                            else
                                            {
                                                // The pushed DevId/DevNum pair matched neither the
                                                // gateway nor any of its children.
                                                SIGNALR_W("no device to remove with id=" + apiDevice.GMAC, nameof(HubConnectionOnIotmessageHandler));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // No local gateway with this mac exists, so there is
                                        // nothing to remove.
                                        SIGNALR_W("no gateway to remove with id=" + apiDevice.GMAC, nameof(HubConnectionOnIotmessageHandler));
                                    }
                                }
                                else
                                {
                                    // Same raw-payload log as the associate case when the mac is
                                    // missing.
                                    SIGNALR_E("wrong dissociate device from hub. Message=" + MITEVEX.Utility.Core.Utility.Stringify(data.Message), null, nameof(HubConnectionOnIotmessageHandler));
                                }
                            }
                            break;
                        case e_IotMessageType.ApiDeviceEdit:
                            // an accessory has been edited from den
                            {
                                // Same ApiGateway shape as associate and delete. Only group,
                                // subgroup, name and timezone are read from it.
                                ApiGateway apiDevice = MITEVEX.Utility.Core.Utility.BsonDeserialize<ApiGateway>(data.Message);
                                if (!string.IsNullOrEmpty(apiDevice?.mac_address))
                                {
                                    // Only gateways with at least one device are matched, so an
                                    // edit for a gateway with no devices is logged and ignored.
                                    ZALRAVEL.DataModels.Gateway gateway = sessionService.Gateways
                                        .Where(g => g.Mac == apiDevice.mac_address && g.Devices != null && g.Devices.Count > 0)
                                        .FirstOrDefault();
                                    // This branch publishes nothing on the messenger, unlike the
                                    // associate and delete branches, and it neither adds nor
                                    // removes any device.
                                    if (gateway != null)
                                    {
                                        // A device whose DevId and DevNum match the push gets its
                                        // group, subgroup and name replaced.
                                        foreach (ZALRAVEL.DataModels.DeviceIot d in gateway.Devices)
                                        {
                                            // A child matching the pushed pair gets its own labels
                                            // replaced. The gateway check below runs on every
                                            // child of the loop independently of this one.
                                            if (d.DevId == apiDevice.DevId && d.DevNum == apiDevice.DevNum)
                                            {
                                                SIGNALR_I("refreshing api data for device=" + d.DMAC, nameof(HubConnectionOnIotmessageHandler));
                                                // Group, subgroup and name are passed exactly as
                                                // pushed, and this method does not compare them with
                                                // the current values first.
                                                d.RefreshGroup(apiDevice.group);
                                                d.RefreshSubgroup(apiDevice.subgroup);
                                                d.RefreshName(apiDevice.name);
                                            }
                                            // Gateway fields such as timezone and gateway name are
                                            // copied onto every device of the gateway, because
                                            // each device stores its own copy of them.
                                            if (gateway.DevId == apiDevice.DevId && gateway.DevNum == apiDevice.DevNum)
                                            {
                                                SIGNALR_I("refreshing gateway data for device=" + d.DMAC, nameof(HubConnectionOnIotmessageHandler));
                                                // The pushed name is stored as the gateway name on
                                                // each child, next to the pushed timezone.
                                                d.RefreshGatewayTimezone(apiDevice.timezone);
                                                d.RefreshGatewayName(apiDevice.name);
                                            }
                                        }
                                    }
                                    else
                                        SIGNALR_W("edit for gateway " + apiDevice.mac_address + " without any device", nameof(HubConnectionOnIotmessageHandler));
                                }
                                else
                                {
                                    SIGNALR_E("wrong edit device from hub. Message=" + MITEVEX.Utility.Core.Utility.Stringify(data.Message), null, nameof(HubConnectionOnIotmessageHandler));
                                }
                            }
                            break;
                        //--- measures and parameters -------------------------------------------------
                        case e_IotMessageType.DeviceMeasures:
                            {
                                // Measures frames are routed by the envelope's Mac rather than by
                                // the payload. Gateways with no children are skipped, because a
                                // frame can only update a child device.
                                ZALRAVEL.DataModels.Gateway gateway = sessionService.Gateways
                                    .Where(g => g.Mac == data.Mac && g.Devices != null && g.Devices.Count > 0)
                                    .FirstOrDefault();
                                if (gateway == null)
                                    SIGNALR_W("wrong measures for wrong gateway: " + data.Mac + ", devices: " + gateway?.Devices?.Count, nameof(HubConnectionOnIotmessageHandler));
                                else
                                {
                                    // The log records the payload length, which decides below
                                    // whether a frame is long enough to be parsed.
                                    SIGNALR_I("measures for gateway " + data.Mac + ", LENGTH=" + data.Message.Length, nameof(HubConnectionOnIotmessageHandler));
                                    //
                                    e_DevId profile = (e_DevId)data.Message[0];
                                    // The first payload byte is cast to e_DevId and chooses the
                                    // frame layout. The same byte is also the DevId used to find
                                    // the target device inside the frame.
                                    switch (profile)
                                    {
                                        //
                                        // GIW01MR measures
                                        //
                                        case e_DevId.GIW01MR_CHRONO:
                                            // Only the first 12 bytes are parsed, so a longer
                                            // payload has its extra bytes ignored. A shorter one
                                            // is rejected with a warning.
                                            if (data.Message.Length >= 12)
                                            {
                                                // message length must be >= 12 of ThermoMeasures, else do nothing
                                                byte[] message = new byte[12];
                                                // FromRawByte receives a buffer of exactly the
                                                // length checked above, not the whole payload.
                                                Array.Copy(data.Message, 0, message, 0, message.Length);
                                                // The fixed-size buffer is read into a
                                                // ThermoMeasures value, which holds the timestamp
                                                // and every field applied below.
                                                ThermoMeasures receivedMeasures = MITEVEX.Utility.Core.Utility.FromRawByte<ThermoMeasures>(message);

                                                // Byte 0 of the frame is the DevId and byte 1 the
                                                // DevNum. For example, a frame whose byte 1 is 2
                                                // updates the child with that DevId and DevNum 2.
                                                ZALRAVEL.DataModels.DeviceIot deviceThermo = gateway
                                                    .Devices
                                                    .FirstOrDefault(d => (byte)d.DevId == message[0] && d.DevNum == message[1]);
                                                // The device must also be a ThermostatProgGIW01MR. A
                                                // device with the matching DevId and DevNum but
                                                // another model type is reported as not found.
                                                if (deviceThermo != null && deviceThermo is ZALRAVEL.DataModels.ThermostatProgGIW01MR thermo)
                                                {
                                                    // Only strictly newer timestamps are applied, so a
                                                    // duplicate or out-of-order push leaves the device
                                                    // unchanged.
                                                    if (receivedMeasures.Timestamp > thermo.TimestampLastRefreshedMeasures)
                                                    {
                                                        SIGNALR_I("refreshing measures for device=" + thermo.DMAC + " at " + receivedMeasures.Timestamp.ToString(), nameof(HubConnectionOnIotmessageHandler));
                                                        thermo.RefreshValue(receivedMeasures.TempEnv);
                                                        thermo.RefreshBoilerIsOn(receivedMeasures.BoilerIsOn);
                                                        thermo.RefreshRemoteRele1(receivedMeasures.RemoteRele1IsOn, receivedMeasures.RemoteRele1IsError);
                                                        thermo.RefreshRemoteRele2(receivedMeasures.RemoteRele2IsOn, receivedMeasures.RemoteRele2IsError);
                                                        // The timestamp is stored only after every value has
                                                        // been applied. If a refresh throws, the old
                                                        // timestamp stays, and a later frame with the same
                                                        // timestamp is still accepted.
                                                        thermo.TimestampLastRefreshedMeasures = receivedMeasures.Timestamp;
                                                        // The gateway is recomputed after the device update
                                                        // and before MessageDeviceChanged goes out, so
                                                        // subscribers see both changes together.
                                                        gateway.RefreshGatewayPhase();
                                                        // One MessageDeviceChanged is published per applied
                                                        // frame and carries the thermostat that changed.
                                                        _Messenger.Publish(new MessageDeviceChanged(this, thermo));
                                                    }
                                                    else
                                                        SIGNALR_W("refreshing measures for device=" + thermo.DMAC
                                                            + ", BUT " + receivedMeasures.Timestamp.ToString() + "<=" + thermo.TimestampLastRefreshedMeasures.ToString(), nameof(HubConnectionOnIotmessageHandler));
                                                }
                                                else
                                                    SIGNALR_W("device not found: " + data.Mac + "/" + message[0].ToString() + "/" + message[1].ToString(), nameof(HubConnectionOnIotmessageHandler));
                                            }
                                            else
                                                SIGNALR_W("wrong measures length for " + data.Mac + "/" + data.Message[0].ToString()
                                                    + ", length: " + data.Message.Length, nameof(HubConnectionOnIotmessageHandler));
                                            break;
                                        //
                                        // DTD measures
                                        //
                                        case e_DevId.DTD_THERMO:
                                            {
                                                // A payload shorter than 16 bytes gives no records,
                                                // so the loop below does nothing and logs nothing,
                                                // not even the length warning the other profiles
                                                // give.
                                                List<byte[]> rawMeasuresList = new List<byte[]>();
                                                int i = 0;
                                                byte[] rawMeasures;
                                                // The payload is cut into 16-byte records. For
                                                // example, 40 bytes give records at 0 and 16, and
                                                // the trailing 8 bytes are dropped.
                                                while (i + 16 <= data.Message.Length)
                                                {
                                                    // A new array is needed for each record because each
                                                    // one is kept in rawMeasuresList. Reusing one buffer
                                                    // would leave every entry holding the last record.
                                                    rawMeasures = new byte[16];
                                                    Array.Copy(data.Message, i, rawMeasures, 0, rawMeasures.Length);
                                                    rawMeasuresList.Add(rawMeasures);
                                                    i += 16;
                                                }
                                                // Each record is applied on its own, so one frame
                                                // can update several DTD thermostats of the same
                                                // gateway and publish one MessageDeviceChanged for
                                                // each device updated.
                                                foreach (byte[] rawMeasure in rawMeasuresList)
                                                {
                                                    GGDTDMeasures receivedMeasures = MITEVEX.Utility.Core.Utility.FromRawByte<GGDTDMeasures>(rawMeasure);
                                                    // Each record carries its own DevId and DevNum in
                                                    // bytes 0 and 1, so two records in one frame can
                                                    // target different thermostats.
                                                    ZALRAVEL.DataModels.DeviceIot deviceThermo = gateway.Devices.FirstOrDefault(d => (byte)d.DevId == rawMeasure[0] && d.DevNum == rawMeasure[1]);
                                                    if (deviceThermo != null && deviceThermo is ZALRAVEL.DataModels.ThermostatProgDTD thermo)
                                                    {
                                                        // The newer-timestamp rule is checked per record, so
                                                        // in one frame a stale record is skipped while a
                                                        // fresh one is still applied.
                                                        if (receivedMeasures.Timestamp > thermo.TimestampLastRefreshedMeasures)
                                                        {
                                                            SIGNALR_I("refreshing measures for device=" + thermo.DMAC + " at " + receivedMeasures.Timestamp.ToString(), nameof(HubConnectionOnIotmessageHandler));
                                                            thermo.RefreshValue(receivedMeasures.TempEnv);
                                                            thermo.RefreshBoilerIsOn(receivedMeasures.BoilerIsOn);
                                                            // DTD thermostats report a temperature error flag in
                                                            // place of the two remote relay states the GIW01MR
                                                            // measures carry.
                                                            thermo.RefreshTemperatureError(receivedMeasures.TemperatureError);
                                                            thermo.TimestampLastRefreshedMeasures = receivedMeasures.Timestamp;
                                                            gateway.RefreshGatewayPhase();
                                                            _Messenger.Publish(new MessageDeviceChanged(this, thermo));
                                                        }
                                                        else
                                                            SIGNALR_W("refreshing measures for device=" + thermo.DMAC
                                                                + ", BUT " + receivedMeasures.Timestamp.ToString() + "<=" + thermo.TimestampLastRefreshedMeasures.ToString(), nameof(HubConnectionOnIotmessageHandler));
                                                    }
                                                    else
                                                        SIGNALR_W("device not found: " + data.Mac + "/" + rawMeasure[0].ToString() + "/" + rawMeasure[1].ToString(), nameof(HubConnectionOnIotmessageHandler));
                                                }
                                            }
                                            break;
                                        default:
                                            // An unknown profile byte throws, and the outer catch
                                            // only logs it.
                                            throw new Exception("measures not valid for " + data.Mac + "/" + data.Message[0].ToString());
                                    }
                                }
                            }
                            // End of the measures type. No MessageHomeUpdated is published for
                            // measures, only the per-device MessageDeviceChanged messages above.
                            break;
                        case e_IotMessageType.DeviceParameters:
                            {
                                // Same routing as measures: found by envelope Mac, and only
                                // gateways holding at least one child qualify.
                                ZALRAVEL.DataModels.Gateway gateway = sessionService.Gateways
                                    .Where(g => g.Mac == data.Mac && g.Devices != null && g.Devices.Count > 0)
                                    .FirstOrDefault();
                                // If the payload reaching here is non-empty, Message[0] is safe to
                                // read in this warning.
                                if (gateway == null)
                                    SIGNALR_W("wrong parameters for wrong gateway: " + data.Mac + "/" + data.Message[0].ToString() + ", devices: " + gateway?.Devices?.Count, nameof(HubConnectionOnIotmessageHandler));
                                else
                                {
                                    // The payload length logged here is checked against a fixed
                                    // minimum for each profile below.
                                    SIGNALR_I("parameters for gateway " + data.Mac + ", LENGTH=" + data.Message.Length, nameof(HubConnectionOnIotmessageHandler));
                                    //
                                    e_DevId profile = (e_DevId)data.Message[0];
                                    // As with measures, the first byte chooses the layout. Each
                                    // profile has its own minimum length, and a shorter frame is
                                    // only logged.
                                    switch (profile)
                                    {
                                        //
                                        // GIW01MR parameters
                                        //
                                        case e_DevId.GIW01MR_CHRONO:
                                            // Frames shorter than the minimum are logged with
                                            // their length and not applied. Longer ones are cut to
                                            // the first 400 bytes.
                                            if (data.Message.Length >= 400)
                                            {
                                                // message length must be >= 400 of ThermoParameters, else do nothing
                                                byte[] message = new byte[400];
                                                Array.Copy(data.Message, 0, message, 0, message.Length);
                                                // The fixed-size buffer is read into a
                                                // ThermoParameters value, which holds the timestamp
                                                // and every setting applied below.
                                                ThermoParameters receivedParams = MITEVEX.Utility.Core.Utility.FromRawByte<ThermoParameters>(message);

                                                ZALRAVEL.DataModels.DeviceIot deviceThermo = gateway
                                                    .Devices
                                                    .FirstOrDefault(d => (byte)d.DevId == message[0] && d.DevNum == message[1]);
                                                // Both conditions must hold: a child with the
                                                // frame's DevId and DevNum, and that child being a
                                                // GIW01MR thermostat.
                                                if (deviceThermo != null && deviceThermo is ZALRAVEL.DataModels.ThermostatProgGIW01MR thermo)
                                                {
                                                    // Parameters are compared with
                                                    // TimestampLastRefreshedParameters, kept apart from
                                                    // the measures timestamp, so neither kind of frame
                                                    // blocks the other.
                                                    if (receivedParams.Timestamp > thermo.TimestampLastRefreshedParameters)
                                                    {
                                                        SIGNALR_I("refreshing parameters for device=" + thermo.DMAC + " at " + receivedParams.Timestamp.ToString(), nameof(HubConnectionOnIotmessageHandler));
                                                        thermo.RefreshIsOn(receivedParams.DeviceIsOn);
                                                        thermo.RefreshDeviceData(receivedParams.TimeFormat, receivedParams.WeekFirstDay, receivedParams.FwThermVersion, receivedParams.FwEsp32Version);
                                                        // Gateway-level values such as the timezone offset
                                                        // and the active thermostat count are stored on this
                                                        // thermostat from its own frame.
                                                        thermo.RefreshGatewayTimezone(receivedParams.TimeZoneOffset);
                                                        thermo.RefreshGatewayActiveDevices(receivedParams.GWActiveThermostats);
                                                        // The boost flag is passed as false for this
                                                        // profile. The language byte is cast straight to
                                                        // e_DeviceLanguage.
                                                        thermo.RefreshThermoData(receivedParams.ScheduleIsOn, receivedParams.ManualMode, receivedParams.SummerWinterMode, receivedParams.BoostCountdownMinutes, false, (e_DeviceLanguage)receivedParams.Language, receivedParams.TemperatureUnit);
                                                        // Both the summer and the winter weekly schedules
                                                        // are passed together with the cool and warm
                                                        // setpoints for the redux, middle and comfort
                                                        // levels.
                                                        thermo.RefreshWeeklyProg(receivedParams.ScheduleWeekSummer, receivedParams.ScheduleWeekWinter,
                                                            receivedParams.SetpointCoolRedux, receivedParams.SetpointCoolMiddle, receivedParams.SetpointCoolComfort,
                                                            receivedParams.SetpointWarmRedux, receivedParams.SetpointWarmMiddle, receivedParams.SetpointWarmComfort);
                                                        // The single SetpointManual value fills both manual
                                                        // slots of RefreshParamSetpoints, whereas the DTD
                                                        // branch passes separate warm and cool manual
                                                        // values.
                                                        thermo.RefreshParamSetpoints(receivedParams.SetpointWarmDefrost,
                                                            receivedParams.SetpointWarmRedux, receivedParams.SetpointWarmMiddle, receivedParams.SetpointWarmComfort,
                                                            receivedParams.SetpointCoolRedux, receivedParams.SetpointCoolMiddle, receivedParams.SetpointCoolComfort,
                                                            receivedParams.SetpointManual, receivedParams.SetpointManual);
                                                        // As with measures, the timestamp is stored after
                                                        // every refresh call, so a throw midway leaves the
                                                        // frame eligible to be applied again.
                                                        thermo.TimestampLastRefreshedParameters = receivedParams.Timestamp;
                                                        gateway.RefreshGatewayPhase();
                                                        _Messenger.Publish(new MessageDeviceChanged(this, thermo));
                                                    }
                                                    else
                                                        SIGNALR_W("refreshing parameters for device=" + thermo.DMAC
                                                            + ", BUT " + receivedParams.Timestamp.ToString() + "<=" + thermo.TimestampLastRefreshedParameters.ToString(), nameof(HubConnectionOnIotmessageHandler));
                                                }
                                                else
                                                    SIGNALR_W("device not found: " + data.Mac + "/" + message[0].ToString() + "/" + message[1].ToString(), nameof(HubConnectionOnIotmessageHandler));
                                            }
                                            else
                                                SIGNALR_W("wrong parameters length for " + data.Mac + "/" + data.Message[0].ToString()
                                                    + ", length: " + data.Message.Length, nameof(HubConnectionOnIotmessageHandler));
                                            break;
                                        //
                                        // GS001M main+reles parameters
                                        //
                                        case e_DevId.GS001M_SWITCH:
                                            // The frame is an 18-byte main block followed by two
                                            // 94-byte relay blocks, so 18 + 94 + 94 = 206. Each
                                            // relay block starts with its own DevId and DevNum.
                                            if (data.Message.Length >= 206)
                                            {
                                                // message length must be >= 206 of SwitchParameters, else do nothing
                                                byte[] rawMainParamsList = new byte[18];
                                                // The two relay buffers have the same size, so both
                                                // are read into SwitchReleParameters the same way.
                                                byte[] rawReleParamsList1 = new byte[94];
                                                byte[] rawReleParamsList2 = new byte[94];
                                                //
                                                Array.Copy(data.Message, 0, rawMainParamsList, 0, rawMainParamsList.Length);
                                                List<byte[]> rawReleParamsList = new List<byte[]>();
                                                // Relay block 1 is copied from offset 18, right
                                                // after the main block, and relay block 2 from 18 +
                                                // 94 = 112.
                                                Array.Copy(data.Message, rawMainParamsList.Length, rawReleParamsList1, 0, rawReleParamsList1.Length);
                                                rawReleParamsList.Add(rawReleParamsList1);
                                                Array.Copy(data.Message, rawMainParamsList.Length + rawReleParamsList1.Length, rawReleParamsList2, 0, rawReleParamsList2.Length);
                                                rawReleParamsList.Add(rawReleParamsList2);
                                                // The main block is read once and shared by both
                                                // relays, since it holds gateway-level fields.
                                                SwitchMainParameters switchMainParams = MITEVEX.Utility.Core.Utility.FromRawByte<SwitchMainParameters>(rawMainParamsList);
                                                // The main timestamp is compared with the gateway's
                                                // TimestampLastRefresh once, before the loop. The
                                                // first relay that applies it moves
                                                // TimestampLastRefresh forward, and without this
                                                // flag the second relay would then skip the main
                                                // fields.
                                                bool mainParamsNewer = switchMainParams.Timestamp > gateway.TimestampLastRefresh;
                                                foreach (byte[] rawReleParams in rawReleParamsList)
                                                {
                                                    SwitchReleParameters switchReleParams = MITEVEX.Utility.Core.Utility.FromRawByte<SwitchReleParameters>(rawReleParams);
                                                    // Each relay block's own bytes 0 and 1 pick the
                                                    // relay device, so the two blocks can update two
                                                    // different SwitchProgGS001M children.
                                                    ZALRAVEL.DataModels.DeviceIot deviceSwitch = gateway.Devices.FirstOrDefault(d => (byte)d.DevId == rawReleParams[0] && d.DevNum == rawReleParams[1]);
                                                    if (deviceSwitch != null && deviceSwitch is ZALRAVEL.DataModels.SwitchProgGS001M swtch)
                                                    {
                                                        // Tracks whether the main block, the relay block or
                                                        // both changed this relay, so RefreshGatewayPhase
                                                        // and MessageDeviceChanged run at most once per
                                                        // relay.
                                                        bool parametersRefreshed = false;
                                                        // main parameters
                                                        if (mainParamsNewer)
                                                        {
                                                            SIGNALR_I("refreshing gateway parameters for device=" + swtch.DMAC + " at " + switchMainParams.Timestamp.ToString(), nameof(HubConnectionOnIotmessageHandler));
                                                            // Only the firmware version from the main block is
                                                            // passed, and every other argument is null.
                                                            swtch.RefreshDeviceData(null, null, null, switchMainParams.FwEsp32Version, null);
                                                            swtch.RefreshGatewayTimezone(switchMainParams.TimeZoneOffset);
                                                            swtch.RefreshGatewayActiveDevices(switchMainParams.GSActiveReles);
                                                            // This is set again for every relay found, always to
                                                            // the same value. If neither relay is found, the
                                                            // gateway timestamp stays as it was.
                                                            gateway.TimestampLastRefresh = switchMainParams.Timestamp;
                                                            //
                                                            parametersRefreshed = true;
                                                        }
                                                        // reles parameters
                                                        if (switchReleParams.Timestamp > swtch.TimestampLastRefreshedParameters)
                                                        {
                                                            // The relay block's timestamp is checked against
                                                            // this relay's own parameters timestamp,
                                                            // independently of whether the main block was newer.
                                                            SIGNALR_I("refreshing parameters for device=" + swtch.DMAC + " at " + switchReleParams.Timestamp.ToString(), nameof(HubConnectionOnIotmessageHandler));
                                                            swtch.RefreshIsOn(switchReleParams.ReleIsOn);
                                                            swtch.RefreshDeviceData(switchReleParams.TimeFormat, switchReleParams.WeekFirstDay, null, null, null);
                                                            swtch.RefreshSwitchData(switchReleParams.ScheduleIsOn, switchReleParams.ImpulsiveIsOn, switchReleParams.ImpulseDuration);
                                                            // The relay's weekly schedule comes whole from its
                                                            // block, with no separate summer and winter
                                                            // schedules as the thermostats have.
                                                            swtch.RefreshWeeklyProg(switchReleParams.Schedule);
                                                            swtch.TimestampLastRefreshedParameters = switchReleParams.Timestamp;
                                                            //
                                                            parametersRefreshed = true;
                                                        }
                                                        else
                                                            SIGNALR_W("refreshing parameters for device=" + swtch.DMAC
                                                                + ", BUT " + switchReleParams.Timestamp.ToString() + "<=" + swtch.TimestampLastRefreshedParameters.ToString(), nameof(HubConnectionOnIotmessageHandler));
                                                        // publish?
                                                        if (parametersRefreshed)
                                                        {
                                                            // Reached when at least one of the two blocks was
                                                            // newer. A relay whose main and relay data were both
                                                            // stale publishes nothing.
                                                            gateway.RefreshGatewayPhase();
                                                            _Messenger.Publish(new MessageDeviceChanged(this, swtch));
                                                        }
                                                    }
                                                    else
                                                        SIGNALR_W("device not found: " + data.Mac + "/" + rawReleParams[0].ToString() + "/" + rawReleParams[1].ToString(), nameof(HubConnectionOnIotmessageHandler));
                                                }
                                            }
                                            else
                                                SIGNALR_W("wrong parameters length for " + data.Mac + "/" + data.Message[0].ToString()
                                                    + ", length: " + data.Message.Length, nameof(HubConnectionOnIotmessageHandler));
                                            break;
                                        //
                                        // GG main parameters
                                        //
                                        case e_DevId.GG0315_CONTROLLER:
                                            // The GG controller frame holds gateway-level data
                                            // only. It is not matched to one device by bytes 0 and
                                            // 1 and updates the gateway's thermostats as a group.
                                            if (data.Message.Length >= 30)
                                            {
                                                // message length must be >= 30 of GGMainParameters, else do nothing
                                                byte[] message = new byte[30];
                                                Array.Copy(data.Message, 0, message, 0, message.Length);
                                                // The gateway-level frame is read into
                                                // GGGatewayParameters. Its timestamp is compared
                                                // with the gateway's, not with any device.
                                                GGGatewayParameters receivedParams = MITEVEX.Utility.Core.Utility.FromRawByte<GGGatewayParameters>(message);
                                                // A newer gateway frame updates firmware, timezone
                                                // and active count on every DTD thermostat of the
                                                // gateway. No MessageDeviceChanged is published for
                                                // them.
                                                if (receivedParams.Timestamp > gateway.TimestampLastRefresh)
                                                {
                                                    // refresh gateway's devices that are ZALRAVEL.DataModels.ThermostatProgDTD
                                                    foreach (ZALRAVEL.DataModels.DeviceIot device in gateway.Devices)
                                                    {
                                                        // Only children of type ThermostatProgDTD are
                                                        // changed. Other device types on the same gateway
                                                        // keep their values.
                                                        if (device is ZALRAVEL.DataModels.ThermostatProgDTD thermo)
                                                        {
                                                            SIGNALR_I("refreshing gateway parameters for device=" + thermo.DMAC + " at " + receivedParams.Timestamp.ToString(), nameof(HubConnectionOnIotmessageHandler));
                                                            // Both firmware versions from the gateway frame fill
                                                            // the third and fourth arguments. The other three
                                                            // are null.
                                                            thermo.RefreshDeviceData(null, null, receivedParams.FwGGVersion, receivedParams.FwEsp32Version, null);
                                                            thermo.RefreshGatewayTimezone(receivedParams.TimeZoneOffset);
                                                            thermo.RefreshGatewayActiveDevices(receivedParams.GGActiveThermostats);
                                                        }
                                                    }
                                                    //
                                                    gateway.TimestampLastRefresh = receivedParams.Timestamp;
                                                    // The gateway timestamp and phase are updated once,
                                                    // after the loop, whether or not any DTD thermostat
                                                    // was found.
                                                    gateway.RefreshGatewayPhase();
                                                }
                                                else
                                                    SIGNALR_W("refreshing parameters for gateway=" + gateway.GMAC
                                                        + ", BUT " + receivedParams.Timestamp.ToString() + "<=" + gateway.TimestampLastRefresh.ToString(), nameof(HubConnectionOnIotmessageHandler));
                                            }
                                            else
                                                SIGNALR_W("wrong parameters length for " + data.Mac + "/" + data.Message[0].ToString()
                                                    + ", length: " + data.Message.Length, nameof(HubConnectionOnIotmessageHandler));
                                            break;
                                        //
                                        // DTD parameters
                                        //
                                        case e_DevId.DTD_THERMO:
                                            // DTD parameter frames are cut to the first 374 bytes.
                                            // A shorter frame is logged with its length and not
                                            // applied.
                                            if (data.Message.Length >= 374)
                                            {
                                                // message length must be >= 374 of ConfigurationParameters_Format, else do nothing
                                                byte[] dtd = new byte[374];
                                                Array.Copy(data.Message, 0, dtd, 0, dtd.Length);
                                                GGDTDParameters receivedParams = MITEVEX.Utility.Core.Utility.FromRawByte<GGDTDParameters>(dtd);
                                                // Bytes 0 and 1 of the copied frame give the DevId
                                                // and DevNum of the DTD thermostat to update.
                                                ZALRAVEL.DataModels.DeviceIot deviceThermo = gateway
                                                    .Devices
                                                    .FirstOrDefault(d => (byte)d.DevId == dtd[0] && d.DevNum == dtd[1]);
                                                if (deviceThermo != null && deviceThermo is ZALRAVEL.DataModels.ThermostatProgDTD thermo)
                                                {
                                                    if (receivedParams.Timestamp > thermo.TimestampLastRefreshedParameters)
                                                    {
                                                        SIGNALR_I("refreshing parameters for device=" + thermo.DMAC + " at " + receivedParams.Timestamp.ToString(), nameof(HubConnectionOnIotmessageHandler));
                                                        // The frame carries an off flag, so it is negated to
                                                        // give RefreshIsOn the on value that the other
                                                        // profiles pass directly.
                                                        thermo.RefreshIsOn(!receivedParams.DeviceIsOff);
                                                        // Here the thermostat firmware goes into the fifth
                                                        // argument and the third and fourth are null, the
                                                        // slots the GG gateway frame fills.
                                                        thermo.RefreshDeviceData(receivedParams.TimeFormat, receivedParams.WeekFirstDay, null, null, receivedParams.FwThermVersion);
                                                        // This profile has no language field, so NOT_READ is
                                                        // passed.
                                                        thermo.RefreshThermoData(receivedParams.ScheduleIsOn, receivedParams.ManualModePreference, receivedParams.SummerWinterMode, receivedParams.BoostCountdownMinutes, receivedParams.DefrostIsOn, e_DeviceLanguage.NotRead, receivedParams.TemperatureUnit);
                                                        // Zero fills both middle setpoints, since this
                                                        // branch reads no middle value from the DTD frame.
                                                        thermo.RefreshWeeklyProg(receivedParams.ScheduleWeekSummer, receivedParams.ScheduleWeekWinter,
                                                            receivedParams.SetpointCoolRedux, 0, receivedParams.SetpointCoolComfort,
                                                            receivedParams.SetpointWarmRedux, 0, receivedParams.SetpointWarmComfort);
                                                        // Warm and cool manual setpoints are passed
                                                        // separately in the last two arguments, where the
                                                        // GIW01MR branch passes one value twice.
                                                        thermo.RefreshParamSetpoints(receivedParams.SetpointWarmDefrost,
                                                            receivedParams.SetpointWarmRedux, 0, receivedParams.SetpointWarmComfort,
                                                            receivedParams.SetpointCoolRedux, 0, receivedParams.SetpointCoolComfort,
                                                            receivedParams.SetpointWarmManual, receivedParams.SetpointCoolManual);
                                                        thermo.TimestampLastRefreshedParameters = receivedParams.Timestamp;
                                                        gateway.RefreshGatewayPhase();
                                                        _Messenger.Publish(new MessageDeviceChanged(this, thermo));
                                                    }
                                                    else
                                                        SIGNALR_W("refreshing parameters for device=" + thermo.DMAC
                                                            + ", BUT " + receivedParams.Timestamp.ToString() + "<=" + thermo.TimestampLastRefreshedParameters.ToString(), nameof(HubConnectionOnIotmessageHandler));
                                                }
                                                else
                                                    SIGNALR_W("device not found: " + data.Mac + "/" + dtd[0].ToString() + "/" + dtd[1].ToString(), nameof(HubConnectionOnIotmessageHandler));
                                            }
                                            else
                                                SIGNALR_W("wrong parameters length for " + data.Mac + "/" + data.Message[0].ToString()
                                                    + ", length: " + data.Message.Length, nameof(HubConnectionOnIotmessageHandler));
                                            break;

                                        //
                                        // beagles parameters
                                        //
                                        case e_DevId.GDMBX1R:
                                            // Only the first 26 bytes are parsed.
                                            if (data.Message.Length >= 26)
                                            {
                                                // message length must be >= 26 of BeagleParameters, else do nothing
                                                byte[] messagge = new byte[26];
                                                Array.Copy(data.Message, 0, messagge, 0, messagge.Length);
                                                BeagleParameters receivedParams = MITEVEX.Utility.Core.Utility.FromRawByte<BeagleParameters>(messagge);
                                                // Bytes 0 and 1 of the 26-byte frame pick a
                                                // BeagleGDMBX1R child. Any other type with that pair
                                                // counts as not found.
                                                ZALRAVEL.DataModels.DeviceIot deviceBeagle = gateway
                                                    .Devices
                                                    .FirstOrDefault(d => (byte)d.DevId == messagge[0] && d.DevNum == messagge[1]);
                                                if (deviceBeagle != null && deviceBeagle is ZALRAVEL.DataModels.BeagleGDMBX1R beagle)
                                                {
                                                    if (receivedParams.Timestamp > beagle.TimestampLastRefreshedParameters)
                                                    {
                                                        SIGNALR_I("refreshing parameters for device=" + beagle.DMAC + " at " + receivedParams.Timestamp.ToString(), nameof(HubConnectionOnIotmessageHandler));
                                                        // The relay state from the frame sets the device's
                                                        // on state, and only the firmware slot is filled
                                                        // among the device-data arguments.
                                                        beagle.RefreshIsOn(receivedParams.ReleIsOn);
                                                        beagle.RefreshDeviceData(null, null, null, receivedParams.FwEsp32Version, null);
                                                        // The active device count is copied from this
                                                        // device's frame onto the device itself.
                                                        beagle.RefreshGatewayActiveDevices(receivedParams.BeagleActiveDevices);
                                                        beagle.TimestampLastRefreshedParameters = receivedParams.Timestamp;
                                                        gateway.RefreshGatewayPhase();
                                                        _Messenger.Publish(new MessageDeviceChanged(this, beagle));
                                                    }
                                                    else
                                                        SIGNALR_W("refreshing parameters for device=" + beagle.DMAC
                                                            + ", BUT " + receivedParams.Timestamp.ToString() + "<=" + beagle.TimestampLastRefreshedParameters.ToString(), nameof(HubConnectionOnIotmessageHandler));
                                                }
                                                else
                                                    SIGNALR_W("device not found: " + data.Mac + "/" + messagge[0].ToString() + "/" + messagge[1].ToString(), nameof(HubConnectionOnIotmessageHandler));
                                            }
                                            else
                                                SIGNALR_W("wrong parameters length for " + data.Mac + "/" + data.Message[0].ToString()
                                                    + ", length: " + data.Message.Length, nameof(HubConnectionOnIotmessageHandler));
                                            break;

                                        default:
                                            // An unknown profile byte in a parameters frame throws
                                            // and is logged by the outer catch, like an unknown
                                            // measures profile.
                                            throw new Exception("parameters not valid, mac/type: " + data.Mac + "/" + data.Message[0].ToString());
                                    }
                                }
                            }
                            break;
                        //
                        default:
                            // An envelope type with no branch here throws with its value, so new
                            // types on the server show up as logged errors rather than being
                            // ignored silently.
                            throw new Exception("command not valid, cmd: " + type);
                    }
                    // Clearing the local reference has no effect beyond this method.
                    sessionService = null;
                }
                else
                    throw new Exception("data not valid");
            }
            catch (Exception ex)
            {
                SIGNALR_E("websocket receiving command error", ex, nameof(HubConnectionOnIotmessageHandler));
            }
        }

        /// <summary>
        /// This is async void because the messenger calls it. Exceptions are caught here because an
        /// uncaught one would not reach any caller.
        /// </summary>
        private async void HubConnectionSendCommand(MessageSignalRControl iotMsg)
        {
            try
            {
                // send
                if (IsOpen())
                {
                    // Awaited so that an invoke failure reaches the catch below. The hub's int
                    // reply is discarded.
                    await HubConnectionSendMessage(iotMsg.IotMessageToSend);
                }
                else
                {
                    // The message waits in the queue until a caller runs EnqueuedMessageManager.
                    // Nothing in this class drains the queue on connect or reconnect.
                    Messages.Enqueue(iotMsg.IotMessageToSend);
                    SIGNALR_W("connection close, enqueue iotMsg for mac " + iotMsg.IotMessageToSend.MacAddress
                        + ", messsages=" + Messages.Count.ToString()
                        , nameof(HubConnectionSendCommand));
                }
            }
            catch (Exception ex)
            {
                // If the hub was open but the invoke failed, the message is neither queued nor
                // retried, only logged.
                SIGNALR_E("sending iotMsg error", ex, nameof(HubConnectionSendCommand));
            }
        }

        /// <summary>
        /// Logs the payload, invokes the hub method SendCommand with the whole IotMessage and waits
        /// for its int reply. With no connection, _HubConnection is null and the call throws, and
        /// each caller catches that.
        /// </summary>
        private async Task<int> HubConnectionSendMessage(IotMessage msg)
        {
            // The state is read with ?. for the log only. The InvokeAsync call below has no such
            // guard.
            SIGNALR_I("sending iotMsg " +
                MITEVEX.Utility.Core.Utility.Stringify(msg.Data.Message) +
                " for mac " + msg.MacAddress
                + ". SignalR status=" + _HubConnection?.State.ToString()
                , nameof(HubConnectionSendMessage));
            //
            int ret = await _HubConnection.InvokeAsync<int>("SendCommand", msg).ConfigureAwait(false);
            //
            SIGNALR_I("sent iotMsg ret= " + ret.ToString() + ", controls="
                + MITEVEX.Utility.Core.Utility.Stringify(msg.Data.Message)
                + " for mac " + msg.MacAddress
                , nameof(HubConnectionSendMessage));
            // The reply is returned unchanged. EnqueuedMessageManager passes it on, and
            // HubConnectionSendCommand ignores it.
            return ret;
        }


        //
        //--- SIGNALR LOGS ------------------------------------------------------
        //
        private void SIGNALR_I(string message, [CallerMemberName] string caller = nameof(SIGNALR_I)) =>
            MITEVEX.Utility.Core.Logger.I(caller + "["
                + _HubConnection?.State.ToString()
                + "]: " + message,
                nameof(SIGNALR_I));
        /// <summary>
        /// Each logger prefixes the caller name and the current state in brackets. For example, a
        /// warning from EnqueuedMessageManager while connected starts
        /// "EnqueuedMessageManager[Connected]: ". Every call in this file passes nameof explicitly,
        /// so CallerMemberName is never what fills the caller.
        /// </summary>
        private void SIGNALR_W(string message, [CallerMemberName] string caller = nameof(SIGNALR_W)) =>
            MITEVEX.Utility.Core.Logger.W(caller + "["
                + _HubConnection?.State.ToString()
                + "]: " + message,
                nameof(SIGNALR_W));
        /// <summary>
        /// The error variant also hands the exception to the logger, null when there is none, as in
        /// the intentional-close log.
        /// </summary>
        private void SIGNALR_E(string message, Exception ex = null, [CallerMemberName] string caller = nameof(SIGNALR_E)) =>
            MITEVEX.Utility.Core.Logger.E(caller + "["
                + _HubConnection?.State.ToString()
                + "]: " + message,
                ex,
                nameof(SIGNALR_E));

    }
}
