using Android.App;
using Android.Content;
using Android.OS;

namespace ZALRAVEL.Droid {
    /// <summary>
    /// Opened by a notification tap (the messaging services' pending intent): hands the "fcmId"
    /// extra on to MainActivity, which keeps one instance, and closes.
    /// </summary>
    [Activity(NoHistory = true)]
    public class SplashScreen : Activity {
        protected override void OnCreate(Bundle bundle) {
            base.OnCreate(bundle);
            var main = new Intent(this, typeof(MainActivity));
            var fcmId = Intent?.Extras?.GetString("fcmId");
            if (!string.IsNullOrEmpty(fcmId))
                main.PutExtra("fcmId", fcmId);
            StartActivity(main);
            Finish();
        }
    }
}
