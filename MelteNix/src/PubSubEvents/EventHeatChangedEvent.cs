/*
 * A Prism pub-sub event that delivers an EventHeatChangedEventArgs payload to subscribers.
 */
using Prism.Events;

namespace MelteNix.PubSubEvents;

internal class EventHeatChangedEvent : PubSubEvent<EventHeatChangedEventArgs>
{
}
