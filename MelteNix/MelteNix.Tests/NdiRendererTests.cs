/*
 * Drives renderer view models against the shared data store and reads back the last frame Sender
 * recorded for each stream name, checking size, colours at chosen points and where text is drawn.
 * NewRenderer builds a renderer as the main window does, and RenderAsync starts it and waits for a
 * fresh frame. Pixel, AssertColor and Ink turn frame bytes into colours and ink counts. Each test
 * feeds the store for its own pool and timer, then checks swimming grids and lane graphics, diving
 * awards and leaderboard, water polo bug and bar, sidebar and preview, and the blank frames sent
 * when there is no data.
 */
using System.Drawing;
using MelteNix.Common;
using MelteNix.Enums;
using MelteNix.Interfaces;
using MelteNix.Settings;
using MelteNix.ViewModels;
using NewTek.NDI;
using Xunit;
using static MelteNix.Tests.TestProgram;

namespace MelteNix.Tests;

public class NdiRendererTests
{
    /// <summary>
    /// A renderer as the main window builds it: a RendererViewModel with the default settings
    /// applied, then set to the sport, scoreboard type, pool and timer.
    /// </summary>
    internal static RendererViewModel NewRenderer(int index, CurrentSport sport, ScoreboardType type, PoolIdentifier pool, int timer)
    {
        var viewModel = new RendererViewModel(Container.Resolve<SettingsManager<UserSettings>>(), Events, Container.Resolve<IClientLogger>());
        var defaults = new UserSettings();
        // Defaults are restored first, so every setting other than the five set below starts from
        // the UserSettings defaults.
        defaults.RestoreDefaults();
        var settings = defaults.RendererSettings[0];
        (settings.Index, settings.Sport, settings.ScoreboardType, settings.PoolId, settings.TimerNumber) = (index, sport, type, pool, timer);
        viewModel.ApplySettings(settings);
        // The renderer is marked licensed, as MainWindowViewModelTests also does before it starts
        // rendering.
        viewModel.IsLicensed = true;
        return viewModel;
    }

    /// <summary>
    /// Starts rendering and waits for a frame the receiver would get that satisfies the condition.
    /// </summary>
    internal static async Task<SentFrame> RenderAsync(RendererViewModel renderer, Func<SentFrame, bool>? until = null)
    {
        if (!renderer.Renderer.IsRendering)
            await renderer.StartRenderingAsync();
        Assert.True(renderer.Renderer.IsRendering);
        var name = renderer.Renderer.DisplayStreamName;
        // With no frame yet, the count starts from 0.
        var after = Sender.LastFrame(name)?.Number ?? 0;
        SentFrame? frame = null;
        // The frame must be at least two past the last one seen. If that was frame 7, frame 8 may
        // have been drawn before the call and is skipped, and frame 9 or later is returned once it
        // also meets the condition.
        Eventually(() => (frame = Sender.LastFrame(name)) != null && frame.Number > after + 1 && (until?.Invoke(frame) ?? true));
        return frame!;
    }

    /// <summary>
    /// The colour at a point, with the premultiplied alpha taken out.
    /// </summary>
    internal static Color Pixel(SentFrame frame, int x, int y)
    {
        // Pixels are four bytes each, in blue, green, red, alpha order. With a stride of 3840,
        // point (60, 20) starts at 20 * 3840 + 60 * 4 = 77040.
        var i = y * frame.Stride + x * 4;
        int a = frame.Pixels[i + 3];
        // Dividing by alpha undoes premultiplication: at alpha 128, a stored 64 gives 64 * 255 /
        // 128 = 127. Alpha 0 gives black, and results above 255 are clamped.
        int Channel(int value) => a == 0 ? 0 : Math.Min(255, value * 255 / a);
        return Color.FromArgb(a, Channel(frame.Pixels[i + 2]), Channel(frame.Pixels[i + 1]), Channel(frame.Pixels[i]));
    }

    /// <summary>
    /// This is the background compared against wherever the frame should be transparent.
    /// </summary>
    private static readonly Color Clear = Color.FromArgb(0, 0, 0, 0);

    /// <summary>
    /// Only red, green and blue are compared, each within the tolerance; alpha is not.
    /// </summary>
    internal static void AssertColor(Color expected, Color actual, int tolerance = 6)
    {
        Assert.True(Math.Abs(expected.R - actual.R) <= tolerance && Math.Abs(expected.G - actual.G) <= tolerance && Math.Abs(expected.B - actual.B) <= tolerance,
            $"Expected {expected}, got {actual}");
    }

    /// <summary>
    /// How many pixels of the region differ from the colour: text drawn there shows up as ink.
    /// </summary>
    internal static int Ink(SentFrame frame, Rectangle region, Color background)
    {
        var count = 0;
        for (var y = region.Top; y < region.Bottom; y++)
            for (var x = region.Left; x < region.Right; x++)
            {
                var pixel = Pixel(frame, x, y);
                // A pixel counts as ink when its four channel differences add up to more than 60.
                // The rectangle's Right and Bottom edges lie outside it.
                if (Math.Abs(pixel.A - background.A) + Math.Abs(pixel.R - background.R) + Math.Abs(pixel.G - background.G) + Math.Abs(pixel.B - background.B) > 60)
                    count++;
            }

        return count;
    }

    [Fact]
    public async Task BasicGridIsSentUnderItsStreamNameWithTheLaneData()
    {
        DataStore.ProcessSwimmingDataMessage(new() { PoolId = PoolIdentifier.Pool1, TimerNumber = 2, MeetTitle = "Spring Open", EventNumber = "4", HeatNumber = "1" });
        DataStore.ProcessLaneDataMessage(new() { PoolId = PoolIdentifier.Pool1, TimerNumber = 2, RealLaneNumber = 1, DisplayLaneNumber = "1", LastName = "Moreau", FirstName = "Ana", Time = "" });
        var renderer = NewRenderer(11, CurrentSport.Swimming, ScoreboardType.Floating, PoolIdentifier.Pool1, 2);
        // The stream name is built from the index, the sport and the scoreboard type.
        Assert.Equal("SCBD #11 - Swimming Basic Grid", renderer.Renderer.DisplayStreamName);

        var frame = await RenderAsync(renderer);

        Assert.Equal((960, 540), (frame.Width, frame.Height));
        AssertColor(Color.White, Pixel(frame, 60, 20));
        // Rows alternate colour: y 140 lies in lane 1 and y 190 in lane 2.
        var oddLane = Color.FromArgb(10, 112, 236);
        AssertColor(oddLane, Pixel(frame, 700, 140));
        AssertColor(Color.FromArgb(10, 100, 210), Pixel(frame, 700, 190));
        // Lane 1 has a swimmer, lane 3 none.
        Assert.True(Ink(frame, new Rectangle(50, 131, 400, 50), oddLane) > 200);
        Assert.Equal(0, Ink(frame, new Rectangle(50, 233, 400, 48), oddLane));

        await renderer.StopRenderingAsync();
        Assert.False(renderer.Renderer.IsRendering);
        // After stopping, the last frame sent under that name is all zeros.
        Assert.All(Sender.LastFrame("SCBD #11 - Swimming Basic Grid")!.Pixels, b => Assert.Equal(0, b));

        // A frame that fails ends the stream, and rendering then shows as stopped.
        renderer.Renderer.Settings.LaneCount = 0;
        await renderer.StartRenderingAsync();
        Eventually(() => !renderer.Renderer.IsRendering);
    }

    [Fact]
    public async Task LaneGraphicsSlideInWithTheStartListAndShowResults()
    {
        var key = new PoolAndTimer(PoolIdentifier.Pool3, 1);
        var lanes = DataStore.InputData[key].SwimmingData.Lanes;
        var renderer = NewRenderer(12, CurrentSport.Swimming, ScoreboardType.InLanes, key.PoolIdentifier, 1);
        // The holds are short so each slide finishes well within the waits below.
        renderer.Renderer.Settings.StartListHoldTime = 300;
        renderer.Renderer.Settings.SplitHoldTime = 300;
        // Publishing the pipe opening restarts the settling period, so the finish and split
        // further down are sent only once DataSettled is true again.
        Events.GetEvent<MelteNix.PubSubEvents.ProtoBufPipeOpenedEvent>().Publish();

        // While the pool is set up, only its outline is drawn.
        renderer.Renderer.SettingUpPool = true;
        var outline = await RenderAsync(renderer);
        Assert.Equal((1920, 1080), (outline.Width, outline.Height));
        Assert.True(Ink(outline, new Rectangle(700, 10, 1200, 20), Clear) > 500);
        renderer.Renderer.SettingUpPool = false;

        for (var lane = 1; lane <= 8; lane++)
            DataStore.ProcessLaneDataMessage(new() { PoolId = key.PoolIdentifier, TimerNumber = 1, RealLaneNumber = lane, DisplayLaneNumber = $"{lane}", LastName = "Swimmer", FirstName = $"{lane}", Team = "AQU", Time = "" });
        DataStore.ProcessSwimmingDataMessage(new() { PoolId = key.PoolIdentifier, TimerNumber = 1, EventNumber = "7", HeatNumber = "2", EventTitle = "200 Fly" });
        // Every one of the eight lanes must reach StartList and finish its transition before a
        // frame is taken.
        Eventually(() => lanes.Take(8).All(l => l.LaneRenderingState == LaneRenderingState.StartList && l.TransitionDirection == TransitionDirection.None), 30);
        var startList = await RenderAsync(renderer);
        AssertColor(Color.DodgerBlue, Pixel(startList, 40, 100));
        // Unwarped here (libgdiplus leaves GraphicsPath.Warp flat), lane 1's name ends inside the pool.
        Assert.True(Ink(startList, new Rectangle(680, 30, 120, 90), Clear) > 1000);

        // The race runs: after the hold the start list slides away.
        DataStore.ProcessRunningTimeMessage(new() { PoolId = key.PoolIdentifier, TimerNumber = 1, RunningTime = "0.0" });
        // The clock's zero and then its first tick start the race, which moves the lanes to Clear.
        DataStore.ProcessRunningTimeMessage(new() { PoolId = key.PoolIdentifier, TimerNumber = 1, RunningTime = "0.1" });
        Eventually(() => lanes.Take(8).All(l => l.LaneRenderingState == LaneRenderingState.Clear), 30);
        // Every renderer handles every pool's race start after its own hold; the defaults hold 5 s.
        await Task.Delay(5500);
        Assert.Equal(0, Ink(await RenderAsync(renderer), new Rectangle(400, 130, 1100, 900), Clear));

        // A finish stays; a split slides in and out after its hold.
        Eventually(() => DataStore.DataSettled);
        // Lane 1 has a place on its fourth length and keeps its Finish state. Lane 2 has no place
        // after three lengths, so it shows as a split and is cleared after the hold.
        DataStore.ProcessLaneDataMessage(new() { PoolId = key.PoolIdentifier, TimerNumber = 1, RealLaneNumber = 1, DisplayLaneNumber = "1", LastName = "Swimmer", FirstName = "1", Team = "AQU", Time = "2:01.3", Place = "1", IsFinishArmed = true, LengthsCompleted = "4" });
        DataStore.ProcessLaneDataMessage(new() { PoolId = key.PoolIdentifier, TimerNumber = 1, RealLaneNumber = 2, DisplayLaneNumber = "2", LastName = "Swimmer", FirstName = "2", Team = "AQU", Time = "1:00.2", LengthsCompleted = "3", IsFinishArmed = true });
        Eventually(() => lanes[1].LaneRenderingState == LaneRenderingState.Split);
        Eventually(() => lanes[1].LaneRenderingState == LaneRenderingState.Clear, 30);
        Assert.Equal((LaneRenderingState.Finish, TransitionDirection.None), (lanes[0].LaneRenderingState, lanes[0].TransitionDirection));
        Assert.True(Ink(await RenderAsync(renderer), new Rectangle(680, 30, 800, 90), Clear) > 1000);

        // With lane one on the bottom and more rows than lanes held, the rows past them are skipped.
        renderer.Renderer.Settings.LaneOneOnBottom = true;
        // Thirteen rows, drawn from the bottom with twelve lanes held, must not stop rendering.
        renderer.Renderer.Settings.LaneCount = 13;
        await RenderAsync(renderer);
        Assert.True(renderer.Renderer.IsRendering);
        await renderer.StopRenderingAsync();
    }

    [Fact]
    public async Task DivingAwardsAndLeaderboardShowTheDiver()
    {
        var key = new PoolAndTimer(PoolIdentifier.Pool4, 1);
        DataStore.ProcessDivingDataMessage(new() { PoolId = key.PoolIdentifier, TimerNumber = 1, CurrentDiverName = "LEE", CurrentDiverNumber = "3", EventTitle = "Platform", JudgesAwards = "", JudgesCastOut = "" });
        // The -1 starts the leaderboard and the 999 publishes it, so the store holds two entries.
        foreach (var rank in new[] { "-1", "1", "2", "999" })
            DataStore.ProcessLeaderboardMessage(new() { PoolId = key.PoolIdentifier, TimerNumber = 1, Rank = rank, LastName = "Lee", FirstName = "Min", Team = "SEA", TimeOrScore = "301.5" });

        var awards = NewRenderer(13, CurrentSport.Diving, ScoreboardType.JudgesAwardsResult, key.PoolIdentifier, 1);
        var frame = await RenderAsync(awards);
        await awards.StopRenderingAsync();
        var header = Color.FromArgb(10, 112, 236);
        AssertColor(header, Pixel(frame, 1000, 880));
        AssertColor(Color.FromArgb(6, 67, 140), Pixel(frame, 1000, 1010));
        Assert.True(Ink(frame, new Rectangle(215, 830, 150, 60), header) > 300);

        var leaderboard = NewRenderer(14, CurrentSport.Diving, ScoreboardType.Leaderboard, key.PoolIdentifier, 1);
        frame = await RenderAsync(leaderboard);
        await leaderboard.StopRenderingAsync();
        Assert.Equal((960, 540), (frame.Width, frame.Height));
        var oddRow = Color.FromArgb(10, 112, 236);
        AssertColor(oddRow, Pixel(frame, 950, 470));
        // Two entries are shown and the 999 frame is not one of them.
        var rowHeight = (540 - 100) / 10;
        Assert.True(Ink(frame, new Rectangle(75, 540 - 10 * rowHeight + 2, 300, rowHeight - 4), oddRow) > 200);
        Assert.Equal(0, Ink(frame, new Rectangle(75, 540 - 8 * rowHeight + 2, 300, rowHeight - 4), oddRow));
    }

    [Fact]
    public async Task WaterPoloBugAndBarShowTheScores()
    {
        var key = new PoolAndTimer(PoolIdentifier.Renvenix, 1);
        DataStore.ProcessWaterPoloDataMessage(new() { PoolId = key.PoolIdentifier, TimerNumber = 1, HomeTeamName = "SHARKS", GuestTeamName = "EELS", HomeScore = "4", GuestScore = "2", Period = "2" });
        DataStore.ProcessWaterPoloTimesMessage(new() { PoolId = key.PoolIdentifier, TimerNumber = 1, GameTime = "5:41", ShotTime = "19" });

        var bug = NewRenderer(15, CurrentSport.WaterPolo, ScoreboardType.TimeAndScoresBug, key.PoolIdentifier, 1);
        var frame = await RenderAsync(bug);
        await bug.StopRenderingAsync();
        AssertColor(Color.LightGray, Pixel(frame, 312, 56));
        AssertColor(Color.White, Pixel(frame, 303, 80));
        AssertColor(Color.DodgerBlue, Pixel(frame, 303, 140));
        Assert.True(Ink(frame, new Rectangle(312, 56, 188, 50), Color.LightGray) > 200);

        var bar = NewRenderer(16, CurrentSport.WaterPolo, ScoreboardType.TimeAndScoresBar, key.PoolIdentifier, 1);
        // With the bar at the top, its ink sits near the top and the bottom area stays clear.
        bar.Renderer.Settings.PoloBarPosition = PoloBarPosition.Top;
        frame = await RenderAsync(bar);
        await bar.StopRenderingAsync();
        AssertColor(Color.Green, Pixel(frame, 312, 62));
        Assert.True(Ink(frame, new Rectangle(312, 62, 320, 50), Color.Green) > 200);
        Assert.Equal(0, Ink(frame, new Rectangle(312, 955, 320, 60), Clear));
    }

    [Fact]
    public async Task SidebarSendsTransparentFramesAndPreviewDrawsTheSamples()
    {
        var sidebar = NewRenderer(17, CurrentSport.Swimming, ScoreboardType.Sidebar, PoolIdentifier.Pool1, 1);
        var frame = await RenderAsync(sidebar);
        await sidebar.StopRenderingAsync();
        Assert.Equal((480, 1080), (frame.Width, frame.Height));
        Assert.All(frame.Pixels, b => Assert.Equal(0, b));

        // Pool 2, timer 2 has no swimmers; the preview shows sample lanes all the same, twelve here.
        var preview = NewRenderer(18, CurrentSport.Swimming, ScoreboardType.Floating, PoolIdentifier.Pool2, 2);
        // AdjustingLanes draws sample lanes. With LaneCount 12 the twelfth row sits at 130 + 11 *
        // 34 = 504, as rows are 34 pixels apart.
        preview.Renderer.AdjustingLanes = true;
        preview.Renderer.Settings.LaneCount = 12;
        frame = await RenderAsync(preview);
        await preview.StopRenderingAsync();
        Assert.True(Ink(frame, new Rectangle(50, 131, 400, 50), Color.FromArgb(10, 112, 236)) > 200);
        Assert.True(Ink(frame, new Rectangle(765, 130 + 11 * 34, 145, 32), Color.FromArgb(10, 100, 210)) > 100);
    }

    [Fact]
    public async Task WithNoDataForThePoolAndTimerNothingIsDrawnAndRenderingGoesOn()
    {
        // A sport changed while rendering clears the pool, and the new sport's first type is drawn.
        var changed = NewRenderer(19, CurrentSport.Swimming, ScoreboardType.Floating, PoolIdentifier.Pool1, 1);
        changed.Renderer.Settings.UseCustomName = true;
        changed.Renderer.Settings.StreamName = "No data";
        await RenderAsync(changed);
        changed.Renderer.Settings.Sport = CurrentSport.Diving;
        // Changing the sport while rendering picks the new sport's first scoreboard type and
        // resets the pool to None. No data is found, so blank frames follow.
        Assert.Equal((ScoreboardType.JudgesAwardsResult, PoolIdentifier.None), (changed.Renderer.Settings.ScoreboardType, changed.Renderer.Settings.PoolId));
        Assert.All((await RenderAsync(changed)).Pixels, b => Assert.Equal(0, b));
        changed.Renderer.Settings.Sport = CurrentSport.WaterPolo;
        Assert.Equal(ScoreboardType.TimeAndScoresBug, changed.Renderer.Settings.ScoreboardType);
        Assert.All((await RenderAsync(changed)).Pixels, b => Assert.Equal(0, b));
        Assert.True(changed.Renderer.IsRendering);
        await changed.StopRenderingAsync();

        // Water polo starts without a timer.
        var bar = NewRenderer(20, CurrentSport.WaterPolo, ScoreboardType.TimeAndScoresBar, PoolIdentifier.Renvenix, 1);
        // Timer 0 matches no data, so frames stay blank while rendering continues.
        bar.Renderer.Settings.TimerNumber = 0;
        Assert.All((await RenderAsync(bar)).Pixels, b => Assert.Equal(0, b));
        Assert.True(bar.Renderer.IsRendering);
        await bar.StopRenderingAsync();
    }
}
