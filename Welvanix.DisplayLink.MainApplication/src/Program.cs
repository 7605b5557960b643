/*
 * Prepares power and error-reporting settings, then runs the Windows Forms application object and
 * ends the process when it shuts down.
 */
using System;
using System.Windows.Forms;
using Welvanix.DisplayLink.MainCommon;
using Microsoft.VisualBasic.ApplicationServices;

namespace Welvanix.DisplayLink.MainApplicationBase
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Initialization.SetPowerManagementValues();

            if (!System.Diagnostics.Debugger.IsAttached)
            {
                Initialization.ConfigureExceptionless();
            }

            // These calls must come before any window is created, because
            // SetCompatibleTextRenderingDefault throws once one exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            WindowsFormsApplicationBase singleton = new DisplayLinkApplication(true);
            singleton.Shutdown += DisplayLinkAppOnShutdown;

            singleton.Run(args);
        }

        private static void DisplayLinkAppOnShutdown(object sender, EventArgs e)
        {
            // Ends the process with exit code 0, even if other foreground threads are still
            // running.
            Environment.Exit(0);
        }
    }
}
