/*
 * Routes log messages from three logger interfaces into NLog, set up in code to write each event
 * to a date-named file and to the attached debugger through asynchronous wrappers. The constructor
 * builds both targets and two rules and keeps the rules in static fields that the level setters
 * later reshape, so an instance must be constructed before either setter runs. Each logging method
 * builds a LogEventInfo for the logger named "main" and passes it to NLog.
 */
using MelteNix.Helpers;
using MelteNix.Interfaces;
using Microsoft.Extensions.Logging;
using NetSparkleUpdater.Interfaces;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using LogLevel = NLog.LogLevel;

// ReSharper disable OptionalParameterHierarchyMismatch

namespace MelteNix.Logging;
internal class ClientLogger : IClientLogger, Microsoft.Extensions.Logging.ILogger, NetSparkleUpdater.Interfaces.ILogger
{
    /// <summary>
    /// Static, so the thresholds are shared by every instance; the console starts at Trace and the
    /// file at Info.
    /// </summary>
    private static LogLevel _consoleLogLevel = LogLevel.Trace;
    private static LogLevel _fileLogLevel = LogLevel.Info;
    public LogLevel ConsoleLogLevel
    {
        get => _consoleLogLevel;
        set
        {
            _consoleLogLevel = value;
            // Logged before the rule changes, so the old threshold decides whether this message
            // appears.
            Log($"Changing Console Log Level to: {_consoleLogLevel}", Microsoft.Extensions.Logging.LogLevel.Information);
            // Clearing every level and then enabling the range from the new level up to Fatal
            // keeps one unbroken band whether the threshold rises or falls;
            // ReconfigExistingLoggers makes loggers that already exist pick up the change.
            foreach (var logLevel in LogLevel.AllLoggingLevels)
                DebuggerRule!.DisableLoggingForLevel(logLevel);

            DebuggerRule!.EnableLoggingForLevels(_consoleLogLevel, LogLevel.Fatal);
            LogManager.ReconfigExistingLoggers();
        }
    }
    public LogLevel FileLogLevel
    {
        get => _fileLogLevel;
        set
        {
            _fileLogLevel = value;
            Log($"Changing File Log Level to: {_fileLogLevel}", Microsoft.Extensions.Logging.LogLevel.Information);
            foreach (var logLevel in LogLevel.AllLoggingLevels)
                FileRule!.DisableLoggingForLevel(logLevel);

            FileRule!.EnableLoggingForLevels(_fileLogLevel, LogLevel.Fatal);
            LogManager.ReconfigExistingLoggers();
        }
    }
    /// <summary>
    /// True when either sink records Trace.
    /// </summary>
    public bool IsAtTraceLevel => ConsoleLogLevel == LogLevel.Trace || FileLogLevel == LogLevel.Trace;

    public static string LogDataDir = Path.Combine(Common.StreamingScoreboardConstants.DataDir, "Logs");
    private static LoggingRule DebuggerRule;
    private static LoggingRule FileRule;

    public ClientLogger()
    {
        LoggingConfiguration loggingConfiguration = new();
        // Timestamp and message, with the exception text added only when the event carries one.
        string singleLineWithException = "${date:format=yyyyMMdd_HHmmss.ffff} ${message}${onexception:inner= ${exception:format=tostring}}";


        FileTarget fileTargetReal = new()
        {
            FileName = LogDataDir + "/log_${date:format=yyyyMMdd}.txt",
            Layout = singleLineWithException,
            Header = "\r\n=============================================================================\r\n",
            Footer = "\r\n=============================================================================\r\n"
        };
        AsyncTargetWrapper fileTarget = new(fileTargetReal);
        loggingConfiguration.AddTarget("file", fileTarget);


        DebuggerTarget debuggerTargetReal = new()
        {
            Layout = singleLineWithException,
        };
        AsyncTargetWrapper debuggerTarget = new AsyncTargetWrapper(debuggerTargetReal);
        loggingConfiguration.AddTarget("debugger", debuggerTarget);

        // The rule name matches the "main" logger used by the logging methods, so their events
        // reach these targets.
        FileRule = new LoggingRule("main", _fileLogLevel, fileTarget);
        loggingConfiguration.LoggingRules.Add(FileRule);

        DebuggerRule = new LoggingRule("main", _consoleLogLevel, debuggerTarget);
        loggingConfiguration.LoggingRules.Add(DebuggerRule);

        LogManager.Configuration = loggingConfiguration;
    }

    public IDisposable BeginScope<TState>(TState state) => null;
    /// <summary>
    /// Always true; the NLog rules do the level filtering.
    /// </summary>
    public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => true;

    public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        // The event id prefixes the text, so id 5 with text "x" logs "5 - x".
        Log($"{eventId.Id} - {formatter(state, exception)}", logLevel, exception);
    }

    public void LogWithMemberName(Microsoft.Extensions.Logging.LogLevel logLevel, string format = "{0}", [CallerMemberName] string member = "")
    {
        // The caller's name fills {0}, so the default format called from Start logs "Start".
        Log(String.Format(format, member), logLevel);
    }

    public void Log(string message, Microsoft.Extensions.Logging.LogLevel logLevel, Exception exception = null)
    {
        var logEvent = new LogEventInfo(logLevel.ToNLogLevel(), "main", message) { Exception = exception };
        LogManager.GetLogger("main").Log(logEvent);
    }

    public void PrintMessage(string message, params object[] arguments)
    {
        // Always Debug; the arguments are passed to NLog, which formats them into the message.
        var logEvent = new LogEventInfo(LogLevel.Debug, "main", null, message, arguments);
        LogManager.GetLogger("main").Log(logEvent);
    }
}
