/*
 * Lists transition directions relative to the blocks, where each transition either stops or
 * vanishes at its end.
 */
namespace MelteNix.Enums
{
    public enum TransitionDirection : int
    {
        None = 0,
        TowardBlocksStop,
        AwayFromBlocksStop,
        TowardBlocksVanish,
        AwayFromBlocksVanish
    }
}
