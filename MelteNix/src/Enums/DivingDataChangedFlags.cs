/*
 * Bit flags marking which parts of diving data changed, and they can be combined.
 */
using System;

namespace MelteNix.Enums
{
    [Flags]
    public enum DivingDataChangedFlags : int
    {
        None = 0,
        NewDiver = 1 << 0,
        ScoresIn = 1 << 1
    }
}
