using MelteNix.Enums;
using System;
using System.Collections.Generic;

namespace MelteNix.Models;

internal class SwimmingData
{
    public const int MaxLanes = 12;

    public RaceRenderingState CurrentRaceRenderingState { get; set; }
    public int EventNumber { get; set; }
    public int HeatNumber { get; set; }
    public string EventTitle { get; set; }
    public List<LaneDataForOverlay> Lanes { get; set; }
    public TimeSpan LastParsedRunningTime { get; set; }
    public string MeetTitle { get; set; }
    public string RunningTime { get; set; }
    public RaceRunningState RunningState { get; set; }

    public SwimmingData()
    {
        Lanes = new List<LaneDataForOverlay>();
        // One lane entry per physical lane, numbered 1 to MaxLanes, so Lanes[i] always holds lane
        // i + 1 and the list starts at a fixed length of 12.
        for (int laneNumber = 1; laneNumber <= MaxLanes; laneNumber++)
            Lanes.Add(new LaneDataForOverlay() { RealLaneNumber = laneNumber });
    }
}
