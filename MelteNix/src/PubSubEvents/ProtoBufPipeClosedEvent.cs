/*
 * Argument-free Prism pub/sub event, so subscribers receive no accompanying data.
 */
using Prism.Events;

namespace MelteNix.PubSubEvents
{
    class ProtoBufPipeClosedEvent : PubSubEvent { }
}
