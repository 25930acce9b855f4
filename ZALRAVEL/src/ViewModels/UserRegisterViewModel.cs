/*
 * Drives a sign-up screen: bound fields collect email, password, a repeated password, three
 * required consents and one optional marketing consent, and each change recomputes
 * RegistrationEnabled. When the view appears, a logged-in session is used to reload the account
 * and pre-fill the email and consents, and the phone's public IP is fetched for later use.
 * Register checks the inputs in a fixed order, builds an ApiAccount with the chosen acceptances,
 * creates it with a key from keygen and closes the view on success. API, session and other errors
 * are logged through REG_E and shown in an alert.
 */
using System;using System.Collections.Generic;using System.Windows.Input;using ApiService;using ApiService.estensions;using ApiService.Models;using ApiService.Utility;using ZALRAVEL.Functions;using ZALRAVEL.Models;using ZALRAVEL.Resources;using ZALRAVEL.Services;using ZALRAVEL.Interfaces;using ZALRAVEL.Pages;using Xamarin.Forms;using MITEVEX.Lang.Core;using MITEVEX.Utility.Core;using MvvmCross;using MvvmCross.Logging;using MvvmCross.Navigation;using MvvmCross.Plugin.Messenger;using MvvmCross.ViewModels;using System.Runtime.CompilerServices;using System.Text.RegularExpressions;

namespace ZALRAVEL.ViewModels
{
    /// <summary>
    /// Most state lives in the backing fields below; the services it uses come from the base class.
    /// </summary>
    public class UserRegisterViewModel : BaseContentViewModel
    {
        #region Class variables

        private string _UserEmail;
        private string _UserPassword;
        private string _UserPasswordAgain;
        private bool _UserPrivacy1;
        private bool _UserPrivacy2;
        private bool _UserPrivacy3;
        private bool _UserCommercial;
        private bool _RegistrationEnabled;
        /// <summary>
        /// Filled by ViewAppeared and sent as the account's ip_address. It stays null until that
        /// fetch finishes, or if the fetch fails.
        /// </summary>
        private string _PhoneIP;

        #endregion Class variables

        #region Class constructor

        /// <summary>
        /// Everything is passed to the base class along with the "REGISTER" tag; no extra setup
        /// happens here.
        /// </summary>
        public UserRegisterViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, IPrefService prefs, IUIDialog uiDialog) : base(logProvider, navigation, messenger, prefs, uiDialog, "REGISTER")
        {
        }

        #endregion Class constructor

        #region Life cycle functions

        public override void ViewAppearing()
        {
            base.ViewAppearing();

            HeaderText = LanguageManager.Instance[4247, false];

            // This runs on every appearing, so the button starts disabled even when the fields
            // still hold values. It is only recomputed when a bound property really changes.
            RegistrationEnabled = false;
        }

        /// <summary>
        /// The method is async void, so every exception must be caught here; the three catch blocks
        /// stop the spinner and show an alert.
        /// </summary>
        public override async void ViewAppeared()
        {
            try
            {
                base.ViewAppeared();

                // check if is already logged
                ProgressIsRunning = true;

                // Only a logged-in session pre-fills the form; otherwise the fields keep their
                // current values.
                if (_SessionService.IsLogged())
                {
                    // get account
                    ApiAccount _Account = await Manager.Instance.LoadAccountAsyncGalrelia(false, _SessionService.GetIdToken(), _SessionService.GetRefreshToken());

                    // The id token returned with the loaded account replaces the stored one, so
                    // later calls use the updated token.
                    _SessionService.SetIdToken(_Account.idToken);

                    REG_W("Loaded account=" + _Account.email, "ViewAppeared");

                    UserEmail = _Account.email;

                    // Each assignment goes through its property setter, which runs CheckUserInput,
                    // so the enabled state follows the loaded consents.
                    UserPrivacy1 = _Account.AcceptanceIsActive(e_Acceptance.Privacy);
                    UserPrivacy2 = _Account.AcceptanceIsActive(e_Acceptance.ThermoTermsAndConditions);
                    UserPrivacy3 = _Account.AcceptanceIsActive(e_Acceptance.Thermo4568911);

                    UserCommercial = _Account.AcceptanceIsActive(e_Acceptance.Marketing);
                }

                // Fetched whether or not a session exists. If it throws, the generic catch shows
                // the alert and _PhoneIP stays as it was.
                _PhoneIP = await ApiUtility.GeneratePublicIp();

                ProgressIsRunning = false;
            }
            catch (SessionException expx)
            {
                REG_E("session error", expx, "ViewAppeared");

                ProgressIsRunning = false;

                await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228, false], expx.Message, LanguageManager.Instance[4217, false]));
            }
            catch (ApiException apix)
            {
                REG_E("API error", apix, "ViewAppeared");

                ProgressIsRunning = false;

                await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228, false], IotUtility.ApiExceptionMessage(apix), LanguageManager.Instance[4217, false]));
            }
            catch (Exception apex)
            {
                REG_E("generic error", apex, "ViewAppeared");

                ProgressIsRunning = false;

                await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228, false], apex.Message, LanguageManager.Instance[4217, false]));
            }
        }

        #endregion Life cycle functions

        #region Binding operations variables

        /// <summary>
        /// SetProperty returns true only when the value actually changes, so re-setting an equal
        /// value does not call CheckUserInput.
        /// </summary>
        public string UserEmail { get { return _UserEmail; } set { if (SetProperty(ref _UserEmail, value)) CheckUserInput(); } }

        public string UserPassword { get { return _UserPassword; } set { if (SetProperty(ref _UserPassword, value)) CheckUserInput(); } }

        public string UserPasswordAgain { get { return _UserPasswordAgain; } set { if (SetProperty(ref _UserPasswordAgain, value)) CheckUserInput(); } }

        public bool UserPrivacy1 {get { return _UserPrivacy1; } set { if (SetProperty(ref _UserPrivacy1, value)) CheckUserInput(); } }

        public bool UserPrivacy2 {get { return _UserPrivacy2; } set { if (SetProperty(ref _UserPrivacy2, value)) CheckUserInput(); } }

        public bool UserPrivacy3 {get { return _UserPrivacy3; } set { if (SetProperty(ref _UserPrivacy3, value)) CheckUserInput(); } }

        public bool UserCommercial { get { return _UserCommercial; } set { if (SetProperty(ref _UserCommercial, value)) CheckUserInput(); } }

        /// <summary>
        /// Each Before/Link/After trio reads the same localized entry and passes a different set of
        /// flags to Delinker. The required items also get a "* " prefix.
        /// </summary>
        public string Privacy1TextBefore { get { return "* " + LanguageManager.Instance[4263, true].Delinker(true, false); } }

        public string Privacy1TextLink { get { return LanguageManager.Instance[4263, true].Delinker(false, true, false); } }

        public string Privacy1TextAfter { get { return LanguageManager.Instance[4263, true].Delinker(false, false, false, true); } }

        public string Privacy2TextBefore { get { return "* " + LanguageManager.Instance[4160, true].Delinker(true, false); } }

        public string Privacy2TextLink { get { return LanguageManager.Instance[4160, true].Delinker(false, true, false); } }

        public string Privacy2TextAfter { get { return LanguageManager.Instance[4160, true].Delinker(false, false, false, true); } }

        public string Privacy3Text { get { return "* " + 4161.ToDealer(LanguageManager.Instance[4161, false]); } }

        public string MarketingTextBefore { get { return LanguageManager.Instance[4264, true].Delinker(true, false); } }

        public string MarketingTextLink { get { return LanguageManager.Instance[4264, true].Delinker(false, true, false); } }

        public string MarketingTextAfter { get { return LanguageManager.Instance[4264, true].Delinker(false, false, false, true); } }

        /// <summary>
        /// This is written only by ViewAppearing and CheckUserInput; the setter triggers no further
        /// checks.
        /// </summary>
        public bool RegistrationEnabled { get { return _RegistrationEnabled; } set { SetProperty(ref _RegistrationEnabled, value); } }

        #endregion Binding operations variables

        #region Binding operations functions

        /// <summary>
        /// User privacy page clicked.
        /// </summary>
        public ICommand Privacy1UrlClickCommand
        {
            get
            {
                // Every read of the property builds a new Command, and errors from navigation are
                // only logged.
                return new Command(async () =>
                {
                    try
                    {
                        await _NavigationService.Navigate<UserPrivacyViewModel>();
                    }
                    catch (Exception ex)
                    {
                        REG_E("go to privacy 1 page error", ex, "Privacy1UrlClickCommand");
                    }
                });
            }
        }

        /// <summary>
        /// Privacy url link clicked.
        /// </summary>
        public ICommand Privacy2UrlClickCommand
        {
            get
            {
                return new Command(async () =>
                {
                    try
                    {
                        // Browser errors are logged and not shown to the user.
                        await _UIDialog.OpenBrowserAsync("https://www.homeconnect.example/privacy-policy");
                    }
                    catch (Exception ex)
                    {
                        REG_E("go to privacy 2 link error", ex, "Privacy2UrlClickCommand");
                    }
                });
            }
        }

        /// <summary>
        /// Marketing page clicked.
        /// </summary>
        public ICommand MarketingUrlClickCommand
        {
            get
            {
                return new Command(async () =>
                {
                    try
                    {
                        await _NavigationService.Navigate<UserMarketingViewModel>();
                    }
                    catch (Exception ex)
                    {
                        REG_E("go to marketing page error", ex, "MarketingUrlClickCommand");
                    }
                });
            }
        }

        /// <summary>
        /// User registration command.
        /// </summary>
        public ICommand RegisterUserCommand { get { return new Command(Register); } }

        /// <summary>
        /// Checks run in a fixed order, and each failure shows one alert and stops. First the
        /// missing fields are gathered into a single list, then the email format, then the minimum
        /// length, then the match with the repeated password.
        /// </summary>
        private async void Register()
        {
            try
            {
                // check account parameters
                List<string> _Validations = new List<string>();

                // Empty and null are treated the same, so an untouched field counts as missing.
                if (string.IsNullOrEmpty(UserEmail)) _Validations.Add(LanguageManager.Instance[4241, false]);

                if (string.IsNullOrEmpty(UserPassword)) _Validations.Add(LanguageManager.Instance[4242, false]);

                // One message covers all three required consents; the optional marketing consent
                // is not checked here.
                if (!UserPrivacy1 || !UserPrivacy2 || !UserPrivacy3) _Validations.Add(LanguageManager.Instance[4245, false]);

                if (_Validations.Count > 0)
                {
                    // With email and password both empty, the text is the header, a colon, then a
                    // line " - " plus the email message, then a line " - " plus the password
                    // message.
                    string _Err = LanguageManager.Instance[4244, false] + ":" + Environment.NewLine + " - " + string.Join(Environment.NewLine + " - ", _Validations);

                    await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228, false], _Err, LanguageManager.Instance[4217, false]));

                    return;
                }

                // check e-mail
                if (!Regex.Match(UserEmail, @"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,63})+)$").Success)
                {
                    await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228, false], LanguageManager.Instance[4002, false], LanguageManager.Instance[4217, false]));

                    return;
                }

                // check password
                if (UserPassword.Length < 8)
                {
                    // Only the length is checked: "abc12345" has 8 characters and passes, while 7
                    // characters fail.
                    await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228, false], LanguageManager.Instance[4003, false], LanguageManager.Instance[4217, false]));

                    return;
                }

                // The repeated password is checked only here. CheckUserInput ignores it, so the
                // button can be enabled while the two differ.
                if (UserPassword != UserPasswordAgain)
                {
                    await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228, false], LanguageManager.Instance[4006, false], LanguageManager.Instance[4217, false]));

                    return;
                }

                // continue
                ProgressIsRunning = true;

                // The email is saved before the account is created, so it remains saved even if
                // creation fails.
                _Prefs.Set<Prefs.API_LOGIN_EMAIL>(UserEmail);

                // Name and email both take the entered email. The type is fixed to the IOT user
                // type, and the company, VAT, phone and settings fields are sent as empty strings.
                ApiAccount _Account = new ApiAccount
                {
                    name = UserEmail,

                    email = UserEmail,

                    password = UserPassword,

                    type = ((int)e_UserType.IOT),

                    ip_address = _PhoneIP,

                    company_name = "",

                    vat = "",

                    phone = "",

                    settings = ""
                };

                // fill acceptances
                if (UserPrivacy1 && UserPrivacy2 && UserPrivacy3)
                {
                    // The validation above already returned unless all three consents are set, so
                    // at this point these three acceptances are always added.
                    _Account.AcceptanceUp(e_Acceptance.Privacy);

                    _Account.AcceptanceUp(e_Acceptance.ThermoTermsAndConditions);

                    _Account.AcceptanceUp(e_Acceptance.Thermo4568911);
                }

                // Marketing is the only optional acceptance and is added only when checked.
                if (UserCommercial) _Account.AcceptanceUp(e_Acceptance.Marketing);

                // get authentication key
                string _Key = _Account.keygen(CoreApp.Audience);

                // The key built just above from the account and CoreApp.Audience is sent together
                // with the account to CreateAccountAsyncGalrelia.
                REG_W("Sign in account", "Register");

                // create account
                ApiAccount _Fresh = await Manager.Instance.CreateAccountAsyncGalrelia(CoreApp.Customer, _Account, _Key);

                REG_W(UserEmail + " sign in successfully", "Register");

                ProgressIsRunning = false;

                // Closing happens only after the account has been created; any exception skips it
                // and leaves the form open.
                await _NavigationService.Close(this);
            }
            catch (SessionException expx)
            {
                // This branch only logs; no alert is shown and the spinner flag is left as it was.
                REG_E("session error, it should not happen", expx, "Register");
            }
            catch (ApiException apix)
            {
                REG_E("API registration error", apix, "Register");

                ProgressIsRunning = false;

                await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228, false], IotUtility.ApiExceptionMessage(apix), LanguageManager.Instance[4217, false]));
            }
            catch (Exception apex)
            {
                REG_E("generic registration error", apex, "Register");

                ProgressIsRunning = false;

                await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228, false], apex.Message, LanguageManager.Instance[4217, false]));
            }
        }

        /// <summary>
        /// This is the only place that computes the enabled state. It needs a non-empty email and
        /// password and all three required consents, and it ignores the repeated password and
        /// marketing.
        /// </summary>
        private void CheckUserInput()
        {
            if (!string.IsNullOrEmpty(UserEmail) && !string.IsNullOrEmpty(UserPassword) && UserPrivacy1 && UserPrivacy2 && UserPrivacy3)
            {
                RegistrationEnabled = true;
            }
            else RegistrationEnabled = false;
        }

        #endregion Binding operations functions

        #region Utility functions

        /// <summary>
        /// CallerMemberName fills the caller automatically, but the calls in this class pass the
        /// method name explicitly. The log line is the caller, a colon, then the message.
        /// </summary>
        private void REG_W(string message, [CallerMemberName] string caller = "REG_W")
        {
            Logger.W(caller + ": " + message, "REG_W");
        }

        /// <summary>
        /// Same format as REG_W. The exception is optional and is passed on to Logger.E when given.
        /// </summary>
        private void REG_E(string message, Exception ex = null, [CallerMemberName] string caller = "REG_E")
        {
            Logger.E(caller + ": " + message, ex, "REG_E");
        }

        #endregion Utility functions
    }
}
