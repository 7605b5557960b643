/*
 * Holds the latest water polo scoreboard state for one pool and timer pair, and AquaticsInputData
 * keeps one instance next to the swimming and diving data. Every value is kept as a string, so
 * scores, clocks, periods and timeout counts are neither parsed nor range-checked here.
 */
namespace MelteNix.Models;

internal class PoloData
{
    public string GameTime { get; set; }
    public string ShotTime { get; set; }
    public string TimeoutTime { get; set; }
    public string TimeoutState { get; set; }
    public string Period { get; set; }
    public string HomeScore { get; set; }
    public string GuestScore { get; set; }
    /// <summary>
    /// Each team has three exclusion slots, A to C, and each slot's time pairs with the player
    /// property of the same letter below.
    /// </summary>
    public string HomeExclusionTimeA { get; set; }
    public string HomeExclusionTimeB { get; set; }
    public string HomeExclusionTimeC { get; set; }
    public string GuestExclusionTimeA { get; set; }
    public string GuestExclusionTimeB { get; set; }
    public string GuestExclusionTimeC { get; set; }
    public string HomeExclusionPlayerA { get; set; }
    public string HomeExclusionPlayerB { get; set; }
    public string HomeExclusionPlayerC { get; set; }
    public string GuestExclusionPlayerA { get; set; }
    public string GuestExclusionPlayerB { get; set; }
    public string GuestExclusionPlayerC { get; set; }
    /// <summary>
    /// Full and partial timeouts are counted separately for each team, again as text.
    /// </summary>
    public string HomeFullTimeouts { get; set; }
    public string GuestFullTimeouts { get; set; }
    public string HomePartialTimeouts { get; set; }
    public string GuestPartialTimeouts { get; set; }
    public string HomeTeamName { get; set; }
    public string GuestTeamName { get; set; }
}
