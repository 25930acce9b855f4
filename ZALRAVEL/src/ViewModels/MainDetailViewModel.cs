/*
 * Drives the main dashboard screen: it shows the user's homes one at a time, lists the devices of
 * the selected home and routes device taps to pairing or programming screens. A static dashboard
 * holds the home list, and the selected index is the other key state; CheckProperties re-raises
 * everything that depends on either. Prepare sets the login and aggressive-mode flags,
 * ViewAppearing subscribes to messages, starts the spinner and refreshes homes and invitations,
 * and ViewAppeared redirects to login or refreshes all bindings. ViewDisappearing saves the
 * selected home's name so the next appearing can reselect it, while home-updated messages end
 * aggressive mode and reload the list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;
using ZALRAVEL.DataModels;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.Functions.Prefs;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using ZALRAVEL.Services;
using ApiService.Models;
using ApiService.Utility;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using Xamarin.Forms;
using Home = ZALRAVEL.Models.Home;

namespace ZALRAVEL.ViewModels
{
    /// <summary>
    /// Detailed data model item
    /// </summary>
    public class AggressiveMode 
    {
        /// <summary>
        /// Enabled?
        /// </summary>
        public bool Aggressive { get; set; }
    }

    /// <summary>
    /// Main view model
    /// </summary>
    public class MainDetailViewModel : BaseContentViewModel<AggressiveMode>
    {
        //***** private members

        /// <summary>
        /// Last logged status
        /// </summary>
        private bool _LoggedIn;

        /// <summary>
        /// Selected home
        /// </summary>
        private int _HomeSelectedIndex;

        /// <summary>
        /// Left navigation enabled?
        /// </summary>
        private bool _LeftArrowIsEnabled;

        /// <summary>
        /// Right navigation enabled?
        /// </summary>
        private bool _RightArrowIsEnabled;

        /// <summary>
        /// Aggressive mode
        /// </summary>
        private bool _AggressiveMode;

        /// <summary>
        /// Any invitation?
        /// </summary>
        private bool _PendingInvitations;

        /// <summary>
        /// Number of invites
        /// </summary>
        private string _PendingInvitationsCount;

        /// <summary>
        /// Device selecting state
        /// </summary>
        private bool _DeviceSelecting;

        /// <summary>
        /// Overall dashboard
        /// </summary>
        private static Dashboard _Dashboard;

        
        //***** public functions


        /// <summary>
        /// Constructor for view model
        /// </summary>
        /// <param name="logProvider"></param>
        /// <param name="navigation"></param>
        /// <param name="messenger"></param>
        /// <param name="prefs"></param>
        /// <param name="uiDialog"></param>
        public MainDetailViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, 
            IPrefService prefs, IUIDialog uiDialog) :
            base(logProvider, navigation, messenger, prefs, uiDialog, "DETAIL")
        {
            // The dashboard field is static, so each new instance replaces the one that every
            // instance reads from.
            _Dashboard = new Dashboard();
        }

        /// <summary>
        /// Navigation and data passing method to this view model
        /// </summary>
        /// <param name="aggressiveMode"></param>
        public override void Prepare(AggressiveMode aggressiveMode)
        {
            // Caches login state for the LoggedIn binding; the appearing methods read it again
            // because the session can change before the view shows.
            _LoggedIn = _SessionService.IsLogged();
            // A null parameter counts as non-aggressive mode.
            _AggressiveMode = aggressiveMode != null && aggressiveMode.Aggressive;
        }

        /// <summary>
        /// View is preparing to display
        /// </summary>
        public override void ViewAppearing()
        {
            try
            {
                base.ViewAppearing();

                //Thread 
                SubscribeOnMainThread<MessageDeviceChanged>(DeviceChanged, ToString(), false);
                // Both handlers run on the main thread, where they update bound properties.
                SubscribeOnMainThread<MessageHomeUpdated>(HomeUpdated, ToString(), false);

                _LoggedIn = _SessionService.IsLogged();
                if (_LoggedIn)
                {
                    //Show spinner
                    _Messenger.Publish(new MessageAggressiveMode(this, _AggressiveMode));

                    //Hide inputs
                    _DeviceSelecting = false;
                    // In aggressive mode the spinner keeps running until a home-updated message
                    // clears the mode.
                    ProgressIsRunning = _AggressiveMode;

                    // Passing true makes RefreshUserHomes look up the home name saved by
                    // ViewDisappearing.
                    RefreshUserHomes(true);
                    RefreshUserInvites();

                    DETAIL_W("Gateways=" + _SessionService.Gateways.Count + ", Invitations=" + _SessionService.Invitations.Count);
                }
            }
            catch (Exception e)
            {
                DETAIL_E("appearing error", e);
            }
        }

        /// <summary>
        /// View did appeared
        /// </summary>
        public override async void ViewAppeared()
        {
            try
            {
                base.ViewAppeared();

                _LoggedIn = _SessionService.IsLogged();
                if (!_LoggedIn)
                {
                    // Without a session the user gets an alert and is then sent to login;
                    // navigation starts only after the awaited alert task completes.
                    await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228], LanguageManager.Instance[4260],
                        LanguageManager.Instance[4217], false));
                    await _NavigationService.Navigate<UserLoginViewModel>();
                }

                // While the spinner runs the full refresh is skipped; HomeUpdated later refreshes
                // the home bindings through CheckProperties.
                if (!ProgressIsRunning)
                {
                    DETAIL_W("Raising properties after appeared");
                    await RaiseAllPropertiesChanged();
                }
            }
            catch (Exception e)
            {
                DETAIL_E("appeared error", e);
            }
        }

        /// <summary>
        /// View will disappear
        /// </summary>
        public override void ViewDisappearing()
        {
            // The selected home's name is saved, not its index, so it can be matched again after
            // the list changes. With an empty home list the lookup throws and is logged, and
            // base.ViewDisappearing still runs because it sits outside the try.
            try
            {
                //Save values
                _Prefs.Set<DASH_HOME_PREF>(_Dashboard.Homes[HomeSelectedIndex].Name);
            }
            catch (Exception e)
            {
                DETAIL_E("disappearing error", e);
            }

            base.ViewDisappearing();
        }

        /// <summary>
        /// Session changed
        /// </summary>
        /// <param name="msg"></param>
        protected override void SessionChanged(SessionStageChanged msg)
        {
            // The spinner stays on while the session is paused or aggressive mode is active.
            try
            {
                base.SessionChanged(msg);

                //Check progress
                ProgressIsRunning = SessionPaused || _AggressiveMode;
            }
            catch (Exception e)
            {
                DETAIL_E("session changed", e);
            }
        }


        //***** data binding properties

        /// <summary>
        /// Is this screen logged by an valid user?
        /// </summary>
        public bool LoggedIn => _LoggedIn;

        /// <summary>
        /// Gets the number of user homes
        /// </summary>
        public int HomeCount => _Dashboard.Homes.Count;

        /// <summary>
        /// Index for home settings
        /// </summary>
        public int HomeSelectedIndex
        {
            get => _HomeSelectedIndex;
            set
            {
                // Dependent bindings and arrows are refreshed only when the value actually
                // changes.
                if (SetProperty(ref _HomeSelectedIndex, value))
                {
                    DETAIL_I("Selected home idx: " + value);
                    CheckProperties();
                }
            }
        }

        /// <summary>
        /// Get home devices in the current home
        /// </summary>
        public ObservableCollection<DeviceIot> HomeDevices
        {
            get
            {
                try
                {
                    // An out-of-range index is reset to 0 by writing the field directly, so no
                    // change notification fires. With no homes the index lookup throws and the
                    // catch returns an empty collection.
                    if (_Dashboard.Homes.Count > 0)
                        if (HomeSelectedIndex < 0 || HomeSelectedIndex >= _Dashboard.Homes.Count)
                            _HomeSelectedIndex = 0;

                    return _Dashboard.Homes[HomeSelectedIndex].Devices;
                }
                catch (Exception e)
                {
                    DETAIL_E("home index error", e);
                    return new ObservableCollection<DeviceIot>();
                }
            }
        }

        /// <summary>
        /// Gets the current home name
        /// </summary>
        public string HomeName
        {
            get
            {
                try
                {
                    // Same clamping as HomeDevices; with no homes the lookup throws and a fallback
                    // name built for the current customer is shown instead.
                    if (_Dashboard.Homes.Count > 0)
                        if (HomeSelectedIndex < 0 || HomeSelectedIndex >= _Dashboard.Homes.Count)
                            _HomeSelectedIndex = 0;

                    return _Dashboard.Homes[HomeSelectedIndex].Name;
                }
                catch (Exception e)
                {
                    DETAIL_E("home index error", e);
                    return ApiUtility.GetHomeFakeName(CoreApp.Customer);
                }
            }
        }

        /// <summary>
        /// Left navigation enabled?
        /// </summary>
        public bool LeftArrowIsEnabled
        {
            get => _LeftArrowIsEnabled;
            set => SetProperty(ref _LeftArrowIsEnabled, value);
        }

        /// <summary>
        /// Right navigation enabled?
        /// </summary>
        public bool RightArrowIsEnabled
        {
            get => _RightArrowIsEnabled;
            set => SetProperty(ref _RightArrowIsEnabled, value);
        }

        /// <summary>
        /// Devices panel should be visible?
        /// </summary>
        public bool HomeDevicesVisible => _AggressiveMode || (_Dashboard.Homes.Count > 0 && _Dashboard.Homes.FirstOrDefault(h => h.Fake) == null);

        /// <summary>
        /// Invitation button range
        /// </summary>
        public Rectangle InvitationsButtonBounds =>
            new Rectangle(1, Device.Idiom == TargetIdiom.Phone ? 74 : 120, 40, 40);

        /// <summary>
        /// Show invitations number?
        /// </summary>
        public bool PendingInvitations
        {
            get => _PendingInvitations;
            set => SetProperty(ref _PendingInvitations, value);
        }

        /// <summary>
        /// Number of invitations
        /// </summary>
        public string PendingInvitationsCount
        {
            get => _PendingInvitationsCount;
            set => SetProperty(ref _PendingInvitationsCount, value);
        }

        /// <summary>
        /// Pressed left navigation button
        /// </summary>
        public ICommand PressedLeftArrowCommand => new Command(PressedLeftArrow);

        /// <summary>
        /// Pressed right navigation button
        /// </summary>
        public ICommand PressedRightArrowCommand => new Command(PressedRightArrow);

        /// <summary>
        /// Device selection command
        /// </summary>
        public Command<DeviceIot> DeviceSelected
        {
            get
            {
                // A new command is built on every read; a null device makes the GetType call
                // throw, and the catch clears the selecting flag.
                return new Command<DeviceIot>(device =>
                {
                    try
                    {
                        DETAIL_W("selected device " + device.GetType());
                        // The flag blocks a second selection while navigation starts; it is reset
                        // to false on errors, when no page opens, or on the next appearing.
                        if (!_DeviceSelecting)
                        {
                            _DeviceSelecting = true;
                            // Add-device tiles open pairing, the three programmable types open the
                            // program screen, and any other type shows an alert and clears the
                            // flag, since no page opens.
                            switch (device)
                            {
                                case AddDeviceIot _:
                                    // Passes the selected home's name, so pairing targets the home
                                    // currently on screen.
                                    AddNewDevice(_Dashboard.Homes[HomeSelectedIndex].Name);
                                    break;


                                case ThermostatProg _:
                                case SwitchProg _:
                                case BeagleGDMBX1R _:
                                    _NavigationService.Navigate<DeviceProgramViewModel, DeviceIot>(device);
                                    break;

                                default:
                                    _DeviceSelecting = false;
                                    // The alert task is not awaited, so the command returns at
                                    // once.
                                    PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228],
                                        LanguageManager.Instance[4261], LanguageManager.Instance[4217], false));
                                    break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _DeviceSelecting = false;
                        DETAIL_E("generic selection error", e);
                    }
                });
            }
        }

        /// <summary>
        /// Add new device command
        /// </summary>
        public ICommand AddNewDeviceCommand => new Command(() =>
        {
            // Unlike an add-device tile, this command pairs against the fallback home name rather
            // than the selected home.
            AddNewDevice(ApiUtility.GetHomeFakeName(CoreApp.Customer));
        });

        /// <summary>
        /// Go to device invitations command
        /// </summary>
        public ICommand GoToDeviceInvitationsCommand => new Command(() =>
        {
            try
            {
                // Navigation is not awaited, so the catch sees only exceptions thrown before the
                // returned task.
                _NavigationService.Navigate<DeviceInvitationsViewModel>();
            }
            catch (Exception e)
            {
                DETAIL_E("go to device invitations error", e);
            }
        });


        //***** private functions


        //***** message processing

        /// <summary>
        /// Device was be changed (by device service)
        /// </summary>
        private void DeviceChanged(MessageDeviceChanged obj)
        {
            try
            {
                DETAIL_I("Device changed, event=" + obj?.GatewayEvent);

                // Every device change re-evaluates the spinner, but only a phase change refreshes
                // the home bindings.
                ProgressIsRunning = SessionPaused || _AggressiveMode;
                if (obj.GatewayEvent == e_GatewayEvent.PhaseChanged)
                    CheckProperties();
            }
            catch (Exception e)
            {
                DETAIL_E("Device changed error", e);
            }
        }

        /// <summary>
        /// Home was be updated
        /// </summary>
        /// <param name="obj"></param>
        private void HomeUpdated(MessageHomeUpdated obj)
        {
            try
            {
                DETAIL_I("Home updated, event=" + obj.Sender);

                //Update elements
                _AggressiveMode = false;
                // Home data has arrived, so aggressive mode ends and the spinner now follows only
                // the session pause.
                ProgressIsRunning = SessionPaused;
                // The message's LoadingHome flag decides whether the saved home name is looked up
                // again.
                RefreshUserHomes(false, obj.LoadingHome);
                RefreshUserInvites();

                DETAIL_I("Gateways=" + _SessionService.Gateways.Count + ", Invitations=" + _SessionService.Invitations.Count);

                //Show tutorial popup
                if (_Prefs.Get<APP_TUTORIAL_DETAIL>(true) && 
                    _SessionService.IsLogged() && !HomeDevicesVisible)
                    ShowTutorialPopup(this);
            }
            catch (Exception e)
            {
                DETAIL_E("Home updated error", e);
            }
        }


        //***** logic methods

        
        /// <summary>
        /// Pairs a new device 
        /// </summary>
        /// <param name="homeName"></param>
        private void AddNewDevice(string homeName)
        {
            try
            {
                // The pair detail carries the add operation and the target home name to the
                // type-selection screen.
                _NavigationService.Navigate<DeviceSelectTypeViewModel, PairDeviceDetail>(
                    new PairDeviceDetail(e_PairOperation.AddDevice, homeName));
            }
            catch (Exception e)
            {
                DETAIL_E("adding device error", e);
            }
        }

        /// <summary>
        /// Refresh user homes
        /// </summary>
        private void RefreshUserHomes(bool viewAppearing, bool loadingHomes = false)
        {
            try
            {
                // The list is reloaded first so the index below is chosen against the new homes.
                _Dashboard.RefreshHomes();
                if (viewAppearing || loadingHomes)
                {
                    //Find Last homename
                    var lastHomeName = _Prefs.Get<DASH_HOME_PREF>("");
                    // The current index is the fallback when no name was saved or the saved name
                    // is not in the list.
                    var lastHomeIdx = _HomeSelectedIndex;
                    var changed = false;
                    if (!string.IsNullOrEmpty(lastHomeName))
                    {
                        for (var i = 0; i < _Dashboard.Homes.Count; i++)
                            if (_Dashboard.Homes[i].Name == lastHomeName)
                            {
                                // Assigning through the property raises its notifications and runs
                                // CheckProperties when the index changes.
                                HomeSelectedIndex = i;
                                changed = true;
                                break;
                            }
                    }

                    //Set to last value or zero
                    if (!changed)
                    {
                        // Fallback example: index 3 with two homes becomes 1, index 1 with three
                        // homes stays 1, and index 0 or an empty list gives 0.
                        if (lastHomeIdx > 0 && _Dashboard.Homes.Count > 0)
                        {
                            if (lastHomeIdx > _Dashboard.Homes.Count - 1) HomeSelectedIndex = _Dashboard.Homes.Count - 1;
                        }
                        else
                        {
                            HomeSelectedIndex = 0;
                        }
                    }
                }
                else
                {
                    //Restore last selection when is possible
                    if (HomeDevicesVisible)
                    {
                        // Outside appearing, a visible panel keeps the selection clamped to the
                        // last home, e.g. index 4 with three homes becomes 2; a hidden panel
                        // resets to the first home.
                        if (HomeSelectedIndex > _Dashboard.Homes.Count - 1) HomeSelectedIndex = _Dashboard.Homes.Count - 1;
                    }
                    else
                    {
                        HomeSelectedIndex = 0;
                    }
                }

                // Runs even when the index did not change, since the list itself may have.
                CheckProperties();
            }
            catch (Exception e)
            {
                DETAIL_E("Error refreshing homes", e);
            }
        }

        /// <summary>
        /// Refresh the user invites
        /// </summary>
        private void RefreshUserInvites()
        {
            try
            {
                // Badge visibility and text both come from the session's invitation count, e.g. 0
                // hides the badge and sets its text to "0".
                PendingInvitations = _SessionService.Invitations.Count > 0;
                PendingInvitationsCount = _SessionService.Invitations.Count.ToString();
            }
            catch (Exception e)
            {
                DETAIL_E("Error refreshing invite", e);
            }
        }

        /// <summary>
        /// Refresh the array navigator buttons
        /// </summary>
        private void RefreshArrowEnabler()
        {
            try
            {
                // Arrows are enabled only inside the range, e.g. three homes at index 0 give left
                // off and right on, although the press handlers wrap around.
                LeftArrowIsEnabled = _Dashboard.Homes.Count > 1 && HomeSelectedIndex > 0;
                RightArrowIsEnabled = _Dashboard.Homes.Count > 1 && HomeSelectedIndex < _Dashboard.Homes.Count - 1;
            }
            catch (Exception e)
            {
                DETAIL_E("Error refreshing arrows", e);
            }
        }

        /// <summary>
        /// Pressed the left arrow
        /// </summary>
        private void PressedLeftArrow()
        {
            try
            {
                if (_Dashboard.Homes.Count > 1)
                {
                    // Wraps to the last home, e.g. index 0 of three becomes 2.
                    if (HomeSelectedIndex > 0)
                        HomeSelectedIndex--;
                    else
                        HomeSelectedIndex = _Dashboard.Homes.Count - 1;
                }
                else
                {
                    DETAIL_W("swipe to left home not valid");
                }
            }
            catch (Exception e)
            {
                DETAIL_E("swipe to left error", e);
            }
        }

        /// <summary>
        /// Pressed right arrow
        /// </summary>
        private void PressedRightArrow()
        {
            try
            {
                if (_Dashboard.Homes.Count > 1)
                {
                    // Wraps to the first home, e.g. index 2 of three becomes 0.
                    if (HomeSelectedIndex < _Dashboard.Homes.Count - 1)
                        HomeSelectedIndex++;
                    else
                        HomeSelectedIndex = 0;
                }
                else
                {
                    DETAIL_W("swipe to right home not valid");
                }
            }
            catch (Exception e)
            {
                DETAIL_E("swipe to right error", e);
            }
        }

        /// <summary>
        /// Check some needed direct properties
        /// </summary>
        private void CheckProperties()
        {
            try
            {
                // The home getters are raised first, so their index clamping happens before the
                // arrows and panel visibility are recomputed.
                RaisePropertyChanged(() => HomeName);
                RaisePropertyChanged(() => HomeCount);
                RaisePropertyChanged(() => HomeDevices);
                RefreshArrowEnabler();
                RaisePropertyChanged(() => HomeDevicesVisible);
            }
            catch (Exception e)
            {
                DETAIL_E("check properties error", e);
            }
        }


        //***** debug log


        /// <summary>
        /// Information about model
        /// </summary>
        /// <param name="message"></param>
        private void DETAIL_I(string message, [CallerMemberName] string caller = "DETAIL_I")
        {
            // The compiler fills the caller from the calling member's name, so each log line is
            // tagged with its source.
            Logger.I(caller + ": " + message, "DETAIL_I");
        }

        /// <summary>
        /// Warning of unexpected model behavior
        /// </summary>
        /// <param name="message"></param>
        private void DETAIL_W(string message, [CallerMemberName] string caller = "DETAIL_W")
        {
            Logger.W(caller + ": " + message, "DETAIL_W");
        }

        /// <summary>
        /// Error in model implementation
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ex"></param>
        private void DETAIL_E(string message, Exception ex = null, [CallerMemberName] string caller = "DETAIL_E")
        {
            Logger.E(caller + ": " + message, ex ,"DETAIL_E");
        }
    }
}
