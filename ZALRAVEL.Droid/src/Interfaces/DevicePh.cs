/*
 * Gives shared code access to phone features: whether GPS and Bluetooth are on, asking the user to
 * turn them on, toasts, the navigation bar height and the Firebase messaging token. The enable
 * methods open a system screen through MainActivity and return a task that an
 * ActivityResultListener completes when MainActivity reports an activity result. The token and
 * notification id live in MainActivity's static fields, so they are shared with the activity.
 */
using System.Threading.Tasks;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Gms.Extensions;
using Android.Locations;
using Android.Runtime;
using Android.Widget;
using ZALRAVEL.Interfaces;
using Firebase.Messaging;
using MITEVEX.Utility.Core;

namespace ZALRAVEL.Droid.Interfaces
{
    public class DevicePh : IDevicePh
    {
        /// <summary>
        /// Any failure while reading the location service reports GPS as off.
        /// </summary>
        public bool GpsIsEnable()
        {
            try
            {
                LocationManager service = (LocationManager) Application.Context.GetSystemService(Context.LocationService);
                return service.IsProviderEnabled(LocationManager.GpsProvider);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// On a device without Bluetooth the adapter is null, and the resulting exception reports
        /// false.
        /// </summary>
        public bool BtIsEnable()
        {
            try
            {
                var m = (BluetoothManager)Application.Context.GetSystemService(Context.BluetoothService);
                var ad = m.Adapter;
                return ad.IsEnabled;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public Task<bool> EnableGps()
        {
            try
            {
                LocationManager service = (LocationManager) Application.Context.GetSystemService(Context.LocationService);
                if (!GpsIsEnable())
                {
                    // The listener subscribes before the settings screen starts, so the result
                    // cannot arrive unobserved. Without requireOk it completes true for any
                    // REQUEST_ENABLE result, even if GPS was left off.
                    ActivityResultListener act = new ActivityResultListener();
                    MainActivity.Instance.StartActivityForResult(new Intent(Android.Provider.Settings.ActionLocationSourceSettings), REQUEST_ENABLE);
                    return act.Task;
                }

                return Task.FromResult(true);
            }
            catch (System.Exception ex)
            {
                Logger.E(ex, "DevicePh | Enable GPS error");
            }

            // Reached only when starting the request throws.
            return Task.FromResult(false);
        }

        public Task<bool> EnableBt()
        {
            try
            {
                if (!BtIsEnable())
                {
                    // Here Result.Ok is required, so declining the system dialog completes false.
                    ActivityResultListener act = new ActivityResultListener(true);
                    MainActivity.Instance.StartActivityForResult(new Intent(BluetoothAdapter.ActionRequestEnable), REQUEST_ENABLE);
                    return act.Task;
                }

                return Task.FromResult(true);
            }
            catch (System.Exception ex)
            {
                Logger.E(ex, "DevicePh | Enable BT error");
            }

            return Task.FromResult(false);
        }

        public void PromptToast(string message)
        {
            Toast.MakeText(Application.Context, message, ToastLength.Short).Show();
        }

        public int NavigationBarHeight => MainActivity.ActionBarHeight;

        public string FCMGetToken()
        {
            try
            {
                // Blocks the calling thread until Firebase returns the token, then caches it in
                // MainActivity.FcmToken; returns null on failure.
                var task = FirebaseMessaging.Instance.GetToken();
                var result = task.GetAwaiter().GetResult().ToString();
                Logger.D($"DevicePh | FireCM get fcm token={result}");
                MainActivity.FcmToken = result;
                return result;
            }
            catch (System.Exception ex)
            {
                Logger.E(ex, "DevicePh | FireCM get fcm token error");
            }
            return null;
        }

        public System.Action<int> FCMBadgeInviteNumber { get; }

        public string FCMNotificationId
        {
            get => MainActivity.FcmIdOnNewIntent;
            set => MainActivity.FcmIdOnNewIntent = value;
        }

        /// <summary>
        /// One-shot listener. It unsubscribes on the first activity result of any request code, and
        /// completes true only for REQUEST_ENABLE, and, when it requires OK, only for Result.Ok.
        /// </summary>
        class ActivityResultListener
        {
            public Task<bool> Task => Complete.Task;

            /// <summary>
            /// Completed once by OnActivityResult; Task hands this task to the caller of the enable
            /// method.
            /// </summary>
            private readonly TaskCompletionSource<bool> Complete = new TaskCompletionSource<bool>();

            private readonly bool RequireOk;

            public ActivityResultListener(bool requireOk = false)
            {
                RequireOk = requireOk;
                MainActivity.Instance.ActivityResult += OnActivityResult;
            }

            private void OnActivityResult(int requestCode, Result resultCode, Intent data)
            {
                MainActivity.Instance.ActivityResult -= OnActivityResult;
                if (requestCode == REQUEST_ENABLE) // 2
                {
                    // TrySetResult keeps any further completion attempt from throwing.
                    Complete.TrySetResult(!RequireOk || resultCode == Result.Ok);
                    return;
                }

                Complete.TrySetResult(false);
            }
        }
        /// <summary>
        /// Both enable requests share this code, so while both are pending, one result completes
        /// both listeners.
        /// </summary>
        private static readonly int REQUEST_ENABLE = 2;
    }
}
