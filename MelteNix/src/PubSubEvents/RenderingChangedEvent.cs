/*
 * Payload-less Prism event; its handlers take no parameters when it is published.
 */
using Prism.Events;

namespace MelteNix.PubSubEvents
{
    class RenderingChangedEvent : PubSubEvent { }
}
