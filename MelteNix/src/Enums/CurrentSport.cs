/*
 * Sports the renderer can show; None carries DisplayExclusion, so display lists leave it out.
 */
using ColoradoTime.CommonData.Attributes;

namespace MelteNix.Enums
{
    public enum CurrentSport : int
    {
        [DisplayExclusion]
        None = 0,

        [DisplayString("Swimming")]
        Swimming,

        [DisplayString("Diving")]
        Diving,

        [DisplayString("Water Polo")]
        WaterPolo
    }
}
