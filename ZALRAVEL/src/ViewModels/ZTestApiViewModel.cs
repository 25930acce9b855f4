/*
 * Test screen that runs thermostat and guest-invite API calls from bound inputs and shows each raw
 * result in an alert. Each command starts one private async method, and every method follows the
 * same steps: some check their inputs first, then they raise ProgressIsRunning, call
 * Manager.Instance with the current session token, clear the flag, and show either a failure alert
 * or the result's text. The result text is also logged through APIT. Exceptions go to three catch
 * blocks that log through APIT_ERR, clear the flag and show the exception message. The bound
 * properties are read only when a command runs, so they must be filled in before the matching
 * button is pressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Models;
using ZALRAVEL.Services;
using ApiService;
using ApiService.Models;
using ApiService.Utility;
using MITEVEX.Lang.Core;
using MITEVEX.Utility.Core;
using Xamarin.Forms;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;

namespace ZALRAVEL.ViewModels {
  /// <summary>
  /// Uses ProgressIsRunning, PromptDisplayAlert, _SessionService and Logger from
  /// BaseContentViewModel; this class adds only the bound inputs, the commands and the calls they
  /// start.
  /// </summary>
  public class ZTestApiViewModel : BaseContentViewModel {
    #region LVM

    /// <summary>
    /// Backing field of DeviceMAC, which the get, edit, delete and status calls send as the device
    /// MAC. The create and edit checks cover name, group and timezone, but not this value.
    /// </summary>
    private string _PlantMAC;
    private string _DeviceName;
    private string _DeviceGroup;
    private string _TimezoneSelected;
    /// <summary>
    /// The invite fields feed only the guest calls: SendGuestInvite uses the mail and MAC, and
    /// SendGuestResponse uses the id and the accepted flag.
    /// </summary>
    private string _InviteMail;
    private string _InviteMAC;
    private bool _InviteAccepted;
    private string _InviteId;

    #endregion

    #region lifecycle

    /// <summary>
    /// Hands every dependency to the base together with the string "TEST". The body adds nothing.
    /// </summary>
    public ZTestApiViewModel(IMvxLogProvider logProvider,
      IMvxNavigationService navigation, IMvxMessenger messenger, IPrefService prefs,
      IUIDialog uiDialog)
      : base(logProvider, navigation, messenger, prefs, uiDialog, "TEST") {

    }

    #endregion

    #region properties

    /// <summary>
    /// Setters go through SetProperty so bound views see the change. Editing a value never calls
    /// the API; only the commands read it.
    /// </summary>
    public string DeviceMAC {
      get => _PlantMAC;
      set => SetProperty(ref _PlantMAC, value);
    }

    public string DeviceName {
      get => _DeviceName;
      set => SetProperty(ref _DeviceName, value);
    }

    public string DeviceGroup {
      get => _DeviceGroup;
      set => SetProperty(ref _DeviceGroup, value);
    }

    /// <summary>
    /// Built again on every read by passing the keys of ApiConstants.TIMEZONES through
    /// LanguageManager.Instance.Timezones. There is no backing field and no change notification.
    /// </summary>
    public List<string> Timezones {
      get => LanguageManager.Instance.Timezones(ApiConstants.TIMEZONES.Keys.ToList());
    }
    /// <summary>
    /// The chosen string is put into ApiGateway.timezone unchanged. Nothing here maps it back to a
    /// key of ApiConstants.TIMEZONES.
    /// </summary>
    public string TimezoneSelected {
      get => _TimezoneSelected;
      set => SetProperty(ref _TimezoneSelected, value);
    }

    public string InviteMail {
      get => _InviteMail;
      set => SetProperty(ref _InviteMail, value);
    }

    public string InviteMAC {
      get => _InviteMAC;
      set => SetProperty(ref _InviteMAC, value);
    }

    /// <summary>
    /// Starts as false, so a response sent without touching this flag goes out with accept = false.
    /// </summary>
    public bool InviteAccepted {
      get => _InviteAccepted;
      set => SetProperty(ref _InviteAccepted, value);
    }

    public string InviteId {
      get => _InviteId;
      set => SetProperty(ref _InviteId, value);
    }

    #endregion

    #region commands

    /// <summary>
    /// The Xamarin.Forms Command is given an Action, so each async lambda runs fire-and-forget and
    /// the called method handles its own errors. Each read of one of these properties creates a new
    /// Command.
    /// </summary>
    public ICommand GetThermostatListCommand => new Command(async () => await GetThermostatList());
    public ICommand CreateThermostatCommand => new Command(async () => await CreateThermostat());
    public ICommand GetThermostatCommand => new Command(async () => await GetThermostat());
    public ICommand EditThermostatCommand => new Command(async () => await EditThermostat());
    public ICommand DeleteThermostatCommand => new Command(async () => await DeleteThermostat());
    public ICommand GetRealTimeStatusCommand => new Command(async () => await GetRealTimeStatus());
    public ICommand GetHistoryStatusCommand => new Command(async () => await GetHistoryStatus());

    /// <summary>
    /// The guest commands read only the Invite* properties and ignore the device fields.
    /// </summary>
    public ICommand SendGuestInviteCommand => new Command(async () => await SendGuestInvite());
    public ICommand GetInviteListCommand => new Command(async () => await GetInviteList());
    public ICommand SendGuestResponseCommand => new Command(async () => await SendGuestResponse());

    #endregion

    #region api calls

    /// <summary>
    /// Thermostat list
    /// </summary>
    private async Task GetThermostatList() {
      // Every failure inside this try, including a failing alert, ends in one of the three catch
      // blocks below.
      try {
        // The flag is cleared straight after the await, before the alert is shown, so the spinner
        // does not stay up while the alert is open.
        ProgressIsRunning = true;
        var ret = await Manager.Instance.GetImotionDeviceList(_SessionService.MelnonexToken);
        ProgressIsRunning = false;
        // A null result gets a fixed warning. A non-null result with an empty list gets a
        // different one.
        if (ret == null) {
          await PromptDisplayAlert(new AlertMessage("Warning!",
              "Lettura lista plant fallita",
              "Ok", false));
        } else {
          // If ret.list were null, Count would throw and the general Exception handler would show
          // that message.
          if (ret.list.Count < 1) {
            await PromptDisplayAlert(new AlertMessage("Warning!",
                "Nessun plant registrato all'account",
                "Ok", false));
          } else {
            // Numbers the entries from zero using each item's ToString; two items A and B give
            // "List result:\n(0) A\n(1) B\n".
            string log = "List result:\n";
            int id = 0;
            foreach (var thermo in ret.list) {
              log += "(" + id + ") " + thermo + "\n";
              id++;
            }
            APIT(log, nameof(GetThermostatList));
            // The alert shows the same text that was just logged.
            await PromptDisplayAlert(new AlertMessage("Warning!", log, "Ok", false));
          }
        }
      } catch (SessionException expx) {
        APIT_ERR("thermostat list", expx, nameof(GetThermostatList));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", expx.Message, "Ok", false));
      } catch (ApiException apix) {
        APIT_ERR("thermostat list", apix, nameof(GetThermostatList));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apix.Message, "Ok", false));
      } catch (Exception apex) {
        APIT_ERR("thermostat list", apex, nameof(GetThermostatList));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apex.Message, "Ok", false));
      }
    }

    /// <summary>
    /// Name, group and timezone must be non-empty. Otherwise an alert is shown and the method
    /// returns before the progress flag is raised, so the flag has nothing to undo.
    /// </summary>
    private async Task CreateThermostat() {
      try {
        if (string.IsNullOrEmpty(DeviceName) || string.IsNullOrEmpty(DeviceGroup)
          || string.IsNullOrEmpty(TimezoneSelected)) {
          await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228],
              "Inserire tutti i dati necessari",
              LanguageManager.Instance[4217]));
          return;
        }

        ProgressIsRunning = true;
        // The payload takes its four values straight from the bound properties at this moment.
        var gw = new ApiGateway() {
          mac_address = DeviceMAC,
          group = DeviceGroup, name = DeviceName,
          timezone = TimezoneSelected
        };
        // The token is read from _SessionService on each call, so a token renewed between calls is
        // picked up.
        var ret = await Manager.Instance.CreateGatewayAsync(gw, _SessionService.MelnonexToken);
        ProgressIsRunning = false;
        // A null ret or null result is passed on as null through ?. and is judged by
        // ApiUtility.GetCallResult. Only e_Result.Ok counts as success. Every other case,
        // including other success codes, shows the generic failure alert.
        if (ApiUtility.GetCallResult(ret?.result) != e_Result.Ok) {
          await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228],
              LanguageManager.Instance[4004], LanguageManager.Instance[4217]));
        } else {
          string log = "Ret: " + ret;
          APIT(log, nameof(CreateThermostat));
          await PromptDisplayAlert(new AlertMessage("Warning!", log, "Ok", false));
        }
      } catch (SessionException expx) {
        APIT_ERR("create thermostat", expx, nameof(CreateThermostat));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", expx.Message, "Ok", false));
      } catch (ApiException apix) {
        APIT_ERR("create thermostat", apix, nameof(CreateThermostat));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apix.Message, "Ok", false));
      } catch (Exception apex) {
        APIT_ERR("create thermostat", apex, nameof(CreateThermostat));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apex.Message, "Ok", false));
      }
    }

    /// <summary>
    /// Sends only DeviceMAC plus the fixed type and number. An empty MAC is passed on as is.
    /// </summary>
    private async Task GetThermostat() {
      try {
        ProgressIsRunning = true;
        // The controller type is cast to byte and number 1 is passed. GetRealTimeStatus and
        // GetHistoryStatus pass the same type and number.
        var ret = await Manager.Instance.GetGatewayAsync(DeviceMAC,
            (byte)e_DevId.GG0315_CONTROLLER, 1, _SessionService.MelnonexToken);
        ProgressIsRunning = false;
        // Only null counts as failure here. Any non-null reply is shown through its ToString,
        // whatever result code it carries.
        if (ret == null) {
          await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228],
              LanguageManager.Instance[4004], LanguageManager.Instance[4217]));
        } else {
          string log = "Ret: " + ret;
          APIT(log, nameof(GetThermostat));
          await PromptDisplayAlert(new AlertMessage("Warning!", log, "Ok", false));
        }
      } catch (SessionException expx) {
        APIT_ERR("get thermostat", expx, nameof(GetThermostat));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", expx.Message, "Ok", false));
      } catch (ApiException apix) {
        APIT_ERR("get thermostat", apix, nameof(GetThermostat));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apix.Message, "Ok", false));
      } catch (Exception apex) {
        APIT_ERR("get thermostat", apex, nameof(GetThermostat));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apex.Message, "Ok", false));
      }
    }

    /// <summary>
    /// Same check and payload as CreateThermostat; only the Manager method differs. Unlike create,
    /// the reply is judged by null alone.
    /// </summary>
    private async Task EditThermostat() {
      try {
        if (string.IsNullOrEmpty(DeviceName) || string.IsNullOrEmpty(DeviceGroup)
          || string.IsNullOrEmpty(TimezoneSelected)) {
          await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228],
              "Inserire tutti i dati necessari",
              LanguageManager.Instance[4217]));
          return;
        }

        ProgressIsRunning = true;
        var pl = new ApiGateway() {
          mac_address = DeviceMAC,
          group = DeviceGroup, name = DeviceName,
          timezone = TimezoneSelected
        };
        var ret = await Manager.Instance.EditGatewayAsync(pl, _SessionService.MelnonexToken);
        ProgressIsRunning = false;
        if (ret == null) {
          await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228],
              LanguageManager.Instance[4004], LanguageManager.Instance[4217]));
        } else {
          string log = "Ret: " + ret;
          APIT(log, nameof(EditThermostat));
          await PromptDisplayAlert(new AlertMessage("Warning!", log, "Ok", false));
        }
      } catch (SessionException expx) {
        APIT_ERR("edit thermostat", expx, nameof(EditThermostat));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", expx.Message, "Ok", false));
      } catch (ApiException apix) {
        APIT_ERR("edit thermostat", apix, nameof(EditThermostat));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apix.Message, "Ok", false));
      } catch (Exception apex) {
        APIT_ERR("edit thermostat", apex, nameof(EditThermostat));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apex.Message, "Ok", false));
      }
    }

    /// <summary>
    /// Only mac_address is set; the other ApiGateway fields keep their defaults.
    /// </summary>
    private async Task DeleteThermostat() {
      try {
        ProgressIsRunning = true;
        var pl = new ApiGateway() {
          mac_address = DeviceMAC
        };
        var ret = await Manager.Instance.DeleteGatewayAsync(pl, _SessionService.MelnonexToken);
        ProgressIsRunning = false;
        if (ret == null) {
          await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228],
              LanguageManager.Instance[4004], LanguageManager.Instance[4217]));
        } else {
          string log = "Ret: " + ret;
          APIT(log, nameof(DeleteThermostat));
          await PromptDisplayAlert(new AlertMessage("Warning!", log, "Ok", false));
        }
      } catch (SessionException expx) {
        APIT_ERR("delete thermostat", expx, nameof(DeleteThermostat));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", expx.Message, "Ok", false));
      } catch (ApiException apix) {
        APIT_ERR("delete thermostat", apix, nameof(DeleteThermostat));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apix.Message, "Ok", false));
      } catch (Exception apex) {
        APIT_ERR("delete thermostat", apex, nameof(DeleteThermostat));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apex.Message, "Ok", false));
      }
    }

    /// <summary>
    /// Same flow and arguments as GetThermostat, but calls GetRealTimeStatus.
    /// </summary>
    private async Task GetRealTimeStatus() {
      try {
        ProgressIsRunning = true;
        var ret = await Manager.Instance.GetRealTimeStatus(DeviceMAC,
            (byte)e_DevId.GG0315_CONTROLLER, 1, _SessionService.MelnonexToken);
        ProgressIsRunning = false;
        if (ret == null) {
          await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228],
              LanguageManager.Instance[4004], LanguageManager.Instance[4217]));
        } else {
          string log = "Ret: " + ret;
          APIT(log, nameof(GetRealTimeStatus));
          await PromptDisplayAlert(new AlertMessage("Warning!", log, "Ok", false));
        }
      } catch (SessionException expx) {
        APIT_ERR("get real time thermostat status", expx, nameof(GetRealTimeStatus));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", expx.Message, "Ok", false));
      } catch (ApiException apix) {
        APIT_ERR("get real time thermostat status", apix, nameof(GetRealTimeStatus));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apix.Message, "Ok", false));
      } catch (Exception apex) {
        APIT_ERR("get real time thermostat status", apex, nameof(GetRealTimeStatus));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apex.Message, "Ok", false));
      }
    }

    /// <summary>
    /// Same flow and arguments as GetThermostat, but calls GetHistoricalStatus. No time range is
    /// passed from here.
    /// </summary>
    private async Task GetHistoryStatus() {
      try {
        ProgressIsRunning = true;
        var ret = await Manager.Instance.GetHistoricalStatus(DeviceMAC,
            (byte)e_DevId.GG0315_CONTROLLER, 1, _SessionService.MelnonexToken);
        ProgressIsRunning = false;
        if (ret == null) {
          await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228],
              LanguageManager.Instance[4004], LanguageManager.Instance[4217]));
        } else {
          string log = "Ret: " + ret;
          APIT(log, nameof(GetHistoryStatus));
          await PromptDisplayAlert(new AlertMessage("Warning!", log, "Ok", false));
        }
      } catch (SessionException expx) {
        APIT_ERR("get history thermostat status", expx, nameof(GetHistoryStatus));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", expx.Message, "Ok", false));
      } catch (ApiException apix) {
        APIT_ERR("get history thermostat status", apix, nameof(GetHistoryStatus));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apix.Message, "Ok", false));
      } catch (Exception apex) {
        APIT_ERR("get history thermostat status", apex, nameof(GetHistoryStatus));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apex.Message, "Ok", false));
      }
    }

    /// <summary>
    /// Sends the invite mail and MAC with type and number as the fixed strings "3" and "1". These
    /// are strings, not the byte and int that the device calls pass. Neither input is checked for
    /// empty.
    /// </summary>
    private async Task SendGuestInvite() {
      try {
        ProgressIsRunning = true;
        var pl = new ApiGuestInvite() {
          email = InviteMail,
          mac_address = InviteMAC,
          type = "3",
          number = "1"
        };
        var ret = await Manager.Instance.RequestIotDeviceGuestAsync(pl,  _SessionService.MelnonexToken);
        ProgressIsRunning = false;
        if (ret == null) {
          await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228],
              LanguageManager.Instance[4004], LanguageManager.Instance[4217]));
        } else {
          string log = "Ret: " + ret;
          APIT(log, nameof(SendGuestInvite));
          await PromptDisplayAlert(new AlertMessage("Warning!", log, "Ok", false));
        }
      } catch (SessionException expx) {
        APIT_ERR("send guest invite", expx, nameof(SendGuestInvite));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", expx.Message, "Ok", false));
      } catch (ApiException apix) {
        APIT_ERR("send guest invite", apix, nameof(SendGuestInvite));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apix.Message, "Ok", false));
      } catch (Exception apex) {
        // Only the general handler adds " error" to the logged text for the guest calls. The two
        // typed handlers keep the plain text.
        APIT_ERR("send guest invite error", apex, nameof(SendGuestInvite));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apex.Message, "Ok", false));
      }
    }

    /// <summary>
    /// Needs only the session token; no bound input is read.
    /// </summary>
    private async Task GetInviteList() {
      try {
        ProgressIsRunning = true;
        var ret = await Manager.Instance.GetGuestDeviceListAsync(_SessionService.MelnonexToken);
        ProgressIsRunning = false;
        if (ret == null) {
          await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228],
              LanguageManager.Instance[4004], LanguageManager.Instance[4217]));
        } else {
          string log = "Ret: " + ret;
          APIT(log, nameof(GetInviteList));
          await PromptDisplayAlert(new AlertMessage("Warning!", log, "Ok", false));
        }
      } catch (SessionException expx) {
        APIT_ERR("get guest invite list", expx, nameof(GetInviteList));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", expx.Message, "Ok", false));
      } catch (ApiException apix) {
        APIT_ERR("get guest invite list", apix, nameof(GetInviteList));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apix.Message, "Ok", false));
      } catch (Exception apex) {
        APIT_ERR("get guest invite list error", apex, nameof(GetInviteList));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apex.Message, "Ok", false));
      }
    }

    /// <summary>
    /// Sends only id and accept. Other ApiGuestInvite fields keep their defaults, and InviteId is
    /// not checked for empty.
    /// </summary>
    private async Task SendGuestResponse() {
      try {
        ProgressIsRunning = true;
        var pl = new ApiGuestInvite() {
          id = InviteId, accept = InviteAccepted
        };
        var ret = await Manager.Instance.RespondIotDeviceGuestAsync(pl, _SessionService.MelnonexToken);
        ProgressIsRunning = false;
        if (ret == null) {
          await PromptDisplayAlert(new AlertMessage(LanguageManager.Instance[4228],
              LanguageManager.Instance[4004], LanguageManager.Instance[4217]));
        } else {
          string log = "Ret: " + ret;
          APIT(log, nameof(SendGuestResponse));
          await PromptDisplayAlert(new AlertMessage("Warning!", log, "Ok", false));
        }
      } catch (SessionException expx) {
        // The logged text says "accept" even when InviteAccepted is false and the reply is a
        // refusal.
        APIT_ERR("accept guest invite", expx, nameof(SendGuestResponse));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", expx.Message, "Ok", false));
      } catch (ApiException apix) {
        APIT_ERR("accept guest invite", apix, nameof(SendGuestResponse));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apix.Message, "Ok", false));
      } catch (Exception apex) {
        APIT_ERR("accept guest invite error", apex, nameof(SendGuestResponse));
        ProgressIsRunning = false;
        await PromptDisplayAlert(new AlertMessage("Warning!", apex.Message, "Ok", false));
      }
    }

    #endregion

    #region shortcut

    /// <summary>
    /// Prefixes the caller name, so a call from GetThermostat logs "GetThermostat: Ret: …", and
    /// passes the text to Logger.D with "APIT". If no caller is passed, the compiler fills in the
    /// calling member's name; the calls in this class pass nameof explicitly, which gives the same
    /// text.
    /// </summary>
    private void APIT(string message, [CallerMemberName] string caller = "APIT|") {
      Logger.D(caller + ": " + message, "APIT");
    }
    /// <summary>
    /// Builds the text the same way as APIT and passes it with the exception, which may be null, to
    /// Logger.E with "APIT_ERR".
    /// </summary>
    private void APIT_ERR(string message, Exception ex = null, [CallerMemberName] string caller = "APIT_ERR|") {
      Logger.E(caller + ": " + message, ex, "APIT_ERR");
    }

    #endregion
  }
}
