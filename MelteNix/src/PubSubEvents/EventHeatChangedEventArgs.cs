using MelteNix.Common;
using MelteNix.Enums;
using Prism.Events;

namespace MelteNix.PubSubEvents
{
    /// <summary>
    /// A record, so args with equal pool, timer and flags compare equal.
    /// </summary>
    record EventHeatChangedEventArgs(
        PoolIdentifier PoolId,        // The pool this is for
        int TimerNumber,              // The timer number of this particular timer
        EventHeatChangedFlags WhatChanged); // what has changed in the event or heat
}
