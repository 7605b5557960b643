namespace MelteNix.Models;

/// <summary>
/// Everything the data store holds for one pool and timer pair, one part a sport.
/// </summary>
internal class AquaticsInputData
{
    public SwimmingData SwimmingData { get; } = new();

    public DivingData DivingData { get; } = new();

    public PoloData PoloData { get; } = new();
}
