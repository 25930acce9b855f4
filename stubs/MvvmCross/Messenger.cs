// Stand-in for the MvvmCross Messenger plugin: publish/subscribe by message type, delivered on the main thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MvvmCross.Base;

namespace MvvmCross.Plugin.Messenger
{
    public abstract class MvxMessage
    {
        protected MvxMessage(object sender)
        {
            Sender = sender;
        }

        public object Sender { get; }
    }

    /// <summary>Disposing the token ends the subscription; until then the subscription is kept.</summary>
    public sealed class MvxSubscriptionToken : IDisposable
    {
        private Action _dispose;

        internal MvxSubscriptionToken(Action dispose)
        {
            _dispose = dispose;
        }

        public void Dispose()
        {
            _dispose?.Invoke();
            _dispose = null;
        }
    }

    public interface IMvxMessenger
    {
        MvxSubscriptionToken SubscribeOnMainThread<TMessage>(Action<TMessage> deliveryAction) where TMessage : MvxMessage;
        void Publish<TMessage>(TMessage message) where TMessage : MvxMessage;
    }

    public class MvxMessengerHub : IMvxMessenger
    {
        private sealed class Subscription
        {
            public Type MessageType;
            public Action<MvxMessage> Deliver;
        }

        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        public MvxSubscriptionToken SubscribeOnMainThread<TMessage>(Action<TMessage> deliveryAction) where TMessage : MvxMessage
        {
            if (deliveryAction == null)
                throw new ArgumentNullException(nameof(deliveryAction));
            // The action stays strongly held until the token is disposed; MvvmCross subscribes by
            // weak reference by default, so there a collected token also ends the subscription.
            var subscription = new Subscription { MessageType = typeof(TMessage), Deliver = m => deliveryAction((TMessage)m) };
            lock (_subscriptions)
                _subscriptions.Add(subscription);
            return new MvxSubscriptionToken(() =>
            {
                lock (_subscriptions)
                    _subscriptions.Remove(subscription);
            });
        }

        /// <summary>Each subscriber of the message's type gets it on the main thread; a subscriber that throws is logged.</summary>
        public void Publish<TMessage>(TMessage message) where TMessage : MvxMessage
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));
            List<Subscription> targets;
            lock (_subscriptions)
                targets = _subscriptions.Where(s => s.MessageType.IsInstanceOfType(message)).ToList();
            foreach (var target in targets)
                MvxMainThread.Execute(() =>
                {
                    try
                    {
                        target.Deliver(message);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("Messenger: delivery of " + message.GetType().Name + " failed: " + ex);
                    }
                });
        }
    }
}
