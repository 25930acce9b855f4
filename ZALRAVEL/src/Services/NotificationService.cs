/*
 * Handles push-notification messages. A messenger subscription made in the constructor and the
 * Init call both feed PushNotificationManager. For a pending SentInvite notification it opens the
 * invitations screen, and it registers the device's FCM token with the backend along with
 * platform, app version and language. Failures are logged rather than thrown.
 */
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.ViewModels;
using ApiService;
using ApiService.Models;
using ApiService.Utility;
using MvvmCross;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace ZALRAVEL.Services
{
    public class NotificationService : INotificationService
    {
        private readonly IMvxMessenger _Messenger;
        private readonly IMvxNavigationService _Navigation;
        private readonly ZALRAVEL.Interfaces.IDevicePh _DevicePh;

        /// <summary>
        /// Kept in a field because an MvvmCross messenger subscription lasts only as long as its
        /// token is referenced.
        /// </summary>
        private readonly MvxSubscriptionToken _PushNotificationToken;

        public NotificationService(IMvxMessenger messenger,
                                   IMvxNavigationService navigation,
                                   ZALRAVEL.Interfaces.IDevicePh devicePh)
        {
            _Messenger = messenger;
            _Navigation = navigation;
            _DevicePh = devicePh;

            // Because the subscription is on the main thread, PushNotificationManager, including
            // its navigation calls, starts on the UI thread whenever a MessagePushNotification is
            // published.
            _PushNotificationToken = _Messenger.SubscribeOnMainThread<MessagePushNotification>(PushNotificationManager);
        }

        public void Init()
        {
            try
            {
                // Replays the notification id and token the device layer already holds by calling
                // the handler directly, so state captured before this service subscribed is still
                // processed.
                PushNotificationManager(new MessagePushNotification(this, _DevicePh.FCMNotificationId, _DevicePh.FCMGetToken()));
            }
            catch (Exception ex) { PUSH_E("init notification error", ex, "Init"); }
        }

        public void RefreshBadgeNumber(int badge)
        {
            try
            {
                // If the device callback is unset, the badge count is silently dropped.
                _DevicePh.FCMBadgeInviteNumber?.Invoke(badge);
            }
            catch (Exception ex) { PUSH_E("refresh badge number error", ex, "RefreshBadgeNumber"); }
        }

        /// <summary>
        /// Because this is async void, callers cannot await it, and the catch below is the only
        /// place failures from the awaited calls surface. The id branch and the token branch are
        /// independent, so one message can trigger both.
        /// </summary>
        private async void PushNotificationManager(MessagePushNotification message)
        {
            try
            {
                PUSH_I("new push message, sender=" + message?.Sender);

                ISessionService session = Mvx.IoCProvider.Resolve<ISessionService>();

                if (!string.IsNullOrEmpty(message.Id))
                {
                    PUSH_I("new notification, id=" + message.Id);
                    // Cleared before parsing so a later Init does not handle the same id again,
                    // even when the id turns out invalid.
                    _DevicePh.FCMNotificationId = null;

                    // Text such as "3" parses to 3 and is cast to e_NotificationId. Non-numeric or
                    // out-of-range text such as "300" goes to the error log.
                    if (byte.TryParse(message.Id, out byte idFCM))
                    {
                        e_NotificationId id = (e_NotificationId)idFCM;
                        if (id == e_NotificationId.SentInvite)
                        {
                            // Navigation happens only for a logged-in session with at least one
                            // invitation; otherwise the state is just logged.
                            if (session.IsLogged() && session.Invitations.Count > 0)
                            {
                                // The invitations page is requested only after this main detail
                                // navigation, with Aggressive set, has completed.
                                await _Navigation.Navigate<MainDetailViewModel, AggressiveMode>(new AggressiveMode() { Aggressive = true }).ConfigureAwait(false);

                                await _Navigation.Navigate<DeviceInvitationsViewModel>().ConfigureAwait(false);
                            }
                            else PUSH_I("notification fcmId=" + id.ToString() + ", invites=" + session.Invitations.Count.ToString());
                        }
                        else PUSH_E("notification fcmId not valid, id=" + id.ToString());
                    }
                    else PUSH_E("notification data not valid, fcmId=" + message?.Id);
                }

                if (!string.IsNullOrEmpty(message.FcmToken))
                {
                    PUSH_I("setting fcm token, length=" + message.FcmToken.Length);
                    // The session's id and refresh tokens are sent with the FCM token. A missing
                    // language falls back to the default e_Languages value.
                    FireCMToken fireCMToken = await Manager.Instance.SetFcmTokenAsyncGalrelia(
                                                                new FireCMToken()
                                                                {
                                                                    fcmToken = message.FcmToken,
                                                                    platform = Xamarin.Forms.Device.RuntimePlatform,
                                                                    appVersion = VersionTracking.CurrentVersion,
                                                                    appBuild = VersionTracking.CurrentBuild,
                                                                    deviceLanguage = LanguageManager.Instance.ID ?? default(e_Languages)
                                                                },
                                                                session.GetIdToken(),
                                                                session.GetRefreshToken()).ConfigureAwait(false);

                    PUSH_I("set fcm token, result=" + fireCMToken?.result);
                }
            }
            catch (Exception ex) { PUSH_E("manage received notification error", ex); }
        }


        #region logs

        /// <summary>
        /// CallerMemberName fills caller with the calling method's name, so entries read like "Init
        /// | message".
        /// </summary>
        private void PUSH_I(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "PUSH_I") { Logger.I(caller + " | " + message); }
        private void PUSH_W(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "PUSH_W") { Logger.W(caller + " | " + message); }
        private void PUSH_E(string message, Exception ex = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = "PUSH_E") { Logger.E(caller + " | " + message, ex); }

        #endregion log
    }
}
