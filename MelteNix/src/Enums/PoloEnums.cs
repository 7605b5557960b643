/*
 * Defines the placement choices for the polo bar and bug graphics. In both enums, None is hidden
 * from display lists by DisplayExclusion and from property grids by Browsable(false). Only the bug
 * positions carry DisplayString text, so the bar positions show their member names.
 */
using ColoradoTime.CommonData.Attributes;
using System.ComponentModel;

namespace MelteNix.Enums
{
    internal enum PoloBarPosition : int
    {
        [DisplayExclusion]
        [Browsable(false)]
        None = 0,

        Top,

        Bottom,
    }

    internal enum PoloBugPosition : int
    {
        [DisplayExclusion]
        [Browsable(false)]
        None = 0,

        [DisplayString("Top Left")]
        TopLeft,

        [DisplayString("Top Right")]
        TopRight,

        [DisplayString("Bottom Left")]
        BottomLeft,

        [DisplayString("Bottom Right")]
        BottomRight
    }
}
