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

    public sealed class SubscriptionToken
    {
    }

    public abstract class EventBase
    {
        private sealed class Subscription
        {
            public Delegate Action;
            public ThreadOption ThreadOption;
            public Func<object, bool> Filter;
            public SubscriptionToken Token;
        }

        private readonly List<Subscription> _subscriptions = new();

        public SynchronizationContext SynchronizationContext { get; set; }

        public void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(subscription => subscription.Token == token);
            }
        }

        protected SubscriptionToken InternalSubscribe(Delegate action, ThreadOption threadOption, Func<object, bool> filter)
        {
            if (threadOption == ThreadOption.UIThread && SynchronizationContext == null)
            {
                throw new InvalidOperationException(
                    "To use the UIThread option, the EventAggregator must be created on the UI thread.");
            }

            var subscription = new Subscription { Action = action, ThreadOption = threadOption, Filter = filter, Token = new SubscriptionToken() };
            lock (_subscriptions)
            {
                _subscriptions.Add(subscription);
            }

            return subscription.Token;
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
                if (subscription.Filter != null && !subscription.Filter(payload))
                {
                    continue;
                }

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
        public SubscriptionToken Subscribe(Action action) => Subscribe(action, ThreadOption.PublisherThread);

        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption) => Subscribe(action, threadOption, false);

        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption, bool keepSubscriberReferenceAlive) =>
            Subscribe(action, threadOption, keepSubscriberReferenceAlive, null);

        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Func<bool> filter) =>
            InternalSubscribe(action, threadOption, filter == null ? null : _ => filter());

        public void Unsubscribe(Action subscriber) => InternalUnsubscribe(subscriber);

        public void Publish() => InternalPublish(null, action => ((Action)action)());
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action) => Subscribe(action, ThreadOption.PublisherThread);

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption) => Subscribe(action, threadOption, false);

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive) =>
            Subscribe(action, threadOption, keepSubscriberReferenceAlive, null);

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive,
            Predicate<TPayload> filter) =>
            InternalSubscribe(action, threadOption, filter == null ? null : payload => filter((TPayload)payload));

        public void Unsubscribe(Action<TPayload> subscriber) => InternalUnsubscribe(subscriber);

        public void Publish(TPayload payload) => InternalPublish(payload, action => ((Action<TPayload>)action)(payload));
    }
}
