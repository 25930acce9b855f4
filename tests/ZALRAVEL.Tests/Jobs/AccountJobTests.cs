/*
 * Runs the account screens against an app started by RunningApp and drives them through their view
 * models' commands. Each test reads the result back from the cloud through Manager.Instance, or
 * from the tokens and flags the app saves in PrefService. Most tests create the account in the
 * start-up callback before the login page appears. Alerts are read and closed with NextDialog, so
 * every command that shows one must be followed by answering it before the next tap.
 */
using System.Linq;
using System.Threading.Tasks;
using ApiService;
using ApiService.estensions;
using ApiService.Models;
using ApiService.Utility;
using MITEVEX.Lang.Core;
using Syncfusion.XForms.PopupLayout;
using Xamarin.Forms;
using Xunit;
using ZALRAVEL.Functions.Prefs;
using ZALRAVEL.Pages;
using ZALRAVEL.Resources;
using ZALRAVEL.Services;
using ZALRAVEL.ViewModels;

namespace ZALRAVEL.Tests.Jobs
{
    /// <summary>Account jobs: log in, recover the password, register, read the notices, edit consents, the side menu.</summary>
    [Collection("App")]
    public class AccountJobTests
    {
        /// <summary>
        /// The text for a language id, read through LanguageManager with the flag false, in the
        /// same way the screens' own messages are compared.
        /// </summary>
        static string Text(int id) => LanguageManager.Instance[id, false];

        /// <summary>
        /// The saved id token, or an empty string when none is stored. An empty result here means
        /// the app holds no login.
        /// </summary>
        static string IdToken => new PrefService().Get<API_LOGIN_TOKEN_ID>("");

        /// <summary>Taps the command and answers the alert it shows, returning the alert's message.</summary>
        static string TapForAlert(RunningApp app, System.Windows.Input.ICommand command)
        {
            // The tap comes first so that NextDialog picks up the alert this command raises.
            // Tapping the first button closes the alert before the caller goes on.
            app.Tap(command);
            var alert = app.NextDialog();
            alert.Tap(alert.Buttons[0]);
            return alert.Message;
        }

        /// <summary>
        /// The side menu is the flyout of the main FlyoutPage, and its binding context is the
        /// menu's view model.
        /// </summary>
        static MainMasterViewModel Menu(RunningApp app)
            => app.OnMain(() => (MainMasterViewModel)((FlyoutPage)Application.Current.MainPage).Flyout.BindingContext);

        [Fact]
        public async Task Login_WithTheAccountsCredentials_OpensTheDashboardAndSavesTheTokens()
        {
            await using var app = await RunningApp.StartAsync(a => a.CreateAccountAsync(RunningApp.Email, RunningApp.Password));
            var vm = await app.WaitForViewModel<UserLoginPage, UserLoginViewModel>();

            app.OnMain(() => { vm.UserEmail = RunningApp.Email; vm.UserPassword = RunningApp.Password; });
            app.Tap(vm.LoginUserCommand);

            await app.WaitForPage<MainDetailPage>();
            var prefs = new PrefService();
            // Loading the account with the saved id and refresh tokens proves that the tokens
            // belong to the account that was just logged in.
            var account = await Manager.Instance.LoadAccountAsyncGalrelia(false, IdToken, prefs.Get<API_LOGIN_TOKEN_REF>(""));
            Assert.Equal(RunningApp.Email, account.email);
        }

        [Fact]
        public async Task Login_WithWrongInput_AlertsAndStaysOnTheLoginPage()
        {
            await using var app = await RunningApp.StartAsync(a => a.CreateAccountAsync(RunningApp.Email, RunningApp.Password));
            var vm = await app.WaitForViewModel<UserLoginPage, UserLoginViewModel>();

            // With both fields empty, the one alert must contain both texts.
            app.OnMain(() => { vm.UserEmail = ""; vm.UserPassword = ""; });
            string empty = TapForAlert(app, vm.LoginUserCommand);
            Assert.Contains(Text(4241), empty);
            Assert.Contains(Text(4242), empty);

            // Each later case fixes the field that failed before, so only one check fails per tap:
            // first an e-mail with no dot after the at sign, then a password that is too short,
            // and last a well-formed but wrong password that only the cloud rejects.
            app.OnMain(() => { vm.UserEmail = "user@example"; vm.UserPassword = RunningApp.Password; });
            Assert.Equal(Text(4002), TapForAlert(app, vm.LoginUserCommand));

            app.OnMain(() => { vm.UserEmail = RunningApp.Email; vm.UserPassword = "Pass-1"; });
            Assert.Equal(Text(4003), TapForAlert(app, vm.LoginUserCommand));

            app.OnMain(() => vm.UserPassword = "Password-2");
            Assert.Equal("Wrong user or password", TapForAlert(app, vm.LoginUserCommand));

            Assert.IsType<UserLoginPage>(app.CurrentPage);
            // A failed login must leave the page unchanged and save no token.
            Assert.Equal("", IdToken);
        }

        [Fact]
        public async Task LoginTutorial_ShownOnTheFirstVisit_IsNotShownAgainOnceTapped()
        {
            await using var app = await RunningApp.StartAsync();
            var vm = await app.WaitForViewModel<UserLoginPage, UserLoginViewModel>();
            var popup = app.OnMain(() => AppDictionary.TryGetResource<SfPopupLayout>("TutorialPopupTemplate"));
            // The popup is a shared resource, so the test also waits until it is bound to this
            // login page before tapping it.
            await app.WaitUntil(() => popup.IsOpen && popup.BindingContext == vm, "the login tutorial");

            app.Tap(vm.TutorialPopupCommand);

            Assert.False(app.OnMain(() => popup.IsOpen));
            // The preference is read with a default of true, so the assert passes only if tapping
            // stored an explicit false.
            Assert.False(new PrefService().Get<APP_TUTORIAL_LOGIN>(true));
        }

        [Fact]
        public async Task RecoverPassword_SendsTheMailForAKnownAccountOnly()
        {
            await using var app = await RunningApp.StartAsync(a => a.CreateAccountAsync(RunningApp.Email, RunningApp.Password));
            var vm = await app.WaitForViewModel<UserLoginPage, UserLoginViewModel>();

            app.OnMain(() => vm.UserEmail = RunningApp.Email);
            // A known e-mail gives the text for 4291. An unknown e-mail gives the cloud's own
            // message.
            Assert.Equal(Text(4291), TapForAlert(app, vm.PasswordRecoveryCommand));

            app.OnMain(() => vm.UserEmail = "nobody@example.com");
            Assert.Equal("No account with this e-mail", TapForAlert(app, vm.PasswordRecoveryCommand));
        }

        [Fact]
        public async Task Register_FromTheLoginPage_CreatesTheAccountAndClosesThePage()
        {
            await using var app = await RunningApp.StartAsync();
            var login = await app.WaitForViewModel<UserLoginPage, UserLoginViewModel>();
            app.Tap(login.RegisterUserCommand);
            var vm = await app.WaitForViewModel<UserRegisterPage, UserRegisterViewModel>();
            // The test waits until the header text is filled and no progress is running before it
            // fills the fields, so that loading the page does not overwrite the values set below.
            await app.WaitUntil(() => vm.HeaderText != "" && !vm.ProgressIsRunning, "the page ready");

            app.OnMain(() =>
            {
                vm.UserEmail = "new@example.com";
                vm.UserPassword = vm.UserPasswordAgain = "Password-9";
                vm.UserPrivacy1 = vm.UserPrivacy2 = vm.UserPrivacy3 = true;
            });
            app.Tap(vm.RegisterUserCommand);

            // Registering sends the user back to the login page with the new e-mail already filled
            // in.
            await app.WaitUntil(() => app.CurrentPage is UserLoginPage && login.UserEmail == "new@example.com", "the login page with the new e-mail");
            var account = await Manager.Instance.LoginGalreliaThermoAsync(CoreApp.Customer, new ApiAccount { email = "new@example.com", password = "Password-9" });
            // The three privacy switches map to these three acceptances. Marketing was never
            // ticked, so it must stay off.
            Assert.True(account.AcceptanceIsActive(e_Acceptance.Privacy | e_Acceptance.ThermoTermsAndConditions | e_Acceptance.Thermo4568911));
            Assert.False(account.AcceptanceIsActive(e_Acceptance.Marketing));
            Assert.Equal("127.0.0.1", account.ip_address);
        }

        [Fact]
        public async Task Register_WithWrongInputOrATakenEmail_AlertsAndCreatesNoAccount()
        {
            await using var app = await RunningApp.StartAsync(a => a.CreateAccountAsync(RunningApp.Email, RunningApp.Password));
            var login = await app.WaitForViewModel<UserLoginPage, UserLoginViewModel>();
            app.Tap(login.RegisterUserCommand);
            var vm = await app.WaitForViewModel<UserRegisterPage, UserRegisterViewModel>();

            // The order of cases matters. Each case fixes only the previous fault: first the
            // missing second privacy switch, then a malformed e-mail, a short password, a
            // mismatched repeat, and finally an e-mail that already has an account, which only the
            // cloud can detect.
            app.OnMain(() => { vm.UserEmail = "new@example.com"; vm.UserPassword = vm.UserPasswordAgain = "Password-9"; vm.UserPrivacy1 = vm.UserPrivacy3 = true; });
            Assert.Contains(Text(4245), TapForAlert(app, vm.RegisterUserCommand));

            app.OnMain(() => { vm.UserPrivacy2 = true; vm.UserEmail = "new.example.com"; });
            Assert.Equal(Text(4002), TapForAlert(app, vm.RegisterUserCommand));

            app.OnMain(() => { vm.UserEmail = "new@example.com"; vm.UserPassword = vm.UserPasswordAgain = "Pass-9"; });
            Assert.Equal(Text(4003), TapForAlert(app, vm.RegisterUserCommand));

            app.OnMain(() => { vm.UserPassword = "Password-9"; vm.UserPasswordAgain = "Password-8"; });
            Assert.Equal(Text(4006), TapForAlert(app, vm.RegisterUserCommand));

            app.OnMain(() => { vm.UserEmail = RunningApp.Email; vm.UserPasswordAgain = "Password-9"; });
            Assert.Equal("An account with this e-mail already exists", TapForAlert(app, vm.RegisterUserCommand));

            Assert.IsType<UserRegisterPage>(app.CurrentPage);
            // Logging in as the new e-mail must throw, which shows that none of these attempts
            // created an account.
            await Assert.ThrowsAsync<ApiException>(() => Manager.Instance.LoginGalreliaThermoAsync(CoreApp.Customer, new ApiAccount { email = "new@example.com", password = "Password-9" }));
        }

        [Fact]
        public async Task PrivacyAndMarketingNotices_OpenFromRegistrationAndTheirLinksOpenTheBrowser()
        {
            await using var app = await RunningApp.StartAsync();
            // Launched is created before the links are tapped so that it records the browser
            // launch each link triggers.
            using var launched = new Launched();
            var login = await app.WaitForViewModel<UserLoginPage, UserLoginViewModel>();
            app.Tap(login.RegisterUserCommand);
            var register = await app.WaitForViewModel<UserRegisterPage, UserRegisterViewModel>();

            app.Tap(register.Privacy1UrlClickCommand);
            var privacy = await app.WaitForViewModel<UserPrivacyPage, UserPrivacyViewModel>();
            Assert.Contains("privacy@vendor.example", app.OnMain(() => privacy.TextAfter));
            // The privacy page's link opens the browser at the page's TextUrl.
            app.Tap(privacy.UrlClickCommand, privacy.TextUrl);
            Assert.EndsWith("open https://www.vendor.example/privacy-policy", await launched.Next("Browser stand-in"));

            // The test goes back by popping the navigation page that is the flyout's detail, so
            // the same register view model is still in use for the marketing link.
            app.OnMain(() => ((NavigationPage)((FlyoutPage)Application.Current.MainPage).Detail).PopAsync());
            await app.WaitForPage<UserRegisterPage>();
            app.Tap(register.MarketingUrlClickCommand);
            var marketing = await app.WaitForViewModel<UserMarketingPage, UserMarketingViewModel>();
            Assert.Contains("privacy@vendor.example", app.OnMain(() => marketing.TextAfter));

            // Unlike the first privacy link, this one opens the browser directly and shows no
            // page.
            app.Tap(register.Privacy2UrlClickCommand);
            Assert.EndsWith("open https://www.homeconnect.example/privacy-policy", await launched.Next("Browser stand-in"));
        }

        [Fact]
        public async Task Profile_FromTheMenu_SavesTheMarketingConsentInTheCloud()
        {
            // Before start, the account's acceptances are edited so that Marketing is off, which
            // makes turning it on visible in the cloud.
            await using var app = await RunningApp.StartLoggedInAsync(a => Manager.Instance.EditAccountAsyncGalrelia(
                new ApiAccount { email = RunningApp.Email, acceptances = (int)(e_Acceptance.Privacy | e_Acceptance.ThermoTermsAndConditions | e_Acceptance.Thermo4568911) },
                a.Account.idToken, a.Account.refreshToken));
            var menu = Menu(app);
            app.OnMain(() => menu.MenuSelected = menu.MenuItems.Single(i => i.Id == 3));
            var vm = await app.WaitForViewModel<UserProfilePage, UserProfileViewModel>();
            // Saving is only tapped once the profile has loaded and the edit command can run.
            // Otherwise the saved account could still be empty.
            await app.WaitUntil(() => vm.UserEmail == RunningApp.Email && vm.EditUserCommand.CanExecute(null), "the account loaded");

            app.OnMain(() => vm.UserCommercial = true);
            app.Tap(vm.EditUserCommand);

            await app.WaitUntil(() => !vm.ProgressIsRunning, "the account saved");
            var account = await Manager.Instance.LoadAccountAsyncGalrelia(false, app.Account.idToken, app.Account.refreshToken);
            Assert.True(account.AcceptanceIsActive(e_Acceptance.Marketing | e_Acceptance.Privacy));
        }

        [Fact]
        public async Task SideMenu_OpensEachScreenOverTheDashboard()
        {
            await using var app = await RunningApp.StartLoggedInAsync();
            var menu = Menu(app);
            // The menu items appear in this order for a logged-in user. Id 3 is the profile.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, app.OnMain(() => menu.MenuItems.Select(i => i.Id).ToArray()));

            app.OnMain(() => menu.MenuSelected = menu.MenuItems.Single(i => i.Id == 2));
            await app.WaitForPage<MainSettingsPage>();
            app.OnMain(() => menu.MenuSelected = menu.MenuItems.Single(i => i.Id == 4));
            await app.WaitForPage<MainMaintenancePage>();
            app.OnMain(() => menu.MenuSelected = menu.MenuItems.Single(i => i.Id == 5));
            await app.WaitForPage<MainAboutPage>();
            app.OnMain(() => menu.MenuSelected = menu.MenuItems.Single(i => i.Id == 1));
            await app.WaitForPage<MainDetailPage>();
        }

        [Fact]
        public async Task SideMenu_LogOutClearsTheTokensAndLoggingInAgainBringsBackTheProfile()
        {
            await using var app = await RunningApp.StartLoggedInAsync();
            var menu = Menu(app);
            string logout = app.OnMain(() => menu.LoginLogoutText);

            app.Tap(menu.LoginLogoutCommand);
            var login = await app.WaitForViewModel<UserLoginPage, UserLoginViewModel>();
            var prefs = new PrefService();
            // The two tokens are joined, so the empty string shows that both were cleared.
            Assert.Equal("", prefs.Get<API_LOGIN_TOKEN_REF>("") + prefs.Get<API_LOGIN_TOKEN_I>(""));
            // After logout the menu drops the profile item and changes its login/logout text.
            // Logging in again restores both.
            await app.WaitUntil(() => menu.MenuItems.All(i => i.Id != 3) && menu.LoginLogoutText != logout, "the menu without profile");

            app.OnMain(() => { login.UserEmail = RunningApp.Email; login.UserPassword = RunningApp.Password; });
            app.Tap(login.LoginUserCommand);
            await app.WaitForPage<MainDetailPage>();
            await app.WaitUntil(() => menu.MenuItems.Any(i => i.Id == 3) && menu.LoginLogoutText == logout, "the menu with profile");
        }
    }
}
