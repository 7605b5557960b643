/*
 * Extends the Microsoft ILogger with separate NLog levels for console and file output, a
 * trace-level check, and a log method that records the calling member's name through
 * CallerMemberName.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace MelteNix.Interfaces
{
    public interface IClientLogger : ILogger
    {
        NLog.LogLevel ConsoleLogLevel { get; set; }

        NLog.LogLevel FileLogLevel { get; set; }

        bool IsAtTraceLevel { get; }

        void LogWithMemberName(LogLevel logLevel, string format = "{0}", [CallerMemberName] string member = "");
    }
}
