using Prism.Events;

namespace MelteNix.PubSubEvents
{
    /// <summary>
    /// No payload: the shell copies every renderer's settings back and saves them.
    /// </summary>
    class UpdateAndSaveSettingsEvent : PubSubEvent { }
}
