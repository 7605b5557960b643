/*
 * Serves one update over a local HttpListener and checks HttpClientFileDownloader against it.
 * /latest redirects to the installer path, which returns a 5000-byte body (headers only for HEAD),
 * and any other path gets 404. The constructor picks a free port, starts the listener and leaves
 * ServeAsync answering requests until Dispose closes the listener. The tests cover the file name
 * taken from the redirect, a download with its start, progress and single completion, and
 * failures, error statuses and cancellation, all reported through the completion event.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using MelteNix.Helpers;
using NetSparkleUpdater;
using Xunit;

namespace MelteNix.Tests;

/// <summary>
/// The downloader against an HTTP server on this machine's loopback address.
/// </summary>
public sealed class HttpClientFileDownloaderTests : IDisposable
{
    /// <summary>
    /// The cast to byte wraps, so the body repeats 0 to 255, and a truncated or shifted download
    /// would not compare equal.
    /// </summary>
    private static readonly byte[] Body = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
    private readonly HttpListener _listener = new();
    private readonly string _root;

    public HttpClientFileDownloaderTests()
    {
        var port = FreePort();
        _root = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_root);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private static int FreePort()
    {
        // Port 0 makes the system pick a free port, which is read back and then released for the
        // listener to bind. The failure test also uses such a port because nothing listens on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener in Dispose makes the pending GetContextAsync throw, which ends
            // the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            var response = context.Response;
            switch (context.Request.Url!.AbsolutePath)
            {
                case "/latest":
                    response.Redirect(_root + "files/MelteNixSetup-2.1.exe");
                    break;
                case "/files/MelteNixSetup-2.1.exe":
                    response.ContentLength64 = Body.Length;
                    if (context.Request.HttpMethod != "HEAD")
                        await response.OutputStream.WriteAsync(Body);
                    break;
                default:
                    response.StatusCode = 404;
                    break;
            }

            response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    [Fact]
    public async Task DownloadsTheUpdateAndReportsProgressAndCompletionOnce()
    {
        using var downloader = new HttpClientFileDownloader();
        // The name comes from the redirected address, not from the /latest link.
        Assert.Equal("MelteNixSetup-2.1.exe", await downloader.RetrieveDestinationFileNameAsync(new AppCastItem { DownloadLink = _root + "latest" }));

        var path = Path.GetTempFileName();
        var progress = new List<int>();
        var completed = new List<AsyncCompletedEventArgs>();
        var started = "";
        downloader.DownloadStarted += (_, from, to) => started = from + " > " + to;
        downloader.DownloadProgressChanged += (_, args) => { lock (progress) progress.Add(args.ProgressPercentage); };
        downloader.DownloadFileCompleted += (_, args) => completed.Add(args);

        await downloader.DownloadFile(new Uri(_root + "latest"), path);

        Assert.Equal(Body, File.ReadAllBytes(path));
        Assert.Equal(_root + "latest > " + path, started);
        var done = Assert.Single(completed);
        Assert.Null(done.Error);
        Assert.False(done.Cancelled);
        Assert.False(downloader.IsDownloading);
        // The final progress report is not required to arrive before DownloadFile returns, so it
        // is awaited under the same lock the handler uses.
        TestProgram.Eventually(() => { lock (progress) return progress.Contains(100); });
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("no link at all")]
    public async Task NoFileNameWhenTheLinkFails(string link)
    {
        using var downloader = new HttpClientFileDownloader();
        Assert.Null(await downloader.RetrieveDestinationFileNameAsync(new AppCastItem { DownloadLink = link == "missing" ? _root + link : link }));
    }

    [Fact]
    public async Task AFailedOrCancelledDownloadCompletesWithTheError()
    {
        using var downloader = new HttpClientFileDownloader();
        var completed = new List<AsyncCompletedEventArgs>();
        downloader.DownloadFileCompleted += (_, args) => completed.Add(args);

        await downloader.DownloadFile(new Uri($"http://127.0.0.1:{FreePort()}/latest"), Path.GetTempFileName());
        // An error status fails the download too.
        await downloader.DownloadFile(new Uri(_root + "missing"), Path.GetTempFileName());
        // Cancelling before the third call still makes that call end as cancelled.
        downloader.CancelDownload();
        await downloader.DownloadFile(new Uri(_root + "latest"), Path.GetTempFileName());

        Assert.Equal(3, completed.Count);
        Assert.IsType<HttpRequestException>(completed[0].Error);
        Assert.False(completed[0].Cancelled);
        Assert.Equal(HttpStatusCode.NotFound, Assert.IsType<HttpRequestException>(completed[1].Error).StatusCode);
        Assert.IsAssignableFrom<OperationCanceledException>(completed[2].Error);
        Assert.True(completed[2].Cancelled);
    }
}
