using System;
using System.Threading.Tasks;

using ZALRAVEL.Functions;
using ZALRAVEL.Functions.Prefs;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Services;

using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;

namespace ZALRAVEL.ViewModels
{
    #region DOCU
    /// <summary>
    /// Root view page model
    /// </summary>
    #endregion
    public class RootViewModel : BaseContentViewModel
    {
        #region Member variables
        private readonly IAppLifecycle _App;
        #endregion

        #region CONSTRUCTOR

        #region DOCU
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logProvider"><see cref="IMvxLogProvider"/></param>
        /// <param name="navigation"><see cref="IMvxNavigationService"/></param>
        /// <param name="messenger"><see cref="IMxMessengersVM"/></param>
        /// <param name="appLifecycle"><see cref="IAppLifecycle"/></param>
        /// <param name="prefs"><see cref="IPrefService"/></param>
        /// <param name="uiDialog"><see cref="IUIDialog"/></param>
        #endregion
        public RootViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, IAppLifecycle appLifecycle, IPrefService prefs, IUIDialog uiDialog) : base(logProvider, navigation, messenger, prefs, uiDialog, "ROOT")
        {
            // Init members
            _App = appLifecycle;
        }

        #endregion

        #region MVX & lifecycle
        #region DOCU
        /// <summary>
        /// View appearing
        /// </summary>
        #endregion
        public override void ViewAppearing()
        {
            // Call base.
            base.ViewAppearing();

            try
            {
                // Before navigating to other page view model
                // Perform the init method for the App related things: subscirption of handlers etc...
                _App.Init(_SessionService);

                // Navigate to fist view model (login or home)
                NavigateToFirstViewModel();
            }
            catch (Exception ex)
            {
                ROOT_E("view appearing error", ex);
            }
        }
        #endregion

        #region M-VV
        #region PRIVATE
        #region DOCU
        /// <summary>
        /// Method for triggering to the navigation and create and navigate to the initial view model.<br/>
        /// Check if the user is already logged in and side menu has been loaded<br/>
        /// </summary>
        #endregion
        private void NavigateToFirstViewModel()
        {
            // Check for user logged
            if (_SessionService.IsLogged() == true)
            {
                var itoken = _SessionService.GetIdToken();
                var stoken = _SessionService.GetRefreshToken();
                var imotoken = _SessionService.MelnonexToken;
                // Tokens are cut to their first 12 characters plus "..." in the log; tokens of 12
                // characters or fewer and null values are logged as they are.
                ROOT_D("Logged user='" + _Prefs.Get<API_LOGIN_EMAIL>("", true) + "', itoken=" + (!string.IsNullOrEmpty(imotoken) && imotoken.Length > 12 ? imotoken.Substring(0, 12) + "..." : imotoken) + ", stoken=" + (!string.IsNullOrEmpty(stoken) && stoken.Length > 12 ? stoken.Substring(0, 12) + "..." : stoken));
                // Go to home
                MvxNotifyTask.Create(async () => await GoToHome());
            }
            else
            {
                ROOT_D("Not logged user='" + _Prefs.Get<API_LOGIN_EMAIL>("", true) + "'");
                // Go to login
                MvxNotifyTask.Create(async () => await GoToLogin());
            }
        }

        /// <summary>
        /// Go to login page
        /// </summary>
        private async Task GoToLogin()
        {
            try
            {
                // Go to main master page
                await NavigationService.Navigate<MainMasterViewModel>();
                // Go to user login form
                await NavigationService.Navigate<UserLoginViewModel>();
            }
            catch (Exception ex)
            {
                ROOT_E("go to login error", ex);
            }
        }

        #region DOCU
        /// <summary>
        /// Go to home
        /// </summary>
        #endregion
        private async Task GoToHome()
        {
            try
            {
                // Go to main master page
                await NavigationService.Navigate<MainMasterViewModel>();
                // Go to main home detail mode
                await NavigationService.Navigate<MainDetailViewModel, AggressiveMode>(new AggressiveMode()
                {
                    Aggressive = true
                });
            }
            catch (Exception ex)
            {
                ROOT_E("go to home error", ex);
            }
        }

        #endregion
        #endregion

        #region UTIL
        private void ROOT_D(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "ROOT_D")
        {
            Logger.D(caller + ": " + message, nameof(ROOT_D));
        }
        private void ROOT_E(string message, Exception ex = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = "ROOT_E")
        {
            Logger.E(caller + ": " + message, ex, nameof(ROOT_E));
        }
        #endregion
    }
}
