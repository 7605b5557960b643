/*
 * Holds the latest diving data for one pool and timer: settable text and flag properties, the
 * judges' awards and cast-out flags in two lists of JudgeSlots entries each, and two leaderboard
 * lists.
 */
namespace MelteNix.Models;

internal class DivingData
{
    public const int JudgeSlots = 11;

    /// <summary>
    /// These text properties have no initializer, so each one reads null until it is written.
    /// </summary>
    public string TotalDivers { get; set; }
    public string CurrentRound { get; set; }
    public string TotalRounds { get; set; }
    public string EventTitle { get; set; }
    public string EventTitleShort { get; set; }
    public string DiveNumber { get; set; }
    public string DegreeOfDifficulty { get; set; }
    public string CurrentDiverTotal { get; set; }
    public string DiveDescription { get; set; }
    public string DiveDescriptionShort { get; set; }
    public string AwardToOvertakeLeader { get; set; }
    public string PointsToOvertakeLeader { get; set; }
    public string CurrentDiverScore { get; set; }
    /// <summary>
    /// Both flags start false.
    /// </summary>
    public bool IsScoreData { get; set; }
    public bool IsPresentationData { get; set; }
    public string CurrentDiverNumber { get; set; }
    public string CurrentDiverTeam { get; set; }
    public string CurrentDiverName { get; set; }
    public string CurrentRank { get; set; }
    public string PreviousRound { get; set; }
    public string PreviousRoundRank { get; set; }

    /// <summary>
    /// One slot a judge, eleven from the start, since the data store writes every slot.
    /// </summary>
    public List<string> JudgesAwards { get; } = Enumerable.Repeat(string.Empty, JudgeSlots).ToList();

    /// <summary>
    /// This list starts as eleven false flags. At creation it matches JudgesAwards in length, so
    /// any judge index below JudgeSlots is valid in both lists.
    /// </summary>
    public List<bool> JudgesCastOut { get; } = Enumerable.Repeat(false, JudgeSlots).ToList();

    /// <summary>
    /// Collects the entries of the leaderboard being sent, until it is complete.
    /// </summary>
    public List<LeaderboardDataForDisplay> TempLeaderboard { get; set; } = new();

    public List<LeaderboardDataForDisplay> Leaderboard { get; set; } = new();

    public int MaxLeaderboardSpots { get; set; }
}
