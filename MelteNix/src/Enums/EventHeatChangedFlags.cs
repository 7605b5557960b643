/*
 * Bit flags for which event and heat fields changed. All sets all three bits, giving the value 7.
 */
using System;

namespace MelteNix.Enums
{
    [Flags]
    internal enum EventHeatChangedFlags : int
    {
        None = 0,
        EventNumber = 1 << 0,
        HeatNumber = 1 << 1,
        EventTitle = 1 << 2,
        All = EventNumber | HeatNumber | EventTitle
    }
}
