/*
 * Connects as a client to DisplayLink's named pipe and exchanges protobuf messages, each framed by
 * a base-128 length prefix; SetItem writes data items straight into this process's core. A test
 * calls Activate, then waits with ReadUntil, which loops over Read. The assembly attribute stops
 * tests running at once against the one pipe name and the shared core.
 */
using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using MelteNix.Common;
using ProtoBuf;
using Welvanix.DisplayLink.CentralCore;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DisplayLink.Tests
{
    /// <summary>
    /// The overlay client's end of DisplayLink's pipe, speaking the shared protocol.
    /// </summary>
    internal sealed class PipeClient : IDisposable
    {
        private readonly NamedPipeClientStream _pipe = new NamedPipeClientStream(".", "LanviTia.StreamingScoreboard.DLPipe", PipeDirection.InOut);

        public PipeClient()
        {
            // Waits up to ten seconds for the server, and throws TimeoutException if none is
            // listening.
            _pipe.Connect(10000);
        }

        public static void SetItem(string itemName, int? pool, int? index, int timer, string value, string className = "WELVANIX Aquatic Sports")
        {
            // This goes into the in-process core, not over the pipe.
            DisplayLinkCore.GetDisplayLinkCore().SetDataItemInClass(className, itemName, pool, index, timer, value);
        }

        public void Send(MessageBase message)
        {
            Serializer.SerializeWithLengthPrefix(_pipe, message, PrefixStyle.Base128);
            _pipe.Flush();
        }

        public void Activate(PoolIdentifier pool, int timer, bool active = true)
        {
            Send(new ActivatePoolMessage { PoolId = pool, TimerNumber = timer, IsActive = active });
        }

        /// <summary>
        /// The next message, or null when the server closed the pipe; fails after the timeout.
        /// </summary>
        public MessageBase Read(int timeoutMs = 10000)
        {
            // The read runs on a pool task so that Wait can give up after the timeout.
            var read = Task.Run(() => Serializer.DeserializeWithLengthPrefix<MessageBase>(_pipe, PrefixStyle.Base128));
            if (!read.Wait(timeoutMs))
                throw new TimeoutException("No message from DisplayLink");
            // A failed deserialization surfaces here wrapped in an AggregateException.
            return read.Result;
        }

        /// <summary>
        /// Skips messages until one of type T for the pool and timer arrives.
        /// </summary>
        public T ReadUntil<T>(PoolIdentifier pool, int timer, Func<T, bool> match = null, int seconds = 15) where T : MessageBase
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline)
            {
                // Messages of other types, pools or timers are dropped, not kept. Each Read can
                // block for up to ten seconds, so with seconds = 15 a read started at 14 s can end
                // at 24 s.
                if (Read() is T message && message.PoolId == pool && message.TimerNumber == timer && (match == null || match(message)))
                    return message;
            }

            throw new TimeoutException("No " + typeof(T).Name);
        }

        public void Dispose()
        {
            _pipe.Dispose();
        }
    }
}
