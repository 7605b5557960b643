/*
 * Tests that user settings start from their defaults, survive a save and reload in the temporary
 * data folder, and fall back to the defaults when the file cannot be read. The colour converter
 * writes and reads colours as #RRGGBBAA text. Display names are built from last and first names in
 * each format and casing.
 */
using System.Drawing;
using LanviTia.CommonData.Enums;
using MelteNix.Common;
using MelteNix.Helpers;
using MelteNix.Settings;
using Newtonsoft.Json;
using Xunit;
using static MelteNix.Tests.TestProgram;

namespace MelteNix.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsStartFromTheDefaultsAndSurviveASaveAndLoad()
    {
        // Touching Container points the data folder at the temporary directory before the manager
        // is built, so the file is written there.
        _ = Container;
        var manager = new SettingsManager<UserSettings>("settingsTest.json");
        manager.LoadSettings();
        var defaults = Assert.Single(manager.Settings.RendererSettings);
        // The defaults hold a single renderer setting: Pool1, with twelve lane geometries whose
        // first height is 135.
        Assert.Equal((UserSettings.CurrentVersion, PoolIdentifier.Pool1, 12, 135), (manager.Settings.Version, defaults.PoolId, defaults.LaneGeometries.Count, defaults.LaneGeometries[0].Height));

        defaults.TeamTwoColor = Color.FromArgb(128, 1, 2, 3);
        defaults.SwimmingBasicHeaderText = null;
        defaults.LaneGeometries[2].Height = 99;
        manager.SaveSettings();
        // ARGB(128, 1, 2, 3) is written as red 01, green 02, blue 03, then alpha 80, which is hex
        // for 128.
        Assert.Contains("\"TeamTwoColor\": \"#01020380\"", File.ReadAllText(Path.Combine(DataDir, "settingsTest.json")));

        var reloaded = new SettingsManager<UserSettings>("settingsTest.json");
        reloaded.LoadSettings();
        var loaded = Assert.Single(reloaded.Settings.RendererSettings);
        Assert.Equal(Color.FromArgb(128, 1, 2, 3), loaded.TeamTwoColor);
        // A null saved as null reloads as null, not as the default.
        Assert.Null(loaded.SwimmingBasicHeaderText);
        // A colour left untouched reloads as its default, 10, 112, 236.
        Assert.Equal(Color.FromArgb(10, 112, 236), loaded.DivingAwardsHeaderBackground);
        Assert.Equal((99, 12), (loaded.LaneGeometries[2].Height, loaded.LaneGeometries.Count));

        // An unreadable file gives the defaults again.
        File.WriteAllText(reloaded.FilePath, "{ not json");
        // Reloading from a file that is not JSON gives the defaults again, including the header
        // colour set to null above.
        reloaded.LoadSettings();
        Assert.Equal(Color.FromArgb(10, 112, 236), Assert.Single(reloaded.Settings.RendererSettings).SwimmingBasicHeaderText);
    }

    [Theory]
    [InlineData("\"#FF000080\"", 128, 255, 0, 0)]
    [InlineData("\"#0a70ecff\"", 255, 10, 112, 236)]
    public void ColoursAreReadAsRedGreenBlueAlpha(string json, int a, int r, int g, int b)
    {
        // In "#FF000080", FF gives red 255 and 80 gives alpha 128. The second row shows that
        // lowercase hex digits are read as well.
        Assert.Equal(Color.FromArgb(a, r, g, b), JsonConvert.DeserializeObject<Color?>(json, new ColorJsonConverter()));
    }

    [Fact]
    public void ColourTextThatIsNotAColourReadsEmptyAndNullStaysNull()
    {
        // Text that is not in # form reads as Color.Empty rather than failing. A JSON null stays
        // null in both directions.
        Assert.Equal(Color.Empty, JsonConvert.DeserializeObject<Color?>("\"blue\"", new ColorJsonConverter()));
        Assert.Null(JsonConvert.DeserializeObject<Color?>("null", new ColorJsonConverter()));
        Assert.Equal("null", JsonConvert.SerializeObject((Color?)null, new ColorJsonConverter()));
    }

    [Theory]
    [InlineData(NameFormat.LastOnly, NameCasing.Mixed, "de Wit")]
    [InlineData(NameFormat.FirstLast, NameCasing.Upper, "ANA DE WIT")]
    [InlineData(NameFormat.LastFirst, NameCasing.Title, "DE WIT, Ana")]
    [InlineData(NameFormat.InitialLast, NameCasing.Mixed, "A de Wit")]
    [InlineData(NameFormat.FirstInitial, NameCasing.Title, "Ana D")]
    [InlineData(NameFormat.LastInitial, NameCasing.Mixed, "de Wit, A")]
    public void NamesAreShownInTheChosenFormat(NameFormat format, NameCasing casing, string expected)
    {
        // LastFirst with Title casing gives "DE WIT, Ana": the last name is upper-cased and the
        // first name is kept as given.
        Assert.Equal(expected, StringHelpers.GetDisplayName("de Wit", "Ana", format, casing));
    }

    [Fact]
    public void MissingNamePartsLeaveNoStraySeparators()
    {
        // A missing part drops its separator too: "de Wit" with no first name gives no trailing
        // comma, and no names at all gives an empty string.
        Assert.Equal("de Wit", StringHelpers.GetDisplayName("de Wit", null, NameFormat.LastFirst, NameCasing.Mixed));
        Assert.Equal("Ana", StringHelpers.GetDisplayName(null, "Ana", NameFormat.FirstLast, NameCasing.Mixed));
        Assert.Equal("", StringHelpers.GetDisplayName(null, null, NameFormat.LastInitial, NameCasing.Upper));
    }
}
