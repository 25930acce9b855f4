/*
 * Backs the settings page with two switches mapped straight onto stored preferences and a
 * bug-report editor. TutorialActive and LogActive have no fields of their own; every read and
 * write goes to _Prefs, so their values persist and reflect any other writer. A bug report flows
 * from BugReportPopupCommand, which opens a template popup, through BugReportBody, bound to the
 * editor, to BugReportSendCommand, which checks the text, closes the popup, sends it via
 * BugManager and clears the body.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

using ZALRAVEL.Functions;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.Functions.Prefs;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Services;

using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;

using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;

using Xamarin.Forms;

namespace ZALRAVEL.ViewModels
{
    #region DOCU
    /// <summary>
    /// Settings view
    /// </summary>
    #endregion
    public class MainSettingsViewModel : BaseContentViewModel
    {
        #region Member variables
        private string _BugReportBody;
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
        public MainSettingsViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, IPrefService prefs, IUIDialog uiDialog) : base(logProvider, navigation, messenger, prefs, uiDialog, "SETTINGS")
        {
            HeaderText = LanguageManager.Instance[4262, false];
        }

        #endregion

        #region DATAMEMBERS

        #region DOCU
        /// <summary>
        /// Tutorial mode activate
        /// </summary>
        #endregion
        public bool TutorialActive
        {
            // True only when all five tutorial flags are true, each defaulting to true when unset;
            // for example, if only the daily flag is stored false, the switch reads off, and
            // setting it on writes true to all five.
            get => _Prefs.Get<APP_TUTORIAL_LOGIN>(true) && _Prefs.Get<APP_TUTORIAL_DETAIL>(true) && _Prefs.Get<APP_TUTORIAL_THERMO>(true) && _Prefs.Get<APP_TUTORIAL_SCHEDULE>(true) && _Prefs.Get<APP_TUTORIAL_DAILY>(true);
            set
            {
                _Prefs.Set<APP_TUTORIAL_LOGIN>(value);
                _Prefs.Set<APP_TUTORIAL_DETAIL>(value);
                _Prefs.Set<APP_TUTORIAL_THERMO>(value);
                _Prefs.Set<APP_TUTORIAL_SCHEDULE>(value);
                _Prefs.Set<APP_TUTORIAL_DAILY>(value);
            }
        }

        #region DOCU
        /// <summary>
        /// Log active
        /// </summary>
        #endregion
        public bool LogActive
        {
            // Defaults to false when the preference has never been stored.
            get => _Prefs.Get<APP_LOGGING_MODE>(false);
            set
            {
                _Logger.Verbose("Activating full log {Value}", value);
                // The log level is applied before the preference is saved; the final Verbose call
                // reads LogActive back through the getter, so it logs the stored value, not the
                // argument.
                Logger.BugReportLogLevel(value);
                _Prefs.Set<APP_LOGGING_MODE>(value);
                _Logger.Verbose("Activated full log {LogActive}", LogActive);
            }
        }

        #region DOCU
        /// <summary>
        /// User Bug report text
        /// </summary>
        #endregion
        public string BugReportBody
        {
            get { return _BugReportBody; }
            set
            {
                // Raises a change notification only when the text differs, keeping the editor
                // binding in step with the clearing done after each send attempt.
                SetProperty(ref _BugReportBody, value, nameof(BugReportBody));
            }
        }
        #endregion

        #region COMMANDS

        #region DOCU
        /// <summary>
        /// Command for open bug report popup
        /// </summary>
        #endregion
        public ICommand BugReportPopupCommand
        {
            get => new Command(BugReportPopup);
        }

        #region DOCU
        /// <summary>
        /// Command for sending the bug report
        /// </summary>
        #endregion
        public ICommand BugReportSendCommand
        {
            // The async lambda awaits BugReportSend, and the command discards its boolean result.
            get => new Command(async () => await BugReportSend());
        }

        #endregion

        #region M-VV

        #region PRIVATE
        #region DOCU
        /// <summary>
        /// Open popup with bug report editor
        /// </summary>
        #endregion
        private void BugReportPopup()
        {
            OpenTemplatePopup("BugReportPopup");
        }

        #region DOCU
        /// <summary>
        /// Send bug report
        /// </summary>
        /// <returns>Task.True on success</returns>
        #endregion
        private async Task<bool> BugReportSend()
        {
            bool sent = false;

            try
            {
                // A body of fewer than 10 characters, for example 9, is rejected with an alert and
                // false is returned; the popup stays open, but the finally block below still
                // clears the text.
                if (string.IsNullOrEmpty(BugReportBody) || BugReportBody.Length < 10)
                {
                    // Inform the user about potential issue
                    await PromptDisplayAlert(new Models.AlertMessage("", LanguageManager.Instance[4159, false], LanguageManager.Instance[4217, false], false));
                    return sent;
                }
                else
                {
                    // Send the bug report
                    CloseTemplatePopup();
                    // The popup is closed just before this call; an exception from ReportBug is
                    // logged below and leaves sent false.
                    sent = await BugManager.Instance.ReportBug(BugReportBody);
                    _Logger.Information("Bug report sent={Sent}", sent);
                }
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, "SendBug() generic");
            }
            finally
            {
                // Runs on every path, including the early return, so the editor's next use starts
                // with an empty body.
                BugReportBody = "";
            }

            return sent;
        }
        #endregion
        #region UTIL
        /// <summary>
        /// Each helper prefixes the message with the caller's name via CallerMemberName and tags
        /// the entry with the helper's own name.
        /// </summary>
        private void SETT_W(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "SETT_W")
        {
            Logger.W(caller + ": " + message, nameof(SETT_W));
        }
        private void SETT_E(string message, Exception ex = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = "SETT_E")
        {
            Logger.E(caller + ": " + message, ex, nameof(SETT_E));
        }
        #endregion
        #endregion
    }
}
