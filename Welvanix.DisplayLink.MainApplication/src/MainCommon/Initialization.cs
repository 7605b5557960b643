using System;
using System.IO;
using System.Runtime.InteropServices;
using Exceptionless;

namespace Welvanix.DisplayLink.MainCommon
{
    public static class Initialization
    {
        private const uint EsContinuous = 0x80000000;
        private const uint EsSystemRequired = 0x00000001;
        private const uint EsDisplayRequired = 0x00000002;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Keeps the system and the display awake while DisplayLink runs. Where the OS has no such
        /// call the start goes on without it.
        /// </summary>
        public static void SetPowerManagementValues()
        {
            try
            {
                SetThreadExecutionState(EsContinuous | EsSystemRequired | EsDisplayRequired);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                Console.WriteLine("No power management here: " + ex.Message);
            }
        }

        /// <summary>
        /// Unhandled exceptions are reported, and kept in the folder storage under the user's local
        /// application data.
        /// </summary>
        public static void ConfigureExceptionless()
        {
            ExceptionlessClient.Default.Configuration.ApiKey = "YOUR_EXCEPTIONLESS_API_KEY";
            ExceptionlessClient.Default.Configuration.UseFolderStorage(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welvanix", "DisplayLink", "ExceptionlessClient"));
            ExceptionlessClient.Default.Register();
        }
    }
}
