using MelteNix.Common;
using MelteNix.Interfaces;
using Newtonsoft.Json;

namespace MelteNix.Settings;

/// <summary>
/// Loads and saves one settings file in the data folder as JSON, colours as #RRGGBBAA.
/// </summary>
internal sealed class SettingsManager<T> where T : class, IUserSettings, new()
{
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        Formatting = Formatting.Indented,
        Converters = { new ColorJsonConverter() }
    };

    public SettingsManager(string fileName)
    {
        FileName = fileName;
    }

    public string FileName { get; }

    public string FilePath => Path.Combine(StreamingScoreboardConstants.DataDir, FileName);

    public T Settings { get; private set; } = new();

    /// <summary>
    /// Reads the file; without a readable file the defaults are restored.
    /// </summary>
    public void LoadSettings()
    {
        try
        {
            Settings = JsonConvert.DeserializeObject<T>(File.ReadAllText(FilePath), JsonSettings) ?? throw new JsonException("Empty settings file");
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            Settings = new T();
            Settings.RestoreDefaults();
        }
    }

    public void SaveSettings()
    {
        Directory.CreateDirectory(StreamingScoreboardConstants.DataDir);
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(Settings, JsonSettings));
    }
}
