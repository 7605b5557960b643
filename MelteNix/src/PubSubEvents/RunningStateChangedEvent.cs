using MelteNix.Common;
using MelteNix.Enums;
using Prism.Events;

namespace MelteNix.PubSubEvents
{
    /// <summary>
    /// Carries only the new state, so the previous state is not available to handlers.
    /// </summary>
    class RunningStateChangedEvent : PubSubEvent<RunningStateChangedEventArgs> { }

    record RunningStateChangedEventArgs(
        PoolIdentifier PoolId,        // The pool this is for
        int TimerNumber,              // The timer number of this particular timer
        RaceRunningState RaceRunningState); // The new state of the pool's timer
}
