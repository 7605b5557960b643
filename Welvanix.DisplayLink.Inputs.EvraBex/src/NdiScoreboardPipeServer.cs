/*
 * Serves scoreboard data from the DisplayLinkCore data store to one client over a named pipe, as
 * protobuf messages with Base128 length prefixes. StartPipeThread starts a read thread that opens
 * the pipe, waits for a client, sends an API version message and then reads client messages.
 * ActivatePoolMessage switches pool-and-timer pairs on or off in _activePools, and a "quit"
 * message ends the thread. Two timers poll the core for every active pair. One sends running times
 * and water polo clocks every 95 ms. The other sends event, lane, diving, leaderboard and water
 * polo data, re-arming itself 250 ms after each run. All sends go through SendViaPipe to whichever
 * pipe the read thread currently holds, and Dispose closes that pipe before disposing both timers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using Welvanix.DisplayLink.CentralCore;
using MelteNix.Common;
using ProtoBuf;

namespace Welvanix.DisplayLink.Inputs.EvraBex
{
    public class NdiScoreboardPipeServer : IDisposable
    {
        /// <summary>
        /// The pipe for the current connection. The read thread replaces it on every reconnect,
        /// while the timer threads read it through SendViaPipe and IsConnected, so it is null until
        /// the read thread first creates a pipe.
        /// </summary>
        private NamedPipeServerStream _pipeToServer;

        /// <summary>
        /// Passed by reference into PipeReadThread, which sets it to true once the client sends
        /// "quit"; after that the read thread stops and no new pipe is opened.
        /// </summary>
        private bool _needToExit = false;

        /// <summary>
        /// One entry per pool-and-timer pair. The value is true while the client wants data for
        /// that pair, and both timer callbacks send only for true entries.
        /// </summary>
        private readonly Dictionary<PoolAndTimer, bool> _activePools = new Dictionary<PoolAndTimer, bool>();

        /// <summary>
        /// Periodic timer for running times and water polo clocks. Unlike the lane-data timer it
        /// keeps its 95 ms period, so on the thread pool a slow run can overlap the next one.
        /// </summary>
        private Timer _runningTimeTimer;
        private Timer _laneDataTimer;

        /// <summary>
        /// Set only by Dispose. The read thread checks it before opening each new pipe.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// Must be called once after construction; nothing is polled or served before this runs.
        /// </summary>
        public void StartPipeThread()
        {
            _readThread = new Thread(() => { PipeReadThread(ref _needToExit); });

            _readThread.Start();

            // First fires 5 seconds after start, then every 95 ms.
            _runningTimeTimer = new Timer(OnRunningTimeTimerRefresh, null, new TimeSpan(0, 0, 0, 5, 0), new TimeSpan(0, 0, 0, 0, 95));
            // The infinite period makes this a one-shot timer. The callback re-arms it
            // when it finishes, so lane-data runs never overlap and the 250 ms gap counts from the
            // end of each run.
            _laneDataTimer = new Timer(OnLaneDataTimer, null, new TimeSpan(0, 0, 0, 0, 250), Timeout.InfiniteTimeSpan);

            // Adds four keys, timers 1 to 4, for each PoolIdentifier except None, all inactive.
            // The read thread only changes keys that already exist, so these keys set the pairs a
            // client can turn on.
            foreach (PoolIdentifier poolId in Enum.GetValues(typeof(PoolIdentifier)))
                if (poolId != PoolIdentifier.None)
                    for (int timerNumber = 1; timerNumber <= 4; timerNumber++)
                        _activePools.Add(new PoolAndTimer(poolId, timerNumber), false);
        }

        /// <summary>
        /// For each active pair, reads clock values from the core and sends them. The pool number
        /// and zero-based timer index passed to the core are derived from the key, and the data
        /// class depends on which range of PoolIdentifier the key falls in.
        /// </summary>
        private void OnRunningTimeTimerRefresh(object state)
        {
            try
            {
                // ToList copies the active pairs before any sends, so activations that arrive
                // during this run take effect on the next tick.
                foreach (var pool in _activePools.Where(x => x.Value == true && x.Key.PoolIdentifier >= PoolIdentifier.Pool1 && x.Key.PoolIdentifier <= PoolIdentifier.Pool4).ToList())
                {
                    // The enum's numeric value is used directly as the core's pool number.
                    int? poolNumber = (int)pool.Key.PoolIdentifier;
                    // Keys hold timers 1 to 4, but the core takes a zero-based index, so timer 1
                    // is read at index 0.
                    var timerNumber = pool.Key.TimerNumber - 1;

                    // The hidden sport value picks the message type. Any value other than
                    // "Swimming" or "WaterPolo" sends nothing for this pair on this tick.
                    var sport = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_SW_HIDDEN_SPORT", poolNumber, null, timerNumber);
                    if (sport == "Swimming")
                    {
                        var runningTime = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_SW_RUN", poolNumber, 0, timerNumber);
                        SendViaPipe(new RunningTimeMessage { PoolId = pool.Key.PoolIdentifier, TimerNumber = pool.Key.TimerNumber, RunningTime = runningTime });
                    }
                    else if (sport == "WaterPolo")
                    {
                        var timesMessage = new WaterPoloTimesMessage
                        {
                            PoolId = pool.Key.PoolIdentifier,
                            TimerNumber = pool.Key.TimerNumber,
                            GameTime = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_GT", poolNumber, null, timerNumber),
                            ShotTime = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_ST", poolNumber, null, timerNumber),
                            TimeoutTime = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_TOT", poolNumber, null, timerNumber),
                            HomeExclusionTimeA = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_BTA", poolNumber, null, timerNumber),
                            HomeExclusionTimeB = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_BTB", poolNumber, null, timerNumber),
                            HomeExclusionTimeC = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_BTC", poolNumber, null, timerNumber),
                            GuestExclusionTimeA = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_WTA", poolNumber, null, timerNumber),
                            GuestExclusionTimeB = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_WTB", poolNumber, null, timerNumber),
                            GuestExclusionTimeC = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_WTC", poolNumber, null, timerNumber),
                        };
                        SendViaPipe(timesMessage);
                    }
                }

                // These identifiers read the MultiSport data class, and they always send water
                // polo times without checking a sport value. The range check depends on CalviTec
                // through GalleBex being declared in order.
                foreach (var pool in _activePools.Where(x => x.Value == true && x.Key.PoolIdentifier >= PoolIdentifier.CalviTec && x.Key.PoolIdentifier <= PoolIdentifier.GalleBex).ToList())
                {
                    // Numbers the pools from 1 by their offset from CalviTec: CalviTec gives 1,
                    // and the next identifier gives 2.
                    int? poolNumber = pool.Key.PoolIdentifier - PoolIdentifier.CalviTec + 1;
                    var timerNumber = pool.Key.TimerNumber - 1;

                    WaterPoloTimesMessage timesMessage = new WaterPoloTimesMessage
                    {
                        PoolId = pool.Key.PoolIdentifier,
                        TimerNumber = pool.Key.TimerNumber,
                        GameTime = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_GameTime", poolNumber, null, timerNumber),
                        ShotTime = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_ShotTime", poolNumber, null, timerNumber),
                        TimeoutTime = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_TimeOutTime", poolNumber, null, timerNumber),
                        HomeExclusionTimeA = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_HomeExclATime", poolNumber, null, timerNumber),
                        HomeExclusionTimeB = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_HomeExclBTime", poolNumber, null, timerNumber),
                        HomeExclusionTimeC = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_HomeExclCTime", poolNumber, null, timerNumber),
                        GuestExclusionTimeA = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_GuestExclATime", poolNumber, null, timerNumber),
                        GuestExclusionTimeB = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_GuestExclBTime", poolNumber, null, timerNumber),
                        GuestExclusionTimeC = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_GuestExclCTime", poolNumber, null, timerNumber),
                    };

                    // A non-blank home timeout time wins over a guest one. If both are blank,
                    // TimeoutState is left unset.
                    if (!string.IsNullOrWhiteSpace(_core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_HomeTimeoutTime", poolNumber, null, timerNumber)))
                        timesMessage.TimeoutState = "Home";
                    else if (!string.IsNullOrWhiteSpace(_core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_GuestTimeoutTime", poolNumber, null, timerNumber)))
                        timesMessage.TimeoutState = "Guest";

                    SendViaPipe(timesMessage);
                }
            }
            catch (InvalidOperationException ex)
            {
                // Logs and abandons the remaining pairs for this tick. The timer fires again 95 ms
                // later and retries every pair.
                Console.WriteLine(ex);
            }
        }
        
        /// <summary>
        /// Only fetches the core instance; StartPipeThread starts the thread and timers.
        /// </summary>
        public NdiScoreboardPipeServer()
        {
            _core = DisplayLinkCore.GetDisplayLinkCore();
        }

        /// <summary>
        /// Writes one message as a Base128 length prefix followed by the protobuf body. Every
        /// exception is swallowed, so a failed or disconnected send just drops that message, and
        /// callers on the timer threads carry on.
        /// </summary>
        private void SendViaPipe(MessageBase message)
        {
            try
            {
                // This lock keeps the two timer threads and the read thread from interleaving the
                // bytes of different messages on the pipe. The read thread replaces the pipe
                // object on every reconnect, so the field is read once and the pipe that is locked
                // is the one written to. Before the first pipe exists, locking null throws
                // ArgumentNullException, which the catch-all below swallows, so such sends are
                // dropped.
                var pipe = _pipeToServer;
                lock (pipe)
                {
                    if (pipe?.IsConnected == true) //don't send the message if we aren't connected
                        Serializer.SerializeWithLengthPrefix(pipe, message, PrefixStyle.Base128);
                }
            }
            catch (ObjectDisposedException)
            {

            }
            catch (InvalidOperationException)
            {

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// One lane-data run: disarms the timer, sends full data for every active pair, then
        /// re-arms it. The order keeps runs from overlapping.
        /// </summary>
        private void OnLaneDataTimer(object state)
        {
            try
            {
                // Stop the timer temporarily
                _laneDataTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
                //if the timer is null or disposed, we can just leave, ObjectDisposed catch is most common case in here since we reset the timer when we close the app
                return;
            }

            // Same pool-number and timer-index derivation as the running-time callback, but this
            // pass sends the slower-changing event, lane, diving, leaderboard and score data.
            try
            {
                foreach (var pool in _activePools.Where(x => x.Value == true && x.Key.PoolIdentifier >= PoolIdentifier.Pool1 && x.Key.PoolIdentifier <= PoolIdentifier.Pool4).ToList())
                {
                    int? poolNumber = (int)pool.Key.PoolIdentifier;
                    int timerNumber = pool.Key.TimerNumber - 1;

                    var sport = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_SW_HIDDEN_SPORT", poolNumber, null, timerNumber);
                    // Sport values other than Swimming, Diving and WaterPolo send nothing for this
                    // pair.
                    if (sport == "Swimming")
                    {
                        var swimmingMessage = new SwimmingDataMessage
                        {
                            PoolId = pool.Key.PoolIdentifier,
                            TimerNumber = pool.Key.TimerNumber,
                            MeetTitle = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "MM_SW_MT", poolNumber, null, timerNumber),
                            EventTitle = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "MM_SW_ET", poolNumber, null, timerNumber),
                            EventNumber = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_SW_EV", poolNumber, null, timerNumber),
                            HeatNumber = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_SW_HT", poolNumber, null, timerNumber),
                        };

                        // The event header goes out before the twelve lane messages for the same
                        // pair.
                        SendViaPipe(swimmingMessage);

                        // Always sends twelve lane messages, whether or not a lane has data.
                        // RealLaneNumber carries the loop value, and the core index comes from
                        // laneIndex.
                        for (int laneNumber = 1; laneNumber <= 12; laneNumber++)
                        {
                            // Lanes 1 to 10 use their own number as the core index, and lanes 11
                            // and 12 are shifted by 12. Lane 10 reads index 10, and lane 11 reads
                            // index 23.
                            int laneIndex = laneNumber <= 10 ? laneNumber : laneNumber + 12;
                            var laneMessage = new LaneDataMessage
                            {
                                PoolId = pool.Key.PoolIdentifier,
                                TimerNumber = pool.Key.TimerNumber,
                                RealLaneNumber = laneNumber,
                                DisplayLaneNumber = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_SW_LN", poolNumber, laneIndex, timerNumber),
                                Place = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_SW_PL", poolNumber, laneIndex, timerNumber),
                                Time = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_SW_HIDDEN_TM", poolNumber, laneIndex, timerNumber),
                                SplitTime = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_SW_SPL", poolNumber, laneIndex, timerNumber),
                                LastName = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "MM_SW_HIDDEN_LNM", poolNumber, laneIndex, timerNumber),
                                FirstName = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "MM_SW_HIDDEN_FNM", poolNumber, laneIndex, timerNumber),
                                Team = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "MM_SW_AF", poolNumber, laneIndex, timerNumber),
                                IsFinishArmed = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_SW_HIDDEN_FARM", poolNumber, laneIndex, timerNumber) == "A",
                                IsShowingSplit = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_SW_HIDDEN_UNIV", poolNumber, laneIndex, timerNumber) == "N",
                                LengthsCompleted = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_SW_LANE_LENGTHS", poolNumber, laneIndex, timerNumber)
                            };

                            SendViaPipe(laneMessage);
                        }
                    }
                    else if (sport == "Diving")
                    {
                        var divingMessage = new DivingDataMessage();

                        divingMessage.PoolId = pool.Key.PoolIdentifier;
                        divingMessage.TimerNumber = pool.Key.TimerNumber;
                        divingMessage.TotalDivers = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_TDIV", poolNumber, null, timerNumber);
                        divingMessage.CurrentRound = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_RND", poolNumber, null, timerNumber);
                        divingMessage.TotalRounds = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_TRND", poolNumber, null, timerNumber);
                        divingMessage.EventTitle = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "MM_DV_ET", poolNumber, null, timerNumber);
                        divingMessage.EventTitleShort = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "MM_DV_ETS", poolNumber, null, timerNumber);

                        divingMessage.DiveNumber = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_DNP", poolNumber, null, timerNumber);
                        divingMessage.DegreeOfDifficulty = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_DD", poolNumber, null, timerNumber);
                        divingMessage.CurrentDiverTotal = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_CDT", poolNumber, null, timerNumber);
                        divingMessage.DiveDescription = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_DL", poolNumber, null, timerNumber);
                        divingMessage.DiveDescriptionShort = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_DS", poolNumber, null, timerNumber);
                        divingMessage.AwardToOvertakeLeader = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_OS", poolNumber, null, timerNumber);
                        divingMessage.PointsToOvertakeLeader = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_OP", poolNumber, null, timerNumber);
                        divingMessage.CurrentDiverScore = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_AWD", poolNumber, null, timerNumber);

                        // These flags are true only for the exact string "True". Any other casing
                        // or value gives false.
                        divingMessage.IsScoreData = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_HIDDEN_SHOW_SCORES", poolNumber, null, timerNumber) == "True";
                        divingMessage.IsPresentationData = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_HIDDEN_SHOW_PRES", poolNumber, null, timerNumber) == "True";

                        divingMessage.CurrentDiverNumber = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_CDN", poolNumber, null, timerNumber);
                        divingMessage.CurrentDiverTeam = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "MM_DV_AF", poolNumber, null, timerNumber);
                        divingMessage.CurrentDiverName = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "MM_DV_NM", poolNumber, null, timerNumber);
                        divingMessage.CurrentRank = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_HIDDEN_CRNK", poolNumber, null, timerNumber);
                        divingMessage.PreviousRoundRank = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_HIDDEN_LRNK", poolNumber, null, timerNumber);
                        divingMessage.PreviousRound = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_HIDDEN_PRND", poolNumber, null, timerNumber);


                        StringBuilder judgesAwards = new StringBuilder();
                        StringBuilder castOuts = new StringBuilder();

                        // Always collects eleven judges. Judges 1 to 9 use their own number as the
                        // core index, and judges 10 and 11 are shifted by 17 to indices 27 and 28.
                        for (int judgeNumber = 1; judgeNumber <= 11; judgeNumber++)
                        {
                            int judgeIndex = judgeNumber < 10 ? judgeNumber : judgeNumber + 17;

                            judgesAwards.AppendFormat("{0},", _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_JA", poolNumber, judgeIndex, timerNumber));
                            // Each cast-out entry is "True" when the core value equals "none" in
                            // any case, otherwise "False", formatted with the invariant culture so
                            // the text is the same on every locale.
                            castOuts.AppendFormat("{0},", string.Equals(_core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DV_CAST", poolNumber, judgeIndex, timerNumber), "none", StringComparison.OrdinalIgnoreCase).ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }

                        // TrimEnd removes every trailing comma, not just the last one. Empty
                        // awards at the end of the list therefore disappear instead of leaving
                        // empty fields: "8.5,7,,," becomes "8.5,7".
                        divingMessage.JudgesAwards = judgesAwards.ToString().TrimEnd(',');
                        divingMessage.JudgesCastOut = castOuts.ToString().TrimEnd(',');

                        SendViaPipe(divingMessage);

                        // If the count is missing or not an integer, no leaderboard messages are
                        // sent for this pair on this run.
                        if (int.TryParse(_core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DR_HIDDEN_LBC", poolNumber, null, timerNumber), out var leaderboardCount))
                        {
                            // Caps the rows at 100 per run. A zero or negative count still sends
                            // both bracketing markers with no rows between them.
                            leaderboardCount = Math.Min(leaderboardCount, 100);

                            // A message with Rank "-1" is sent before the rows, and one with Rank
                            // "999" after them, so the leaderboard rows always arrive between
                            // these two markers.
                            SendViaPipe(new LeaderboardMessage { Rank = "-1", PoolId = pool.Key.PoolIdentifier, TimerNumber = pool.Key.TimerNumber });

                            // Rows are read by 1-based row number from the core.
                            for (int rowNumber = 1; rowNumber <= leaderboardCount; rowNumber++)
                            {
                                var leaderboardMessage = new LeaderboardMessage
                                {
                                    PoolId = pool.Key.PoolIdentifier,
                                    TimerNumber = pool.Key.TimerNumber,
                                    Rank = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DR_HIDDEN_R", poolNumber, rowNumber, timerNumber),
                                    LastName = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DR_HIDDEN_LN", poolNumber, rowNumber, timerNumber),
                                    FirstName = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DR_HIDDEN_FN", poolNumber, rowNumber, timerNumber),
                                    Age = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DR_HIDDEN_C", poolNumber, rowNumber, timerNumber),
                                    Team = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DR_HIDDEN_TM", poolNumber, rowNumber, timerNumber),
                                    TimeOrScore = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_DR_HIDDEN_SC", poolNumber, rowNumber, timerNumber)
                                };
                                SendViaPipe(leaderboardMessage);
                            }

                            SendViaPipe(new LeaderboardMessage { Rank = "999", PoolId = pool.Key.PoolIdentifier, TimerNumber = pool.Key.TimerNumber });
                        }
                    }
                    else if (sport == "WaterPolo")
                    {
                        var poloMessage = new WaterPoloDataMessage
                        {
                            PoolId = pool.Key.PoolIdentifier,
                            TimerNumber = pool.Key.TimerNumber,

                            HomeScore = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_SB", poolNumber, null, timerNumber),
                            GuestScore = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_SW", poolNumber, null, timerNumber),

                            HomeExclusionPlayerA = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_BPA", poolNumber, null, timerNumber),
                            HomeExclusionPlayerB = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_BPB", poolNumber, null, timerNumber),
                            HomeExclusionPlayerC = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_BPC", poolNumber, null, timerNumber),

                            GuestExclusionPlayerA = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_WPA", poolNumber, null, timerNumber),
                            GuestExclusionPlayerB = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_WPB", poolNumber, null, timerNumber),
                            GuestExclusionPlayerC = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_WPC", poolNumber, null, timerNumber),

                            HomeFullTimeouts = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_TOB", poolNumber, null, timerNumber),
                            GuestFullTimeouts = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "SCBD_WP_TOW", poolNumber, null, timerNumber),

                            HomeTeamName = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "MM_WP_BAF", poolNumber, null, timerNumber),
                            GuestTeamName = _core.GetDataItemFromClass("WELVANIX Aquatic Sports", "MM_WP_WAF", poolNumber, null, timerNumber),
                        };

                        SendViaPipe(poloMessage);
                    }
                }

                // Identifiers in the MultiSport range always get water polo data. This message
                // also fills Period and the partial timeouts, which the Aquatic Sports branch
                // leaves unset.
                foreach (var pool in _activePools.Where(x => x.Value == true && x.Key.PoolIdentifier >= PoolIdentifier.CalviTec && x.Key.PoolIdentifier <= PoolIdentifier.GalleBex).ToList())
                {
                    // CalviTec is pool 1, and each later identifier in the range adds one.
                    int? poolNumber = pool.Key.PoolIdentifier - PoolIdentifier.CalviTec + 1;
                    var timerNumber = pool.Key.TimerNumber - 1;

                    var poloMessage = new WaterPoloDataMessage
                    {
                        PoolId = pool.Key.PoolIdentifier,
                        TimerNumber = pool.Key.TimerNumber,
                        Period = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_Period", poolNumber, null, timerNumber),

                        HomeScore = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_HomeScore", poolNumber, null, timerNumber),
                        GuestScore = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_GuestScore", poolNumber, null, timerNumber),

                        HomeExclusionPlayerA = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_HomeExclAPlayer", poolNumber, null, timerNumber),
                        HomeExclusionPlayerB = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_HomeExclBPlayer", poolNumber, null, timerNumber),
                        HomeExclusionPlayerC = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_HomeExclCPlayer", poolNumber, null, timerNumber),

                        GuestExclusionPlayerA = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_GuestExclAPlayer", poolNumber, null, timerNumber),
                        GuestExclusionPlayerB = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_GuestExclBPlayer", poolNumber, null, timerNumber),
                        GuestExclusionPlayerC = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_GuestExclCPlayer", poolNumber, null, timerNumber),

                        HomeFullTimeouts = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_HomeTOL", poolNumber, null, timerNumber),
                        GuestFullTimeouts = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_GuestTOL", poolNumber, null, timerNumber),
                        HomePartialTimeouts = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_HomePTOL", poolNumber, null, timerNumber),
                        GuestPartialTimeouts = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSD_WP_GuestPTOL", poolNumber, null, timerNumber),

                        HomeTeamName = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSG_WP_HomeTeamName", poolNumber, null, timerNumber),
                        GuestTeamName = _core.GetDataItemFromClass("WELVANIX MultiSport", "MSG_WP_GuestTeamName", poolNumber, null, timerNumber),
                    };

                    SendViaPipe(poloMessage);
                }
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is handled here. After it the run stops for all
                // remaining pairs, and the timer is still re-armed below.
                Console.WriteLine(ex);
            }

            try
            {
                // Re-arms as a one-shot 250 ms after this run finished, not after it started.
                _laneDataTimer.Change(new TimeSpan(0, 0, 0, 0, 250), Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
                //app is most likely closing, just drop out
            }
        }

        /// <summary>
        /// Runs on the dedicated read thread. Each pass of the outer loop serves one client from
        /// pipe creation to disconnect, and the loop keeps accepting new clients until Dispose sets
        /// _closing, the pipe is disposed, or a quit arrives.
        /// </summary>
        private void PipeReadThread(ref bool shouldExit)
        {
            while (!_closing)
            {
                try
                {
                    // Only one server instance with this name may exist. The asynchronous option
                    // allows other threads to write through SendViaPipe while this thread blocks
                    // in a read.
                    _pipeToServer = new NamedPipeServerStream("LanviTia.StreamingScoreboard.DLPipe", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                }
                catch (IOException)
                {
                    // Creation throws IOException while another instance with this name still
                    // exists, so this waits 500 ms and tries again.
                    Thread.Sleep(500);
                    continue;
                }

                try
                {
                    // Blocks until a client connects. If Dispose closes the pipe meanwhile, this
                    // throws and the catch below ends the thread.
                    _pipeToServer.WaitForConnection();
                }
                catch 
                {
                    // Any failure here ends the thread with no retry.
                    break;
                }

                // The first message on each new connection is the API version, sent before any
                // client message is read. The timers may also be sending on the same pipe, and the
                // lock in SendViaPipe keeps their frames from interleaving.
                SendViaPipe(new ApiVersionNumberMessage() {VersionNumber = "7" });

                while (true)
                {
                    MessageBase message;
                    try
                    {
                        // This blocks until a full frame arrives. A null result means the client
                        // closed the pipe, and a ProtoException means an unreadable frame. These
                        // drop only this connection, and the outer loop then opens a fresh pipe.
                        message = Serializer.DeserializeWithLengthPrefix<MessageBase>(_pipeToServer, PrefixStyle.Base128);
                    }
                    catch (ObjectDisposedException)
                    {
                        //if the server is disposed, we can just kill the thread
                        return;
                    }
                    catch (ProtoException)
                    {
                        break;
                    }
                    // Where pipes are sockets (Linux), a client that leaves with data still unread
                    // resets the connection, and the read fails with an IOException instead.
                    catch (IOException)
                    {
                        break;
                    }

                    // A null message is the end of the stream, when the client closed its end, so
                    // this connection is dropped and a new pipe is opened.
                    if (message == null)
                    {
                        break;
                    }

                    // Only a quit message returns true here. Writing through the ref parameter
                    // also sets _needToExit.
                    shouldExit = ProcessMessage(message);
                    if (shouldExit)
                        break;
                }

                // A quit ends the connection loop and sets the flag. When it is set, the pipe is
                // left open for Dispose to close.
                if (shouldExit)
                {
                    break;
                }

                // Frees this connection's pipe before the outer loop creates the next one, because
                // the one-instance limit would make the new creation fail.
                _pipeToServer.Close();
                _pipeToServer.Dispose();
                
            }
        }

        /// <summary>
        /// False before the first pipe exists and after the client disconnects.
        /// </summary>
        internal bool IsConnected => _pipeToServer?.IsConnected ?? false;

        /// <summary>
        /// Handles one client message and returns true only for a quit request.
        /// </summary>
        private bool ProcessMessage(MessageBase message)
        {
            if (message is ActivatePoolMessage activatePoolMessage)
            {
                var poolTimer = new PoolAndTimer(activatePoolMessage.PoolId, activatePoolMessage.TimerNumber);

                // Pairs with no key are ignored, such as PoolIdentifier.None or a timer number
                // outside 1 to 4.
                if(_activePools.ContainsKey(poolTimer))
                    _activePools[poolTimer] = activatePoolMessage.IsActive;

            }
            else
            {
                // Any message other than an activation is treated as text: "quit" in any case ends
                // the connection, and anything else, null shown as empty, is written to the
                // console.
                if (string.Equals(message.Data, "quit", StringComparison.InvariantCultureIgnoreCase))
                    return true;
                else
                    Console.WriteLine(message.Data ?? "");
            }

            return false;
        }

        /// <summary>
        /// Set once in the constructor and used by both timer callbacks for every data read.
        /// </summary>
        private DisplayLinkCore _core;

        /// <summary>
        /// Started by StartPipeThread. Dispose does not wait for it; closing the pipe makes it
        /// leave its blocking call and exit.
        /// </summary>
        private Thread _readThread;
        
        /// <summary>
        /// The order matters. _closing is set before the pipe is closed, so the read thread does
        /// not open a new pipe after its blocking call fails. The lane-data timer is disposed last,
        /// and its callback treats ObjectDisposedException on Change as the signal to stop.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _closing = true;
                
                _pipeToServer?.Close();
                _pipeToServer?.Dispose();

                _runningTimeTimer?.Dispose();

                Thread.Sleep(300); //please let any other currently running thing be done with any core calls (dig data items or process diverse items)...
                _laneDataTimer?.Dispose(); //...before we shut the timers down
            }
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }
    }
}
