/*
 * Exercises the shared data store by sending it pipe messages and watching the events it
 * publishes. Each test uses its own pool and timer and filters its subscriptions on them, because
 * every test shares the store and the event aggregator. The checks cover lane change flags, the
 * running state driven by the clock, event and heat parsing, diving judge slots, leaderboard
 * frames, water polo storage, and the settling delay after the pipe opens.
 */
using System.Collections.Concurrent;
using MelteNix.Common;
using MelteNix.Enums;
using MelteNix.PubSubEvents;
using Xunit;
using static MelteNix.Tests.TestProgram;

namespace MelteNix.Tests;

public class DataStoreServiceTests
{
    [Fact]
    public void LaneDataIsStoredWithFlagsForWhatChanged()
    {
        var published = new ConcurrentQueue<LaneDataChangedEventArgs>();
        Events.GetEvent<LaneDataChangedEvent>().Subscribe(e => { if (e.PoolId == PoolIdentifier.Pool2 && e.TimerNumber == 3) published.Enqueue(e); });
        LaneDataMessage Lane(int lane, string time) => new() { PoolId = PoolIdentifier.Pool2, TimerNumber = 3, RealLaneNumber = lane, Time = time, Place = "1", LastName = "Ito", LengthsCompleted = "4" };

        // Real lane 4 is stored at index 3.
        var lane = DataStore.InputData[new(PoolIdentifier.Pool2, 3)].SwimmingData.Lanes[3];
        // A lone dot is no time.
        DataStore.ProcessLaneDataMessage(Lane(4, " . "));
        Assert.Equal("", lane.Time);
        DataStore.ProcessLaneDataMessage(Lane(4, "59.87"));
        DataStore.ProcessLaneDataMessage(Lane(4, "59.87"));
        // Lanes outside 1..12 and unknown timers are dropped.
        DataStore.ProcessLaneDataMessage(Lane(13, "1:00.00"));
        DataStore.ProcessLaneDataMessage(Lane(0, "1:00.00"));
        DataStore.ProcessLaneDataMessage(new LaneDataMessage { PoolId = PoolIdentifier.Pool2, TimerNumber = 5, RealLaneNumber = 4, Time = "1:00.00" });

        // Each of the three kept messages publishes one event. The first flags everything it set,
        // the second only the new time, and the repeat None; the three dropped messages publish
        // nothing.
        Assert.Equal(new[]
        {
            LaneDataChangedFlags.Place | LaneDataChangedFlags.Time | LaneDataChangedFlags.Name | LaneDataChangedFlags.LengthsCompleted,
            LaneDataChangedFlags.Time,
            LaneDataChangedFlags.None
        }, published.Select(e => e.WhatChanged));
        Assert.All(published, e => Assert.Equal(4, e.LaneNumber));
        Assert.Equal(("59.87", "Ito", 4), (lane.Time, lane.LastName, lane.LengthsCompletedNumber));
    }

    [Fact]
    public void RunningTimeDrivesTheRunningState()
    {
        var key = new PoolAndTimer(PoolIdentifier.Pool3, 3);
        var states = new ConcurrentQueue<RaceRunningState>();
        Events.GetEvent<RunningStateChangedEvent>().Subscribe(e => { if (e.PoolId == key.PoolIdentifier && e.TimerNumber == key.TimerNumber) states.Enqueue(e.RaceRunningState); });
        var swimming = DataStore.InputData[key].SwimmingData;
        // Place and LastTimeShown are preset so the clock's zero and first tick can be seen
        // clearing them.
        swimming.Lanes[0].Place = "2";
        swimming.Lanes[0].LastTimeShown = "50.00";
        void Clock(string time) => DataStore.ProcessRunningTimeMessage(new RunningTimeMessage { PoolId = key.PoolIdentifier, TimerNumber = key.TimerNumber, RunningTime = time });

        Clock("0.0");
        Assert.Equal("", swimming.Lanes[0].LastTimeShown);
        Clock("0.1");
        Assert.Equal("", swimming.Lanes[0].Place);
        Clock("3.0");
        Clock("not a time");
        // Going from 3.0 to 5.5 is 2.5 seconds forward, so the race stays Running. The unparsable
        // reading in between is ignored.
        Clock("5.5");
        // A jump of more than three seconds is a restart.
        Clock("1.0");

        // Going from 5.5 back to 1.0 is a 4.5-second jump, so that one tick publishes Reset and
        // then Running, making four states in all.
        Assert.Equal(new[] { RaceRunningState.Reset, RaceRunningState.Running, RaceRunningState.Reset, RaceRunningState.Running }, states);
        Assert.Equal(TimeSpan.FromSeconds(1), swimming.LastParsedRunningTime);
        // Two and three fraction digits are read too.
        Clock("1.25");
        Assert.Equal(TimeSpan.FromSeconds(1.25), swimming.LastParsedRunningTime);
        Clock("0:02.125");
        Assert.Equal(TimeSpan.FromSeconds(2.125), swimming.LastParsedRunningTime);
    }

    [Fact]
    public void EventAndHeatChangeOnlyWhenBothParse()
    {
        var key = new PoolAndTimer(PoolIdentifier.Pool3, 4);
        var changes = new ConcurrentQueue<EventHeatChangedFlags>();
        Events.GetEvent<EventHeatChangedEvent>().Subscribe(e => { if (e.PoolId == key.PoolIdentifier && e.TimerNumber == key.TimerNumber) changes.Enqueue(e.WhatChanged); });
        void Header(string ev, string heat) => DataStore.ProcessSwimmingDataMessage(new SwimmingDataMessage { PoolId = key.PoolIdentifier, TimerNumber = key.TimerNumber, EventNumber = ev, HeatNumber = heat, MeetTitle = "Open" });

        Header("5", "x");
        Header("5", "2");
        Header("5", "3");
        Header("5", "3");

        // The heat "x" fails to parse and publishes nothing. Then 5 and 2 set both numbers, heat 3
        // changes only the heat, and the repeat publishes nothing.
        Assert.Equal(new[] { EventHeatChangedFlags.EventNumber | EventHeatChangedFlags.HeatNumber, EventHeatChangedFlags.HeatNumber }, changes);
        Assert.Equal((5, 3, "Open"), (DataStore.InputData[key].SwimmingData.EventNumber, DataStore.InputData[key].SwimmingData.HeatNumber, DataStore.InputData[key].SwimmingData.MeetTitle));
    }

    [Fact]
    public void DivingDataFillsElevenJudgeSlotsAndTheLeaderboardBetweenItsFrames()
    {
        var key = new PoolAndTimer(PoolIdentifier.Pool4, 2);
        var diving = DataStore.InputData[key].DivingData;
        DataStore.ProcessDivingDataMessage(new DivingDataMessage
        {
            PoolId = key.PoolIdentifier, TimerNumber = key.TimerNumber, CurrentDiverName = "Lee", IsScoreData = true,
            JudgesAwards = "8,7,6,5,5,5,5,5,5,5,9,4", JudgesCastOut = "True,False,true,True,False,False,False,False,False,False,True"
        });
        // This later message replaces the first. Its two awards fill the first slots, the other
        // nine become empty or false, and the diver name it omits becomes null.
        DataStore.ProcessDivingDataMessage(new DivingDataMessage { PoolId = key.PoolIdentifier, TimerNumber = key.TimerNumber, JudgesAwards = "8,7", JudgesCastOut = "False,True" });

        Assert.Equal(new[] { "8", "7", "", "", "", "", "", "", "", "", "" }, diving.JudgesAwards);
        Assert.Equal(new[] { false, true, false, false, false, false, false, false, false, false, false }, diving.JudgesCastOut);
        Assert.Null(diving.CurrentDiverName);

        void Row(string rank) => DataStore.ProcessLeaderboardMessage(new LeaderboardMessage { PoolId = key.PoolIdentifier, TimerNumber = key.TimerNumber, Rank = rank, LastName = "Diver " + rank });
        Row("-1");
        Row("1");
        Row("2");
        Row("first");
        // Rows gather out of sight until the 999 frame, and the non-numeric rank is not kept.
        Assert.Empty(diving.Leaderboard);
        Row("999");
        Assert.Equal(new[] { "1", "2" }, diving.Leaderboard.Select(l => l.Rank));
        Assert.Equal("Diver 2", diving.Leaderboard[1].LastName);
        Row("-1");
        // A new -1 empties the rows being gathered.
        Assert.Empty(diving.TempLeaderboard);
    }

    [Fact]
    public void WaterPoloTimesAndDataAreStored()
    {
        var key = new PoolAndTimer(PoolIdentifier.GalleBex, 1);
        DataStore.ProcessWaterPoloTimesMessage(new WaterPoloTimesMessage { PoolId = key.PoolIdentifier, TimerNumber = 1, GameTime = "6:12", TimeoutState = "Home", GuestExclusionTimeC = "0:09" });
        DataStore.ProcessWaterPoloDataMessage(new WaterPoloDataMessage { PoolId = key.PoolIdentifier, TimerNumber = 1, Period = "3", HomeTeamName = "Sharks", GuestPartialTimeouts = "1" });

        var polo = DataStore.InputData[key].PoloData;
        // The times message and the data message fill the same PoloData, each with its own fields.
        Assert.Equal(("6:12", "Home", "0:09", "3", "Sharks", "1"), (polo.GameTime, polo.TimeoutState, polo.GuestExclusionTimeC, polo.Period, polo.HomeTeamName, polo.GuestPartialTimeouts));
    }

    [Fact]
    public void DataSettlesTwoSecondsAfterThePipeOpens()
    {
        // Lets the settling of pipes opened by earlier tests finish first.
        Thread.Sleep(2100);
        // Closing the pipe clears DataSettled at once.
        Events.GetEvent<ProtoBufPipeClosedEvent>().Publish();
        Assert.False(DataStore.DataSettled);
        Events.GetEvent<ProtoBufPipeOpenedEvent>().Publish();
        Thread.Sleep(1500);
        // Halfway through the two seconds, the data is still unsettled.
        Assert.False(DataStore.DataSettled);
        Eventually(() => DataStore.DataSettled, 2);
    }
}
