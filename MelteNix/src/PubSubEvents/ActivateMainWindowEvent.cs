/*
 * A Prism pub-sub event that carries no payload to its subscribers.
 */
using Prism.Events;

namespace MelteNix.PubSubEvents
{
    public class ActivateMainWindowEvent : PubSubEvent
    {
    }
}
