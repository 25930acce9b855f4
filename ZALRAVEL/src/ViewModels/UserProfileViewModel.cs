/*
 * Backs the profile page: on each appearance with a logged-in session it loads the account, maps
 * its acceptances onto four bindable booleans and caches the phone's public IP. Each consent
 * setter recomputes EditEnabled through CheckUserInput, and the EditEnabled setter pushes the
 * change into EditUserCommand, so the save button follows the checkboxes. Edit builds a new
 * ApiAccount from the email, the cached IP and the checked consents, then sends it with both
 * session tokens. Loading and saving share the same error handling: a session error leads to
 * LogoutToRefreshSession, and API or other errors are shown in an alert.
 */
using ApiService.Models;
using ApiService.Utility;
using ApiService.estensions;
using ZALRAVEL.Functions;
using ZALRAVEL.Models;
using ZALRAVEL.Resources;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Services;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using Xamarin.Forms;

namespace ZALRAVEL.ViewModels
{
    /// <summary>
    /// Profile page: loads the account, shows the four consents, and sends them back to the server
    /// when saved.
    /// </summary>
    public class UserProfileViewModel : BaseContentViewModel
    {
        #region CONSTRUCTORs + OVERRIDEs

        public UserProfileViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, 
            IPrefService prefs, IUIDialog uiDialog) 
            : base(logProvider, navigation, messenger, prefs, uiDialog, "PROFILE") 
        { 
            HeaderText = LanguageManager.Instance[(int)TranslateId.HOME_UTENTE];
            // The save command's CanExecute reads EditEnabled; changes to it are pushed through
            // ChangeCanExecute in the EditEnabled setter.
            EditUserCommand = new Command(Edit, () => EditEnabled);
            // _EditEnabled already starts as false, so SetProperty reports no change here and
            // ChangeCanExecute is not called; the command still reads false through its CanExecute
            // delegate.
            EditEnabled = false;
        }

        /// <summary>
        /// Runs on every appearance. When no one is logged in nothing is loaded, the fields keep
        /// their previous values and the spinner is simply turned off.
        /// </summary>
        public override async void ViewAppeared()
        {
            try
            {
                base.ViewAppeared();
                // The spinner starts before the login check, so the unconditional reset below
                // turns it off on both paths.
                ProgressIsRunning = true;
                if (_SessionService.IsLogged())
                {
                    // Both stored tokens are read from the session at call time, so a token
                    // renewed by an earlier load or edit is the one sent.
                    ApiAccount fresh = await ApiService.Manager.Instance.LoadAccountAsyncGalrelia(false, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
                    // Loading may return a renewed idToken, which is stored here so later calls
                    // use it.
                    _SessionService.SetIdToken(fresh.idToken);  // lo salviamo

                    EDIT_W($"loading account={fresh.email}");
                    // The email is assigned before the consent flags because the UserEmail setter
                    // does not run CheckUserInput; each flag that changes below then sees the
                    // loaded email when it recomputes EditEnabled.
                    UserEmail = fresh.email;
                    // Each consent maps to one acceptance type: Privacy, ThermoTermsAndConditions
                    // and Thermo4568911 become the three mandatory flags, and Marketing becomes
                    // UserCommercial.
                    UserPrivacy1 = fresh.AcceptanceIsActive(e_Acceptance.Privacy);
                    UserPrivacy2 = fresh.AcceptanceIsActive(e_Acceptance.ThermoTermsAndConditions);
                    UserPrivacy3 = fresh.AcceptanceIsActive(e_Acceptance.Thermo4568911);
                    UserCommercial = fresh.AcceptanceIsActive(e_Acceptance.Marketing);
                    // The public IP is looked up again on every appearance because the network may
                    // have changed. Edit sends it as ip_address.
                    _PhoneIP = await ApiService.Utility.ApiUtility.GeneratePublicIp(); // faccio cmq perche' potrebbe essere cambiato il wifi
                }
                // Not reached when anything above throws, which is why every catch block clears
                // ProgressIsRunning itself.
                ProgressIsRunning = false;
            }
            #region CATCH EXCEPTION
            catch (ApiService.Utility.SessionException expx)
            {
                // A session error is not shown as an alert; the page calls LogoutToRefreshSession
                // after stopping the spinner.
                EDIT_E("session error", expx);
                ProgressIsRunning = false;
                await LogoutToRefreshSession();
            }
            catch (ApiService.Utility.ApiException apix)
            {
                EDIT_E("API error", apix);
                ProgressIsRunning = false;
                // The alert text for API failures comes from IotUtility.ApiExceptionMessage, while
                // the generic handler below shows the raw exception message.
                await PromptDisplayAlert(
                    new AlertMessage(
                        LanguageManager.Instance[(int)TranslateId.INFORMATION],
                        ZALRAVEL.Functions.IotUtility.ApiExceptionMessage(apix),
                        LanguageManager.Instance[(int)TranslateId.BUTTON_CONTINUE],
                        false));
            }
            catch (Exception apex)
            {
                EDIT_E("generic error", apex);
                ProgressIsRunning = false;
                await PromptDisplayAlert(
                    new AlertMessage(
                        LanguageManager.Instance[(int)TranslateId.INFORMATION],
                        apex.Message,
                        LanguageManager.Instance[(int)TranslateId.BUTTON_CONTINUE],
                        false));
            }
            #endregion
        }

        #endregion

        #region BINDINGs

        /// <summary>
        /// Unlike the consent properties, setting the email does not recompute EditEnabled.
        /// </summary>
        public string UserEmail { get => _UserEmail; set => SetProperty(ref _UserEmail, value);}

        public bool UserPrivacy1
        {
            get => _UserPrivacy1;
            set { if (SetProperty(ref _UserPrivacy1, value)) CheckUserInput(); }
        }

        public bool UserPrivacy2
        {
            get => _UserPrivacy2;
            set { if (SetProperty(ref _UserPrivacy2, value)) CheckUserInput(); }
        }

        public bool UserPrivacy3
        {
            get => _UserPrivacy3;
            set { if (SetProperty(ref _UserPrivacy3, value)) CheckUserInput(); }
        }

        public bool UserCommercial
        {
            get => _UserCommercial;
            set 
            { if (SetProperty(ref _UserCommercial, value)) CheckUserInput(); }
        }

        #region TEXTs

        /// <summary>
        /// Each Before, Link and After triple reads the same translation entry and differs only in
        /// which of the four Delinker flags is true: the first flag for Before, the second for Link
        /// and the fourth for After. The mandatory items get a leading "* ".
        /// </summary>
        public string Privacy1TextBefore { get => "* " + Utility.Delinker(LanguageManager.Instance[(int)TranslateId.LOGIN_PRIVACY_POLICY_2, true], true, false, false, false); }

        public string Privacy1TextLink { get => Utility.Delinker(LanguageManager.Instance[(int)TranslateId.LOGIN_PRIVACY_POLICY_2, true], false, true, false, false); }

        public string Privacy1TextAfter { get => Utility.Delinker(LanguageManager.Instance[(int)TranslateId.LOGIN_PRIVACY_POLICY_2, true], false, false, false, true); }

        public string Privacy2TextBefore { get => "* " + Utility.Delinker(LanguageManager.Instance[(int)TranslateId.LOGIN_PRIVACY_POLITICA_PRIVACY_2, true], true, false, false, false); }

        public string Privacy2TextLink { get => Utility.Delinker(LanguageManager.Instance[(int)TranslateId.LOGIN_PRIVACY_POLITICA_PRIVACY_2, true], false, true, false, false); }

        public string Privacy2TextAfter { get => Utility.Delinker(LanguageManager.Instance[(int)TranslateId.LOGIN_PRIVACY_POLITICA_PRIVACY_2, true], false, false, false, true); }

        /// <summary>
        /// The third mandatory consent uses a single text with no link, passed through
        /// TranslateExtension.ToDealer with its own translation id.
        /// </summary>
        public string Privacy3Text { get => "* " + TranslateExtension.ToDealer((int)TranslateId.LOGIN_PRIVACY_POLITICA_PRIVACY_3, LanguageManager.Instance[(int)TranslateId.LOGIN_PRIVACY_POLITICA_PRIVACY_3]); }

        public string MarketingTextBefore { get => Utility.Delinker(LanguageManager.Instance[(int)TranslateId.LOGIN_PRIVACY_POLITICA_PRIVACY_2_BIS, true], true, false, false, false); }

        public string MarketingTextLink { get => Utility.Delinker(LanguageManager.Instance[(int)TranslateId.LOGIN_PRIVACY_POLITICA_PRIVACY_2_BIS, true], false, true, false, false); }

        public string MarketingTextAfter { get => Utility.Delinker(LanguageManager.Instance[(int)TranslateId.LOGIN_PRIVACY_POLITICA_PRIVACY_2_BIS, true], false, false, false, true); }

        #endregion

        public bool EditEnabled
        {
            get => _EditEnabled;
            set { if (SetProperty(ref _EditEnabled, value))
                 {
                     // The cast assumes EditUserCommand is a Xamarin Command. Any error here is
                     // swallowed so a property change never throws.
                     try { ((Command)EditUserCommand).ChangeCanExecute(); }
                     catch { }
                 }
            }
        }

        #region URL Command

        /// <summary>
        /// Like the other URL commands, a new Command is built on each read, and navigation errors
        /// are only logged.
        /// </summary>
        public ICommand Privacy1UrlClickCommand {
            get => new Command(async () => {
                try  { await _NavigationService.Navigate<UserPrivacyViewModel>(); }
                catch (Exception ex) { EDIT_E("go to privacy 1 page error", ex); }
            });
        }

        public ICommand Privacy2UrlClickCommand {
            get => new Command(async () => { 
                // Unlike the other two links, which navigate to view models inside the app, this
                // one opens an external page through _UIDialog.
                try { await _UIDialog.OpenBrowserAsync("https://www.vendor.example/privacy-policy"); }
                catch (Exception ex) { EDIT_E("go to privacy 2 link error", ex); }
            });
        }

        public ICommand MarketingUrlClickCommand {
            get => new Command(async () => {
                try { await _NavigationService.Navigate<UserMarketingViewModel>(); }
                catch (Exception ex) { EDIT_E("go to marketing page error", ex); }
            });
        }

        #endregion

        /// <summary>
        /// Assigned only in the constructor, so the instance whose ChangeCanExecute the EditEnabled
        /// setter calls stays the same for the page's lifetime.
        /// </summary>
        public ICommand EditUserCommand { get; private set; }
    
        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// Saves the consents. The three privacy consents are mandatory, and the marketing consent
        /// is optional.
        /// </summary>
        private async void Edit()
        {
            try
            {
                List<string> validations = new List<string>();
                // The button is already disabled by CheckUserInput in this case; this check
                // repeats that rule for when the command runs anyway.
                if (!(UserPrivacy1 && UserPrivacy2 && UserPrivacy3)) validations.Add(LanguageManager.Instance[(int)TranslateId.LOGIN_PRIVACY_POLICY]);
                if (validations.Count > 0)
                {
                    await PromptDisplayAlert(
                        new AlertMessage(
                            LanguageManager.Instance[(int)TranslateId.INFORMATION],
                            LanguageManager.Instance[(int)TranslateId.VALIDATION_FIELD_ERROR] + ":" + Environment.NewLine + " - " + string.Join(Environment.NewLine + " - ", validations),
                            LanguageManager.Instance[(int)TranslateId.BUTTON_CONTINUE],
                            false));
                }
                else
                {
                    // The account object sent to the server is built from scratch: name and email
                    // both take UserEmail, ip_address takes the IP cached in ViewAppeared, and
                    // company_name, vat, phone and settings are sent as empty strings.
                    ProgressIsRunning = true;
                    EDIT_W($"Editing account! Refresh token needed for firebase update");

                    //aggiorniamo l'account
                    ApiAccount current = new ApiAccount {
                        name = UserEmail,
                        email = UserEmail,
                        ip_address = _PhoneIP,
                        company_name = "",
                        vat = "", 
                        phone = "", 
                        settings = ""
                    };
                    // Consents are only ever added here, never withdrawn on the account object. A
                    // consent left unchecked is simply not listed in the request.
                    if (UserPrivacy1 && UserPrivacy2 && UserPrivacy3)
                    {
                        // With all three privacy boxes checked and UserCommercial unchecked, the
                        // request lists exactly these three acceptances and no Marketing entry.
                        current.AcceptanceUp(e_Acceptance.Privacy);
                        current.AcceptanceUp(e_Acceptance.ThermoTermsAndConditions);
                        current.AcceptanceUp(e_Acceptance.Thermo4568911);
                    }
                    if (UserCommercial) current.AcceptanceUp(e_Acceptance.Marketing);
                    var apiManager = ApiService.Manager.Instance;
                    // The current idToken and refreshToken are read from the session at the moment
                    // of the call.
                    ApiAccount fresh = await apiManager.EditAccountAsyncGalrelia(current, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());
                    // Edit also returns a fresh idToken, which is kept in the session just as on
                    // load.
                    _SessionService.SetIdToken(fresh.idToken);  // lo salviamo
                    EDIT_W($"Account edited successfully");
                    ProgressIsRunning = false;
                    // Success is reported as a toast, without waiting for the user, while failures
                    // use a modal alert.
                    PromptToast(LanguageManager.Instance[(int)TranslateId.MESSAGE_ACCOUNT_UPDATED]);
                }
            }
            #region CATCH EXCEPTION
            catch (ApiService.Utility.SessionException expx)
            {
                // Same handling as in ViewAppeared: log, stop the spinner and call
                // LogoutToRefreshSession instead of showing an alert.
                EDIT_E("session error", expx);
                ProgressIsRunning = false;
                await LogoutToRefreshSession();
            }
            catch (ApiService.Utility.ApiException apix)
            {
                EDIT_E("API edit account error", apix);
                ProgressIsRunning = false;
                await PromptDisplayAlert(
                    new AlertMessage(
                        LanguageManager.Instance[(int)TranslateId.INFORMATION],
                        ZALRAVEL.Functions.IotUtility.ApiExceptionMessage(apix),
                        LanguageManager.Instance[(int)TranslateId.BUTTON_CONTINUE],
                        false));
            }
            catch (Exception apex)
            {
                EDIT_E("generic edit account error", apex);
                ProgressIsRunning = false;
                await PromptDisplayAlert(
                    new AlertMessage(
                        LanguageManager.Instance[(int)TranslateId.INFORMATION],
                        apex.Message,
                        LanguageManager.Instance[(int)TranslateId.BUTTON_CONTINUE],
                        false));
            }
            #endregion
        }

        /// <summary>
        /// Saving needs a loaded email and all three privacy consents; the commercial consent has
        /// no effect on whether the button is enabled.
        /// </summary>
        private void CheckUserInput()
        {
            // For example, with a loaded email, UserPrivacy1 and UserPrivacy2 true and
            // UserPrivacy3 false, the condition holds and saving stays disabled; checking the
            // third box runs this again through its setter and enables it.
            if ((string.IsNullOrEmpty(UserEmail)) ||
                (!UserPrivacy1 ||(!UserPrivacy2) || (!UserPrivacy3)))
            {
                EditEnabled = false;
            }
            else EditEnabled = true;
        }

        /// <summary>
        /// CallerMemberName fills caller with the calling member's name, so Edit's success log
        /// reads "Edit: Account edited successfully" under the EDIT_W tag.
        /// </summary>
        private void EDIT_W(string message, [CallerMemberName]string caller = "EDIT_W")
        {
            Logger.W(caller + ": " + message, "EDIT_W");
        }

        /// <summary>
        /// The exception is optional; when it is omitted, null is passed on to Logger.E along with
        /// the message.
        /// </summary>
        private void EDIT_E(string message, Exception ex = null, [CallerMemberName]string caller = "EDIT_E")
        {
            Logger.E(caller + ": " + message, ex, "EDIT_E");
        }

        #endregion

        #region FIELDS

        private string _UserEmail;        
        private bool _UserPrivacy1;
        private bool _UserPrivacy2;
        private bool _UserPrivacy3;
        private bool _UserCommercial;
        private bool _EditEnabled;
        /// <summary>
        /// Stays null until a logged-in ViewAppeared finishes the IP lookup; Edit sends whatever
        /// value it holds at that moment as ip_address.
        /// </summary>
        private string _PhoneIP;

        #endregion
    }
}
