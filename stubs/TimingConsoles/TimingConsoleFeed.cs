// Stand-in for the timing consoles and the meet-management link that fill the DisplayLink core.
// Those are devices and another program, so this reads a text file that the user writes instead,
// one data item a line:  Class|Item|Pool|Index|Timer|Value  (pool and index blank for none, the
// timer 0-based as the core counts it). The file is named by the environment variable
// DISPLAYLINK_FEED and read again whenever it changes, so a running clock can be simulated by
// rewriting it. An item that leaves the file is written back as empty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Welvanix.DisplayLink.CentralCore;

namespace Welvanix.DisplayLink.Stubs.TimingConsoles
{
    public sealed class TimingConsoleFeed : IDisposable
    {
        public const string FeedFileVariable = "DISPLAYLINK_FEED";

        private readonly string _path;
        private readonly Timer _pollTimer;
        private readonly Dictionary<string, string[]> _written = new Dictionary<string, string[]>();
        private DateTime _lastWrite;
        private long _lastLength = -1;

        private TimingConsoleFeed(string path)
        {
            _path = path;
            _pollTimer = new Timer(Poll, null, 0, 200);
        }

        /// <summary>
        /// Starts feeding from the file that DISPLAYLINK_FEED names; without it there is no feed.
        /// </summary>
        public static TimingConsoleFeed Start()
        {
            var path = Environment.GetEnvironmentVariable(FeedFileVariable);
            return string.IsNullOrWhiteSpace(path) ? null : new TimingConsoleFeed(Path.GetFullPath(path));
        }

        private void Poll(object state)
        {
            lock (_written)
            {
                try
                {
                    var info = new FileInfo(_path);
                    if (!info.Exists || (info.LastWriteTimeUtc == _lastWrite && info.Length == _lastLength))
                        return;

                    _lastWrite = info.LastWriteTimeUtc;
                    _lastLength = info.Length;
                    Load(File.ReadAllLines(_path));
                }
                catch (IOException)
                {
                    // The file is being written; the next poll reads it.
                    _lastLength = -1;
                }
            }
        }

        private void Load(string[] lines)
        {
            var core = DisplayLinkCore.GetDisplayLinkCore();
            var seen = new HashSet<string>();
            foreach (var line in lines)
            {
                var parts = line.Split(new[] { '|' }, 6);
                if (parts.Length < 6 || !int.TryParse(parts[4].Trim(), out _))
                    continue;

                var key = string.Join("|", parts, 0, 5);
                Write(core, parts, parts[5]);
                seen.Add(key);
                _written[key] = parts;
            }

            foreach (var gone in new List<string>(_written.Keys))
            {
                if (seen.Contains(gone))
                    continue;

                Write(core, _written[gone], string.Empty);
                _written.Remove(gone);
            }
        }

        private static void Write(DisplayLinkCore core, string[] parts, string value)
        {
            core.SetDataItemInClass(parts[0].Trim(), parts[1].Trim(), Number(parts[2]), Number(parts[3]), int.Parse(parts[4].Trim()), value);
        }

        private static int? Number(string text)
        {
            return int.TryParse(text.Trim(), out var number) ? number : (int?)null;
        }

        public void Dispose()
        {
            _pollTimer.Dispose();
        }
    }
}
