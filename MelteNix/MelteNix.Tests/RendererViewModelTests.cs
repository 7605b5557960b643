/*
 * Tests the renderer view model built by NewRenderer from an id, sport, scoreboard type, pool and
 * timer. Changing the sport on the renderer's settings swaps the offered scoreboard types, timer
 * numbers and pool choice, and raises the settings-save event. Low quality halves the frame and
 * lane offsets only for the lane graphics type. The start and stop commands follow the pool, the
 * timer, the licence and whether rendering is running.
 */
using MelteNix.Common;
using MelteNix.Enums;
using MelteNix.PubSubEvents;
using Xunit;
using static MelteNix.Tests.NdiRendererTests;
using static MelteNix.Tests.TestProgram;

namespace MelteNix.Tests;

public class RendererViewModelTests
{
    [Fact]
    public void TheSportSetsTheOffersAndAUserChangeClearsThePool()
    {
        var saves = 0;
        // The save counter uses the shared event aggregator, so it counts saves from anything
        // published while this test runs.
        Events.GetEvent<UpdateAndSaveSettingsEvent>().Subscribe(() => Interlocked.Increment(ref saves));
        var renderer = NewRenderer(21, CurrentSport.Diving, ScoreboardType.Leaderboard, PoolIdentifier.Pool2, 3);
        // Building the view model alone publishes no save.
        Assert.Equal(0, saves);
        Assert.Equal((PoolIdentifier.Pool2, 3, ScoreboardType.Leaderboard), (renderer.Renderer.Settings.PoolId, renderer.Renderer.Settings.TimerNumber, renderer.Renderer.Settings.ScoreboardType));
        // Diving offers timers 1 to 4 and labels the pool choice as an event number.
        Assert.Equal(new[] { 1, 2, 3, 4 }, renderer.TimerNumbers);
        Assert.Equal("Event {0}", renderer.PoolSelectionFormatString);

        // The sport is set on the settings object, not on the view model, so the checks below show
        // that the view model follows changes made to its settings.
        renderer.Renderer.Settings.Sport = CurrentSport.Swimming;
        Assert.Equal(new[] { "Basic Grid", "HD Lane Graphics" }, renderer.AvailableScoreboardTypes.Select(t => t.DisplayName));
        Assert.Equal(ScoreboardType.Floating, renderer.Renderer.Settings.ScoreboardType);
        Assert.Equal(new[] { 1, 2 }, renderer.TimerNumbers);
        // A user change of sport resets the pool to None and the timer to 1, so a fresh choice is
        // needed before starting.
        Assert.Equal((PoolIdentifier.None, 1), (renderer.Renderer.Settings.PoolId, renderer.Renderer.Settings.TimerNumber));
        Assert.True(renderer.ShowPoolSelection);
        // Checked as at least one, since a single sport change may publish more than one save.
        Assert.True(saves >= 1);

        renderer.Renderer.Settings.Sport = CurrentSport.WaterPolo;
        Assert.Equal(ScoreboardType.TimeAndScoresBug, Assert.Single(renderer.AvailableScoreboardTypes).ScoreboardType);
        // Water polo offers nine input ids and hides the pool selection.
        Assert.Equal(9, renderer.InputIds.Count);
        Assert.False(renderer.ShowPoolSelection);
    }

    [Fact]
    public void LowQualityHalvesTheLaneGraphicsFrameAndItsOffsets()
    {
        var renderer = NewRenderer(22, CurrentSport.Swimming, ScoreboardType.InLanes, PoolIdentifier.Pool1, 1);
        var settings = renderer.Renderer.Settings;
        settings.UseLowQuality = true;
        // Halving 1920×1080 gives 960×540. The lane offsets halve likewise: 700 becomes 350, 400
        // becomes 200 and 20 becomes 10.
        Assert.Equal((960, 540, 350, 200, 10), (renderer.Renderer.FullFrameWidth, renderer.Renderer.FullFrameHeight, settings.LanesTopOffsetX, settings.LanesBottomOffsetX, settings.LanesTopEdgeOffsetY));

        // Saved low-quality settings already hold halved offsets, so applying them halves nothing.
        var applied = NewRenderer(23, CurrentSport.Swimming, ScoreboardType.InLanes, PoolIdentifier.Pool1, 1);
        // The applied settings already say low quality and hold 350. The frame still drops to 960,
        // but the offset stays 350 rather than becoming 175.
        applied.ApplySettings(settings);
        Assert.Equal((960, 350), (applied.Renderer.FullFrameWidth, applied.Renderer.Settings.LanesTopOffsetX));

        settings.UseLowQuality = false;
        // Turning low quality off doubles the values back: 350 to 700, 200 to 400 and 10 to 20.
        Assert.Equal((1920, 1080, 700, 400, 20), (renderer.Renderer.FullFrameWidth, renderer.Renderer.FullFrameHeight, settings.LanesTopOffsetX, settings.LanesBottomOffsetX, settings.LanesTopEdgeOffsetY));

        // Other scoreboard types keep their frame.
        var grid = NewRenderer(24, CurrentSport.Swimming, ScoreboardType.Floating, PoolIdentifier.Pool1, 1);
        grid.Renderer.Settings.UseLowQuality = true;
        // For the Floating type, low quality leaves both the frame width and the offset unchanged.
        Assert.Equal((1920, 700), (grid.Renderer.FullFrameWidth, grid.Renderer.Settings.LanesTopOffsetX));
    }

    [Fact]
    public async Task StartNeedsAFullChoiceAndALicenceAndStopNeedsRendering()
    {
        var renderer = NewRenderer(25, CurrentSport.Swimming, ScoreboardType.Floating, PoolIdentifier.Pool1, 1);
        var start = renderer.StartRenderingCommand;
        // With a pool, a timer and a licence, start is enabled, and stop is disabled because
        // nothing is rendering.
        Assert.True(start.CanExecute(null));
        Assert.False(renderer.StopRenderingCommand.CanExecute(null));

        var changes = 0;
        // Counts CanExecuteChanged raises to show that licence, pool and timer changes refresh the
        // command.
        start.CanExecuteChanged += (_, _) => changes++;
        renderer.IsLicensed = false;
        Assert.False(start.CanExecute(null));
        renderer.IsLicensed = true;
        renderer.Renderer.Settings.PoolId = PoolIdentifier.None;
        Assert.False(start.CanExecute(null));
        // At least three raises: the licence off, the licence on, and the pool cleared.
        Assert.True(changes >= 3);
        renderer.Renderer.Settings.PoolId = PoolIdentifier.Pool1;
        // For swimming, timer 0 counts as no timer chosen, so start is disabled.
        renderer.Renderer.Settings.TimerNumber = 0;
        Assert.False(start.CanExecute(null));
        renderer.Renderer.Settings.TimerNumber = 1;

        await renderer.StartRenderingAsync();
        // While rendering, the two commands swap: start is disabled and stop is enabled.
        Assert.False(start.CanExecute(null));
        Assert.True(renderer.StopRenderingCommand.CanExecute(null));
        await renderer.StopRenderingAsync();
        Assert.True(start.CanExecute(null));
        Assert.False(renderer.StopRenderingCommand.CanExecute(null));

        // Water polo starts without a timer; unlicensed nothing renders.
        var polo = NewRenderer(26, CurrentSport.WaterPolo, ScoreboardType.TimeAndScoresBug, PoolIdentifier.Aurora, 0);
        polo.Renderer.Settings.TimerNumber = 0;
        // For water polo, timer 0 still allows start.
        Assert.True(polo.StartRenderingCommand.CanExecute(null));
        polo.IsLicensed = false;
        await polo.StartRenderingAsync();
        // Starting while unlicensed returns without rendering.
        Assert.False(polo.Renderer.IsRendering);
    }
}
