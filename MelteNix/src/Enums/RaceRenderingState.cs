/*
 * Lists the race display stages: start list, race running and reset, with None as the default.
 */
namespace MelteNix.Enums
{
    internal enum RaceRenderingState : int
    {
        None = 0,

        StartList,

        RaceRunning,

        RaceReset
    }
}
