/*
 * Tests of NdiScoreboardPipeServer through a PipeClient on one connection. Each test stores items
 * with the static PipeClient.SetItem, passing item name, pool, row and a timer index, plus a class
 * name for the MultiSport items. It then starts the server, connects and activates pool and timer
 * pairs. In every test the timer index is one below the timer number that is activated, for
 * example index 1 for Pool2 timer 2. The tests then read messages, usually with ReadUntil, which
 * skips anything that is not of the asked type for the asked pair.
 */
using System;
using System.Linq;
using System.Threading;
using MelteNix.Common;
using Welvanix.DisplayLink.Inputs.EvraBex;
using Xunit;

namespace DisplayLink.Tests
{
    public class NdiScoreboardPipeServerTests
    {
        /// <summary>
        /// Returns the server already started, so each test's using block both runs it and disposes
        /// it.
        /// </summary>
        private static NdiScoreboardPipeServer StartServer()
        {
            var server = new NdiScoreboardPipeServer();
            server.StartPipeThread();
            return server;
        }

        [Fact]
        public void ServesTheSwimmingHeaderAndTwelveLanesOfAnActivePool()
        {
            // Items are set before the server starts, so the first messages for the pair already
            // reflect them.
            PipeClient.SetItem("SCBD_SW_HIDDEN_SPORT", 1, null, 0, "Swimming");
            PipeClient.SetItem("MM_SW_MT", 1, null, 0, "Spring Open");
            PipeClient.SetItem("SCBD_SW_EV", 1, null, 0, "12");
            PipeClient.SetItem("SCBD_SW_LN", 1, 3, 0, "3");
            PipeClient.SetItem("MM_SW_HIDDEN_LNM", 1, 3, 0, "Smith");
            PipeClient.SetItem("SCBD_SW_HIDDEN_FARM", 1, 3, 0, "A");
            PipeClient.SetItem("SCBD_SW_HIDDEN_UNIV", 1, 3, 0, "N");
            // Rows 11, 23 and 24 are all set so the asserts can pin which rows feed lanes 11 and
            // 12: display numbers 11 and 12 are expected from rows 23 and 24, and the row 11 text
            // appears nowhere.
            PipeClient.SetItem("SCBD_SW_LN", 1, 11, 0, "row 11");
            PipeClient.SetItem("SCBD_SW_LN", 1, 23, 0, "11");
            PipeClient.SetItem("SCBD_SW_LN", 1, 24, 0, "12");

            using (StartServer())
            using (var client = new PipeClient())
            {
                // Every connection opens with the version message, expected to be 7.
                Assert.Equal("7", Assert.IsType<ApiVersionNumberMessage>(client.Read()).VersionNumber);
                client.Activate(PoolIdentifier.Pool1, 1);

                var header = client.ReadUntil<SwimmingDataMessage>(PoolIdentifier.Pool1, 1);
                Assert.Equal("Spring Open", header.MeetTitle);
                Assert.Equal("12", header.EventNumber);
                // An item that was never set is served as an empty string, not null.
                Assert.Equal("", header.HeatNumber);
                // Exactly twelve LaneDataMessages are expected straight after the header, in lane
                // order 1 to 12.
                var lanes = Enumerable.Range(1, 12).Select(_ => Assert.IsType<LaneDataMessage>(client.Read())).ToList();
                Assert.Equal(Enumerable.Range(1, 12), lanes.Select(l => l.RealLaneNumber));
                Assert.Equal("Smith", lanes[2].LastName);
                // The values set for row 3 are expected to turn on both flags, while lane 4, with
                // nothing set, has them off and an empty time.
                Assert.True(lanes[2].IsFinishArmed);
                Assert.True(lanes[2].IsShowingSplit);
                Assert.False(lanes[3].IsFinishArmed);
                Assert.Equal("", lanes[3].Time);
                Assert.Equal("11", lanes[10].DisplayLaneNumber);
                Assert.Equal("12", lanes[11].DisplayLaneNumber);
            }
        }

        [Fact]
        public void FastTickSendsRunningTimesByPoolKind()
        {
            PipeClient.SetItem("SCBD_SW_HIDDEN_SPORT", 2, null, 1, "Swimming");
            PipeClient.SetItem("SCBD_SW_RUN", 2, 0, 1, "1:02.3");
            PipeClient.SetItem("SCBD_SW_HIDDEN_SPORT", 3, null, 0, "WaterPolo");
            PipeClient.SetItem("SCBD_WP_GT", 3, null, 0, "7:12");
            PipeClient.SetItem("SCBD_WP_WTB", 3, null, 0, "0:14");
            // MultiSport 3 and 4 are pool identifiers 7 and 8.
            PipeClient.SetItem("MSD_WP_GameTime", 3, null, 0, "5:00", "WELVANIX MultiSport");
            PipeClient.SetItem("MSD_WP_HomeTimeoutTime", 3, null, 0, "0:30", "WELVANIX MultiSport");
            PipeClient.SetItem("MSD_WP_GuestTimeoutTime", 3, null, 0, "0:20", "WELVANIX MultiSport");
            PipeClient.SetItem("MSD_WP_GuestTimeoutTime", 4, null, 0, "0:10", "WELVANIX MultiSport");

            using (StartServer())
            using (var client = new PipeClient())
            {
                client.Activate(PoolIdentifier.Pool2, 2);
                client.Activate(PoolIdentifier.Pool3, 1);
                client.Activate(PoolIdentifier.Aurora, 1);
                client.Activate(PoolIdentifier.MelmeRo, 1);
                client.Activate(PoolIdentifier.GalleBex, 1);

                Assert.Equal("1:02.3", client.ReadUntil<RunningTimeMessage>(PoolIdentifier.Pool2, 2).RunningTime);
                var polo = client.ReadUntil<WaterPoloTimesMessage>(PoolIdentifier.Pool3, 1);
                Assert.Equal("7:12", polo.GameTime);
                Assert.Equal("0:14", polo.GuestExclusionTimeB);
                Assert.Null(polo.TimeoutState);
                // Aurora is served the 5:00 game time set for MultiSport 3, where both a home and
                // a guest timeout time are set, and it reports Home.
                var multiSport = client.ReadUntil<WaterPoloTimesMessage>(PoolIdentifier.Aurora, 1);
                Assert.Equal("5:00", multiSport.GameTime);
                Assert.Equal("Home", multiSport.TimeoutState);
                // MelmeRo, whose MultiSport pool has only a guest timeout time, reports Guest.
                Assert.Equal("Guest", client.ReadUntil<WaterPoloTimesMessage>(PoolIdentifier.MelmeRo, 1).TimeoutState);
                Assert.Null(client.ReadUntil<WaterPoloTimesMessage>(PoolIdentifier.GalleBex, 1).TimeoutState);
            }
        }

        [Fact]
        public void DivingSendsElevenJudgesAndTheFramedLeaderboard()
        {
            PipeClient.SetItem("SCBD_SW_HIDDEN_SPORT", 4, null, 2, "Diving");
            // The asserts expect "True" to set IsScoreData but lowercase "true" to leave
            // IsPresentationData false, while the cast-out values below match in either case.
            PipeClient.SetItem("SCBD_DV_HIDDEN_SHOW_SCORES", 4, null, 2, "True");
            PipeClient.SetItem("SCBD_DV_HIDDEN_SHOW_PRES", 4, null, 2, "true");
            PipeClient.SetItem("SCBD_DV_JA", 4, 1, 2, "8");
            PipeClient.SetItem("SCBD_DV_JA", 4, 2, 2, "7");
            PipeClient.SetItem("SCBD_DV_JA", 4, 10, 2, "row 10");
            PipeClient.SetItem("SCBD_DV_JA", 4, 27, 2, "9");
            PipeClient.SetItem("SCBD_DV_CAST", 4, 1, 2, "None");
            PipeClient.SetItem("SCBD_DV_CAST", 4, 28, 2, "NONE");
            PipeClient.SetItem("SCBD_DR_HIDDEN_LBC", 4, null, 2, "150");
            PipeClient.SetItem("SCBD_DR_HIDDEN_R", 4, 1, 2, "1");
            PipeClient.SetItem("SCBD_DR_HIDDEN_LN", 4, 1, 2, "Diaz");
            PipeClient.SetItem("SCBD_DR_HIDDEN_R", 4, 100, 2, "100");
            PipeClient.SetItem("SCBD_SW_HIDDEN_SPORT", 4, null, 3, "Diving");
            PipeClient.SetItem("SCBD_DR_HIDDEN_LBC", 4, null, 3, "n/a");

            using (StartServer())
            using (var client = new PipeClient())
            {
                client.Activate(PoolIdentifier.Pool4, 3);
                client.Activate(PoolIdentifier.Pool4, 4);

                var diving = client.ReadUntil<DivingDataMessage>(PoolIdentifier.Pool4, 3);
                Assert.True(diving.IsScoreData);
                Assert.False(diving.IsPresentationData);
                // Values from rows 1, 2 and 27 are expected at the start and end of the list, and
                // the row 10 text does not appear in it.
                Assert.Equal("8,7,,,,,,,,9", diving.JudgesAwards);
                // Cast-out rows 1 and 28, set to None and NONE, give True at the first and last
                // places, and every other judge is False.
                Assert.Equal("True,False,False,False,False,False,False,False,False,False,True", diving.JudgesCastOut);

                // The leaderboard is framed by a row ranked -1 and a row ranked 999. With a count
                // of 150, exactly 100 rows are expected between the frames.
                Assert.Equal("-1", Assert.IsType<LeaderboardMessage>(client.Read()).Rank);
                var rows = Enumerable.Range(1, 100).Select(_ => Assert.IsType<LeaderboardMessage>(client.Read())).ToList();
                Assert.Equal("Diaz", rows[0].LastName);
                Assert.Equal("100", rows[99].Rank);
                Assert.Equal("999", Assert.IsType<LeaderboardMessage>(client.Read()).Rank);

                // A count that is not a number sends no leaderboard at all, not even the frames.
                var later = Enumerable.Range(0, 400).Select(_ => client.Read()).Where(m => m.TimerNumber == 4).ToList();
                Assert.Contains(later, m => m is DivingDataMessage);
                Assert.DoesNotContain(later, m => m is LeaderboardMessage);
            }
        }

        [Fact]
        public void WaterPoloDataComesFromTheAquaticsOrTheMultiSportClass()
        {
            // The aquatics and MultiSport items use the same pool and timer arguments, 1 and 3.
            // The class name alone decides whether Pool1 or CalviTec is served them.
            PipeClient.SetItem("SCBD_SW_HIDDEN_SPORT", 1, null, 3, "WaterPolo");
            PipeClient.SetItem("SCBD_WP_SB", 1, null, 3, "4");
            PipeClient.SetItem("MM_WP_WAF", 1, null, 3, "Guests");
            PipeClient.SetItem("MSD_WP_Period", 1, null, 3, "2", "WELVANIX MultiSport");
            PipeClient.SetItem("MSD_WP_GuestPTOL", 1, null, 3, "1", "WELVANIX MultiSport");

            using (StartServer())
            using (var client = new PipeClient())
            {
                client.Activate(PoolIdentifier.Pool1, 4);
                client.Activate(PoolIdentifier.CalviTec, 4);

                var aquatics = client.ReadUntil<WaterPoloDataMessage>(PoolIdentifier.Pool1, 4);
                Assert.Equal("4", aquatics.HomeScore);
                Assert.Equal("Guests", aquatics.GuestTeamName);
                var multiSport = client.ReadUntil<WaterPoloDataMessage>(PoolIdentifier.CalviTec, 4);
                Assert.Equal("2", multiSport.Period);
                Assert.Equal("1", multiSport.GuestPartialTimeouts);
            }
        }

        [Fact]
        public void OnlyKnownActivePairsAreServed()
        {
            PipeClient.SetItem("SCBD_SW_HIDDEN_SPORT", 2, null, 0, "Swimming");

            using (StartServer())
            using (var client = new PipeClient())
            {
                // Discards the opening message, which the other tests expect to be the version.
                client.Read();
                // Timer 5 is not a known pair, so the request is dropped and nothing is served for it.
                client.Activate(PoolIdentifier.Pool2, 5);
                client.Activate(PoolIdentifier.Pool2, 1);
                client.ReadUntil<SwimmingDataMessage>(PoolIdentifier.Pool2, 1);
                // The first 40 messages after the valid activation are checked, and none of them
                // may be for timer 5.
                Assert.DoesNotContain(Enumerable.Range(0, 40).Select(_ => client.Read()), m => m.TimerNumber == 5);

                // Switched off, the pair falls silent once what was already sent is read.
                client.Activate(PoolIdentifier.Pool2, 1, false);
                // Reads with a one-second timeout until the pair falls silent. More than 200
                // messages before a timeout means data kept flowing after the switch-off.
                var drained = 0;
                while (drained < 200)
                {
                    try { client.Read(1000); drained++; }
                    catch (TimeoutException) { break; }
                }
                Assert.True(drained < 200);
            }
        }

        [Fact]
        public void QuitEndsTheConnectionLoopWhileOtherTextIsOnlyLogged()
        {
            PipeClient.SetItem("SCBD_SW_HIDDEN_SPORT", 3, null, 1, "Swimming");
            PipeClient.SetItem("SCBD_SW_HIDDEN_SPORT", 3, null, 2, "Swimming");

            using (StartServer())
            using (var client = new PipeClient())
            {
                client.Read();
                // Text other than QUIT leaves the connection working, as the data that follows for
                // Pool3 timer 2 shows.
                client.Send(new MessageBase { Data = "hello" });
                client.Activate(PoolIdentifier.Pool3, 2);
                client.ReadUntil<SwimmingDataMessage>(PoolIdentifier.Pool3, 2);

                client.Send(new MessageBase { Data = "QUIT" });
                // This activation is sent after QUIT, so the server no longer acts on it and no
                // data arrives within the two-second limit.
                client.Activate(PoolIdentifier.Pool3, 3);
                Assert.Throws<TimeoutException>(() => client.ReadUntil<SwimmingDataMessage>(PoolIdentifier.Pool3, 3, seconds: 2));
            }
        }

        [Fact]
        public void TheNextClientConnectsAfterOneLeaves()
        {
            PipeClient.SetItem("SCBD_SW_HIDDEN_SPORT", 1, null, 0, "Swimming");
            using (StartServer())
            {
                // The first leaves with data still unread.
                using (var first = new PipeClient())
                {
                    first.Activate(PoolIdentifier.Pool1, 1);
                    // One lane message is enough; the client is then disposed with more messages
                    // still queued.
                    first.ReadUntil<LaneDataMessage>(PoolIdentifier.Pool1, 1);
                }

                // The server notices the leave on its next read and opens a fresh pipe.
                Thread.Sleep(500);

                // Pools stay active for the next client, so a lane tick can reach it before the
                // version does.
                using (var second = new PipeClient())
                    Assert.Equal("7", second.ReadUntil<ApiVersionNumberMessage>(PoolIdentifier.None, 0).VersionNumber);
            }
        }
    }
}
