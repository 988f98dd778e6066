// Stand-in for Prism.Events (Prism.Core): the event aggregator and its pub/sub events. Loads no
// WPF type; the UI thread is reached through the SynchronizationContext captured when the
// aggregator was created. Subscribers are held strongly.
namespace Prism.Events
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new();
        private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;

        /// <summary>One instance per event type for the aggregator's lifetime.</summary>
        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out EventBase existing))
                {
                    existing = new TEventType { SynchronizationContext = _synchronizationContext };
                    _events[typeof(TEventType)] = existing;
                }

                return (TEventType)existing;
            }
        }
    }

    public abstract class EventBase
    {
        private sealed class Subscription
        {
            public Delegate Action;
            public ThreadOption ThreadOption;
        }

        private readonly List<Subscription> _subscriptions = new();

        internal SynchronizationContext SynchronizationContext { get; set; }

        protected void InternalSubscribe(Delegate action, ThreadOption threadOption)
        {
            if (threadOption == ThreadOption.UIThread && SynchronizationContext == null)
            {
                throw new InvalidOperationException(
                    "To use the UIThread option, the EventAggregator must be created on the UI thread.");
            }

            lock (_subscriptions)
            {
                _subscriptions.Add(new Subscription { Action = action, ThreadOption = threadOption });
            }
        }

        /// <summary>Removes the first subscription whose delegate equals the given one (same target and method).</summary>
        protected void InternalUnsubscribe(Delegate action)
        {
            lock (_subscriptions)
            {
                int index = _subscriptions.FindIndex(subscription => subscription.Action.Equals(action));
                if (index >= 0)
                {
                    _subscriptions.RemoveAt(index);
                }
            }
        }

        protected void InternalPublish(object payload, Action<Delegate> invoke)
        {
            Subscription[] subscriptions;
            lock (_subscriptions)
            {
                subscriptions = _subscriptions.ToArray();
            }

            foreach (Subscription subscription in subscriptions)
            {
                Delegate action = subscription.Action;
                switch (subscription.ThreadOption)
                {
                    case ThreadOption.UIThread:
                        SynchronizationContext.Post(_ => invoke(action), null);
                        break;
                    case ThreadOption.BackgroundThread:
                        Task.Run(() => invoke(action));
                        break;
                    default:
                        invoke(action);
                        break;
                }
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        /// <summary>
        /// Prism's Subscribe returns a SubscriptionToken and can take keepSubscriberReferenceAlive.
        /// This one returns nothing and takes no such flag.
        /// </summary>
        public void Subscribe(Action action, ThreadOption threadOption = ThreadOption.PublisherThread) =>
            InternalSubscribe(action, threadOption);

        public void Unsubscribe(Action subscriber) => InternalUnsubscribe(subscriber);

        public void Publish() => InternalPublish(null, action => ((Action)action)());
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        /// <summary>
        /// Prism's generic Subscribe also returns a SubscriptionToken and accepts
        /// keepSubscriberReferenceAlive and a payload filter. Neither exists here.
        /// </summary>
        public void Subscribe(Action<TPayload> action, ThreadOption threadOption = ThreadOption.PublisherThread) =>
            InternalSubscribe(action, threadOption);

        public void Unsubscribe(Action<TPayload> subscriber) => InternalUnsubscribe(subscriber);

        public void Publish(TPayload payload) => InternalPublish(payload, action => ((Action<TPayload>)action)(payload));
    }
}
