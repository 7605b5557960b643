/*
 * Runs the main window view model against a pipe server created by NewServer, reading on the
 * server side what the view model sends. It follows one renderer in order through startup,
 * licensing, activation, a dropped and reopened pipe, a saved settings change, deactivation and
 * shutdown. The order matters because each step reads the next message from the same server.
 */
using MelteNix.Common;
using MelteNix.Enums;
using MelteNix.Settings;
using MelteNix.ViewModels;
using ProtoBuf;
using Xunit;
using static MelteNix.Tests.ProtoBufPipeServiceTests;
using static MelteNix.Tests.TestProgram;

namespace MelteNix.Tests;

public class MainWindowViewModelTests
{
    /// <summary>
    /// Reads one Base128 length-prefixed message as MessageBase. The ProtoInclude list returns the
    /// subtype, and anything other than an activation fails the test.
    /// </summary>
    private static ActivatePoolMessage ReadActivation(Stream server) =>
        Assert.IsType<ActivatePoolMessage>(Serializer.DeserializeWithLengthPrefix<MessageBase>(server, PrefixStyle.Base128));

    [Fact(Timeout = 60000)]
    public async Task TheShellJoinsRenderersPipeLicenceAndSettings()
    {
        var settingsManager = Container.Resolve<SettingsManager<UserSettings>>();
        var viewModel = Container.Resolve<MainWindowViewModel>();
        var renderer = Assert.Single(viewModel.Renderers);
        Assert.Equal((CurrentSport.Swimming, ScoreboardType.Floating, PoolIdentifier.Pool1), (renderer.Renderer.Settings.Sport, renderer.Renderer.Settings.ScoreboardType, renderer.Renderer.Settings.PoolId));
        Assert.Contains(viewModel.NetworkInterfaces, n => n.Address == "127.0.0.1" && n.Subnet == "127.X.X.X" && n.Category == "Unknown");

        var server = NewServer();
        try
        {
            // StartAsync is begun before the server waits and awaited after it accepts, so the
            // connection made during start is caught.
            var start = viewModel.StartAsync();
            await server.WaitForConnectionAsync();
            await start;
            // The licence stand-in never grants a licence; only the test's own call sets one.
            Assert.False(viewModel.IsLicensed);
            Assert.False(renderer.IsLicensed);
            Assert.Equal("Invalid DL+ Version, Please Update!", viewModel.DataInputStatusText);
            Assert.False(ReadActivation(server).IsActive);

            renderer.IsLicensed = true;
            await renderer.StartRenderingAsync();
            var activation = ReadActivation(server);
            Assert.Equal((PoolIdentifier.Pool1, 1, true), (activation.PoolId, activation.TimerNumber, activation.IsActive));

            // DisplayLink goes away and comes back: the pipe is opened again and the pool activated.
            server.Dispose();
            server = NewServer();
            await server.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(ReadActivation(server).IsActive);

            // A change saves the settings.
            renderer.Renderer.Settings.TimerNumber = 2;
            Assert.Equal(2, settingsManager.Settings.RendererSettings[0].TimerNumber);
            // The change reaches the settings file without any explicit save call.
            Assert.Contains("\"TimerNumber\": 2", File.ReadAllText(settingsManager.FilePath));

            await renderer.StopRenderingAsync();
            activation = ReadActivation(server);
            // Deactivation reports timer 2, the value set just above, not the timer the pool was
            // activated with.
            Assert.Equal((PoolIdentifier.Pool1, 2, false), (activation.PoolId, activation.TimerNumber, activation.IsActive));

            // Closing closes the pipe and saves.
            renderer.Renderer.Settings.SplitHoldTime = 1234;
            await viewModel.ShutdownAsync();
            // A null read means the stream has ended, because shutdown closed the pipe.
            Assert.Null(Serializer.DeserializeWithLengthPrefix<MessageBase>(server, PrefixStyle.Base128));
            Assert.Contains("\"SplitHoldTime\": 1234", File.ReadAllText(settingsManager.FilePath));
        }
        finally
        {
            server.Dispose();
        }
    }
}
