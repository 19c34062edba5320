// Stand-in for MvvmCross.Plugin.Messenger: a hub that delivers synchronously on the publishing
// thread, over a snapshot of the subscribers. A weak subscription lives as long as its token, which
// holds the delivery action strongly while the hub holds it weakly.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MvvmCross.Plugin.Messenger
{
    public abstract class MvxMessage
    {
        protected MvxMessage(object sender)
        {
            Sender = sender ?? throw new ArgumentNullException(nameof(sender));
        }

        public object Sender { get; }
    }

    public enum MvxReference
    {
        Weak,
        Strong
    }

    public sealed class MvxSubscriptionToken
    {
        // Keeps a weak subscription's action alive as long as the token is referenced.
        readonly object _keepAlive;

        internal MvxSubscriptionToken(Guid id, object keepAlive)
        {
            Id = id;
            _keepAlive = keepAlive;
        }

        public Guid Id { get; }
    }

    public interface IMvxMessenger
    {
        MvxSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null)
            where TMessage : MvxMessage;

        void Unsubscribe<TMessage>(MvxSubscriptionToken subscriptionId) where TMessage : MvxMessage;

        void Publish<TMessage>(TMessage message) where TMessage : MvxMessage;
    }

    public class MvxMessengerHub : IMvxMessenger
    {
        readonly Dictionary<Type, Dictionary<Guid, Subscription>> _subscriptions = new Dictionary<Type, Dictionary<Guid, Subscription>>();

        public MvxSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null)
            where TMessage : MvxMessage
        {
            var subscription = new Subscription(deliveryAction, reference == MvxReference.Strong);
            lock (_subscriptions)
            {
                if (!_subscriptions.TryGetValue(typeof(TMessage), out var ofType))
                    _subscriptions[typeof(TMessage)] = ofType = new Dictionary<Guid, Subscription>();
                ofType[subscription.Id] = subscription;
            }
            return new MvxSubscriptionToken(subscription.Id, deliveryAction);
        }

        public void Unsubscribe<TMessage>(MvxSubscriptionToken subscriptionId) where TMessage : MvxMessage
        {
            var id = subscriptionId.Id;
            lock (_subscriptions)
            {
                if (_subscriptions.TryGetValue(typeof(TMessage), out var ofType))
                    ofType.Remove(id);
            }
        }

        /// <summary>
        /// Delivers to the subscribers of exactly TMessage; the subscriptions whose action was
        /// collected are dropped.
        /// </summary>
        public void Publish<TMessage>(TMessage message) where TMessage : MvxMessage
        {
            List<Subscription> snapshot;
            lock (_subscriptions)
            {
                if (!_subscriptions.TryGetValue(typeof(TMessage), out var ofType))
                    return;
                snapshot = ofType.Values.ToList();
            }
            foreach (var subscription in snapshot)
            {
                if (subscription.Action is Action<TMessage> action)
                {
                    action(message);
                }
                else if (subscription.Action == null)
                {
                    lock (_subscriptions)
                        _subscriptions[typeof(TMessage)].Remove(subscription.Id);
                }
            }
        }

        sealed class Subscription
        {
            readonly Delegate _strong;
            readonly WeakReference _weak;

            public Subscription(Delegate action, bool strong)
            {
                if (strong)
                    _strong = action;
                else
                    _weak = new WeakReference(action);
            }

            public Guid Id { get; } = Guid.NewGuid();

            public Delegate Action => _strong ?? (Delegate)_weak.Target;
        }
    }
}
