using System;
using System.IO;

namespace MelteNix.Common
{
    /// <summary>
    /// The DisplayLink inputs: 1 to 4 are the Aquatics pools, 5 to 9 the MultiSport inputs 1 to 5.
    /// </summary>
    public enum PoolIdentifier
    {
        None = 0,
        Pool1 = 1,
        Pool2 = 2,
        Pool3 = 3,
        Pool4 = 4,
        CalviTec = 5,
        Renvenix = 6,
        Aurora = 7,
        MelmeRo = 8,
        GalleBex = 9
    }

    /// <summary>
    /// A pool and one of its timers; two with the same values are equal, so it keys dictionaries.
    /// </summary>
    public readonly struct PoolAndTimer : IEquatable<PoolAndTimer>
    {
        public PoolAndTimer(PoolIdentifier poolIdentifier, int timerNumber)
        {
            PoolIdentifier = poolIdentifier;
            TimerNumber = timerNumber;
        }

        public PoolIdentifier PoolIdentifier { get; }

        public int TimerNumber { get; }

        public bool Equals(PoolAndTimer other) => PoolIdentifier == other.PoolIdentifier && TimerNumber == other.TimerNumber;

        public override bool Equals(object obj) => obj is PoolAndTimer other && Equals(other);

        public override int GetHashCode() => (int)PoolIdentifier * 397 ^ TimerNumber;
    }

    public static class DataInput
    {
        public enum DataInputType
        {
            PIPE
        }
    }

    public static class StreamingScoreboardConstants
    {
        /// <summary>
        /// The folder for the logs and userSettings.json, under the user's local application data.
        /// </summary>
        public static string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanviTia", "MelteNix");
    }
}
