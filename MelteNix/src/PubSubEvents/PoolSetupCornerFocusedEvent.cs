/*
 * Prism event with no payload; subscribers learn only that it fired.
 */
using MelteNix.Common;
using Prism.Events;

namespace MelteNix.PubSubEvents
{
    public class PoolSetupCornerFocusedEvent : PubSubEvent { }
}
