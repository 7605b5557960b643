// Stand-in for the Exceptionless client, the error-reporting service of 001 and 003. The service
// is a server that cannot be had here, so nothing is sent: once registered, an unhandled
// exception becomes an event, SubmittingEvent is raised, and the event is kept as a text file in
// the folder storage it was given.
using System;
using System.Collections.Generic;
using System.IO;

namespace Exceptionless
{
    public class ExceptionlessClient
    {
        public static ExceptionlessClient Default { get; } = new ExceptionlessClient();

        public ExceptionlessConfiguration Configuration { get; } = new ExceptionlessConfiguration();

        public event EventHandler<EventSubmittingEventArgs> SubmittingEvent;

        /// <summary>
        /// Reports the process's unhandled exceptions from now on. No dialog is shown here.
        /// </summary>
        public void Register(bool showDialog = true)
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, args) => SubmitException(args.ExceptionObject as Exception);
        }

        private void SubmitException(Exception exception)
        {
            var submitting = new EventSubmittingEventArgs(new Event { Type = "error", Message = exception?.Message });
            submitting.PluginContextData["@@_Exception"] = exception;
            SubmittingEvent?.Invoke(this, submitting);
            if (Configuration.StorageFolder == null)
                return;

            Directory.CreateDirectory(Configuration.StorageFolder);
            File.WriteAllText(Path.Combine(Configuration.StorageFolder, $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.txt"),
                $"{submitting.Event.Type} {Configuration.Version} {Configuration.UserIdentity}{Environment.NewLine}{exception}");
        }
    }

    public class ExceptionlessConfiguration
    {
        public string ApiKey { get; set; }

        public bool SessionsEnabled { get; set; }

        public bool IncludePrivateInformation { get; set; }

        public bool IncludeMachineName { get; set; }

        internal string StorageFolder { get; private set; }

        internal string Version { get; private set; }

        internal string UserIdentity { get; private set; }

        public void UseFolderStorage(string folder) => StorageFolder = folder;

        public void SetVersion(string version) => Version = version;

        public void SetUserIdentity(string identity) => UserIdentity = identity;
    }

    public class Event
    {
        public string Type { get; set; }

        public string Message { get; set; }

        public bool IsSessionStart() => Type == "session";

        public bool IsLog() => Type == "log";
    }

    public class EventSubmittingEventArgs : EventArgs
    {
        public EventSubmittingEventArgs(Event ev) => Event = ev;

        public Event Event { get; }

        public IDictionary<string, object> PluginContextData { get; } = new Dictionary<string, object>();
    }
}
