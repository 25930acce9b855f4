// Stand-in for MvvmCross.Forms' Android platform: the Android setup and the Forms activity that runs the start sequence.
using Xamarin.Forms.Platform.Android;

namespace MvvmCross.Forms.Platforms.Android.Core
{
    public abstract class MvxFormsAndroidSetup<TApplication, TFormsApplication> : MvvmCross.Forms.Core.MvxFormsSetup<TApplication, TFormsApplication>
        where TApplication : class, MvvmCross.ViewModels.IMvxApplication, new()
        where TFormsApplication : Xamarin.Forms.Application, new()
    {
    }
}

namespace MvvmCross.Forms.Platforms.Android.Views
{
    /// <summary>
    /// The Forms activity of an MvvmCross app. The first OnCreate in the app's process runs the start:
    /// Forms' platform init, setup.Initialize(), the Forms application, LoadApplication, then the
    /// app start. A later instance in the same process loads the same Forms application again.
    /// </summary>
    public class MvxFormsAppCompatActivity<TSetup, TApplication, TFormsApplication> : FormsAppCompatActivity
        where TSetup : MvvmCross.Forms.Platforms.Android.Core.MvxFormsAndroidSetup<TApplication, TFormsApplication>, new()
        where TApplication : class, MvvmCross.ViewModels.IMvxApplication, new()
        where TFormsApplication : Xamarin.Forms.Application, new()
    {
        private static global::Android.Content.Context _Process;
        private static TFormsApplication _FormsApplication;

        protected override void OnCreate(global::Android.OS.Bundle bundle)
        {
            base.OnCreate(bundle);
            Xamarin.Forms.Forms.Init(this, bundle);
            if (_Process == global::Android.App.Application.Context)
            {
                LoadApplication(_FormsApplication);
                return;
            }
            _Process = global::Android.App.Application.Context;
            var setup = new TSetup();
            setup.Initialize();
            _FormsApplication = setup.CreateFormsApplication();
            LoadApplication(_FormsApplication);
            setup.StartAsync();
        }
    }
}
