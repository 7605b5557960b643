using MelteNix.Common;
using MelteNix.Enums;
using MelteNix.ViewModels;
using Xunit;
using static MelteNix.Tests.NdiRendererTests;
using static MelteNix.Tests.TestProgram;

namespace MelteNix.Tests;

public class RendererOptionsViewModelTests
{
    /// <summary>
    /// The dialog's view model without its constructor, which takes the dialog's window: a WPF
    /// type that cannot load here and plays no part in these rules.
    /// </summary>
    private static RendererOptionsViewModel NewOptions(MelteNix.Services.NdiRenderer renderer)
    {
        var options = (RendererOptionsViewModel)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(RendererOptionsViewModel));
        options.Renderer = renderer;
        return options;
    }

    [Fact]
    public void AJoystickMoveShiftsOnlyTheFocusedCornerAndCountsAsAChange()
    {
        var renderer = NewRenderer(31, CurrentSport.Swimming, ScoreboardType.InLanes, PoolIdentifier.Pool1, 1).Renderer;
        var settings = renderer.Settings;
        var options = NewOptions(renderer);
        Assert.True(renderer.AdjustingLanes);
        Assert.False(options.AnyChanges);

        (renderer.LanesTopBlocksFocused, renderer.LanesBottomBlocksFocused) = (false, true);
        renderer.MoveFocusedCorner(3, 2);
        // Right and down on screen: the bottom corner's offset counts up from the bottom.
        Assert.Equal((700, 20, 20, 403, 18, 20), (settings.LanesTopOffsetX, settings.LanesTopOffsetY, settings.LanesTopEdgeOffsetY, settings.LanesBottomOffsetX, settings.LanesBottomOffsetY, settings.LanesBottomEdgeOffsetY));
        Assert.True(options.AnyChanges);

        // From the right side, X counts from the right edge.
        settings.FromRightSide = true;
        (renderer.LanesTopBlocksFocused, renderer.LanesBottomBlocksFocused) = (true, false);
        renderer.MoveFocusedCorner(3, 2);
        (renderer.LanesTopBlocksFocused, renderer.LanesBottomEdgeFocused) = (false, true);
        renderer.MoveFocusedCorner(5, -4);
        Assert.Equal((697, 22, 20, 403, 18, 24), (settings.LanesTopOffsetX, settings.LanesTopOffsetY, settings.LanesTopEdgeOffsetY, settings.LanesBottomOffsetX, settings.LanesBottomOffsetY, settings.LanesBottomEdgeOffsetY));
    }

    [Fact]
    public void EditingALaneCountsAsAChange()
    {
        var renderer = NewRenderer(32, CurrentSport.Swimming, ScoreboardType.InLanes, PoolIdentifier.Pool1, 1).Renderer;
        var options = NewOptions(renderer);
        renderer.Settings.LaneGeometries[3].TopMargin = 12;
        Assert.True(options.AnyChanges);
    }
}
