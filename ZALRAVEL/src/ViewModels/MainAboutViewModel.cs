/*
 * Supplies the text and the one command for an about screen, all read from the language table when
 * bound rather than stored. The constructor sets the header once. The version line joins a
 * localized label with the version and build names reported by the dialog service. The contact
 * block merges three language entries into one multi-line string. The website command opens the
 * stored link in a browser and logs any failure instead of letting it escape.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ZALRAVEL.Functions.Prefs;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using ZALRAVEL.Services;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using Xamarin.Forms;

namespace ZALRAVEL.ViewModels
{
    /// <summary>
    /// About view model
    /// </summary>
    public class MainAboutViewModel : BaseContentViewModel
    {
        /// <summary>
        /// Constructor for view model
        /// </summary>
        /// <param name="logProvider"></param>
        /// <param name="navigation"></param>
        /// <param name="messenger"></param>
        /// <param name="prefs"></param>
        /// <param name="uiDialog"></param>
        public MainAboutViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger,
            IPrefService prefs, IUIDialog uiDialog) :
            base(logProvider, navigation, messenger, prefs, uiDialog, "ABOUT")
        {
            //Set up some values
            HeaderText = LanguageManager.Instance[4215];
        }


        /// <summary>
        /// Header title
        /// </summary>
        public string SubTitleApp => LanguageManager.Instance[4077] + ":";

        /// <summary>
        /// App version
        /// </summary>
        public string AppVersion => LanguageManager.Instance[4230] + " " + _UIDialog.DeviceVersionName() + "/" + _UIDialog.DeviceBuildName();

        /// <summary>
        /// Header subtitle
        /// </summary>
        public string SubTitleContacts => LanguageManager.Instance[4078] + ":";

        /// <summary>
        /// Contacts company title
        /// </summary>
        public string ContactsCompanyName => LanguageManager.Instance[3000];

        /// <summary>
        /// Contacts company name
        /// </summary>
        public string ContactsCompany
        {
            get
            {
                // The third entry is split on '-' into an address and a phone, so "A - B" yields
                // "A" and "B" once the spaces next to the dash are trimmed; any text after a
                // second dash is dropped.
                var part1 = LanguageManager.Instance[3001];
                var part2 = LanguageManager.Instance[3002];
                var part3 = LanguageManager.Instance[3003].Split('-');
                var address = "";
                var phone = "";

                if (part3.Length > 0) address = part3[0].TrimEnd(' ');
                if (part3.Length > 1) phone = part3[1].TrimStart(' ');

                var company = "";

                //Check parts
                if (!string.IsNullOrEmpty(part1)) company += part1;
                // Each present piece goes on its own line using the platform newline and empty
                // pieces are skipped, though an empty first piece leaves the result starting with
                // a newline.
                if (!string.IsNullOrEmpty(part2)) company += Environment.NewLine + part2;
                if (!string.IsNullOrEmpty(address)) company += Environment.NewLine + address;
                if (!string.IsNullOrEmpty(phone)) company += Environment.NewLine + phone;

                return company;
            }
        }

        /// <summary>
        /// Web site link
        /// </summary>
        public string ContactsWebSiteLink => LanguageManager.Instance[3004];

        /// <summary>
        /// Web site link command
        /// </summary>
        public ICommand WebSiteLinkCommand
        {
            get
            {
                // A new command object is built on every read of this property; the lambda is
                // async and nothing awaits it, so failures must be caught inside it.
                return new Command(async () =>
                {
                    try
                    {
                        // The stored link is used without a scheme of its own, since a secure web
                        // scheme is prefixed here before opening.
                        await _UIDialog.OpenBrowserAsync("https://" + ContactsWebSiteLink);
                    }
                    catch (Exception e)
                    {
                        ABOUT_E("open browser error", e, "WebSiteLinkCommand");
                    }
                });
            }
        }


        //***** debug log
        private void ABOUT_E(string message, Exception ex = null, [CallerMemberName] string caller = "ABOUT_E")
        {
            // The compiler fills the caller from the calling member's name, so each log line shows
            // which member failed.
            Logger.E(caller + ": " + message, ex, "ABOUT_E");
        }
    }
}
