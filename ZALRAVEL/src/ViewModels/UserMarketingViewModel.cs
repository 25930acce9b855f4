/*
 * Supplies the texts of a marketing consent screen. One translated string is split by
 * Utility.Delinker into text before a link, the link text and text after it, and each part goes
 * through TranslateExtension.ToDealer under the same id. The part after the link is formatted with
 * a fixed contact address, and UrlClickCommand opens a tapped URL in the browser through the UI
 * dialog service.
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
    public class UserMarketingViewModel : BaseContentViewModel
    {
        #region CONSTRUCTORs + OVERRIDEs

        public UserMarketingViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, 
            IPrefService prefs, IUIDialog uiDialog) 
            : base(logProvider, navigation, messenger, prefs, uiDialog, "MARKETING") 
        { HeaderText = LanguageManager.Instance[(int)TranslateId.MCD_MARKETING]; }

        #endregion

        #region BINDINGs

        #region TEXTs

        /// <summary>
        /// The three text properties differ only in which of Delinker's four flags is true, so each
        /// picks a different part of the same translation.
        /// </summary>
        public string TextBefore { get => TranslateExtension.ToDealer((int)TranslateId.HOME_CLIMATE_POLITICA_PRIVACY_2, Utility.Delinker(LanguageManager.Instance[(int)TranslateId.HOME_CLIMATE_POLITICA_PRIVACY_2, true], true, false, false, false)); }

        public string TextLink { get => TranslateExtension.ToDealer((int)TranslateId.HOME_CLIMATE_POLITICA_PRIVACY_2, Utility.Delinker(LanguageManager.Instance[(int)TranslateId.HOME_CLIMATE_POLITICA_PRIVACY_2, true], false, true, false, false)); }

        public string TextUrl { get => "https://www.vendor.example/privacy-policy"; }

        /// <summary>
        /// string.Format fills the part's placeholders with the fixed address, so a translation
        /// using an index above {0} would throw FormatException.
        /// </summary>
        public string TextAfter { get => TranslateExtension.ToDealer((int)TranslateId.HOME_CLIMATE_POLITICA_PRIVACY_2, string.Format(Utility.Delinker(LanguageManager.Instance[(int)TranslateId.HOME_CLIMATE_POLITICA_PRIVACY_2, true], false, false, false, true), "privacy@vendor.example")); }

        public Command<string> UrlClickCommand {
            // Builds a new command on each read; the URL opened is the command parameter, which
            // need not be TextUrl.
            get => new Command<string>(async (url) => { await _UIDialog.OpenBrowserAsync(url); });
        }

        #endregion

        #endregion
    }
}
