using Prism.Mvvm;

namespace MelteNix.Models;

/// <summary>
/// The height and top margin of one lane in the pool overlay's source space.
/// </summary>
internal class LaneGeometry : BindableBase
{
    private int _laneNumber;
    private int _height;
    private int _topMargin;

    public int LaneNumber
    {
        get => _laneNumber;
        set => SetProperty(ref _laneNumber, value);
    }

    public int Height
    {
        get => _height;
        set => SetProperty(ref _height, value);
    }

    public int TopMargin
    {
        get => _topMargin;
        set => SetProperty(ref _topMargin, value);
    }

    public LaneGeometry Clone() => new() { LaneNumber = LaneNumber, Height = Height, TopMargin = TopMargin };
}
