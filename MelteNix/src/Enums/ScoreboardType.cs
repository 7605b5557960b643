/*
 * Lists the scoreboard layouts a user can choose, each labelled through DisplayString, and None is
 * excluded from display. Several labels differ from the member names; for example, Floating
 * appears as Basic Grid and InLanes as HD Lane Graphics.
 */
using ColoradoTime.CommonData.Attributes;

namespace MelteNix.Enums
{
    public enum ScoreboardType : int
    {
        [DisplayExclusion]
        None = 0,

        [DisplayString("Sidebar (4x9)")]
        Sidebar,

        [DisplayString("Basic Grid")]
        Floating,

        [DisplayString("HD Lane Graphics")]
        InLanes,

        [DisplayString("Leaderboard")]
        Leaderboard,

        [DisplayString("Awards and Results")]
        JudgesAwardsResult,

        [DisplayString("Time and Scores Bug")]
        TimeAndScoresBug,

        [DisplayString("Time and Scores (Bar)")]
        TimeAndScoresBar,
    }
}
