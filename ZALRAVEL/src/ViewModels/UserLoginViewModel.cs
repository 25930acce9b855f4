/*
 * Runs the login screen: the email and password setters keep LoginEnabled in step, and the Login
 * command checks the input, calls the login API, stores the returned tokens in the session service
 * and navigates on. ViewAppearing may show a tutorial popup, then refills the email saved by the
 * last attempt. Login and PasswordRecover follow the same order: list the empty fields, test the
 * email format, then call the API while ProgressIsRunning is set. Exceptions end in catch blocks
 * that log them and, except for SessionException, show an alert. Only a successful login publishes
 * MessageUserLogonChanged and moves to the main page.
 */
using ApiService.Models;
using ApiService.Utility;
using ZALRAVEL.Functions;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.Models;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Services;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using Xamarin.Forms;
using ZALRAVEL.Resources;

namespace ZALRAVEL.ViewModels
{
    public class UserLoginViewModel : BaseContentViewModel
    {
        #region CONSTRUCTORs + OVERRIDEs

        public UserLoginViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, 
            IPrefService prefs, IUIDialog uiDialog) 
            : base(logProvider, navigation, messenger, prefs, uiDialog, "LOGIN") 
        { HeaderText = LanguageManager.Instance[(int)TranslateId.LOGIN]; }

        public override void ViewAppearing()
        {
            base.ViewAppearing();
            if (_Prefs.Get<Prefs.APP_TUTORIAL_LOGIN>(true))
                ShowTutorialPopup(this);
            // Refill the email that Login and PasswordRecover both save before calling the API; no
            // password is loaded here.
            UserEmail = _Prefs.Get<Prefs.API_LOGIN_EMAIL>("", true);
            // Called directly because SetProperty returns false when the refilled email equals the
            // current value, and then the setter would skip CheckUserInput.
            CheckUserInput();
        }

        public override void ViewDisappearing()
        {
            base.ViewDisappearing();
        }

        #endregion

        #region BINDINGs

        public string UserEmail
        {
            get => _UserEmail;
            // SetProperty returns true only when the value really changed, so the button state is
            // recomputed only on real edits.
            set { if (SetProperty(ref _UserEmail, value)) CheckUserInput(); }
        }

        public string UserPassword
        {
            get => _UserPassword;
            set { if (SetProperty(ref _UserPassword, value)) CheckUserInput(); }
        }

        /// <summary>
        /// True only while both email and password are non-empty, as set by CheckUserInput.
        /// </summary>
        public bool LoginEnabled
        {
            get => _LoginEnabled;
            set => SetProperty(ref _LoginEnabled, value);
        }

        /// <summary>
        /// Each read builds a new Command with no CanExecute, so Login runs whenever it is executed
        /// and does its own validation.
        /// </summary>
        public ICommand LoginUserCommand { get => new Command(Login); }

        public ICommand RegisterUserCommand { get => new Command(Register); }
        
        public ICommand PasswordRecoveryCommand { get => new Command(PasswordRecover); }

        /// <summary>
        /// Declared async void as a command handler, so no exception can reach a caller; every
        /// failure has to be handled by the catch blocks below.
        /// </summary>
        private async void Login()
        {
            try
            {
                // Gather the translated name of every empty field so that one alert lists them
                // all; with both fields empty the alert shows the error text followed by two
                // lines, " - " plus the email name and " - " plus the password name.
                List<string> validations = new List<string>();
                if (string.IsNullOrEmpty(UserEmail)) validations.Add(LanguageManager.Instance[(int)TranslateId.EMAIL]);
                if (string.IsNullOrEmpty(UserPassword)) validations.Add(LanguageManager.Instance[(int)TranslateId.PASSWORD]);
                if (validations.Count > 0)
                {
                    await PromptDisplayAlert(
                        new AlertMessage(
                            LanguageManager.Instance[(int)TranslateId.INFORMATION],
                            LanguageManager.Instance[(int)TranslateId.VALIDATION_FIELD_ERROR] + ":" + Environment.NewLine + " - " + string.Join(Environment.NewLine + " - ", validations),
                            LanguageManager.Instance[(int)TranslateId.BUTTON_CONTINUE],
                            false));
                }
                else if (!Regex.Match(UserEmail, @"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,63})+)$").Success)
                {
                    await PromptDisplayAlert(
                        new AlertMessage(
                            LanguageManager.Instance[(int)TranslateId.INFORMATION],
                            LanguageManager.Instance[(int)TranslateId.ERROR_REGISTRAZIONE_EMAIL_INVALIDA],
                            LanguageManager.Instance[(int)TranslateId.BUTTON_CONTINUE],
                            false));
                }
                else if (UserPassword.Length < 8)
                {
                    // A password shorter than 8 characters is rejected before any API call; a
                    // 7-character password gets this alert.
                    await PromptDisplayAlert(
                        new AlertMessage(
                            LanguageManager.Instance[(int)TranslateId.INFORMATION],
                            LanguageManager.Instance[(int)TranslateId.ERROR_LOGIN_PASSWORD_NON_VALIDA],
                            LanguageManager.Instance[(int)TranslateId.BUTTON_CONTINUE],
                            false));
                }
                else
                {
                    // Set before the API call; the success path clears it below, and the
                    // ApiException and generic catch blocks clear it on failure.
                    ProgressIsRunning = true;
                    // Saved before the call, so the email is refilled next time even if the login
                    // fails.
                    _Prefs.Set<Prefs.API_LOGIN_EMAIL>(UserEmail);
                    // Perform login user                    
                    ApiAccount account = new ApiAccount { email = UserEmail, password = UserPassword };
                    var apiManager = ApiService.Manager.Instance;
                    // API failures surface as exceptions caught below; a null result is handled by
                    // the token check that follows.
                    ApiAccount fresh = await apiManager.LoginGalreliaThermoAsync(CoreApp.Customer, account);
                    LOGIN_W($"{UserEmail} LOGGED SUCCESSFULLY");
                    // A missing idToken or refreshToken, including a null account, becomes a plain
                    // Exception, so the last catch shows the translated login error as the alert
                    // text.
                    if (string.IsNullOrEmpty(fresh?.idToken) ||
                        string.IsNullOrEmpty(fresh?.refreshToken))
                        throw new Exception(LanguageManager.Instance[(int)TranslateId.ERROR_LOGIN]);

                    _SessionService.SetIdToken((string.IsNullOrEmpty(fresh.idToken) ? "" : fresh.idToken));
                    _SessionService.SetRefreshToken((string.IsNullOrEmpty(fresh.refreshToken) ? "" : fresh.refreshToken));
                    // Both tokens are known non-empty at this point; only token may be missing,
                    // and a null one is stored as an empty string.
                    _SessionService.MelnonexToken = (string.IsNullOrEmpty(fresh.token) ? "" : fresh.token);

                    var idToken = _SessionService.GetIdToken();
                    var refToken = _SessionService.GetRefreshToken();
                    var token = _SessionService.MelnonexToken;
                    // Tokens are read back from the session service and logged truncated to 12
                    // characters plus "..."; a 40-character token logs 12 characters, while one of
                    // 12 or fewer is logged whole.
                    LOGIN_W($"galrelia idtoken=" + ((string.IsNullOrEmpty(idToken) || idToken.Length <= 12) ? idToken : idToken.Substring(0, 12) + "..."));
                    LOGIN_W($"galrelia refreshtoken=" + ((string.IsNullOrEmpty(refToken) || refToken.Length <= 12) ? refToken : refToken.Substring(0, 12) + "..."));
                    LOGIN_W($"imotion token=" + ((string.IsNullOrEmpty(token) || token.Length <= 12) ? token : token.Substring(0, 12) + "..."));

                    ProgressIsRunning = false;
                    // Published only on the success path, after all three tokens are stored and
                    // before navigating.
                    _Messenger.Publish(new MessageUserLogonChanged(this));
                    await NextPage();
                }
            }
            catch (ApiService.Utility.SessionException expx)
            {
                LOGIN_E("session error, it should not happen", expx);
            }
            #region CATCH APIEXCEPTION
            catch (ApiService.Utility.ApiException apix)
            {
                LOGIN_E("API login error", apix);
                ProgressIsRunning = false;
                // Calls Logout on the session service so that a failed API login ends in a
                // logged-out state.
                _SessionService.Logout();
                // IotUtility.ApiExceptionMessage turns the API exception into the alert text.
                await PromptDisplayAlert(
                    new AlertMessage(
                        LanguageManager.Instance[(int)TranslateId.INFORMATION],
                        ZALRAVEL.Functions.IotUtility.ApiExceptionMessage(apix),
                        LanguageManager.Instance[(int)TranslateId.BUTTON_CONTINUE],
                        false));
            }
            #endregion
            catch (Exception apex)
            {
                // Catches everything else, including the token check above, and shows the
                // exception message as the alert body.
                LOGIN_E("generic login error", apex);
                ProgressIsRunning = false;
                await PromptDisplayAlert(
                    new AlertMessage(
                        LanguageManager.Instance[(int)TranslateId.INFORMATION],
                        apex.Message,
                        LanguageManager.Instance[(int)TranslateId.BUTTON_CONTINUE],
                        false));
            }
        }

        /// <summary>
        /// Sends a recovery request for the typed email; only the email is checked, so the password
        /// field plays no part here.
        /// </summary>
        private async void PasswordRecover()
        {
            try
            {
                List<string> validations = new List<string>();
                if (string.IsNullOrEmpty(UserEmail)) validations.Add(LanguageManager.Instance[(int)TranslateId.EMAIL]);
                if (validations.Count > 0)
                {
                    await PromptDisplayAlert(
                        new AlertMessage(
                            LanguageManager.Instance[(int)TranslateId.INFORMATION],
                            LanguageManager.Instance[(int)TranslateId.VALIDATION_FIELD_ERROR] + ":" + Environment.NewLine + " - " + string.Join(Environment.NewLine + " - ", validations),
                            LanguageManager.Instance[(int)TranslateId.BUTTON_CONTINUE],
                            false));
                }
                else if (!Regex.Match(UserEmail, @"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,63})+)$").Success)
                {
                    await PromptDisplayAlert(
                        new AlertMessage(
                            LanguageManager.Instance[(int)TranslateId.INFORMATION],
                            LanguageManager.Instance[(int)TranslateId.ERROR_REGISTRAZIONE_EMAIL_INVALIDA],
                            LanguageManager.Instance[(int)TranslateId.BUTTON_CONTINUE],
                            false));
                }
                else
                {
                    ProgressIsRunning = true;
                    ApiAccount account = new ApiAccount { email = UserEmail };
                    _Prefs.Set<Prefs.API_LOGIN_EMAIL>(UserEmail);
                    // Perform password recovery
                    ApiAccount fresh = await ApiService.Manager.Instance.PasswordRecoverAsyncGalrelia(CoreApp.Customer, account);
                    // A null account counts as a failed recovery and gets the generic login error;
                    // any non-null result shows the NOTIFY_EMAIL message.
                    if (fresh is null)
                    {
                        LOGIN_E($"Can't restore user password for {UserEmail}");
                        ProgressIsRunning = false;
                        await PromptDisplayAlert(
                            new AlertMessage(
                                LanguageManager.Instance[(int)TranslateId.INFORMATION],
                                LanguageManager.Instance[(int)TranslateId.ERROR_LOGIN],
                                LanguageManager.Instance[(int)TranslateId.BUTTON_CONTINUE],
                                false));
                    }
                    else
                    {
                        ProgressIsRunning = false;
                        await PromptDisplayAlert(
                            new AlertMessage(
                                LanguageManager.Instance[(int)TranslateId.INFORMATION],
                                LanguageManager.Instance[(int)TranslateId.NOTIFY_EMAIL],
                                LanguageManager.Instance[(int)TranslateId.BUTTON_CONTINUE],
                                false));
                    }
                }
            }
            catch (ApiService.Utility.SessionException expx)
            {
                LOGIN_E("session error, it should not happen", expx);
            }
            #region CATCH APIEXCEPTION
            catch (ApiService.Utility.ApiException apix)
            {
                // Unlike Login, this handler does not call Logout, as recovery leaves the session
                // untouched in the shown code.
                LOGIN_E("API login error", apix);
                ProgressIsRunning = false;
                await PromptDisplayAlert(
                    new AlertMessage(
                        LanguageManager.Instance[(int)TranslateId.INFORMATION],
                        ZALRAVEL.Functions.IotUtility.ApiExceptionMessage(apix),
                        LanguageManager.Instance[(int)TranslateId.BUTTON_CONTINUE],
                        false));
            }
            #endregion
            catch (Exception apex)
            {
                LOGIN_E("generic login error", apex);
                ProgressIsRunning = false;
                await PromptDisplayAlert(
                    new AlertMessage(
                        LanguageManager.Instance[(int)TranslateId.INFORMATION],
                        apex.Message,
                        LanguageManager.Instance[(int)TranslateId.BUTTON_CONTINUE],
                        false));
            }
        }

        /// <summary>
        /// Opens the registration page; a navigation error is only logged.
        /// </summary>
        private async void Register()
        {
            try
            {
                await _NavigationService.Navigate<UserRegisterViewModel>();
            }
            catch (Exception ex)
            {
                LOGIN_E("go to register error", ex);
            }
        }

        /// <summary>
        /// Awaited by Login after the logon message; passes an AggressiveMode with Aggressive set
        /// to true to MainDetailViewModel, and logs and swallows any navigation error.
        /// </summary>
        private async Task NextPage()
        {
            try
            {
                await _NavigationService.Navigate<MainDetailViewModel,AggressiveMode>(new AggressiveMode { Aggressive = true });  
            }
            catch (Exception ex)
            {
                LOGIN_E("go to next page error", ex);
            }
        }

        /// <summary>
        /// Only null or empty strings disable login; a single space in each field enables it, which
        /// leaves format and length checks to Login.
        /// </summary>
        private void CheckUserInput()
        {
            if ((string.IsNullOrEmpty(UserEmail)) ||
                (string.IsNullOrEmpty(UserPassword)))
            {
                LoginEnabled = false;
            }
            else LoginEnabled = true;
        }

        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// CallerMemberName fills caller with the calling method's name, so entries read "Login:
        /// ..." under the fixed LOGIN_W tag.
        /// </summary>
        private void LOGIN_W(string message, [CallerMemberName]string caller = "LOGIN_W")
        {
            Logger.W(caller + ": " + message, "LOGIN_W");            
        }

        /// <summary>
        /// Same prefixing as LOGIN_W; ex is optional and is handed to Logger.E with the fixed
        /// LOGIN_E tag.
        /// </summary>
        private void LOGIN_E(string message, Exception ex = null, [CallerMemberName]string caller = "LOGIN_E")
        {
            Logger.E(caller + ": " + message, ex, "LOGIN_E");            
        }

        #endregion

        #region FIELDS

        /// <summary>
        /// Backing fields for the bound properties; write them only through the setters so that
        /// CheckUserInput runs.
        /// </summary>
        private string _UserEmail;
        private string _UserPassword;
        private bool _LoginEnabled;
        
        #endregion

    }
}
