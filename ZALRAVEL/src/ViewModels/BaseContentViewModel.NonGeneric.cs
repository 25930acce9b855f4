/*
 * Base view model for content screens. It shows a paused-session banner that follows session-stage
 * messages and network state, and it can prompt the user to log out when the session service
 * reports the handshake warning. On ViewAppearing it records itself as the top stacked view model
 * and subscribes to SessionStageChanged. On ViewDisappeared it disposes every non-persistent
 * subscription. It also holds the last opened SfPopupLayout, which the template and tutorial popup
 * helpers open, page through and close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ZALRAVEL.Functions;
using ZALRAVEL.Functions.Messages;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using ZALRAVEL.Resources;
using ZALRAVEL.Services;
using MvvmCross;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Serilog;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using Syncfusion.XForms.PopupLayout;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.ViewModels
{
  /// <summary>
  /// Subclasses pass a logPrefix that names their logger; the constructor captures the current
  /// SynchronizationContext, so UISafe marshals to whatever thread built the instance.
  /// </summary>
  public class BaseContentViewModel : MvxNavigationViewModel
  {
    #region PROPRIETY
    protected static ISessionService _SessionService => Mvx.IoCProvider.Resolve<ISessionService>();
    protected readonly IMvxNavigationService _NavigationService;
    protected readonly IMvxMessenger _Messenger;
    protected readonly IPrefService _Prefs;
    protected readonly IUIDialog _UIDialog;
    protected SynchronizationContext _UiContext;
    protected Serilog.ILogger _Logger;
    /// <summary>
    /// Static, so a single flag is shared by every instance: while one LogoutToRefreshSession
    /// prompt is pending, calls from any other screen return false at once.
    /// </summary>
    static bool _Locker;

    public BaseContentViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, IPrefService prefs, IUIDialog uiDialog,  string logPrefix) : base(logProvider, navigation)
    {
      _UiContext = SynchronizationContext.Current;
      _NavigationService = navigation;
      _Messenger = messenger;
      _Prefs = prefs;
      _UIDialog = uiDialog;
      // Falls back to 0 when no IDevicePh is registered; otherwise the height comes from the
      // device service.
      _ToolbarHeight = Mvx.IoCProvider.Resolve<IDevicePh>() != null ? Mvx.IoCProvider.Resolve<IDevicePh>().NavigationBarHeight : 0;
      HeaderText = "";
      NavigationBarPrimaryIcon = null;
      NavigationBarSecondaryText = null;
      ProgressIsRunning = false;
      SessionPaused = false;
      SessionPausedMsg = null;
      _Logger = Logger.CallerLogger(logPrefix);
      // Every construction clears the shared flag, including one made while a logout prompt is
      // still open.
      _Locker = false;
    }

    public override void ViewAppearing()
    {
      try
      {
        base.ViewAppearing();
        // The session service is told which view model is now on top before the subscription below
        // is added.
        StoreTopStacked(this);
        // Subscribes without persistence, so this token is disposed again in ViewDisappeared and
        // each appearance adds a fresh one.
        SubscribeOnMainThread<SessionStageChanged>(SessionChanged, ToString());
        SessionChanged(null);
      }
      catch { }
    }
    
    public override void ViewDisappearing()
    {
      try
      {
        base.ViewDisappearing();
        CloseTemplatePopup();
      }
      catch { }
    }
   
    public override void ViewDisappeared()
    {
      try
      {
        base.ViewDisappeared();
        // Only non-persistent tokens are removed; persistent ones stay registered across
        // disappear/appear cycles.
        if (_TokensMessenger?.Count > 0)
          for (int i = 0; i < _TokensMessenger.Count; i++)
            if (!_TokensMessenger[i].Persistent)
            {
              _TokensMessenger[i].Dispose();
              // i-- undoes the index step after RemoveAt, so the element shifted into slot i is
              // still checked; with tokens [A, P, B] where P is persistent, A and B are disposed
              // and only P remains.
              _TokensMessenger.RemoveAt(i--);
            }
        SessionPausedMsg = null;
      }
      catch { }
    }
    #endregion


    #region BINDING
    int _ToolbarHeight;
    public int ToolbarHeight
    {
      get { return _ToolbarHeight; }
      protected set { SetProperty(ref _ToolbarHeight, value); }
    }

    string _HeaderText;
    public string HeaderText
    {
      get { return _HeaderText; }
      set { SetProperty(ref _HeaderText, value); }
    }

    bool _ProgressIsRunning;
    public bool ProgressIsRunning
    {
      get { return _ProgressIsRunning; }
      set { SetProperty(ref _ProgressIsRunning, value); }
    }

    bool _SessionPaused;
    public bool SessionPaused
    {
      get { return _SessionPaused; }
      set { SetProperty(ref _SessionPaused, value); }
    }

    string _SessionPausedMsg;
    public string SessionPausedMsg
    {
      get { return _SessionPausedMsg; }
      set { SetProperty(ref _SessionPausedMsg, value); }
    }

    /// <summary>
    /// Created lazily by SubscribeOnMainThread and drained by ViewDisappeared; each entry pairs a
    /// messenger subscription with its persistence flag and caller identity.
    /// </summary>
    List<MessageToken> _TokensMessenger;
    
    string _NavigationBarPrimaryIcon;
    public string NavigationBarPrimaryIcon
    {
      get { return _NavigationBarPrimaryIcon; }
      set
      {
        // SetProperty returns true only when the value changed, so the width binding is refreshed
        // only then.
        if (SetProperty(ref _NavigationBarPrimaryIcon, value))
          RaisePropertyChanged(() => NavigationBarIconWidth);
      }
    }

    public GridLength NavigationBarIconWidth
    {
      // A null or empty icon gives a zero-width column; any other value reserves 28 units.
      get { return (string.IsNullOrEmpty(NavigationBarPrimaryIcon) ? new GridLength(0) : new GridLength(28)); }
    }

    string _NavigationBarSecondaryText;
    public string NavigationBarSecondaryText
    {
      get { return _NavigationBarSecondaryText; }
      set { SetProperty(ref _NavigationBarSecondaryText, value); }
    }

    ObservableCollection<TutorialItem> _TutorialCollection;
    public ObservableCollection<TutorialItem> TutorialCollection
    {
      get { return _TutorialCollection; }
      set { SetProperty(ref _TutorialCollection, value); }
    }

    int _TutorialSelectedIndex;
    public int TutorialSelectedIndex
    {
      get { return _TutorialSelectedIndex; }
      set { SetProperty(ref _TutorialSelectedIndex, value); }
    }


    public ICommand NavigationBarPrimaryCommand
    {
      // A new Command is built on every read of the property, so it has no CanExecute state to
      // keep between bindings.
      get { return new Command(PrimaryCommand); }
    }

    public ICommand TutorialPopupCommand
    {
      get { return new Command(TapTutorialPopup); }
    }
    #endregion


    #region CORE
    /// <summary>
    /// A null message ends the method through the swallowed exception, leaving the pause state
    /// untouched.
    /// </summary>
    protected virtual void SessionChanged(SessionStageChanged msg)
    {
      try
      {
        if (msg == null)
          throw new Exception("session changed msg error");

        // Lost connectivity takes priority: the banner shows the network error whatever the
        // session stage is.
        if (!_UIDialog.CheckNetworkConnection())
        {
          SessionPausedMsg = LanguageManager.Instance[e_Lang.PAIR_TO_DEVICE_ERROR_9];
          SessionPaused = true;
        }
        else
        {
          // Disconnected without a warning message, or any stage other than Disconnected and
          // Ready, leaves SessionPaused and its message as they were.
          if (_SessionService.Stage == e_SessionStage.Disconnected && _SessionService.WarningMsg != null)
          {
            SessionPaused = true;
            SessionPausedMsg = _SessionService.WarningMsg;

            // The logout prompt is skipped on the login, register, marketing, privacy and profile
            // screens; everywhere else the handshake warning triggers it.
            if (_SessionService.WarningMsg == LanguageManager.Instance[e_Lang.API_HANDSHAKE_WARNING] && 
              !(this is UserLoginViewModel || this is UserRegisterViewModel || this is UserMarketingViewModel || this is UserPrivacyViewModel || this is UserProfileViewModel))
            {
              // The returned task is not awaited, so the handler returns while the alert is still
              // on screen.
              LogoutToRefreshSession();
            }
          }
          else if (_SessionService.Stage == e_SessionStage.Ready)
          {
            SessionPaused = false;
            SessionPausedMsg = null;
          }
        }
      }
      catch { }
    }

    protected async Task<bool> LogoutToRefreshSession()
    {
      try
      {
        // Returns false without prompting when another prompt holds the shared flag or no user is
        // logged in.
        if (!_Locker && _SessionService.IsLogged())
        {
          _Locker = true;

          // The alert shows the session warning as its body; res is true only when the user
          // confirms.
          bool res = await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[e_Lang.AB_NPSON_USER], _SessionService.WarningMsg, LanguageManager.Instance[e_Lang.GENERIC_CONFIRM_CANCEL],
           LanguageManager.Instance[e_Lang.NEW_CONFIRM], false));

          if (res)
          {
            Logger.D("Logout user...", "LogoutToRefreshSession");
            _SessionService.Logout();
            // After logout the app navigates from the master page to the login screen.
            await _UIDialog.NavigateFromMaster<UserLoginViewModel>(_NavigationService);
          }
          // The flag stays set for one more second after the prompt closes, so stage messages
          // arriving right then cannot reopen the alert.
          await Task.Delay(1000);
          _Locker = false;
          return res;
        }
      }
      catch
      {
        // An exception clears the flag so later stage changes can prompt again.
        _Locker = false;
      }
      return false;
    }

    protected virtual void PrimaryCommand() { }
    #endregion


    #region MESSENGER
    protected bool SubscribeOnMainThread<TMessage>(Action<TMessage> deliveryAction, string callerVM, bool persistent = false) where TMessage : MvxMessage
    {
      try
      {
        if (_TokensMessenger == null)
          _TokensMessenger = new List<MessageToken>();

        if (_Messenger != null)
        {
          //evita iscrizioni consecutive di tipo persistent
          bool subsr = true;
          // Only persistent requests are de-duplicated: if an existing token has the same caller
          // string and the same delegate ToString text, nothing is added and false is returned.
          // Non-persistent requests always subscribe.
          if (persistent) foreach (var tk in _TokensMessenger) if (tk.TargetViewModel == callerVM && tk.MessageType == deliveryAction.ToString()) subsr = false;
          if (subsr)
          {
            // The messenger token is wrapped with its persistence flag, caller and delegate text
            // so ViewDisappeared and the duplicate check above can read them.
            _TokensMessenger.Add(new MessageToken(_Messenger.SubscribeOnMainThread<TMessage>(deliveryAction), persistent, callerVM, deliveryAction.ToString()));
            Logger.I("Subscription ok caller=" + callerVM + " msg=" + deliveryAction?.ToString(), "SubscribeOnMainThread");
            return true;
          }
        }
      }
      catch { }
      // False also covers a missing messenger and any exception thrown while subscribing.
      return false;
    }
    #endregion


    #region UI
    protected void PromptToast(string message)
    {
      _UIDialog.PromptToast(message);
    }

    protected Task<bool> PromptDisplayAlert(AlertMessage message)
    {
      return _UIDialog.PromptDisplayAlert(message);
    }

    protected Task<string> PromptActionSheet(ActionSheet action)
    {
      return _UIDialog.PromptActionSheet(action);
    }

    protected void UISafe(Action run)
    {
      try
      {
        // Send runs the action synchronously on the captured context and blocks until it finishes;
        // with no captured context the action runs on the calling thread. Exceptions from the
        // action are swallowed.
        if (_UiContext != null)
          _UiContext.Send(x => run(), null);
        else
          run();
      }
      catch { }
    }

    #region POPUP
    //TUTORIAL
    protected void ShowTutorialPopup(object sender)
    {
      try
      {
        // The page list is rebuilt on this instance each time, and its content depends on the
        // sender's type and current state.
        TutorialCollection = new ObservableCollection<TutorialItem>();
        switch (sender)
        {
          case UserLoginViewModel _: TutorialCollection.Add(new TutorialItem { Id = "TutorialLoginPopup_0" }); break;
          case MainDetailViewModel _: TutorialCollection.Add(new TutorialItem { Id = "TutorialHomePopup_0" }); break;
          case DeviceProgramViewModel vm:
            // For example, a thermostat program device with the temporary function off and program
            // mode on gets pages 0, 1 and 2; with the temporary function on and manual mode on it
            // gets pages 0 and 3.
            if (vm.DeviceIsThermostatProg || vm.DeviceIsSwitchProg)
            {
              TutorialCollection.Add(new TutorialItem { Id = "TutorialDevicePopup_0" });
              if (!vm.TemporaryFunctionIsOn) TutorialCollection.Add(new TutorialItem { Id = "TutorialDevicePopup_1" });
              if (vm.ProgramModeIsOn) TutorialCollection.Add(new TutorialItem { Id = "TutorialDevicePopup_2" });
              else if (vm.ManualModeIsOn) TutorialCollection.Add(new TutorialItem { Id = "TutorialDevicePopup_3" });
            }
            break;
          case DeviceScheduleWeekViewModel vm:
            if (vm.DeviceIsThermostatProg || vm.DeviceIsSwitchProg)
            {
              // A programmable thermostat gets schedule pages 0 and 1; a switch-only device gets
              // page 2 alone.
              if (vm.DeviceIsThermostatProg) TutorialCollection.Add(new TutorialItem { Id = "TutorialSchedulePopup_0" });
              if (vm.DeviceIsThermostatProg) TutorialCollection.Add(new TutorialItem { Id = "TutorialSchedulePopup_1" });
              else TutorialCollection.Add(new TutorialItem { Id = "TutorialSchedulePopup_2" });
            }
            break;
          case DeviceScheduleDayViewModel vm:
            if (vm.DeviceIsThermostatProg || vm.DeviceIsSwitchProg)
            {
              TutorialCollection.Add(new TutorialItem { Id = "TutorialDailyPopup_0" });
              TutorialCollection.Add(new TutorialItem { Id = "TutorialDailyPopup_1" });
            }
            break;
          default:
            // An unknown sender type ends up in the log and no popup is shown.
            throw new Exception("popup collection template not found");
        }

        var sfpopup = AppDictionary.TryGetResource<SfPopupLayout>("TutorialPopupTemplate");
        if (sfpopup != null)
        {
          _SfPopup = sfpopup;
          // Binding to the sender, not this, lets TapTutorialPopup pick the preference to clear
          // from that type.
          _SfPopup.BindingContext = sender;
          _SfPopup.Show(true);
        }
        else
          throw new Exception("popup resource template not found");
      }
      catch (Exception e)
      {
        Logger.E("BASE_E: open tutorial error", e, "ShowTutorialPopup");
      }
    }


    //GENERIC
    protected void OpenTemplatePopup(string template)
    {
      try
      {
        var sfpopup = AppDictionary.TryGetResource<SfPopupLayout>(template);
        if (sfpopup != null)
        {
          _SfPopup = sfpopup;
          // Generic popups bind to this view model, so their template binds against its properties
          // and commands.
          _SfPopup.BindingContext = this;
          _SfPopup.Show(false);
        }
        else
          throw new Exception("popup resource template not found");
      }
      catch (Exception e)
      {
        Logger.E("open popup error", e, "OpenTemplatePopup");
      }
    }

    protected void CloseTemplatePopup()
    {
      try
      {
        // Only the most recently opened popup is closed; it is also called from ViewDisappearing
        // so a popup does not outlive its screen.
        if (_SfPopup != null)
          _SfPopup.IsOpen = false;
      }
      catch (Exception e)
      {
        Logger.E("close popup error", e, "CloseTemplatePopup");
      }
    }

    /// <summary>
    /// Holds the last popup opened by either helper; the tutorial tap handler reads its
    /// BindingContext, so a later generic popup replaces it.
    /// </summary>
    SfPopupLayout _SfPopup;
    void TapTutorialPopup()
    {
      try
      {
        // With no popup opened yet this throws, and the exception is logged.
        switch (_SfPopup.BindingContext)
        {
          // Login and home tutorials close on the first tap and turn their tutorial preference
          // off.
          case UserLoginViewModel _:
            _Prefs.Set<Prefs.APP_TUTORIAL_LOGIN>(false);
            _SfPopup.IsOpen = false;
            break;
          case MainDetailViewModel _:
            _Prefs.Set<Prefs.APP_TUTORIAL_DETAIL>(false);
            _SfPopup.IsOpen = false;
            break;
          case DeviceProgramViewModel _:
            // Multi-page tutorials advance one page per tap; with three pages the index goes 0, 1,
            // 2, and the tap on page 2 resets it to 0, turns the preference off and closes the
            // popup.
            if (TutorialSelectedIndex < TutorialCollection.Count - 1) TutorialSelectedIndex++;
            else
            {
              TutorialSelectedIndex = 0;
              _Prefs.Set<Prefs.APP_TUTORIAL_THERMO>(false);
              _SfPopup.IsOpen = false;
            }
            break;
          case DeviceScheduleWeekViewModel _:
            if (TutorialSelectedIndex < TutorialCollection.Count - 1) TutorialSelectedIndex++;
            else
            {
              TutorialSelectedIndex = 0;
              _Prefs.Set<Prefs.APP_TUTORIAL_SCHEDULE>(false);
              _SfPopup.IsOpen = false;
            }
            break;
          case DeviceScheduleDayViewModel _:
            if (TutorialSelectedIndex < TutorialCollection.Count - 1) TutorialSelectedIndex++;
            else
            {
              TutorialSelectedIndex = 0;
              _Prefs.Set<Prefs.APP_TUTORIAL_DAILY>(false);
              _SfPopup.IsOpen = false;
            }
            break;
        }
      }
      catch (Exception e)
      {
        Logger.E("BASE_E: close tutorial error", e,  "TapTutorialPopup");
      }
    }
    #endregion
    #endregion


    #region BASE
    void StoreTopStacked(object viewModel)
    {
      try
      {
        // Failures from the session service are ignored, so appearing is never interrupted by
        // them.
        _SessionService.StoreTopStackedViewModel(viewModel);
      }
      catch { }
    }
    #endregion
  }
}
