/*
 * Backs the side menu of a master page: the constructor fills MenuItems with labelled entries,
 * each wired to a navigation command, and adds the profile entry only when the session reports a
 * logged-in user. After the view appears, logon-change messages update _LoggedIn, LoginLogoutText
 * and whether the profile entry is shown, and app-wide info errors are shown as a toast or an
 * alert. Setting MenuSelected runs the chosen item's command and then clears the selection. Most
 * commands navigate through _UIDialog.NavigateFromMaster to the detail view first and then to
 * their target, and failures are logged through the helpers at the end instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;

using ZALRAVEL.Functions;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.Functions.Prefs;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using ZALRAVEL.Services;

using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;

using Xamarin.Forms;

namespace ZALRAVEL.ViewModels
{
    #region DOCU
    /// <summary>
    /// Main menu master view page model
    /// </summary>
    #endregion
    public class MainMasterViewModel : BaseContentViewModel
    {
        #region Member variables
        /// <summary>
        /// Cached login state, read from the session service in the constructor and again on each
        /// logon-change message; it decides both LoginLogoutText and whether _MenuProfile is in
        /// MenuItems.
        /// </summary>
        private bool _LoggedIn;
        /// <summary>
        /// Backing field for MenuSelected; it is reset to null right after each selection is
        /// handled, so it is normally null between taps.
        /// </summary>
        private MainMasterPageMenuItem _MenuSelected;
        /// <summary>
        /// The profile item is kept even while logged out, so LogonChanged can remove and reinsert
        /// this same instance instead of building a new one.
        /// </summary>
        private MainMasterPageMenuItem _MenuProfile;
        #endregion

        #region CONSTRUCTOR
        #region DOCU
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logProvider"><see cref="IMvxLogProvider"/></param>
        /// <param name="navigation"><see cref="IMvxNavigationService"/></param>
        /// <param name="messenger"><see cref="IMxMessengersVM"/></param>
        /// <param name="prefs"><see cref="IPrefService"/></param>
        /// <param name="uiDialog"><see cref="IUIDialog"/></param>
        #endregion
        public MainMasterViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, IPrefService prefs, IUIDialog uiDialog) : base(logProvider, navigation, messenger, prefs, uiDialog, "MASTER")
        {
            _LoggedIn = _SessionService.IsLogged();
            // Items are added in Id order 1 to 5, with Id 3 left out when logged out; LogonChanged
            // relies on this order when it reinserts the profile item at index Id - 1.
            MenuItems = new ObservableCollection<MainMasterPageMenuItem>();
            MenuItems.Add(new MainMasterPageMenuItem(1, LanguageManager.Instance[4257, false].ToUpperInvariant(), GoToHomeCommand));
            MenuItems.Add(new MainMasterPageMenuItem(2, LanguageManager.Instance[4256, false].ToUpperInvariant(), GoToSettingsCommand));
            _MenuProfile = new MainMasterPageMenuItem(3, LanguageManager.Instance[4258, false].ToUpperInvariant(), GoToProfileCommand);
            // Logged out, the list holds Ids 1, 2, 4, 5; logged in, it holds 1, 2, 3, 4, 5.
            if (_LoggedIn)
                MenuItems.Add(_MenuProfile);
            MenuItems.Add(new MainMasterPageMenuItem(4, LanguageManager.Instance[4226, false].ToUpperInvariant(), GoToMaintenanceCommand));
            MenuItems.Add(new MainMasterPageMenuItem(5, LanguageManager.Instance[4215, false].ToUpperInvariant(), GoToAboutCommand));
        }

        #endregion

        #region MVX & lifecycle


        #region DOCU
        /// <summary>
        /// On view appearing
        /// </summary>
        #endregion
        public override void ViewAppearing()
        {
            try
            {
                // Base logic runs before the subscriptions, and an exception from any of these
                // calls is logged instead of reaching the view.
                base.ViewAppearing();
                // Subscribe to listen to messages
                SubscribeOnMainThread<MessageErrors>(ErrorReceived, ToString(), true);
                // Logon changes re-sync the login text and the profile menu item through
                // LogonChanged.
                SubscribeOnMainThread<MessageUserLogonChanged>(LogonChanged, ToString(), true);
            }
            catch (Exception ex)
            {
                MAIN_M_E("Generic", ex);
            }
        }

        #endregion

        #region DATAMEMBERS

        #region DOCU
        /// <summary>
        /// Logged text
        /// </summary>
        #endregion
        public string LoginLogoutText
        {
            // Recomputed from _LoggedIn on each read, so a change notification must be raised
            // after that field is updated, as LogonChanged does.
            get { return _LoggedIn ? LanguageManager.Instance[4209, false] : LanguageManager.Instance[4246, false]; }
        }

        #region DOCU
        /// <summary>
        /// Simple menu settings
        /// </summary>
        #endregion
        public ObservableCollection<MainMasterPageMenuItem> MenuItems
        {
            get;
            set;
        }

        #region DOCU
        /// <summary>
        /// Master menu selection
        /// </summary>
        #endregion
        public MainMasterPageMenuItem MenuSelected
        {
            get { return _MenuSelected; }
            set
            {
                try
                {
                    // SetProperty returns false when the value equals the current one, so nothing
                    // runs; because the field is reset to null afterwards, tapping the same item
                    // twice still counts as a change each time.
                    if (SetProperty(ref _MenuSelected, value, nameof(MenuSelected)))
                    {
                        if (_MenuSelected != null)
                        {
                            try
                            {
                                // Send notification if the user taps a menu item
                                if (MenuSelected.Command != null)
                                {
                                    MAIN_M_I("MENUMASTER.SELECT=" + MenuSelected.Command?.ToString());
                                    // The menu commands wrap parameterless methods, so null is
                                    // passed as the parameter.
                                    MenuSelected.Command.Execute(null);
                                }
                            }
                            catch (Exception ex)
                            {
                                MAIN_M_E("MENUMASTER.SELECT=" + MenuSelected?.ToString(), ex);
                            }
                            finally
                            {
                                // Cleared whether the command succeeded or threw, and the change
                                // is raised so the bound view sees null and the next tap on any
                                // item, including this one, sets a new value.
                                _MenuSelected = null;
                                RaisePropertyChanged(() => MenuSelected);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The outer catch covers failures in SetProperty or in the notification
                    // itself; command failures are logged by the inner catch.
                    MAIN_M_E("MENUMASTER.Generic", ex);
                }
            }
        }

        #endregion

        #region COMMANDS

        #region DOCU
        /// <summary>
        /// Go to home command
        /// </summary>
        #endregion
        public ICommand GoToHomeCommand
        {
            // Each read builds a new Command; the constructor reads these getters once, so the
            // menu items keep the instances made then.
            get => new Command(GoToHome);
        }

        #region DOCU
        /// <summary>
        /// Go to settings command
        /// </summary>
        #endregion
        public ICommand GoToSettingsCommand
        {
            get => new Command(GoToSettings);
        }
        public ICommand GoToProfileCommand
        {
            get => new Command(GoToProfile);
        }

        #region DOCU
        /// <summary>
        /// Go to maintenance command
        /// </summary>
        #endregion
        public ICommand GoToMaintenanceCommand
        {
            get => new Command(GoToMaintenance);
        }

        #region DOCU
        /// <summary>
        /// Go to about command
        /// </summary>
        #endregion
        public ICommand GoToAboutCommand
        {
            get => new Command(GoToAbout);
        }

        #region DOCU
        /// <summary>
        /// Logout command
        /// </summary>
        #endregion
        public ICommand LoginLogoutCommand
        {
            get => new Command(LoginLogout);
        }
        #endregion

        #region M-VV
        #region PRIVATE

        #region DOCU
        /// <summary>
        /// Logon changed
        /// </summary>
        /// <param name="obj"></param>
        #endregion
        private void LogonChanged(MessageUserLogonChanged obj)
        {
            try
            {
                // State is re-read from the session service instead of from the message argument,
                // which is not used.
                _LoggedIn = _SessionService.IsLogged();
                RaisePropertyChanged(() => LoginLogoutText);
                UISafe(() =>
                {
                    // Remove does nothing when the item is absent, so this runs safely for either
                    // transition; with Id 3 the item goes back at index 2, after the two entries
                    // present in both states. Example: logged-in list 1, 2, 4, 5 becomes 1, 2, 3,
                    // 4, 5.
                    MenuItems.Remove(_MenuProfile);
                    if (_LoggedIn)
                        MenuItems.Insert(_MenuProfile.Id - 1, _MenuProfile);
                });
            }
            catch (Exception ex)
            {
                MAIN_M_E("Generic", ex);
            }
        }

        #region DOCU
        /// <summary>
        /// Error received
        /// </summary>
        /// <param name="obj"></param>
        #endregion
        private void ErrorReceived(MessageErrors msg)
        {
            try
            {
                // Only app-wide info messages are shown and other stages are ignored. The else
                // binds to the inner if, so an alert is used when Toast is false.
                if(msg.ErrorStage == MessageErrors.e_ErrorStage.AppWideInfoMessage)
                    if (msg.Toast)
                        PromptToast(msg.ErrorTranslated);
                    else
                        PromptDisplayAlert(msg.GetAlertMessage(180));
            }
            catch (Exception ex)
            {
                MAIN_M_E("Generic", ex);
            }
        }

        #region DOCUS
        /// <summary>
        /// Logout method
        /// </summary>
        #endregion
        private async void LoginLogout()
        {
            try
            {
                MAIN_M_W("Logout user...");
                // The session is cleared before navigation starts, so if navigation throws, the
                // error is logged and the user stays logged out.
                _SessionService.Logout();
                // Go to login page
                await _UIDialog.NavigateFromMaster<UserLoginViewModel>(_NavigationService);
            }
            catch (Exception ex)
            {
                MAIN_M_E("Login out error", ex);
            }
        }

        #region DOCU
        /// <summary>
        /// Go to home
        /// </summary>
        /// <returns></returns>
        #endregion
        private async void GoToHome()
        {
            // Unlike the other targets, home is a single navigation carrying an AggressiveMode
            // parameter with Aggressive false, while the startup path in RootViewModel passes
            // true.
            try
            {
                // Navigate to the home
                await _UIDialog.NavigateFromMaster<MainDetailViewModel, AggressiveMode>(new AggressiveMode()
                {
                    Aggressive = false
                }, _NavigationService);
            }
            catch (Exception ex)
            {
                MAIN_M_E("GoToHome error", ex);
            }
        }

        #region DOCU
        /// <summary>
        /// Go to settings
        /// </summary>
        /// <returns></returns>
        #endregion
        private async void GoToSettings()
        {
            try
            {
                // The detail view is navigated to and awaited first, then the settings view; the
                // profile, maintenance and about handlers follow the same two-step order.
                await _UIDialog.NavigateFromMaster<MainDetailViewModel>(_NavigationService);
                await _UIDialog.NavigateFromMaster<MainSettingsViewModel>(_NavigationService);
            }
            catch (Exception ex)
            {
                MAIN_M_E("GoToSettings error", ex);
            }
        }

        /// <summary>
        /// Same detail-then-target order as GoToSettings, with the user profile view as the target.
        /// </summary>
        private async void GoToProfile()
        {
            try
            {
                await _UIDialog.NavigateFromMaster<MainDetailViewModel>(_NavigationService);
                await _UIDialog.NavigateFromMaster<UserProfileViewModel>(_NavigationService);
            }
            catch (Exception ex)
            {
                MAIN_M_E("GoToProfile error", ex);
            }
        }

        #region DOCU
        /// <summary>
        /// Go to maintenance
        /// </summary>
        /// <returns></returns>
        #endregion
        private async void GoToMaintenance()
        {
            try
            {
                await _UIDialog.NavigateFromMaster<MainDetailViewModel>(_NavigationService);
                await _UIDialog.NavigateFromMaster<MainMaintenanceViewModel>(_NavigationService);
            }
            catch (Exception ex)
            {
                MAIN_M_E("GoToMaintenance error", ex);
            }
        }

        #region DOCU
        /// <summary>
        /// Go to about
        /// </summary>
        /// <returns></returns>
        #endregion
        private async void GoToAbout()
        {
            try
            {
                await _UIDialog.NavigateFromMaster<MainDetailViewModel>(_NavigationService);
                await _UIDialog.NavigateFromMaster<MainAboutViewModel>(_NavigationService);
            }
            catch (Exception ex)
            {
                MAIN_M_E("GoToAbout error", ex);
            }
        }

        #endregion
        #endregion
        #region UTIL
        /// <summary>
        /// CallerMemberName fills caller with the calling member's name, so each log line is
        /// prefixed with where it came from, while the tag passed to the logger is the helper's own
        /// name.
        /// </summary>
        private void MAIN_M_I(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "MAIN_M_I")
        {
            Logger.I(caller + ": " + message, nameof(MAIN_M_I));
        }
        private void MAIN_M_W(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "MAIN_M_W")
        {
            Logger.W(caller + ": " + message, nameof(MAIN_M_W));
        }
        /// <summary>
        /// The exception defaults to null so this helper also serves plain error messages.
        /// </summary>
        private void MAIN_M_E(string message, Exception ex = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = "MAIN_M_E")
        {
            Logger.E(caller + ": " + message, ex, nameof(MAIN_M_E));
        }
        #endregion
    }
}
