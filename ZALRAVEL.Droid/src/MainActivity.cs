/*
 * Main activity of the app, single-task and portrait, hosting the MvvmCross Forms application
 * through Setup, CoreApp and App. OnCreate sets the tab and toolbar layouts, starts
 * AppCenterUtils, and initializes Xamarin.Essentials and the Syncfusion popup renderer. It then
 * checks Google Play services and creates the notification channel that the messaging services
 * post to. Push state is kept in static properties: FcmToken is written by the messaging services,
 * and FcmIdOnNewIntent is set from the "fcmId" extra in OnStart and OnNewIntent. Lifecycle
 * overrides report exceptions through AppCenterUtils, and only log if that reporting itself
 * throws.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.Runtime;
using Android.Views;
using ZALRAVEL.Functions;
using ZALRAVEL.Functions.Messages;
using MvvmCross;
using MvvmCross.Forms.Platforms.Android.Views;
using MvvmCross.Plugin.Messenger;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using Syncfusion.XForms.Android.PopupLayout;
using Xamarin.Forms.Platform.Android;
using Platform = Xamarin.Essentials.Platform;

namespace ZALRAVEL.Droid {
    /// <summary>
    /// With SingleTask, a later intent for this activity, while an instance exists, is delivered to
    /// OnNewIntent instead of creating a new instance.
    /// </summary>
    [Activity(Label = "MainActivityCL", LaunchMode = LaunchMode.SingleTask, ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : MvxFormsAppCompatActivity<Setup, CoreApp, App> {
        /// <summary>
        /// Set by the most recently created activity and cleared when that activity is
        /// destroyed.
        /// </summary>
        public static MainActivity Instance { get; private set; }
        #region Events
        /// <summary>
        /// Raised from OnActivityResult with the request code, result and data. With no subscribers
        /// the result is dropped.
        /// </summary>
        public event Action<int, Result, Intent> ActivityResult;
        #endregion
        #region Properties
        /// <summary>
        /// Measured in density-independent units. It is recomputed on every OnStart and is 0 if the
        /// lookup fails.
        /// </summary>
        public static int ActionBarHeight { get; private set; }
        /// <summary>
        /// Static, so the token survives activity recreation within the process. It is written by
        /// the messaging services' OnNewToken.
        /// </summary>
        public static string FcmToken { get; set; }
        /// <summary>
        /// Keeps the last non-empty "fcmId" extra. Nothing here clears it, so it holds until a
        /// newer value replaces it.
        /// </summary>
        public static string FcmIdOnNewIntent { get; set; }
        #endregion

        #region Activity

        protected override void OnCreate(Android.OS.Bundle bundle) {
            try {
                // Both resources are assigned before base.OnCreate, which uses them.
                TabLayoutResource = Resource.Layout.Tabbar;
                ToolbarResource = Resource.Layout.Toolbar;
                base.OnCreate(bundle);
                // Set only after base.OnCreate returns. If base throws, Instance keeps its
                // previous value.
                Instance = this;

                AppCenterUtils.Start("APP_CENTER_APP_SECRET");

                // Runs before FCMAppInit, which reads Xamarin.Essentials.AppInfo.Name for the
                // channel name.
                Platform.Init(this, bundle);
                SfPopupLayoutRenderer.Init(this);

                // The Play services result is only logged. A failed check does not stop channel
                // creation.
                var isServiceAvailable = IsPlayServicesAvailable();
                var newChannel = FCMAppInit();
                MAINAC_D($"play service available: {isServiceAvailable}, notification channel created: {newChannel}");
            }
            catch (Exception e) {
                // If TrackError throws, control jumps to the inner catch, so only the reporting
                // error is logged and the original exception's log line is skipped.
                try {
                    AppCenterUtils.TrackError(nameof(MainActivity), nameof(OnCreate), e, false, null, nameof(OnCreate));
                    MAINAC_E("on create error", e);
                }
                catch (Exception eAC) {
                    MAINAC_E("on create AppCenterUtils error", eAC);
                }
            }
        }

        protected override void OnStart() {
            try {
                base.OnStart();
                ActionBarHeight = GetActionBarHeight();
                // Covers a launch where the fcmId arrives in the starting intent. Because
                // OnNewIntent replaces Intent, a later OnStart re-reads the newest extras, but it
                // stores the value without publishing.
                if (Intent?.Extras != null) {
                    var fcmId = Intent.Extras.GetString("fcmId");
                    if (!string.IsNullOrEmpty(fcmId)) {
                        FcmIdOnNewIntent = fcmId;
                    }
                }
            }
            catch (Exception e) {
                try {
                    AppCenterUtils.TrackError(nameof(MainActivity), nameof(OnStart), e, false, null, nameof(OnStart));
                    MAINAC_E("on start error", e);
                }
                catch (Exception eAC) {
                    MAINAC_E("on start AppCenterUtils error", eAC);
                }
            }
        }

        protected override void OnDestroy() {
            // Clears Instance only if this activity still owns it, so an older instance being
            // destroyed cannot null out a newer one.
            if (Instance == this) {
                Instance = null;
            }
            base.OnDestroy();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) {
            try {
                // Xamarin.Essentials receives the results first so its pending permission requests
                // complete; base handling follows.
                Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

                base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            }
            catch (Exception e) {
                try {
                    AppCenterUtils.TrackError(nameof(MainActivity), nameof(OnRequestPermissionsResult), e, false, null, nameof(OnRequestPermissionsResult));
                    MAINAC_E("on request permission error", e);
                }
                catch (Exception eAC) {
                    MAINAC_E("on request permission AppCenterUtils error", eAC);
                }
            }
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data) {
            try {
                ActivityResult?.Invoke(requestCode, resultCode, data);
            }
            catch (Exception e) {
                try {
                    AppCenterUtils.TrackError(nameof(MainActivity), nameof(OnActivityResult), e, false, null, nameof(OnActivityResult));
                    MAINAC_E("on activity result error", e);
                }
                catch (Exception eAC) {
                    MAINAC_E("on activity result AppCenterUtils error", eAC);
                }
            }
        }

        protected override void OnNewIntent(Intent mainIntent) {
            try {
                base.OnNewIntent(mainIntent);
                // Without this assignment, Intent would keep returning the original launch intent.
                Intent = mainIntent;
                if (mainIntent?.Extras != null) {
                    var fcmId = mainIntent.Extras.GetString("fcmId");
                    if (!string.IsNullOrEmpty(fcmId)) {
                        FcmIdOnNewIntent = fcmId;
                        try {
                            // Runs in its own try, so a messenger failure is logged while
                            // FcmIdOnNewIntent stays set. The token argument is null here.
                            Mvx.IoCProvider.Resolve<IMvxMessenger>()?.Publish(new MessagePushNotification(this, fcmId, null));
                        }
                        catch (Exception e) {
                            MAINAC_E($"on new intent mvx error", e);
                        }
                    }
                }
            }
            catch (Exception e) {
                MAINAC_E("on new intent error", e);
            }
        }

        #endregion
        #region Methods
        private int GetActionBarHeight() {
            try {
                var styledAttributes = Theme.ObtainStyledAttributes(new[] { Android.Resource.Attribute.ActionBarSize });
                // Example: an action bar size of 168 px at density 3.0 gives 56. The cast
                // truncates fractions, and a missing attribute yields 0.
                var actionBarHeight = (int) (styledAttributes.GetDimension(0, 0) / Resources.DisplayMetrics.Density);
                // Recycle is called only after the value has been read from the styled attributes.
                styledAttributes.Recycle();
                MAINAC_D($"Navigation bar height: {actionBarHeight}");
                return actionBarHeight;
            }
            catch (Exception e) {
                MAINAC_E("Navigation bar height error", e);
            }
            return 0;
        }

        private bool IsPlayServicesAvailable() {
            try {
                var resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
                if (resultCode != ConnectionResult.Success) {
                    // Only the log text differs between a user-resolvable error and an unsupported
                    // device; no resolution dialog is shown, and both return false.
                    if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode)) {
                        MAINAC_E($"Google play services error: {GoogleApiAvailability.Instance.GetErrorString(resultCode)}");
                    }
                    else {
                        MAINAC_E("This device is not supported for google play services");
                    }
                    return false;
                }

                MAINAC_D("Google play services is available");
                return true;
            }
            catch (Exception e) {
                MAINAC_E($"Checking google play services error", e);
            }
            return false;
        }

        private bool FCMAppInit() {
            try {
                // Channels exist only from API 26. Below that the method returns true without
                // doing anything, so true means no error rather than that a channel was created.
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O) {
                    // The channel name is LanguageManager text 4202 formatted with the app name.
                    // Importance is set both in the constructor and in the initializer.
                    var channel = new NotificationChannel(GalreliaFirebaseMessagingService.CHANNEL_ID, string.Format(LanguageManager.Instance[4202, false], Xamarin.Essentials.AppInfo.Name), NotificationImportance.Default) {
                        Description = "FireCM user test channel",
                        Importance = NotificationImportance.Default,
                        LockscreenVisibility = NotificationVisibility.Public
                    };
                    channel.SetShowBadge(true);
                    var notificationManager = (NotificationManager) global::Android.App.Application.Context.GetSystemService(Context.NotificationService);
                    // Running this on every OnCreate does not add duplicates: creating an existing
                    // channel id only updates its name and description.
                    notificationManager.CreateNotificationChannel(channel);
                    MAINAC_D($"FireCM channel created, channelId={GalreliaFirebaseMessagingService.CHANNEL_ID}");
                }
                return true;
            }
            catch (Exception e) {
                MAINAC_E("FireCM channel creation error", e);
                return false;
            }
        }

        #endregion
        #region Logging

        /// <summary>
        /// Both helpers prefix "MAINACTIVITY | ". The error helper accepts a null exception for
        /// text-only errors.
        /// </summary>
        private static void MAINAC_D(string message) {
            Logger.D($"MAINACTIVITY | {message}");
        }

        private static void MAINAC_E(string message, Exception ex = null) {
            Logger.E(ex, $"MAINACTIVITY | {message}");
        }

        #endregion
    }
}
