/*
 * Wraps a messenger subscription token with the view model it targets, its message type and a
 * persistence flag, so the subscription can be released later and logged as
 * ViewModel<MessageType>.
 */
using MvvmCross.Plugin.Messenger;

namespace ZALRAVEL.Models
{
    /// <summary>
    /// Simple subscription token abstraction class.
    /// </summary>
    internal class MessageToken
    {
        public MvxSubscriptionToken Token { get; private set; }
        public bool Persistent { get; private set; }
        public string TargetViewModel { get; private set; }
        public string MessageType { get; private set; }

        public MessageToken(MvxSubscriptionToken token, bool persistent, string targetVM, string messageType)
        {
            Token = token;
            Persistent = persistent;
            TargetViewModel = targetVM;
            MessageType = messageType;
        }

        public void Dispose()
        {
            // The null-conditional call makes disposing a wrapper that has no token do nothing.
            Token?.Dispose();
        }

        public override string ToString()
        {
            return TargetViewModel + "<" + MessageType + ">";
        }
    }
}
