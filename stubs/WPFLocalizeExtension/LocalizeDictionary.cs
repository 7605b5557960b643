// Stand-in for WPFLocalizeExtension's dictionary (WPFLocalizeExtension.Engine.LocalizeDictionary):
// the one instance and its MissingKeyEvent, which MelteNix writes to the console. No view here
// looks up a localized key, so the event is never raised.
using System;

namespace WPFLocalizeExtension.Engine
{
    public class MissingKeyEventArgs : EventArgs
    {
        public MissingKeyEventArgs(string key) => Key = key;

        public string Key { get; }
    }

    public class LocalizeDictionary
    {
        public static LocalizeDictionary Instance { get; } = new();

        public event EventHandler<MissingKeyEventArgs>? MissingKeyEvent;
    }
}
