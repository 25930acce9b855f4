/*
 * Handles Firebase Cloud Messaging callbacks for the app. OnNewToken stores the new registration
 * token in the static MainActivity.FcmToken and then publishes it as a MessagePushNotification
 * through the MvvmCross messenger. OnMessageReceived hands each message to SendNotification, which
 * builds a title and body from the notification payload or, failing that, the "title" and "body"
 * data entries. It posts a tappable notification that opens SplashScreen with any "fcmId" extra.
 * Both callbacks catch and log every exception.
 */
using System;
using Android.App;
using Android.Content;
using AndroidX.Core.App;
using ZALRAVEL.Functions.Messages;
using Firebase.Messaging;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using MITEVEX.Utility.Core;

namespace ZALRAVEL.Droid {
    [
        Service(Name = "com.jalnetro.ZALRAVEL.JalnetroFirebaseMessagingService"),
        IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })
    ]
    public class JalnetroFirebaseMessagingService : FirebaseMessagingService {
        // Holds the same string as the channel that MainActivity.FCMAppInit creates, so
        // notifications from this service land in that channel on Android O and later.
        public static readonly string CHANNEL_ID = "ch_app_notification";
        // Reused as the PendingIntent request code, so there is only ever one notification and one
        // pending intent from this service at a time.
        public static readonly int NOTIFICATION_ID = 10;

        #region FirebaseMessagingService

        public override void OnNewToken(string fcmToken) {
            // Called when the FCM token is created or changed.
            try {
                // The old value is read before it is overwritten, so the log shows both tokens.
                FIRE_MESS_D($"old token={MainActivity.FcmToken}, new token ={fcmToken}");
                MainActivity.FcmToken = fcmToken;
                FIRE_MESS_D("storing token in the cloud");
                // Both arguments are positional: the null second argument is the fcmId slot, and
                // the token goes third. The ?. skips publishing if the resolver returns null.
                Mvx.IoCProvider.Resolve<IMvxMessenger>()?.Publish(new MessagePushNotification(this, null, fcmToken));
            }
            catch (Exception e) {
                FIRE_MESS_E("new token error", e);
            }
        }

        public override void OnMessageReceived(RemoteMessage message) {
            // Called when a message is received.
            try {
                // Any exception from a malformed payload or from the notification system stops
                // here, so the service callback always returns normally.
                SendNotification(message);
            }
            catch (Exception e) {
                FIRE_MESS_E("received new message error", e);
            }
        }

        #endregion

        private void SendNotification(RemoteMessage message) {
            var messageTitle = message.GetNotification()?.Title;
            // The data map is only consulted when the payload title is null or empty. A non-empty
            // payload title always wins over a data "title".
            if (string.IsNullOrEmpty(messageTitle) && message.Data.ContainsKey("title")) {
                messageTitle = message.Data["title"];
            }

            var messageBody = message.GetNotification()?.Body;
            if (string.IsNullOrEmpty(messageBody) && message.Data.ContainsKey("body")) {
                messageBody = message.Data["body"];
            }

            // Both values must be non-empty. A message with a title but no body, or the reverse,
            // produces no notification at all.
            if (!string.IsNullOrEmpty(messageTitle) && !string.IsNullOrEmpty(messageBody)) {

                FIRE_MESS_D($"sending push notification for message: {message}");

                var uiIntent = new Intent(Intent.ActionMain, null, Android.App.Application.Context, typeof(SplashScreen));
                uiIntent.AddFlags(ActivityFlags.NewTask);
                // The extra is picked up later by MainActivity in OnStart or OnNewIntent under the
                // same "fcmId" key.
                if (message.Data.ContainsKey("fcmId"))
                    uiIntent.PutExtra("fcmId", message.Data["fcmId"]);

                // The fixed request code means every notification shares one pending intent slot:
                // UpdateCurrent gives it the newest extras, and OneShot lets it fire only once.
                var pendingIntent = PendingIntent.GetActivity(Android.App.Application.Context, NOTIFICATION_ID, uiIntent, PendingIntentFlags.OneShot | PendingIntentFlags.UpdateCurrent);
                // A notification tap fires the pending intent, which is one-shot, and AutoCancel
                // then dismisses the notification.
                var notificationBuilder = new NotificationCompat.Builder(Android.App.Application.Context, CHANNEL_ID)
                    .SetContentTitle(messageTitle)
                    .SetContentText(messageBody)
                    .SetSmallIcon(Resource.Drawable.notification_icon)
                    .SetNumber(1)
                    .SetAutoCancel(true)
                    .SetPriority((int) NotificationPriority.Default)
                    .SetDefaults((int) (NotificationDefaults.Sound | NotificationDefaults.Vibrate))
                    .SetVisibility((int) NotificationVisibility.Public)
                    .SetContentIntent(pendingIntent);
                var notificationManager = (NotificationManager) Android.App.Application.Context.GetSystemService(Context.NotificationService);
                notificationManager.GetNotificationChannel(CHANNEL_ID);
                // Posting with a fixed id replaces any notification still showing from an earlier
                // message.
                notificationManager.Notify(NOTIFICATION_ID, notificationBuilder.Build());
            }
            else {
                // Covers messages where either field is still empty after the data fallback.
                FIRE_MESS_E($"received wrong remote message: {message}");
            }
        }

        #region Logging

        private static void FIRE_MESS_D(string message) {
            Logger.D($"FIRE_MESS | {message}");
        }

        // Log lines share the "FIRE_MESS | " prefix used by the service's debug helper.
        private static void FIRE_MESS_E(string message, Exception ex = null) {
            Logger.E(ex, $"FIRE_MESS | {message}");
        }

        #endregion
    }
}
