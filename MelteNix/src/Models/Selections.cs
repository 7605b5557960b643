using MelteNix.Common;
using MelteNix.Enums;

namespace MelteNix.Models;

/// <summary>
/// A DisplayLink input offered to a renderer, with the name it is shown under.
/// </summary>
internal record InputId(string Name, PoolIdentifier PoolId);

internal record AvailableSport(CurrentSport Sport, string DisplayName);

internal record AvailableScoreboardType(ScoreboardType ScoreboardType, string DisplayName);

/// <summary>
/// One address of one of this machine's network interfaces, as the network info shows it.
/// </summary>
internal record NetworkInterfaceInfo(string Name, string Type, string Address, string Subnet, string Category);
