/*
 * Prism event type carrying no data; publishing it just notifies subscribers.
 */
using Prism.Events;

namespace MelteNix.PubSubEvents
{
    class ProtoBufPipeOpenedEvent : PubSubEvent { }
}
