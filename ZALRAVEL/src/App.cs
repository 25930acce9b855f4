/*
 * Sets up the MvvmCross app at startup. CoreApp.Initialize registers services, reads the saved
 * language choice, starts the language and product managers, and then registers AppStart.
 * MvvmCross then uses AppStart to open RootViewModel as the first screen. The customer properties
 * always return fixed constants, so no setting changes them at runtime.
 */
using ApiService;
using ApiService.Utility;
using ZALRAVEL.Functions;
using MvvmCross.IoC;
using MvvmCross.ViewModels;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using System;
using System.Globalization;

namespace ZALRAVEL
{
  public class AppStart : MvxAppStart
  {
    public AppStart(IMvxApplication application, MvvmCross.Navigation.IMvxNavigationService navigationService)
       : base(application, navigationService)
    {
    }

    protected override System.Threading.Tasks.Task NavigateToFirstViewModel(object hint = null)
    {
      // The hint argument is ignored, so every launch opens RootViewModel with no parameter.
      return NavigationService.Navigate<ViewModels.RootViewModel>();
    }

    /// <summary>
    /// CallerMemberName puts the calling method's name before the message, so a call from
    /// NavigateToFirstViewModel logs "NavigateToFirstViewModel: message".
    /// </summary>
    private void APPSTART_D(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "APPSTART_D") => MITEVEX.Utility.Core.Logger.D($"{caller}: {message}", "APPSTART_D");

    private void APPSTART_E(string message, Exception ex = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = "APPSTART_E") => Logger.E($"{caller}: {message}", ex, "APPSTART_E");
  }

  public class CoreApp : MvxApplication
  {
    #region Customer Props
    public static string Customer { get { return ApiService.Customers.CustomersConstants.Jalnetro; } }

    public static string Audience { get { return ApiService.Customers.CustomersConstants.JalnetroAudience; } }

    public static bool CustomerIsGalrelia { get { return Customer == ApiService.Customers.CustomersConstants.Galrelia; } }

    /// <summary>
    /// Every customer other than Galrelia counts as Jalnetro.
    /// </summary>
    public static bool CustomerIsJalnetro { get { return !CustomerIsGalrelia; } }
    #endregion

    public override void Initialize()
    {
      try
      {
        BugManager.Instance.PrintDeviceInfo();
        // Every creatable type whose name ends in "Service" is registered against its interfaces
        // as a lazy singleton. The resolve below runs after this step, so it sees these
        // registrations.
        CreatableTypes().EndingWith("Service").AsInterfaces().RegisterAsLazySingleton();

        var prefs = MvvmCross.Base.MvxSingleton<IMvxIoCProvider>.Instance.Resolve<Services.IPrefService>();
        // If no override is stored, the current culture name, such as "en-US", is used.
        string language = prefs.Get<Prefs.APP_LANGUAGE_OVERRIDE>(CultureInfo.CurrentCulture.Name);

        LanguageManager.Instance.Init(language, ApiUtility.GetLanguagesZALRAVEL);
        Manager.Instance.Init(Constants.PRODUCT_CODE);
        // If an earlier step throws, this registration is skipped, and the catch below only logs
        // and reports the error without rethrowing.
        RegisterCustomAppStart<AppStart>();
      }
      catch (Exception ex)
      {
        Logger.E(ex, "CoreApp initialize error");
        AppCenterUtils.TrackError(nameof(CoreApp), "Initialize", ex);
      }
    }
  }
}
