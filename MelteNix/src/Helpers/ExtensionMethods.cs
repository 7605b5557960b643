using System.Globalization;
using NLog;

namespace MelteNix.Helpers;

public static class ExtensionMethods
{
    /// <summary>
    /// The string must be an absolute URI, or the Uri constructor throws before any request is
    /// sent.
    /// </summary>
    public static Task DownloadFileAsync(
        this HttpClient client,
        string requestUri,
        string filePath,
        IProgress<(long Position, long Length)>? progress = null,
        CancellationToken ct = default,
        int bufferSize = 1024)
    {
        var requestUriAsUri = new Uri(requestUri);
        return client.DownloadFileAsync(requestUriAsUri, filePath, progress, ct, bufferSize);
    }

    /// <summary>
    /// Streams the response body into filePath chunk by chunk. The file is opened only after a
    /// successful response arrives, and File.Create truncates any existing file.
    /// </summary>
    public static async Task DownloadFileAsync(
        this HttpClient client,
        Uri requestUri,
        string filePath,
        IProgress<(long Position, long Length)>? progress = null,
        CancellationToken ct = default,
        int bufferSize = 1024)
    {
        var buffer = new byte[bufferSize];

        await using var requestStream = await (await client.GetAsync(requestUri, ct))
            .EnsureSuccessStatusCode()
            .Content
            .ReadAsStreamAsync(ct);

        await using var destinationStream = File.Create(filePath);

        int read;
        while ((read = await requestStream.ReadAsync(new Memory<byte>(buffer, 0, bufferSize), ct)) != 0)
        {
            // Cancellation is checked between chunks, on top of the token passed to each read and
            // write.
            ct.ThrowIfCancellationRequested();

            await destinationStream.WriteAsync(
                buffer.Take(read).ToArray(),
                offset: 0,
                read,
                ct);

            // Reports the bytes read so far and the total length, once per chunk.
            progress?.Report((requestStream.Position, requestStream.Length));
        }
    }

    /// <summary>
    /// TryParseExact tries these in order and the first match wins. Each pattern takes one, two or
    /// three fraction digits. For example, "1:05.3" matches the first format as 1 min 5.3 s.
    /// </summary>
    private static readonly string[] _timeSpanFormats =
    [
        @"%m\:ss\.f", @"%m\:ss\.ff", @"%m\:ss\.fff",
        @"\:ss\.f", @"\:ss\.ff", @"\:ss\.fff",
        @"s\.f", @"s\.ff", @"s\.fff",
        @"\.f", @"\.ff", @"\.fff"
    ];

    /// <summary>
    /// Parses a string that should represent a timespan formattted like ": 2.12" or ": 33.258",
    /// since the output from FFmpeg seems to be like that
    /// </summary>
    public static bool StringToTimeSpan(this string? valueStr, out TimeSpan time)
    {
        valueStr = valueStr!.Trim();

        // Removes every ": " so that a leading label separator does not stop the exact parse.
        if (valueStr.Contains(": "))
        {
            valueStr = valueStr.Replace(": ", "")
                .Trim();
        }

        return TimeSpan.TryParseExact(valueStr, _timeSpanFormats, CultureInfo.InvariantCulture, TimeSpanStyles.None, out time);
    }

    public static LogLevel ToNLogLevel(this Microsoft.Extensions.Logging.LogLevel level)
    {
        switch (level)
        {
            case Microsoft.Extensions.Logging.LogLevel.Error:
                return LogLevel.Error;

            case Microsoft.Extensions.Logging.LogLevel.Warning:
                return LogLevel.Warn;

            case Microsoft.Extensions.Logging.LogLevel.Information:
                return LogLevel.Info;
            case Microsoft.Extensions.Logging.LogLevel.Debug:
                return LogLevel.Debug;

            case Microsoft.Extensions.Logging.LogLevel.Trace:
                return LogLevel.Trace;

            case Microsoft.Extensions.Logging.LogLevel.Critical:
                return LogLevel.Fatal;

            // None and any other unlisted value map to Off, so such messages are never logged.
            default:
                {
                    return LogLevel.Off;
                }
        }
    }
}
