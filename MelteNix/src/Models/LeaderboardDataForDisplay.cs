/*
 * Holds one leaderboard row as display text, built by the static factory, which copies each of the
 * six fields from a LeaderboardMessage.
 */
using MelteNix.Common;

namespace MelteNix.Models;

internal class LeaderboardDataForDisplay
{
    public string Rank { get; set; }
    public string LastName { get; set; }
    public string FirstName { get; set; }
    public string Age { get; set; }
    public string Team { get; set; }
    public string TimeOrScore { get; set; }

    /// <summary>
    /// Fields are copied as text with no parsing, so a frame rank such as -1 or 999 reaches the
    /// display unchanged.
    /// </summary>
    public static LeaderboardDataForDisplay CopyFromLeaderboardMessage(LeaderboardMessage msg) => new()
    {
        Rank = msg.Rank,
        LastName = msg.LastName,
        FirstName = msg.FirstName,
        Age = msg.Age,
        Team = msg.Team,
        TimeOrScore = msg.TimeOrScore
    };
}
