using System.Windows.Forms;
using Microsoft.VisualBasic.ApplicationServices;
using Welvanix.DisplayLink.Inputs.EvraBex;
using Welvanix.DisplayLink.Stubs.TimingConsoles;

namespace Welvanix.DisplayLink.MainCommon
{
    /// <summary>
    /// The DisplayLink program: its main form, the timing feed that fills the core, and the pipe
    /// server that serves the overlay client. Closing the main form shuts the program down.
    /// </summary>
    public class DisplayLinkApplication : WindowsFormsApplicationBase
    {
        private TimingConsoleFeed _feed;
        private NdiScoreboardPipeServer _pipeServer;

        public DisplayLinkApplication(bool isSingleInstance)
        {
            IsSingleInstance = isSingleInstance;
            ShutdownStyle = ShutdownMode.AfterMainFormCloses;
        }

        protected override void OnCreateMainForm()
        {
            MainForm = new Form { Text = "Welvanix DisplayLink", Width = 480, Height = 200 };
            MainForm.Controls.Add(new Label { Text = "Serving scoreboard data on LanviTia.StreamingScoreboard.DLPipe", Dock = DockStyle.Fill });

            _feed = TimingConsoleFeed.Start();
            // StartPipeThread must run once only, after construction.
            _pipeServer = new NdiScoreboardPipeServer();
            _pipeServer.StartPipeThread();
        }

        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs eventArgs)
        {
            eventArgs.BringToForeground = true;
            base.OnStartupNextInstance(eventArgs);
            MainForm?.Activate();
        }

        protected override void OnShutdown()
        {
            _pipeServer?.Dispose();
            _feed?.Dispose();
            base.OnShutdown();
        }
    }
}
