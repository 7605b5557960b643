/*
 * A Prism event carrying an ActivatePoolMessage, which the pipe service writes to the server.
 */
using MelteNix.Common;
using Prism.Events;

namespace MelteNix.PubSubEvents
{
    internal class ActivatePoolEvent : PubSubEvent<ActivatePoolMessage>
    {
    }
}
