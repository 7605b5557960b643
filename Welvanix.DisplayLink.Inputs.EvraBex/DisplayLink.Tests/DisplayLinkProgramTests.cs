/*
 * End-to-end tests that feed the pipe server from a file named by an environment variable. One
 * test runs the server in process next to the stub timing console feed and rewrites the file,
 * expecting the served swimming data to follow each change. The other launches DisplayLink.exe as
 * separate processes and expects a second launch to exit with code 0 while the first keeps
 * running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MelteNix.Common;
using Welvanix.DisplayLink.Inputs.EvraBex;
using Welvanix.DisplayLink.Stubs.TimingConsoles;
using Xunit;

namespace DisplayLink.Tests
{
    public class DisplayLinkProgramTests
    {
        /// <summary>
        /// Kept at the head of every version of the feed file, so only the lines after it differ
        /// between writes.
        /// </summary>
        private const string Sport = "WELVANIX Aquatic Sports|SCBD_SW_HIDDEN_SPORT|2||1|Swimming\n";

        [Fact]
        public void EditingTheFeedFileChangesWhatIsServed()
        {
            var feedFile = Path.GetTempFileName();
            File.WriteAllText(feedFile, Sport + "WELVANIX Aquatic Sports|MM_SW_MT|2||1|Heats\n");
            // The variable is process-wide and is not reset afterwards, so it stays set for later
            // tests in the same process.
            Environment.SetEnvironmentVariable(TimingConsoleFeed.FeedFileVariable, feedFile);

            using (TimingConsoleFeed.Start())
            using (var server = new NdiScoreboardPipeServer())
            {
                server.StartPipeThread();
                using (var client = new PipeClient())
                {
                    client.Activate(PoolIdentifier.Pool2, 2);
                    // The first SwimmingDataMessage for Pool2 timer 2 must already carry the title
                    // from the file's first version.
                    Assert.Equal("Heats", client.ReadUntil<SwimmingDataMessage>(PoolIdentifier.Pool2, 2).MeetTitle);

                    File.WriteAllText(feedFile, Sport + "WELVANIX Aquatic Sports|MM_SW_MT|2||1|Finals\n");
                    // The predicate form keeps reading until a matching message arrives, so
                    // messages sent before the edit is picked up are skipped.
                    client.ReadUntil<SwimmingDataMessage>(PoolIdentifier.Pool2, 2, m => m.MeetTitle == "Finals");

                    // A line that leaves the file empties its item.
                    File.WriteAllText(feedFile, Sport);
                    client.ReadUntil<SwimmingDataMessage>(PoolIdentifier.Pool2, 2, m => m.MeetTitle == "");
                }
            }
        }

        /// <summary>
        /// Runs the DisplayLink.exe found in the test output folder under mono, with standard
        /// output redirected, and passes the feed file through the same variable.
        /// </summary>
        private static Process StartDisplayLink(string feedFile)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DisplayLink.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables[TimingConsoleFeed.FeedFileVariable] = feedFile;
            return Process.Start(start);
        }

        [Fact]
        public void DisplayLinkStartsOnceAndServesItsFeed()
        {
            // Without DISPLAY set, the test fails outright rather than being skipped.
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "DisplayLink needs an X display such as Xvfb");
            var feedFile = Path.GetTempFileName();
            File.WriteAllText(feedFile, "WELVANIX Aquatic Sports|SCBD_SW_HIDDEN_SPORT|3||0|Swimming\nWELVANIX Aquatic Sports|SCBD_SW_EV|3||0|42\n");

            using (var displayLink = StartDisplayLink(feedFile))
            {
                try
                {
                    // A fixed three-second wait gives the first instance time to start before the
                    // client connects.
                    Thread.Sleep(3000);
                    using (var client = new PipeClient())
                    {
                        // The first message on a new connection is the API version, expected to be
                        // 7.
                        Assert.Equal("7", Assert.IsType<ApiVersionNumberMessage>(client.Read()).VersionNumber);
                        client.Activate(PoolIdentifier.Pool3, 1);
                        Assert.Equal("42", client.ReadUntil<SwimmingDataMessage>(PoolIdentifier.Pool3, 1).EventNumber);
                    }

                    // A second launch hands over to the running one and exits.
                    using (var second = StartDisplayLink(feedFile))
                    {
                        // A second instance still running after 15 seconds is killed so it cannot
                        // outlive the test, and the assertion then fails.
                        var exited = second.WaitForExit(15000);
                        if (!exited)
                            second.Kill();
                        Assert.True(exited);
                        Assert.Equal(0, second.ExitCode);
                    }

                    // Checked only after the second instance has exited: the first must not have
                    // stopped with it.
                    Assert.False(displayLink.HasExited);
                }
                finally
                {
                    // Kills the first instance whether the assertions passed or failed.
                    if (!displayLink.HasExited)
                        displayLink.Kill();
                }
            }
        }
    }
}
