/*
 * Defines the protobuf-net contracts carried over the DisplayLink pipe: one MessageBase with nine
 * subtypes registered under ProtoInclude tags 100 to 108. Every message carries PoolId and
 * TimerNumber from the base, and the receiving store files it under that pair. The tests in this
 * document show the store dropping messages for lanes outside 1 to 12 and for unknown timers. Most
 * scoreboard values travel as strings, and the receiver parses only the ones it needs, such as
 * times, event and heat numbers and lengths.
 */
using ProtoBuf;

namespace MelteNix.Common
{
    /// <summary>
    /// The base of every message on the DisplayLink pipe. A plain MessageBase carries text in Data,
    /// such as "quit". Every subtype is listed here, so a length-prefixed read of MessageBase gives
    /// back the subtype that was written.
    /// </summary>
    [ProtoContract]
    [ProtoInclude(100, typeof(ActivatePoolMessage))]
    [ProtoInclude(101, typeof(ApiVersionNumberMessage))]
    [ProtoInclude(102, typeof(RunningTimeMessage))]
    [ProtoInclude(103, typeof(SwimmingDataMessage))]
    [ProtoInclude(104, typeof(LaneDataMessage))]
    [ProtoInclude(105, typeof(DivingDataMessage))]
    [ProtoInclude(106, typeof(LeaderboardMessage))]
    [ProtoInclude(107, typeof(WaterPoloTimesMessage))]
    [ProtoInclude(108, typeof(WaterPoloDataMessage))]
    public class MessageBase
    {
        [ProtoMember(1)] public string Data { get; set; }
        /// <summary>
        /// PoolId and TimerNumber together form the PoolAndTimer key. For example, Pool2 with timer
        /// 3 fills DataStore.InputData[new(Pool2, 3)].
        /// </summary>
        [ProtoMember(2)] public PoolIdentifier PoolId { get; set; }
        [ProtoMember(3)] public int TimerNumber { get; set; }
    }

    /// <summary>
    /// Subtype fields start again at number 1 without clashing with MessageBase's fields 1 to 3,
    /// because protobuf-net writes each subtype's fields inside the field of its ProtoInclude tag.
    /// </summary>
    [ProtoContract]
    public class ActivatePoolMessage : MessageBase
    {
        /// <summary>
        /// The client sends this message rather than receiving it. The tests read it on the server
        /// end of the pipe: true when a licensed renderer starts on a pool and timer, and false
        /// when it stops or is unlicensed.
        /// </summary>
        [ProtoMember(1)] public bool IsActive { get; set; }
    }

    [ProtoContract]
    public class ApiVersionNumberMessage : MessageBase
    {
        [ProtoMember(1)] public string VersionNumber { get; set; }
    }

    [ProtoContract]
    public class RunningTimeMessage : MessageBase
    {
        /// <summary>
        /// The store parses this as a clock reading and accepts "1.0", "1.25" and "0:02.125". Text
        /// that does not parse leaves the last parsed time as it was.
        /// </summary>
        [ProtoMember(1)] public string RunningTime { get; set; }
    }

    [ProtoContract]
    public class SwimmingDataMessage : MessageBase
    {
        [ProtoMember(1)] public string MeetTitle { get; set; }
        [ProtoMember(2)] public string EventTitle { get; set; }
        /// <summary>
        /// Event and heat arrive as text and are stored as numbers only when both parse, so a heat
        /// of "x" changes nothing.
        /// </summary>
        [ProtoMember(3)] public string EventNumber { get; set; }
        [ProtoMember(4)] public string HeatNumber { get; set; }
    }

    [ProtoContract]
    public class LaneDataMessage : MessageBase
    {
        /// <summary>
        /// Real lanes 1 to 12 go to store index lane - 1, so lane 4 lands in Lanes[3]. Lanes 0 and
        /// 13 are dropped.
        /// </summary>
        [ProtoMember(1)] public int RealLaneNumber { get; set; }
        [ProtoMember(2)] public string DisplayLaneNumber { get; set; }
        [ProtoMember(3)] public string Place { get; set; }
        /// <summary>
        /// A time of " . " is stored as an empty string.
        /// </summary>
        [ProtoMember(4)] public string Time { get; set; }
        [ProtoMember(5)] public string SplitTime { get; set; }
        [ProtoMember(6)] public string LastName { get; set; }
        [ProtoMember(7)] public string FirstName { get; set; }
        [ProtoMember(8)] public string Team { get; set; }
        [ProtoMember(9)] public bool IsFinishArmed { get; set; }
        [ProtoMember(10)] public bool IsShowingSplit { get; set; }
        /// <summary>
        /// The value is kept as text and also parsed, so "4" gives a LengthsCompletedNumber of 4.
        /// </summary>
        [ProtoMember(11)] public string LengthsCompleted { get; set; }
    }

    [ProtoContract]
    public class DivingDataMessage : MessageBase
    {
        /// <summary>
        /// Each message replaces the stored diver data, so a later message that omits
        /// CurrentDiverName leaves it null. JudgesAwards "8,7" with JudgesCastOut "False,True" fill
        /// eleven slots: 8, 7 and nine empty strings, and false, true and nine false.
        /// </summary>
        [ProtoMember(1)] public string TotalDivers { get; set; }
        [ProtoMember(2)] public string CurrentRound { get; set; }
        [ProtoMember(3)] public string TotalRounds { get; set; }
        [ProtoMember(4)] public string EventTitle { get; set; }
        [ProtoMember(5)] public string EventTitleShort { get; set; }
        [ProtoMember(6)] public string DiveNumber { get; set; }
        [ProtoMember(7)] public string DegreeOfDifficulty { get; set; }
        [ProtoMember(8)] public string CurrentDiverTotal { get; set; }
        [ProtoMember(9)] public string DiveDescription { get; set; }
        [ProtoMember(10)] public string DiveDescriptionShort { get; set; }
        [ProtoMember(11)] public string AwardToOvertakeLeader { get; set; }
        [ProtoMember(12)] public string PointsToOvertakeLeader { get; set; }
        [ProtoMember(13)] public string CurrentDiverScore { get; set; }
        [ProtoMember(14)] public bool IsScoreData { get; set; }
        [ProtoMember(15)] public bool IsPresentationData { get; set; }
        [ProtoMember(16)] public string CurrentDiverNumber { get; set; }
        [ProtoMember(17)] public string CurrentDiverTeam { get; set; }
        [ProtoMember(18)] public string CurrentDiverName { get; set; }
        [ProtoMember(19)] public string CurrentRank { get; set; }
        [ProtoMember(20)] public string PreviousRoundRank { get; set; }
        [ProtoMember(21)] public string PreviousRound { get; set; }
        /// <summary>Comma list of the judges' awards, slot 0 first.</summary>
        [ProtoMember(22)] public string JudgesAwards { get; set; }
        /// <summary>Comma list of "True" and "False", one a judge.</summary>
        [ProtoMember(23)] public string JudgesCastOut { get; set; }
    }

    [ProtoContract]
    public class LeaderboardMessage : MessageBase
    {
        /// <summary>
        /// Rank also frames a leaderboard. "-1" starts one, numeric ranks are gathered, and "999"
        /// publishes the gathered rows; a rank such as "first" is left out.
        /// </summary>
        [ProtoMember(1)] public string Rank { get; set; }
        [ProtoMember(2)] public string LastName { get; set; }
        [ProtoMember(3)] public string FirstName { get; set; }
        [ProtoMember(4)] public string Age { get; set; }
        [ProtoMember(5)] public string Team { get; set; }
        [ProtoMember(6)] public string TimeOrScore { get; set; }
    }

    [ProtoContract]
    public class WaterPoloTimesMessage : MessageBase
    {
        /// <summary>
        /// Water polo times and data are stored as the same strings, without parsing.
        /// </summary>
        [ProtoMember(1)] public string GameTime { get; set; }
        [ProtoMember(2)] public string ShotTime { get; set; }
        [ProtoMember(3)] public string TimeoutTime { get; set; }
        [ProtoMember(4)] public string TimeoutState { get; set; }
        [ProtoMember(5)] public string HomeExclusionTimeA { get; set; }
        [ProtoMember(6)] public string HomeExclusionTimeB { get; set; }
        [ProtoMember(7)] public string HomeExclusionTimeC { get; set; }
        [ProtoMember(8)] public string GuestExclusionTimeA { get; set; }
        [ProtoMember(9)] public string GuestExclusionTimeB { get; set; }
        [ProtoMember(10)] public string GuestExclusionTimeC { get; set; }
    }

    [ProtoContract]
    public class WaterPoloDataMessage : MessageBase
    {
        [ProtoMember(1)] public string Period { get; set; }
        [ProtoMember(2)] public string HomeScore { get; set; }
        [ProtoMember(3)] public string GuestScore { get; set; }
        [ProtoMember(4)] public string HomeExclusionPlayerA { get; set; }
        [ProtoMember(5)] public string HomeExclusionPlayerB { get; set; }
        [ProtoMember(6)] public string HomeExclusionPlayerC { get; set; }
        [ProtoMember(7)] public string GuestExclusionPlayerA { get; set; }
        [ProtoMember(8)] public string GuestExclusionPlayerB { get; set; }
        [ProtoMember(9)] public string GuestExclusionPlayerC { get; set; }
        [ProtoMember(10)] public string HomeFullTimeouts { get; set; }
        [ProtoMember(11)] public string GuestFullTimeouts { get; set; }
        [ProtoMember(12)] public string HomePartialTimeouts { get; set; }
        [ProtoMember(13)] public string GuestPartialTimeouts { get; set; }
        [ProtoMember(14)] public string HomeTeamName { get; set; }
        [ProtoMember(15)] public string GuestTeamName { get; set; }
    }
}
