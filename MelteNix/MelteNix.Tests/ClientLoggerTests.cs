/*
 * Checks, through the container's shared IClientLogger, which messages reach the daily log file at
 * a given file level. It also checks that a change to the file or console level takes effect at
 * once.
 */
using MelteNix.Interfaces;
using MelteNix.Logging;
using Microsoft.Extensions.Logging;
using NLog;
using Xunit;
using static MelteNix.Tests.TestProgram;

namespace MelteNix.Tests;

public class ClientLoggerTests
{
    private static string Today() => Path.Combine(ClientLogger.LogDataDir, $"log_{DateTime.Now:yyyyMMdd}.txt");

    private static string Written()
    {
        // Flushing first makes NLog write what it still holds before the file is read.
        LogManager.Flush();
        return File.Exists(Today()) ? File.ReadAllText(Today()) : "";
    }

    [Fact]
    public void ProgramAndUpdaterMessagesGoToTheDailyFile()
    {
        var logger = (ClientLogger)Container.Resolve<IClientLogger>();
        logger.LogInformation("pipe opened for the test");
        // PrintMessage is written only once the file level is lowered to Debug, so at Info it
        // stays out of the file.
        logger.PrintMessage("update {0} found", "1.2.3");
        // The {0} is filled with the name of the calling method.
        logger.LogWithMemberName(Microsoft.Extensions.Logging.LogLevel.Warning, "{0} was called");

        var written = Written();
        Assert.Contains("pipe opened for the test", written);
        Assert.DoesNotContain("update 1.2.3 found", written);
        Assert.Contains(nameof(ProgramAndUpdaterMessagesGoToTheDailyFile) + " was called", written);

        // An exception logged with a message keeps its type, text and stack.
        logger.LogError(new InvalidOperationException("pipe gone"), "read failed");
        Assert.Contains("read failed System.InvalidOperationException: pipe gone", Written());

        logger.FileLogLevel = NLog.LogLevel.Debug;
        logger.PrintMessage("update {0} found", "1.2.3");
        Assert.Contains("update 1.2.3 found", Written());
        // The level is put back because the logger is shared with the other tests.
        logger.FileLogLevel = NLog.LogLevel.Info;
    }

    [Fact]
    public void ALevelChangeTurnsOffTheLevelsBelowIt()
    {
        var logger = Container.Resolve<IClientLogger>();
        logger.FileLogLevel = NLog.LogLevel.Error;
        logger.LogWarning("a warning under Error");
        logger.LogCritical("a fatal under Error");
        logger.FileLogLevel = NLog.LogLevel.Info;
        logger.ConsoleLogLevel = NLog.LogLevel.Warn;

        var written = Written();
        Assert.DoesNotContain("a warning under Error", written);
        Assert.Contains("a fatal under Error", written);
        // IsAtTraceLevel follows the console level: false at Warn and true at Trace.
        Assert.False(logger.IsAtTraceLevel);
        logger.ConsoleLogLevel = NLog.LogLevel.Trace;
        Assert.True(logger.IsAtTraceLevel);
    }
}
