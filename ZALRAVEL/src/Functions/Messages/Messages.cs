/*
 * Defines the messenger payloads passed between services and view models; each carries its sender
 * plus read-only data set once in its constructor. MessageDeviceChanged derives GatewayEvent from
 * the constructor used, and MessageErrors carries a translation id that is turned into text
 * through LanguageManager only when read.
 */
using ApiService.Models;
using MITEVEX.Lang.Core;
using MvvmCross.Plugin.Messenger;
using ZALRAVEL.DataModels;
using ZALRAVEL.Models;
using ZALRAVEL.Services;

namespace ZALRAVEL.Functions.Messages
{
    /// <summary>
    /// A gateway (phase changed) or one of its devices (to redraw) changed.
    /// </summary>
    public class MessageDeviceChanged : MvxMessage
    {
        /// <summary>
        /// Only Gateway is set here; Device stays null and the event is PhaseChanged.
        /// </summary>
        public MessageDeviceChanged(object sender, Gateway gateway) : base(sender)
        {
            Gateway = gateway;
            GatewayEvent = e_GatewayEvent.PhaseChanged;
        }

        /// <summary>
        /// The mirror case: only Device is set and the event is DeviceRedraw.
        /// </summary>
        public MessageDeviceChanged(object sender, DeviceIot device) : base(sender)
        {
            Device = device;
            GatewayEvent = e_GatewayEvent.DeviceRedraw;
        }

        public e_GatewayEvent GatewayEvent { get; }
        public Gateway Gateway { get; }
        public DeviceIot Device { get; }
    }

    public class SessionStageChanged : MvxMessage
    {
        public SessionStageChanged(object sender, e_SessionStage stage) : base(sender) => Stage = stage;

        public e_SessionStage Stage { get; }
    }

    public class MessageHomeUpdated : MvxMessage
    {
        public MessageHomeUpdated(object sender, bool loadingHome) : base(sender) => LoadingHome = loadingHome;

        public bool LoadingHome { get; }
    }

    public class MessageUserLogonChanged : MvxMessage
    {
        public MessageUserLogonChanged(object sender) : base(sender) { }
    }

    public class MessagePushNotification : MvxMessage
    {
        /// <summary>
        /// Neither id nor token is checked, so either may be null or empty.
        /// </summary>
        public MessagePushNotification(object sender, string id, string fcmToken) : base(sender)
        {
            Id = id;
            FcmToken = fcmToken;
        }

        public string Id { get; }
        public string FcmToken { get; }
    }

    public class MessageErrors : MvxMessage
    {
        /// <summary>
        /// AppWideInfoMessage is the only stage.
        /// </summary>
        public enum e_ErrorStage { AppWideInfoMessage }
        public enum e_ErrorLevel { Info, Warning, Error }

        public MessageErrors(object sender, e_ErrorStage errorStage, e_ErrorLevel errorLevel, int translationId, bool toast) : base(sender)
        {
            ErrorStage = errorStage;
            ErrorLevel = errorLevel;
            TranslationId = translationId;
            Toast = toast;
        }

        public e_ErrorStage ErrorStage { get; }
        public e_ErrorLevel ErrorLevel { get; }
        public int TranslationId { get; }
        public bool Toast { get; }
        /// <summary>
        /// Looked up on each read, so it follows the language active at that moment.
        /// </summary>
        public string ErrorTranslated => LanguageManager.Instance[TranslationId];

        /// <summary>
        /// The alert for this message, its text cut to maxLength characters.
        /// </summary>
        public AlertMessage GetAlertMessage(int maxLength)
        {
            string text = ErrorTranslated ?? "";
            // A null translation becomes empty, and longer text is cut, e.g. 250 characters with
            // maxLength 200 keep the first 200; maxLength must not be negative, or Substring
            // throws.
            if (text.Length > maxLength) text = text.Substring(0, maxLength);
            // Title and button text come from fixed translation ids; the last flag is true only
            // for Error level and false for Info and Warning.
            return new AlertMessage(LanguageManager.Instance[4228], text, LanguageManager.Instance[4217], ErrorLevel == e_ErrorLevel.Error);
        }
    }

    public class MessageDeviceStatusUpdated : MvxMessage
    {
        /// <summary>
        /// Carries the gateway, one of its devices and the kind of update together, whereas
        /// MessageDeviceChanged carries only one of the first two.
        /// </summary>
        public MessageDeviceStatusUpdated(object sender, Gateway gateway, DeviceIot device, e_UpdateEvent updateEvent) : base(sender)
        {
            GatewayCurrent = gateway;
            Device = device;
            UpdateEvent = updateEvent;
        }

        public Gateway GatewayCurrent { get; }
        public DeviceIot Device { get; }
        public e_UpdateEvent UpdateEvent { get; }
    }

    public class MessageSignalRControl : MvxMessage
    {
        /// <summary>
        /// Carries the IotMessage as given; the message adds no data of its own.
        /// </summary>
        public MessageSignalRControl(object sender, IotMessage iotMessage) : base(sender) => IotMessageToSend = iotMessage;

        public IotMessage IotMessageToSend { get; }
    }

    public class MessageAggressiveMode : MvxMessage
    {
        public MessageAggressiveMode(object sender, bool aggressive) : base(sender) => Aggressive = aggressive;

        public bool Aggressive { get; }
    }
}
