/*
 * Builds the default user configuration: RestoreDefaults stamps the version, fills one
 * RendererSettings for pool 1, timer 1, swimming, eight lanes, and appends it to RendererSettings
 * rather than replacing existing entries. The public static helpers each reset one group of values
 * (colours per sport view, pool offsets, lane geometry) on a given RendererSettings, so they can
 * also be applied to an existing entry. RestoreLanes reads LaneCount, so LaneCount must be set
 * before it runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using LanviTia.CommonData.Enums;
using MelteNix.Common;
using MelteNix.Enums;
using MelteNix.Interfaces;

namespace MelteNix.Settings
{
	internal sealed class UserSettings : IUserSettings
	{
		/// <summary>
		/// Value written to Version by RestoreDefaults.
		/// </summary>
		public const int CurrentVersion = 2;

		public void RestoreDefaults()
		{
			Version = UserSettings.CurrentVersion;
			RendererSettings rs = new RendererSettings();
			rs.PoolId = PoolIdentifier.Pool1;
			rs.TimerNumber = 1;
			rs.Sport = CurrentSport.Swimming;
			rs.ScoreboardType = ScoreboardType.Floating;
			rs.LaneCount = 8;
			rs.Index = 1;
			rs.NameFormat = NameFormat.FirstLast;
			rs.NameCasing = NameCasing.Mixed;
			rs.StartListHoldTime = 5000;
			rs.SplitHoldTime = 5000;
			rs.EventTranslation = "Event";
			rs.HeatTranslation = "Heat";
			rs.PoloBarPosition = PoloBarPosition.Bottom;
			rs.PoloBugPosition = PoloBugPosition.TopLeft;
			SetPoloDefaultColors(rs);
			SetSwimmingBasicDefaultColors(rs);
			SetSwimmingHiDefDefaultColors(rs);
			SetDivingAwardsDefaultColors(rs);
			SetDivingLeaderboardDefaultColors(rs);
			UserSettings.ResetPoolSetup(rs);
			// Runs after LaneCount is set to 8 because lane heights are derived from it.
			RestoreLanes(rs);
			RendererSettings.Add(rs);
		}

		public static void ResetPoolSetup(RendererSettings rs)
		{
			rs.LanesTopOffsetX = 700;
			rs.LanesTopOffsetY = 20;
			rs.LanesTopEdgeOffsetY = 20;
			rs.LanesBottomOffsetX = 400;
			rs.LanesBottomOffsetY = 20;
			rs.LanesBottomEdgeOffsetY = 20;
		}

		public static void RestoreLanes(RendererSettings rs)
		{
			// Locks on the geometry list itself, so any other code locking the same list cannot
			// see it half rebuilt.
			lock (rs.LaneGeometries)
			{
				rs.LaneGeometries.Clear();
				// Always creates 12 geometries regardless of LaneCount, each 1080 / LaneCount high
				// with integer division: 8 lanes gives 135, 7 gives 154; LaneCount must be
				// non-zero.
				for (int i = 1; i <= 12; i++)
				{
					rs.LaneGeometries.Add(new()
					{
						LaneNumber = i,
						Height = (1080) / rs.LaneCount,
						TopMargin = 10
					});
				}
			}
		}

		public bool HideTutorial { get; set; }

		/// <summary>
		/// One entry per renderer; RestoreDefaults adds to it, so calling it twice leaves two
		/// default entries.
		/// </summary>
		public List<RendererSettings> RendererSettings { get; } = new();

		public static void SetDivingLeaderboardDefaultColors(RendererSettings rs)
		{
			rs.DivingLeaderboardHeaderBackground = Color.FromArgb(10, 112, 236);
			rs.DivingLeaderboardHeaderText = Color.White;
			rs.DivingLeaderboardSubHeaderBackground = Color.White;
			rs.DivingLeaderboardSubHeaderText = Color.FromArgb(10, 112, 236);
			rs.DivingLeaderboardOddLaneBackground = Color.FromArgb(10, 112, 236);
			rs.DivingLeaderboardOddLaneText = Color.White;
			rs.DivingLeaderboardEvenLaneBackground = Color.FromArgb(10, 100, 210);
			rs.DivingLeaderboardEvenLaneText = Color.White;
		}

		public static void SetDivingAwardsDefaultColors(RendererSettings rs)
		{
			rs.DivingAwardsHeaderBackground = Color.FromArgb(10, 112, 236);
			rs.DivingAwardsHeaderText = Color.White;
			rs.DivingAwardsBodyBackground = Color.FromArgb(6, 67, 140);
			rs.DivingAwardsBodyText = Color.White;
		}

		public static void SetSwimmingHiDefDefaultColors(RendererSettings rs)
		{
			rs.SwimmingHighDefEventHeatRunningTimeBackground = Color.DodgerBlue;
			rs.SwimmingHighDefEventHeatRunningTimeText = Color.White;
			rs.SwimmingHighDefLaneAndSplitBackground = Color.DarkBlue;
			rs.SwimmingHighDefLaneAndSplitText = Color.White;
			rs.SwimmingHighDefTeamAndAthleteBackground = Color.FromArgb(10, 128, 255);
			rs.SwimmingHighDefTeamAndAthleteText = Color.White;
		}

		public static void SetSwimmingBasicDefaultColors(RendererSettings rs)
		{
			rs.SwimmingBasicHeaderBackground = Color.White;
			rs.SwimmingBasicHeaderText = Color.FromArgb(10, 112, 236);
			rs.SwimmingBasicSubHeaderBackground = Color.FromArgb(10, 112, 236);
			rs.SwimmingBasicSubHeaderText = Color.White;
			rs.SwimmingBasicOddLaneBackground = Color.FromArgb(10, 112, 236);
			rs.SwimmingBasicOddLaneText = Color.White;
			rs.SwimmingBasicEvenLaneBackground = Color.FromArgb(10, 100, 210);
			rs.SwimmingBasicEvenLaneText = Color.White;
		}

		public static void SetPoloDefaultColors(RendererSettings rs)
		{
			rs.TeamOneColor = Color.White;
			rs.TeamTwoColor = Color.DodgerBlue;
		}

		/// <summary>
		/// Set to CurrentVersion by RestoreDefaults; otherwise whatever the caller assigns.
		/// </summary>
		public int Version { get; set; }
	}
}
