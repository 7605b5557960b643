using MelteNix.Common;
using MelteNix.Enums;
using Prism.Events;

namespace MelteNix.PubSubEvents
{
    /// <summary>
    /// A record, so two args with equal fields compare as equal.
    /// </summary>
    public record DivingDataChangedEventArgs(
        PoolIdentifier PoolId,       // which pool this is for
        int TimerNumber,              // The timer number of this particular timer
        DivingDataChangedFlags WhatsChanged); // what changed
}
