// Stand-in for the MvvmCross.Forms setup: the platform-neutral start sequence that the Android setup derives from.
using System.Diagnostics;
using System.Threading.Tasks;
using MvvmCross.Forms.Presenters;
using MvvmCross.IoC;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

namespace MvvmCross.Forms.Core
{
    public abstract class MvxFormsSetup<TApplication, TFormsApplication>
        where TApplication : class, IMvxApplication, new()
        where TFormsApplication : Xamarin.Forms.Application, new()
    {
        /// <summary>A new container with the MvvmCross services, then the core application, initialized and registered.</summary>
        public virtual void Initialize()
        {
            var ioc = MvxIoCProvider.Initialize();
            ioc.RegisterSingleton<IMvxLogProvider>(new MvxLogProvider());
            ioc.RegisterSingleton<IMvxMessenger>(new MvxMessengerHub());
            ioc.RegisterSingleton<IMvxNavigationService>(new MvxNavigationService(new MvxFormsPagePresenter()));
            InitializeFirstChance();
            var application = new TApplication();
            application.Initialize();
            ioc.RegisterSingleton<IMvxApplication>(application);
        }

        protected virtual void InitializeFirstChance()
        {
        }

        /// <summary>Xamarin.Forms must be initialized first (Device.PlatformServices set).</summary>
        public virtual TFormsApplication CreateFormsApplication() => new TFormsApplication();

        /// <summary>Starts the app start that the application registered; without one, nothing is shown and the log says so.</summary>
        public virtual Task StartAsync(object hint = null)
        {
            if (!Mvx.IoCProvider.CanResolve(typeof(IMvxAppStart)))
            {
                Trace.TraceError("Setup: the application registered no app start");
                return Task.CompletedTask;
            }
            return Mvx.IoCProvider.Resolve<IMvxAppStart>().StartAsync(hint);
        }
    }
}
