/*
 * A Prism pub-sub event that delivers a DivingDataChangedEventArgs payload to subscribers.
 */
using Prism.Events;

namespace MelteNix.PubSubEvents;

internal class DivingDataChangedEvent : PubSubEvent<DivingDataChangedEventArgs>
{
}
