/*
 * Bit flags for changed lane fields, with combined masks: Alpha covers the name fields (24),
 * Numeric covers the other five bits (103), and All covers both (127).
 */
using System;

namespace MelteNix.Enums
{
    [Flags]
    public enum LaneDataChangedFlags : int
    {
        None = 0,
        LaneNumber = 1 << 0,
        Place = 1 << 1,
        Time = 1 << 2,
        Name = 1 << 3,
        Team = 1 << 4,
        Alpha = Name | Team,
        SplitTime = 1 << 5,
        LengthsCompleted = 1 << 6,
        Numeric = LaneNumber | Place | Time | SplitTime | LengthsCompleted,
        All = Numeric | Alpha
    }
}
