/*
 * Lists the display states a single lane can be drawn in, including the states used while
 * clearing.
 */
namespace MelteNix.Enums
{
    public enum LaneRenderingState : int
    {
        None = 0,

        StartList,

        Split,

        Finish,

        Clear,

        ClearingSplit,

        ClearingStartList
    }
}
