using MelteNix.Common;
using MelteNix.Enums;

namespace MelteNix.Models;

/// <summary>
/// One lane's latest data, with the state of its overlay animation.
/// </summary>
internal class LaneDataForOverlay
{
    public int RealLaneNumber { get; set; }
    public string DisplayLaneNumber { get; set; }
    public string Place { get; set; }
    public string Time { get; set; }
    public string SplitTime { get; set; }
    public string LastName { get; set; }
    public string FirstName { get; set; }
    public string Team { get; set; }
    public bool IsFinishArmed { get; set; }
    public bool IsShowingSplit { get; set; }
    public string LengthsCompleted { get; set; }

    /// <summary>
    /// LengthsCompleted as a number; text that is not a number counts as 0.
    /// </summary>
    public int LengthsCompletedNumber => int.TryParse(LengthsCompleted, out var lengths) ? lengths : 0;

    /// <summary>
    /// The last time that started an animation, so a repeated time does not start it again.
    /// </summary>
    public string LastTimeShown { get; set; } = string.Empty;

    public LaneRenderingState LaneRenderingState { get; set; }
    public TransitionDirection TransitionDirection { get; set; }
    public int TransitionOffsetX { get; set; }

    public void CopyDataFromLdm(LaneDataMessage msg)
    {
        DisplayLaneNumber = msg.DisplayLaneNumber;
        Place = msg.Place;
        Time = msg.Time;
        SplitTime = msg.SplitTime;
        LastName = msg.LastName;
        FirstName = msg.FirstName;
        Team = msg.Team;
        IsFinishArmed = msg.IsFinishArmed;
        IsShowingSplit = msg.IsShowingSplit;
        LengthsCompleted = msg.LengthsCompleted;
    }
}
