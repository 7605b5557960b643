/*
 * Converts nullable Color values to and from Newtonsoft.Json string tokens shaped as #RRGGBBAA,
 * writing and reading JSON null for a missing color.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Drawing;
using Newtonsoft.Json;

namespace MelteNix.Settings;

public class ColorJsonConverter : JsonConverter<Color?>
{
    /// <summary>
    /// The pattern is unanchored, so a matching #RRGGBBAA anywhere inside a longer string is
    /// accepted, in either letter case.
    /// </summary>
    private static readonly Regex _regex = new Regex("#(?<Red>[0-9A-F]{2})(?<Green>[0-9A-F]{2})(?<Blue>[0-9A-F]{2})(?<Alpha>[0-9A-F]{2})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public override void WriteJson(JsonWriter writer, Color? value, JsonSerializer serializer)
    {
        if (!value.HasValue)
        {
            writer.WriteToken(JsonToken.Null);
        }
        else
        {
            // Alpha goes last, so opaque red becomes "#FF0000FF".
            writer.WriteToken(JsonToken.String, $"#{value.Value.R:X2}{value.Value.G:X2}{value.Value.B:X2}{value.Value.A:X2}");
        }
    }

    public override Color? ReadJson(JsonReader reader, Type objectType, Color? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        string jsonString = (string)reader.Value;
        if (jsonString != null)
        {
            Match match = _regex.Match(jsonString);

            if (match.Success)
            {
                // Each group holds exactly two hex digits, so these parses cannot fail and their
                // results are not checked.
                byte.TryParse(match.Groups["Red"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte red);
                byte.TryParse(match.Groups["Green"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte green);
                byte.TryParse(match.Groups["Blue"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte blue);
                byte.TryParse(match.Groups["Alpha"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte alpha);

                // FromArgb takes alpha first, reordering it from its trailing position in the
                // string.
                return Color.FromArgb(alpha, red, green, blue);
            }
        }

        // Text that does not match gives Color.Empty, not null.
        return Color.Empty;
    }
}
