/*
 * Lists race phases from BehindBlocks through the start commands to Running, Finished and Reset.
 */
namespace MelteNix.Enums
{
    public enum RaceRunningState : int
    {
        None = 0,

        BehindBlocks,

        OnBlocks,

        BackstrokeInWater,

        BackstrokePlaceFeet,

        TakeYourMark,

        Running,

        Finished,

        Reset,
    }
}
