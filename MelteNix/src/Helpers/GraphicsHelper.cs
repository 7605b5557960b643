using System.Drawing;

namespace MelteNix.Helpers;

public static class GraphicsHelper
{
    /// <summary>
    /// Alpha is 255 × pct/100, so 50 gives 127. Any brush other than a SolidBrush comes back
    /// unchanged, as the same instance.
    /// </summary>
    public static Brush WithOpacity(this Brush b, int opacityPct) => b is SolidBrush sb
        ? new SolidBrush(Color.FromArgb((byte)(255.0 * (opacityPct / 100.0)), sb.Color.R, sb.Color.G, sb.Color.B))
        : b;

    public static Pen WithOpacity(this Pen p, int opacityPct)
    {
        var color = p.Color;
        var newColor = Color.FromArgb((byte)(255.0 * (opacityPct / 100.0)), color.R, color.G, color.B);
        // Only the colour, alignment and width carry over to the new pen.
        var pen = new Pen(newColor)
        {
            Alignment = p.Alignment,
            Width = p.Width
        };
        return pen;
    }

    /// <summary>
    /// Shrink the font for a string so we don't overflow its container.
    /// </summary>
    public static void DrawScaledString(this Graphics g, string str, Font font, Brush brush, RectangleF rect, StringFormat fmt)
    {
        // Measure the string's unscaled size
        var realSize = g.MeasureString(str, font);
        var xRatio = rect.Width / realSize.Width;

        // The font only ever shrinks, and never below half size. A box 60 wide with text 100 wide
        // gives 0.6, so 12pt becomes 7.2pt.
        xRatio = Math.Clamp(xRatio, 0.5f, 1.5f);

        if (xRatio < 1)
        {
            font = new Font(font.FontFamily, font.Size * xRatio, font.Style, font.Unit);
        }

        g.DrawString(str, font, brush, rect, fmt);

        // Only the shrunk font was made here; the caller's font stays theirs.
        if (xRatio < 1)
            font.Dispose();
    }
}
