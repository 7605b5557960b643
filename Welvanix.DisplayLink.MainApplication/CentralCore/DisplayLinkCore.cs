using System.Collections.Concurrent;

namespace Welvanix.DisplayLink.CentralCore
{
    /// <summary>
    /// The program's data hub. The inputs write data items into it and the outputs read them back.
    /// An item is named by its class, its name, the pool and row index it belongs to (null for
    /// none) and the 0-based timer. An item that was never written reads as an empty string.
    /// </summary>
    public sealed class DisplayLinkCore
    {
        private static readonly DisplayLinkCore _core = new DisplayLinkCore();

        private readonly ConcurrentDictionary<string, string> _dataItems = new ConcurrentDictionary<string, string>();

        private DisplayLinkCore()
        {
        }

        /// <summary>
        /// One core serves the whole process.
        /// </summary>
        public static DisplayLinkCore GetDisplayLinkCore()
        {
            return _core;
        }

        public string GetDataItemFromClass(string className, string itemName, int? pool, int? index, int timer)
        {
            return _dataItems.TryGetValue(Key(className, itemName, pool, index, timer), out var value) ? value : string.Empty;
        }

        public void SetDataItemInClass(string className, string itemName, int? pool, int? index, int timer, string value)
        {
            _dataItems[Key(className, itemName, pool, index, timer)] = value ?? string.Empty;
        }

        private static string Key(string className, string itemName, int? pool, int? index, int timer)
        {
            return $"{className}|{itemName}|{pool}|{index}|{timer}";
        }
    }
}
