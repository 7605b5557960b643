/*
 * Tests the service that reads length-prefixed protobuf messages from a named pipe. Each test
 * creates the server end, connects the service through ConnectAsync, writes messages with Send,
 * and polls with Eventually until the service status or the shared data store shows the result.
 * The tests cover three cases: version and lane data being parsed, a published pool activation
 * being written back into the pipe, and the three ways the pipe closes (a Quit message, the server
 * going away, and CloseAsync).
 */
using System.IO.Pipes;
using MelteNix.Common;
using MelteNix.Enums;
using MelteNix.PubSubEvents;
using MelteNix.Services;
using ProtoBuf;
using Xunit;
using static MelteNix.Tests.TestProgram;

namespace MelteNix.Tests;

public class ProtoBufPipeServiceTests
{
    /// <summary>
    /// DisplayLink's end of the pipe, which the test writes messages into.
    /// </summary>
    internal static NamedPipeServerStream NewServer() =>
        new("LanviTia.StreamingScoreboard.DLPipe", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>
    /// The pipe runs in byte mode, so it has no message boundaries of its own. The Base128 prefix
    /// puts a varint length before each message so the reader can split the stream. The reader must
    /// use the same prefix style.
    /// </summary>
    private static void Send(Stream server, MessageBase message) => Serializer.SerializeWithLengthPrefix(server, message, PrefixStyle.Base128);

    private static async Task<ProtoBufPipeService> ConnectAsync(NamedPipeServerStream server)
    {
        var service = Container.Resolve<ProtoBufPipeService>();
        // A freshly resolved service reports NotOpenYet until OpenAsync runs.
        Assert.Equal(DataInputStatus.NotOpenYet, service.DataInputStatus);
        // The open is started but not awaited, so the server can accept the connection it makes.
        // Its result is awaited only after the server has accepted.
        var open = service.OpenAsync();
        await server.WaitForConnectionAsync();
        Assert.True(await open);
        return service;
    }

    [Fact]
    public async Task ReadsDisplayLinkIntoTheDataStoreAndWritesActivations()
    {
        var closedEvents = 0;
        // Interlocked keeps the count exact if the event is raised on another thread.
        Events.GetEvent<ProtoBufPipeClosedEvent>().Subscribe(() => Interlocked.Increment(ref closedEvents));
        await using var server = NewServer();
        var service = await ConnectAsync(server);
        // Right after opening, no version has arrived yet, so the status reads InvalidVersion.
        Assert.Equal(DataInputStatus.InvalidVersion, service.DataInputStatus);

        Send(server, new ApiVersionNumberMessage { VersionNumber = "7" });
        Eventually(() => service.DataInputStatus == DataInputStatus.OpenAndParsingCorrectly);

        Send(server, new LaneDataMessage { PoolId = PoolIdentifier.Pool4, TimerNumber = 4, RealLaneNumber = 2, LastName = "Okafor", Time = "" });
        // The store is keyed by pool and timer. Real lane 2 lands at index 1 of Lanes.
        Eventually(() => DataStore.InputData[new(PoolIdentifier.Pool4, 4)].SwimmingData.Lanes[1].LastName == "Okafor");

        Events.GetEvent<ActivatePoolEvent>().Publish(new ActivatePoolMessage { PoolId = PoolIdentifier.Aurora, TimerNumber = 2, IsActive = true });
        ActivatePoolMessage activation;
        // Shells built by other tests may ask for their own pools on the same pipe.
        do
            activation = Assert.IsType<ActivatePoolMessage>(Serializer.DeserializeWithLengthPrefix<MessageBase>(server, PrefixStyle.Base128));
        while (activation.PoolId != PoolIdentifier.Aurora);
        // Only the Aurora activation's timer number and active flag are checked against what was
        // published.
        Assert.Equal((2, true), (activation.TimerNumber, activation.IsActive));

        Send(server, new MessageBase { Data = "Quit" });
        // Both conditions are waited for together, so the test fails if the closed event is raised
        // twice.
        Eventually(() => service.DataInputStatus == DataInputStatus.Closed && closedEvents == 1);
    }

    [Fact]
    public async Task AnotherVersionStaysInvalidAndTheServerLeavingClosesThePipe()
    {
        // Declared outside the using block so the status can be checked after the server is
        // disposed.
        var service = default(ProtoBufPipeService);
        await using (var server = NewServer())
        {
            service = await ConnectAsync(server);
            // A message with unknown data is sent before the version to show that it does not stop
            // later parsing.
            Send(server, new MessageBase { Data = "hello" });
            Send(server, new ApiVersionNumberMessage { VersionNumber = "6" });
            Send(server, new RunningTimeMessage { PoolId = PoolIdentifier.Pool4, TimerNumber = 3, RunningTime = "12.5" });
            // Data still reaches the store while the version is wrong.
            Eventually(() => DataStore.InputData[new(PoolIdentifier.Pool4, 3)].SwimmingData.RunningTime == "12.5");
            Assert.Equal(DataInputStatus.InvalidVersion, service.DataInputStatus);
        }

        // Disposing the server at the end of the using block ends the read loop, and the status
        // becomes Closed.
        Eventually(() => service.DataInputStatus == DataInputStatus.Closed);
    }

    [Fact]
    public async Task CloseAsyncEndsTheReadLoop()
    {
        await using var server = NewServer();
        var service = await ConnectAsync(server);

        // WaitAsync bounds the wait to ten seconds, so a read loop that never ends fails the test
        // instead of stalling it.
        Assert.True(await service.CloseAsync().WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
