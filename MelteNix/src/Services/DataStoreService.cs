/*
 * Keeps the latest scoreboard data for every pool and timer pair and turns incoming protocol
 * messages into in-memory state plus change events on the Prism event aggregator. Each Process
 * method looks up the pair in InputData, drops the message if the pair is unknown, overwrites the
 * stored fields and, for lane, event/heat, running time and running state, publishes an event
 * carrying only the pool, timer and what changed. Running-time updates drive a small race state
 * machine through SetRunningState. Pipe open and close events maintain DataSettled independently
 * of the message flow.
 */
using MelteNix.Models;
using System.Collections.Generic;
using System;
using MelteNix.Interfaces;
using MelteNix.Common;
using MelteNix.PubSubEvents;
using Prism.Events;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using MelteNix.Enums;
using MelteNix.Helpers;
using Microsoft.Extensions.Logging;

namespace MelteNix.Services
{
	internal sealed class DataStoreService
	{
		private readonly IEventAggregator _eventAggregator;
		private readonly IClientLogger _logger;
		/// <summary>
		/// Generation counter for the pipe: every open and every close increments it, so a pending
		/// delayed open can tell whether anything happened while it waited.
		/// </summary>
		private int _pipeChanges;

		/// <summary>
		/// Pre-creates an entry for timers 1 to 4 of every PoolIdentifier except None, so InputData
		/// keys are fixed from here on and messages for any other pair are silently ignored by the
		/// Process methods.
		/// </summary>
		public DataStoreService(IClientLogger logger, IEventAggregator eventAggregator)
		{
			_logger = logger;
			_eventAggregator = eventAggregator;
			foreach (PoolIdentifier pi in Enum.GetValues<PoolIdentifier>())
			{
				if (pi == PoolIdentifier.None) continue;
				for (int timerNumber = 1; timerNumber <= 4; timerNumber++)
				{
					InputData.Add(new PoolAndTimer(pi, timerNumber), new AquaticsInputData());
				}
			}

			_eventAggregator.GetEvent<ProtoBufPipeClosedEvent>().Subscribe(OnProtoBufPipeClosed);
			_eventAggregator.GetEvent<ProtoBufPipeOpenedEvent>().Subscribe(OnProtoBufPipeOpened);
		}

		/// <summary>
		/// Keys are only ever added in the constructor; callers read and mutate the values but the
		/// set of pairs does not change.
		/// </summary>
		public Dictionary<PoolAndTimer, AquaticsInputData> InputData { get; } = new();


		public bool DataSettled { get; private set; }

		void OnProtoBufPipeClosed()
		{
			// Bumping the counter makes any in-flight OnProtoBufPipeOpened see a mismatch and
			// leave DataSettled false.
			_pipeChanges++;
			DataSettled = false;
		}

		/// <summary>
		/// async void, so nothing awaits this. DataSettled only turns true two seconds after the
		/// pipe opens, which gives the first burst of data time to arrive. After a close during that
		/// wait it stays false.
		/// </summary>
		async void OnProtoBufPipeOpened()
		{
			// Snapshot of the generation; for example open makes it 5, a close during the delay
			// makes it 6, so the check below fails.
			var pipeChange = ++_pipeChanges;
			await Task.Delay(2000);
			if (pipeChange == _pipeChanges)
				DataSettled = true;
		}

		public void ProcessLaneDataMessage(LaneDataMessage msg)
		{
			// RealLaneNumber is 1-based and must fall within Lanes; with 8 lanes only 1 to 8 pass,
			// and anything else is dropped with no event.
			if (InputData.TryGetValue(new(msg.PoolId, msg.TimerNumber), out AquaticsInputData? inputData) && msg.RealLaneNumber > 0 && msg.RealLaneNumber <= inputData.SwimmingData.Lanes.Count)
			{
				// A lone dot is normalised to empty before comparing, so it matches a stored empty
				// time instead of raising a Time change.
				if ("." == msg.Time.Trim())
				{
					msg.Time = String.Empty;
				}
				LaneDataForOverlay laneData = inputData.SwimmingData.Lanes[msg.RealLaneNumber - 1];
				// Flags must be computed before CopyDataFromLdm, because after the copy every
				// field would compare equal.
				LaneDataChangedFlags flags = LaneDataChangedFlags.None;
				if (msg.DisplayLaneNumber != laneData.DisplayLaneNumber) flags |= LaneDataChangedFlags.LaneNumber;
				if (msg.Place != laneData.Place) flags |= LaneDataChangedFlags.Place;
				if (msg.Time != laneData.Time) flags |= LaneDataChangedFlags.Time;
				if (msg.SplitTime != laneData.SplitTime) flags |= LaneDataChangedFlags.SplitTime;
				if (msg.LastName != laneData.LastName) flags |= LaneDataChangedFlags.Name;
				// First and last name share one flag, so a change to either or both sets Name
				// once.
				if (msg.FirstName != laneData.FirstName) flags |= LaneDataChangedFlags.Name;
				if (msg.Team != laneData.Team) flags |= LaneDataChangedFlags.Team;
				if (msg.LengthsCompleted != laneData.LengthsCompleted) flags |= LaneDataChangedFlags.LengthsCompleted;
				laneData.CopyDataFromLdm(msg);

				// Published on every accepted message, even when flags is None.
				_eventAggregator.GetEvent<LaneDataChangedEvent>().Publish(new(msg.PoolId, msg.TimerNumber, msg.RealLaneNumber, flags));

			}
		}

		public void ProcessRunningTimeMessage(RunningTimeMessage msg)
		{
			var poolAndTimer = new PoolAndTimer(msg.PoolId, msg.TimerNumber);
			if (InputData.ContainsKey(poolAndTimer))
			{
				SetRunningTime(poolAndTimer, msg.RunningTime);
			}
		}

		public void ProcessSwimmingDataMessage(SwimmingDataMessage msg)
		{
			// Titles are overwritten without any event; only event and heat numbers go through
			// change detection in SetEventHeat.
			var poolAndTimer = new PoolAndTimer(msg.PoolId, msg.TimerNumber);
			if (InputData.TryGetValue(poolAndTimer, out AquaticsInputData? inputData))
			{
				inputData.SwimmingData.MeetTitle = msg.MeetTitle;
				inputData.SwimmingData.EventTitle = msg.EventTitle;
				SetEventHeat(poolAndTimer, msg.EventNumber, msg.HeatNumber);
			}
		}

		void SetEventHeat(PoolAndTimer poolAndTimer, string eventNumber, string heatNumber)
		{
			if (!InputData.ContainsKey(poolAndTimer))
				return;

			// Both strings must parse as invariant-culture integers; if either fails, such as
			// "12A", neither number is stored and no event is raised.
			if (int.TryParse(eventNumber, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int eventAsInt) &&
			   int.TryParse(heatNumber, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int heatAsInt))
			{
				bool eventChanged = InputData[poolAndTimer].SwimmingData.EventNumber != eventAsInt;
				bool heatChanged = InputData[poolAndTimer].SwimmingData.HeatNumber != heatAsInt;
				if (eventChanged || heatChanged)
				{
					EventHeatChangedFlags flags = EventHeatChangedFlags.None;
					// Only the parts that differ are flagged: event 3 to 3 with heat 1 to 2 yields
					// HeatNumber alone.
					flags |= eventChanged ? EventHeatChangedFlags.EventNumber : 0;
					flags |= heatChanged ? EventHeatChangedFlags.HeatNumber : 0;

					InputData[poolAndTimer].SwimmingData.EventNumber = eventAsInt;
					InputData[poolAndTimer].SwimmingData.HeatNumber = heatAsInt;
					_eventAggregator.GetEvent<EventHeatChangedEvent>()
					.Publish(
						new EventHeatChangedEventArgs(
						poolAndTimer.PoolIdentifier,
						poolAndTimer.TimerNumber,
						flags
						)
						);
				}
			}
		}

		void SetRunningTime(PoolAndTimer poolAndTimer, string runningTime)
		{
			if (!InputData.ContainsKey(poolAndTimer))
				return;

			// An identical string returns early, so a repeated message neither republishes nor
			// reruns the state logic below.
			if (InputData[poolAndTimer].SwimmingData.RunningTime == runningTime)
				return;

			InputData[poolAndTimer].SwimmingData.RunningTime = runningTime;
			// The raw string is stored and published as a TimeSpan, falling back to zero when it
			// cannot be parsed.
			_eventAggregator.GetEvent<RunningTimeChangedEvent>().Publish(
				new RunningTimeChangedEventArgs(
					poolAndTimer.PoolIdentifier, poolAndTimer.TimerNumber, runningTime.StringToTimeSpan(out TimeSpan parsed) ? parsed : TimeSpan.Zero
					)
				);

			if (runningTime.StringToTimeSpan(out TimeSpan ts))
			{
				// Zero means Reset; the first non-zero value after zero means Running; a jump of
				// more than 3 seconds either way means a new race. For example 00:45 followed by
				// 00:10 differs by 35 seconds and triggers Reset then Running, while 00:45 to
				// 00:46 changes no state.
				if (ts == TimeSpan.Zero)
				{
					SetRunningState(RaceRunningState.Reset, poolAndTimer: poolAndTimer);
				}
				else if (InputData[poolAndTimer].SwimmingData.LastParsedRunningTime == TimeSpan.Zero)
				{
					SetRunningState(RaceRunningState.Running, poolAndTimer: poolAndTimer);
				}
				else if ((InputData[poolAndTimer].SwimmingData.LastParsedRunningTime - ts).Duration() > new TimeSpan(0, 0, 3))
				{
					SetRunningState(RaceRunningState.Reset, poolAndTimer: poolAndTimer);
					// Passing ts as the offset makes SetRunningState publish Running even if it
					// already considers the state Running.
					SetRunningState(RaceRunningState.Running, ts, poolAndTimer);
				}

				// Updated only when parsing succeeds, so an unparseable value leaves the previous
				// reference for the next jump check.
				InputData[poolAndTimer].SwimmingData.LastParsedRunningTime = ts;
			}
			else
			{
				_logger.LogError("Failed to parse time");
			}
		}

		public void ProcessDivingDataMessage(DivingDataMessage msg)
		{
			var poolAndTimer = new PoolAndTimer(msg.PoolId, msg.TimerNumber);
			if (InputData.TryGetValue(poolAndTimer, out AquaticsInputData? inputData))
			{
				// Every diving field is overwritten unconditionally and no event is published for
				// diving data.
				InputData[poolAndTimer].DivingData.TotalDivers = msg.TotalDivers;
				InputData[poolAndTimer].DivingData.CurrentRound = msg.CurrentRound;
				InputData[poolAndTimer].DivingData.TotalRounds = msg.TotalRounds;
				InputData[poolAndTimer].DivingData.EventTitle = msg.EventTitle;
				InputData[poolAndTimer].DivingData.EventTitleShort = msg.EventTitleShort;
				InputData[poolAndTimer].DivingData.DiveNumber = msg.DiveNumber;
				InputData[poolAndTimer].DivingData.DegreeOfDifficulty = msg.DegreeOfDifficulty;
				InputData[poolAndTimer].DivingData.CurrentDiverTotal = msg.CurrentDiverTotal;
				InputData[poolAndTimer].DivingData.DiveDescription = msg.DiveDescription;
				InputData[poolAndTimer].DivingData.DiveDescriptionShort = msg.DiveDescriptionShort;
				InputData[poolAndTimer].DivingData.AwardToOvertakeLeader = msg.AwardToOvertakeLeader;
				InputData[poolAndTimer].DivingData.PointsToOvertakeLeader = msg.PointsToOvertakeLeader;
				InputData[poolAndTimer].DivingData.CurrentDiverScore = msg.CurrentDiverScore;
				InputData[poolAndTimer].DivingData.IsScoreData = msg.IsScoreData;
				InputData[poolAndTimer].DivingData.IsPresentationData = msg.IsPresentationData;
				InputData[poolAndTimer].DivingData.CurrentDiverNumber = msg.CurrentDiverNumber;
				InputData[poolAndTimer].DivingData.CurrentDiverTeam = msg.CurrentDiverTeam;
				InputData[poolAndTimer].DivingData.CurrentDiverName = msg.CurrentDiverName;
				InputData[poolAndTimer].DivingData.CurrentRank = msg.CurrentRank;
				InputData[poolAndTimer].DivingData.PreviousRound = msg.PreviousRound;
				InputData[poolAndTimer].DivingData.PreviousRoundRank = msg.PreviousRoundRank;


				// Both lists are comma-separated; positions 0 through 10 are visited, and any
				// position without a matching field is cleared to empty or false.
				string[] awards = msg.JudgesAwards.Split(',');
				string[] castouts = msg.JudgesCastOut.Split(',');
				for (int i = 0; i <= 10; i++)
				{
					if (i >= 0 && i < InputData[poolAndTimer].DivingData.JudgesAwards.Count && i < awards.Length)
					{
						InputData[poolAndTimer].DivingData.JudgesAwards[i] = awards[i];
					}
					else
					{
						InputData[poolAndTimer].DivingData.JudgesAwards[i] = String.Empty;
					}

					if (i >= 0 && i < InputData[poolAndTimer].DivingData.JudgesCastOut.Count && i < castouts.Length)
					{
						// A cast-out is true only when the field is exactly "True", the invariant
						// form of bool; "true" or "1" counts as false.
						InputData[poolAndTimer].DivingData.JudgesCastOut[i] = castouts[i] == true.ToString(System.Globalization.CultureInfo.InvariantCulture);
					}
					else
					{
						InputData[poolAndTimer].DivingData.JudgesCastOut[i] = false;
					}
				}
			}
		}

		public void ProcessWaterPoloTimesMessage(WaterPoloTimesMessage msg)
		{
			var poolAndTimer = new PoolAndTimer(msg.PoolId, msg.TimerNumber);
			if (InputData.TryGetValue(poolAndTimer, out AquaticsInputData? inputData))
			{
				// Water polo clock values are copied as received, with no change detection or
				// events.
				InputData[poolAndTimer].PoloData.GameTime = msg.GameTime;
				InputData[poolAndTimer].PoloData.ShotTime = msg.ShotTime;
				InputData[poolAndTimer].PoloData.HomeExclusionTimeA = msg.HomeExclusionTimeA;
				InputData[poolAndTimer].PoloData.HomeExclusionTimeB = msg.HomeExclusionTimeB;
				InputData[poolAndTimer].PoloData.HomeExclusionTimeC = msg.HomeExclusionTimeC;
				InputData[poolAndTimer].PoloData.GuestExclusionTimeA = msg.GuestExclusionTimeA;
				InputData[poolAndTimer].PoloData.GuestExclusionTimeB = msg.GuestExclusionTimeB;
				InputData[poolAndTimer].PoloData.GuestExclusionTimeC = msg.GuestExclusionTimeC;
				InputData[poolAndTimer].PoloData.TimeoutTime = msg.TimeoutTime;
				InputData[poolAndTimer].PoloData.TimeoutState = msg.TimeoutState;
			}
		}

		public void ProcessWaterPoloDataMessage(WaterPoloDataMessage msg)
		{
			var poolAndTimer = new PoolAndTimer(msg.PoolId, msg.TimerNumber);
			if (InputData.TryGetValue(poolAndTimer, out AquaticsInputData? inputData))
			{
				// Water polo score and roster values are copied as received, with no change
				// detection or events.
				InputData[poolAndTimer].PoloData.Period = msg.Period;
				InputData[poolAndTimer].PoloData.HomeScore = msg.HomeScore;
				InputData[poolAndTimer].PoloData.GuestScore = msg.GuestScore;
				InputData[poolAndTimer].PoloData.HomeExclusionPlayerA = msg.HomeExclusionPlayerA;
				InputData[poolAndTimer].PoloData.HomeExclusionPlayerB = msg.HomeExclusionPlayerB;
				InputData[poolAndTimer].PoloData.HomeExclusionPlayerC = msg.HomeExclusionPlayerC;
				InputData[poolAndTimer].PoloData.GuestExclusionPlayerA = msg.GuestExclusionPlayerA;
				InputData[poolAndTimer].PoloData.GuestExclusionPlayerB = msg.GuestExclusionPlayerB;
				InputData[poolAndTimer].PoloData.GuestExclusionPlayerC = msg.GuestExclusionPlayerC;
				InputData[poolAndTimer].PoloData.HomeFullTimeouts = msg.HomeFullTimeouts;
				InputData[poolAndTimer].PoloData.GuestFullTimeouts = msg.GuestFullTimeouts;
				InputData[poolAndTimer].PoloData.HomePartialTimeouts = msg.HomePartialTimeouts;
				InputData[poolAndTimer].PoloData.GuestPartialTimeouts = msg.GuestPartialTimeouts;
				InputData[poolAndTimer].PoloData.HomeTeamName = msg.HomeTeamName;
				InputData[poolAndTimer].PoloData.GuestTeamName = msg.GuestTeamName;
			}
		}

		public void ProcessLeaderboardMessage(LeaderboardMessage msg)
		{
			var poolAndTimer = new PoolAndTimer(msg.PoolId, msg.TimerNumber);
			if (InputData.TryGetValue(poolAndTimer, out AquaticsInputData? inputData))
			{
				// Rank acts as a control code: -1 clears the list being built, 999 publishes it as
				// Leaderboard and starts a new one, and after that the message itself, including
				// the 999 one, is appended and MaxLeaderboardSpots set to its rank. A non-integer
				// rank is ignored.
				if (int.TryParse(msg.Rank, out int rank))
				{
					if (rank == -1)
					{
						InputData[poolAndTimer].DivingData.TempLeaderboard.Clear();
						return;
					}

					if (rank == 999)
					{
						// Leaderboard takes the built list object and TempLeaderboard gets a fresh
						// one, so later appends do not touch the published list.
						InputData[poolAndTimer].DivingData.Leaderboard = InputData[poolAndTimer].DivingData.TempLeaderboard;
						InputData[poolAndTimer].DivingData.TempLeaderboard = new();
					}

					InputData[poolAndTimer].DivingData.TempLeaderboard.Add(LeaderboardDataForDisplay.CopyFromLeaderboardMessage(msg));
					InputData[poolAndTimer].DivingData.MaxLeaderboardSpots = rank;
				}
			}
		}

		/// <summary>
		/// Publishes when the state changes, or always when an offset is given; the offset value
		/// itself is not read beyond that null check.
		/// </summary>
		void SetRunningState(RaceRunningState state, [Optional] TimeSpan? runningTimeOffset, PoolAndTimer poolAndTimer)
		{
			if (!InputData.ContainsKey(poolAndTimer))
				return;

			// Logged on every call for a known pair, including calls that then return early.
			_logger.LogInformation($"{nameof(SetRunningState)}: {state}");

			if (InputData[poolAndTimer].SwimmingData.RunningState == state && runningTimeOffset == null)
				return;

			InputData[poolAndTimer].SwimmingData.RunningState = state;
			_eventAggregator.GetEvent<RunningStateChangedEvent>().Publish(
				new RunningStateChangedEventArgs(poolAndTimer.PoolIdentifier, poolAndTimer.TimerNumber, state)
				);

			// Entering Running blanks every lane's place; entering Reset blanks every
			// LastTimeShown; other states only publish.
			if (InputData[poolAndTimer].SwimmingData.RunningState == RaceRunningState.Running)
			{
				InputData[poolAndTimer].SwimmingData.Lanes.ForEach(l =>
				{
					l.Place = String.Empty;
				});
				return;
			}

			if (InputData[poolAndTimer].SwimmingData.RunningState == RaceRunningState.Reset)
				InputData[poolAndTimer].SwimmingData.Lanes.ForEach(l =>
				{
					l.LastTimeShown = string.Empty;
				});

		}
	}
}
