// Stand-in for Prism's event aggregator (Prism.Events), with the members MelteNix calls.
// Subscribers are always held strongly. UIThread delivers through the synchronization context
// that was current when the aggregator was made (the UI thread's, in the program), else on the
// publisher's thread; BackgroundThread delivers on the thread pool.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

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
        private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType { UiContext = _uiContext };
                    _events.Add(typeof(TEventType), existing);
                }

                return (TEventType)existing;
            }
        }
    }

    public abstract class EventBase
    {
        private readonly List<(Delegate Action, ThreadOption Thread)> _subscriptions = new();

        internal SynchronizationContext? UiContext { get; set; }

        protected void Add(Delegate action, ThreadOption threadOption)
        {
            lock (_subscriptions)
                _subscriptions.Add((action, threadOption));
        }

        protected void Deliver(Action<Delegate> invoke)
        {
            List<(Delegate Action, ThreadOption Thread)> subscriptions;
            lock (_subscriptions)
                subscriptions = new(_subscriptions);

            foreach (var (action, thread) in subscriptions)
            {
                switch (thread)
                {
                    case ThreadOption.BackgroundThread:
                        Task.Run(() => invoke(action));
                        break;
                    // With no context captured, UIThread subscribers run on the publisher's thread
                    // here, while Prism throws InvalidOperationException when such a subscription
                    // is made without a UI synchronization context.
                    case ThreadOption.UIThread when UiContext != null:
                        UiContext.Post(_ => invoke(action), null);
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
        /// Returns no SubscriptionToken, unlike Prism, so a subscription made here cannot be
        /// removed.
        /// </summary>
        public void Subscribe(Action action, ThreadOption threadOption = ThreadOption.PublisherThread, bool keepSubscriberReferenceAlive = false)
            => Add(action, threadOption);

        public void Publish() => Deliver(action => ((Action)action)());
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public void Subscribe(Action<TPayload> action, ThreadOption threadOption = ThreadOption.PublisherThread, bool keepSubscriberReferenceAlive = false)
            => Add(action, threadOption);

        public void Publish(TPayload payload) => Deliver(action => ((Action<TPayload>)action)(payload));
    }
}
