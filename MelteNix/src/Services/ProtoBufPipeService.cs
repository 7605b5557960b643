/*
 * Connects as a client to a named pipe on the local machine and exchanges length-prefixed protobuf
 * messages with the server over it. OpenAsync blocks until it connects, publishes an opened event
 * and starts a read loop. The loop deserializes MessageBase subclasses and hands each kind to
 * DataStoreService, and it sets DataInputStatus from the server's version message. ActivatePool
 * messages from the event aggregator are written back over the same pipe while it is connected.
 * CloseAsync cancels the token and closes the pipe to break a pending read, then awaits the loop,
 * which normally disposes the pipe, sets Closed and publishes a closed event.
 */
using System.IO.Pipes;
using System.Threading;
using MelteNix.Common;
using MelteNix.Enums;
using MelteNix.Interfaces;
using MelteNix.PubSubEvents;
using Microsoft.Extensions.Logging;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using ProtoBuf;

namespace MelteNix.Services
{
    internal sealed class ProtoBufPipeService : BindableBase
    {
        private readonly DataStoreService _dataStore;
        private readonly IEventAggregator _eventAggregator;
        private readonly IClientLogger _logger;
        private DataInputStatus _dataInputStatus;
        /// <summary>
        /// Created on each successful open, and its token is copied into _token so the read loop
        /// can check for cancellation.
        /// </summary>
        private CancellationTokenSource? _pipeCancellationTokenSource;
        /// <summary>
        /// Set by OpenAsync and used both by the read loop and by SendViaPipe, so writes share the
        /// stream that is being read.
        /// </summary>
        private NamedPipeClientStream? _pipeToServer;
        /// <summary>
        /// Awaited by CloseAsync, so closing completes only after the read loop has returned.
        /// </summary>
        private Task? _readTask;
        private CancellationToken _token;

        /// <summary>
        /// Dependencies come from the global Prism container, so it must be set up before
        /// construction. With keepSubscriberReferenceAlive set to true the aggregator keeps this
        /// service alive, and the handler runs on a background thread.
        /// </summary>
        public ProtoBufPipeService()
        {
            _eventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
            _logger = ContainerLocator.Container.Resolve<IClientLogger>();
            _dataStore = ContainerLocator.Container.Resolve<DataStoreService>();
            _eventAggregator.GetEvent<ActivatePoolEvent>().Subscribe(ActivatePool, ThreadOption.BackgroundThread, true);
            // Stays NotOpenYet until OpenAsync moves it to InvalidVersion.
            DataInputStatus = DataInputStatus.NotOpenYet;
        }

        public DataInputStatus DataInputStatus
        {
            get => _dataInputStatus;
            // SetProperty raises PropertyChanged only when the value actually changes.
            set => SetProperty(ref _dataInputStatus, value);
        }

        /// <summary>
        /// nameof yields the literal text PIPE, which prefixes every log line.
        /// </summary>
        public static string InputName => nameof(DataInput.DataInputType.PIPE);


        /// <summary>
        /// The null-conditional check also covers the time before any open, and a message that
        /// arrives while disconnected is dropped rather than queued.
        /// </summary>
        private void ActivatePool(ActivatePoolMessage obj)
        {
            if (_pipeToServer?.IsConnected ?? false)
            {
                _logger.LogTrace($"{InputName}: {nameof(ActivatePool)} - {obj.PoolId}:{obj.TimerNumber}, {obj.IsActive}");
                SendViaPipe(obj);
            }
        }

        /// <summary>
        /// The order is cancel, then close. The synchronous read takes no token, so only closing
        /// the pipe unblocks a read that is waiting.
        /// </summary>
        public Task<bool> CloseAsync()
        {
            return Task.Run(async () =>
            {
                _logger.LogInformation(InputName + @": Closing");

                if (_pipeCancellationTokenSource != null)
                {
                    _pipeCancellationTokenSource.Cancel();
                    _pipeToServer?.Close();
                    try
                    {
                        // The null-forgiving operator relies on OpenAsync setting _readTask
                        // whenever the token source exists.
                        await _readTask!;
                    }
                    catch (OperationCanceledException oce)
                    {
                        Console.WriteLine(oce);
                    }
                    finally
                    {
                        _pipeCancellationTokenSource.Dispose();
                        // A second close then only logs, as one before any open does.
                        _pipeCancellationTokenSource = null;
                    }
                }

                _logger.LogInformation(InputName + @": Closed");
                // A fault in the read task other than cancellation propagates through the await,
                // so the returned task faults instead of yielding true.
                return true;
            });
        }

        /// <summary>
        /// Connect() has no timeout, so the returned task does not complete until a server is
        /// listening on the pipe.
        /// </summary>
        public Task<bool> OpenAsync()
        {
            return Task.Run(() =>
            {
                _logger.LogInformation(InputName + @": Starting Pipe to LanviTia.StreamingScoreboard.DLPipe");
                // The server name "." means the local machine.
                _pipeToServer = new NamedPipeClientStream(@".", @"LanviTia.StreamingScoreboard.DLPipe",
                    PipeDirection.InOut, PipeOptions.Asynchronous);

                _logger.LogInformation(InputName + @": Trying to Connect");
                _pipeToServer.Connect();
                _logger.LogInformation(InputName + @": Connected!");

                _eventAggregator.GetEvent<ProtoBufPipeOpenedEvent>().Publish();
                _pipeCancellationTokenSource = new CancellationTokenSource();
                _token = _pipeCancellationTokenSource.Token;
                // ReadAsync runs synchronously inside Task.Run, so the blocking reads hold a
                // thread-pool thread for as long as the pipe is open.
                _readTask = Task.Run(ReadAsync);
                // The status stays InvalidVersion until the server sends a version message of "7".
                DataInputStatus = DataInputStatus.InvalidVersion;
                return true;
            });
        }

        /// <summary>
        /// Returns true only for a message of an unlisted type whose Data equals quit in any case,
        /// which stops the read loop. Every other message returns false.
        /// </summary>
        private bool ProcessMessage(MessageBase msg)
        {
            switch (msg)
            {
                case LaneDataMessage laneDataMessage:
                    _dataStore.ProcessLaneDataMessage(laneDataMessage);
                    break;
                case RunningTimeMessage runningTimeMessage:
                    _dataStore.ProcessRunningTimeMessage(runningTimeMessage);
                    break;
                case SwimmingDataMessage swimmingDataMessage:
                    _dataStore.ProcessSwimmingDataMessage(swimmingDataMessage);
                    break;
                case DivingDataMessage divingDataMessage:
                    _dataStore.ProcessDivingDataMessage(divingDataMessage);
                    break;
                case WaterPoloTimesMessage waterPoloTimesMessage:
                    _dataStore.ProcessWaterPoloTimesMessage(waterPoloTimesMessage);
                    break;
                case WaterPoloDataMessage waterPoloDataMessage:
                    _dataStore.ProcessWaterPoloDataMessage(waterPoloDataMessage);
                    break;
                case LeaderboardMessage leaderboardMessage:
                    _dataStore.ProcessLeaderboardMessage(leaderboardMessage);
                    break;
                case ApiVersionNumberMessage versionNumberMessage:
                    // The check is a plain string comparison, so "7" passes but "07" or "7.0"
                    // gives InvalidVersion. A later version message can move the status either
                    // way.
                    if (versionNumberMessage.VersionNumber == "7")
                        DataInputStatus = DataInputStatus.OpenAndParsingCorrectly;
                    else
                        DataInputStatus = DataInputStatus.InvalidVersion;

                    break;
                default:
                {
                    if (string.Equals(msg.Data, "quit", StringComparison.InvariantCultureIgnoreCase))
                        return true;
                    // A message of an unlisted type is echoed to the console, and null Data prints
                    // as an empty line.
                    Console.WriteLine(msg.Data ?? "");
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads one message per pass until cancelled. Base128 must match the prefix style that the
        /// server writes.
        /// </summary>
        private Task ReadAsync()
        {
            while (!_token.IsCancellationRequested)
            {
                MessageBase? msg = null;
                try
                {
                    msg = Serializer.DeserializeWithLengthPrefix<MessageBase>(_pipeToServer, PrefixStyle.Base128);
                }
                catch (ObjectDisposedException)
                {}
                // Where pipes are sockets (Linux), closing the pipe under a pending read, or the
                // server dropping it, fails the read with an IOException instead.
                catch (IOException)
                {}
                catch (OperationCanceledException)
                {
                    _logger.LogTrace(@"Pipe Canceled");
                    // This early return skips the teardown below, so the pipe is not disposed, the
                    // status stays as it was and no closed event is published.
                    return Task.CompletedTask;
                }
                catch (MissingMethodException e)
                {
                    _logger.LogError(e, InputName + @": Unreadable message");
                }
                

                // A null message comes from end of stream or from a swallowed disposed, I/O or
                // missing-method exception, and either way it ends the loop.
                if (msg is null)
                    break;
                if (ProcessMessage(msg))
                    break;
            }

            // Reached when the loop breaks or sees cancellation at its test. Closing an already
            // closed stream does nothing, so this is fine after CloseAsync.
            _pipeToServer!.Close();
            _pipeToServer.Dispose();
            // This is set on the reading thread, so PropertyChanged is raised off the UI thread.
            DataInputStatus = DataInputStatus.Closed;
            _logger.LogInformation(InputName + @": Server Disconnected!");
            // Subscribers see the closed event only after the status has already become Closed.
            _eventAggregator.GetEvent<ProtoBufPipeClosedEvent>().Publish();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Uses the same Base128 length-prefix framing as the read loop. Every exception is logged
        /// and swallowed, so the background event handler never throws.
        /// </summary>
        private void SendViaPipe(MessageBase message)
        {
            try
            {
                Serializer.SerializeWithLengthPrefix(_pipeToServer, message, PrefixStyle.Base128);
            }
            catch (ObjectDisposedException e)
            {
                _logger.LogError($"{nameof(SendViaPipe)} - {nameof(ObjectDisposedException)}\r\n\t{e.Message}");
            }
            catch (InvalidOperationException e)
            {
                _logger.LogError($"{nameof(SendViaPipe)} - {nameof(InvalidOperationException)}\r\n\t{e.Message}");
            }
            catch (Exception e)
            {
                _logger.LogError($"{nameof(SendViaPipe)} - Exception {e.Message}\r\n\t{e.Message}");
            }
        }
    }
}
