namespace MelteNix.Interfaces
{
    /// <summary>
    /// Contract for stored user settings, with a read-only Version number.
    /// </summary>
    public interface IUserSettings
    {
        /// <summary>
        /// Resets all settings to default values.
        /// </summary>
        void RestoreDefaults();


        /// <summary>
        /// The version number of the settings.
        /// </summary>
        int Version { get; }
    }
}
