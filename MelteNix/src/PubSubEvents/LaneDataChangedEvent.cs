using MelteNix.Common;
using MelteNix.Enums;
using Prism.Events;

namespace MelteNix.PubSubEvents
{
    /// <summary>
    /// Every lane change uses this one event; PoolId, TimerNumber and LaneNumber together identify
    /// the lane.
    /// </summary>
    class LaneDataChangedEvent : PubSubEvent<LaneDataChangedEventArgs> { }

    record LaneDataChangedEventArgs(
        PoolIdentifier PoolId,        // The poolId for this lane
        int TimerNumber,              // The timer number of this particular timer
        int LaneNumber,               // The lane number that had the change
        LaneDataChangedFlags WhatChanged); // what has changed in the lane
}
