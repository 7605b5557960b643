using MelteNix.Common;
using Prism.Events;
using System;

namespace MelteNix.PubSubEvents
{
    class RunningTimeChangedEvent : PubSubEvent<RunningTimeChangedEventArgs> { }

    /// <summary>
    /// RunningTimesOnly defaults to false, so a publisher that leaves it out sends false.
    /// </summary>
    record RunningTimeChangedEventArgs(
        PoolIdentifier PoolId,       // The pool this is for
        int TimerNumber,              // The timer number of this particular timer
        TimeSpan RunningTime,         // The new RunningTime of this timer
        bool RunningTimesOnly = false);         // Whether this is just a running time update
}
