/*
 * Supplies the texts of the login privacy policy screen. Utility.Delinker splits one translated
 * string into text before a link, the link text and text after it, and each part passes through
 * TranslateExtension.ToDealer under the same id. The part after the link gets a fixed contact
 * address through string.Format, and UrlClickCommand opens the tapped URL through the UI dialog
 * service.
 */
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using ZALRAVEL.Resources;
using ZALRAVEL.Services;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using Xamarin.Forms;

namespace ZALRAVEL.ViewModels
{
    public class UserPrivacyViewModel : BaseContentViewModel
    {
        #region CONSTRUCTORs + OVERRIDEs

        public UserPrivacyViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, 
            IPrefService prefs, IUIDialog uiDialog) 
            : base(logProvider, navigation, messenger, prefs, uiDialog, "PRIVACY") 
        { HeaderText = LanguageManager.Instance[(int)TranslateId.LOGIN_PRIVACY_POLICY]; }

        #endregion

        #region BINDINGs

        #region TEXTs

        /// <summary>
        /// The parts come from one translation and differ only in which Delinker flag is true, so
        /// editing that text changes all three.
        /// </summary>
        public string TextBefore { get => TranslateExtension.ToDealer((int)TranslateId.LOGIN_PRIVACY_1, Utility.Delinker(LanguageManager.Instance[(int)TranslateId.LOGIN_PRIVACY_1, true], true, false, false, false)); }

        public string TextLink   { get => TranslateExtension.ToDealer((int)TranslateId.LOGIN_PRIVACY_1, Utility.Delinker(LanguageManager.Instance[(int)TranslateId.LOGIN_PRIVACY_1, true], false, true, false, false)); }

        public string TextUrl    { get => "https://www.vendor.example/privacy-policy"; }

        /// <summary>
        /// A translation using a placeholder index above {0} would make string.Format throw
        /// FormatException.
        /// </summary>
        public string TextAfter  { get => TranslateExtension.ToDealer((int)TranslateId.LOGIN_PRIVACY_1, string.Format(Utility.Delinker(LanguageManager.Instance[(int)TranslateId.LOGIN_PRIVACY_1, true], false, false, false, true), "privacy@vendor.example")); }

        public Command<string> UrlClickCommand {
            // A new command is built on each read, and it opens whatever URL the view passes as
            // the parameter.
            get => new Command<string>(async (url) => { await _UIDialog.OpenBrowserAsync(url); });
        }

        #endregion

        #endregion
    }
}
