/*
 * Downloads update files over HTTP for the NetSparkle updater and reports each download through
 * its started, progress and completed events. One HttpClient and one cancellation source are
 * shared by every download from an instance. A cancelled source is swapped for a new one when a
 * download finishes. Disposing the instance disposes the HttpClient.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using NetSparkleUpdater;
using NetSparkleUpdater.Interfaces;

namespace MelteNix.Helpers;

public class HttpClientFileDownloader : IUpdateDownloader, IDisposable
{
    private CancellationTokenSource _cancellationTokenSource;
    private readonly HttpClient _httpClient;
    
    /// <summary>
    /// Set on the background task and cleared in its finally block, so it is false again whether
    /// the download succeeds, fails or is cancelled.
    /// </summary>
    public bool IsDownloading { get; private set; }

    public event AsyncCompletedEventHandler DownloadFileCompleted;
    public event DownloadProgressEvent DownloadProgressChanged;
    public event DownloadFromPathToPathEvent DownloadStarted;

    public HttpClientFileDownloader()
    {
        _httpClient = new HttpClient();
        _cancellationTokenSource = new CancellationTokenSource();
    }

    public void CancelDownload()
    {
        // The token is shared by every download from this instance. Once set, it stays cancelled
        // until a download that it ended has finished.
        _cancellationTokenSource.Cancel();
    }

    private bool disposedValue;
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Sends a HEAD request and takes the file name from the response's request URI, so
    /// "/files/app.zip" yields "app.zip". A non-success status or any thrown exception gives null.
    /// </summary>
    public async Task<string> RetrieveDestinationFileNameAsync(AppCastItem item)
    {
        try
        {
            using HttpResponseMessage response = await _httpClient.SendAsync(new HttpRequestMessage {
                Method = HttpMethod.Head,
                RequestUri = new System.Uri(item.DownloadLink)
            }).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
                return Path.GetFileName(response.RequestMessage?.RequestUri?.LocalPath);
        }
        catch { }
        
        return null;
    }

    public Task DownloadFile(Uri uri, string downloadFilePath)
    {
        // The Progress instance is created inside Task.Run, where no synchronization context is
        // normally present, so ProgressHandler is likely to run on thread-pool threads.
        return Task.Run(async () => {
            IsDownloading = true;
            try {
                DownloadStarted?.Invoke(this, uri.ToString(), downloadFilePath);
                IProgress<(long BytesRead, long TotalBytes)> progress = new Progress<(long BytesRead, long TotalBytes)>(ProgressHandler);
                await _httpClient.DownloadFileAsync(uri, downloadFilePath, progress, _cancellationTokenSource.Token);
            }
            catch(Exception e) {
                // The completion event is raised with null as sender. Returning here keeps the
                // success event below from also firing.
                DownloadFileCompleted?.Invoke(null, new AsyncCompletedEventArgs(e, _cancellationTokenSource.Token.IsCancellationRequested, null));
                return;
            }
            finally {
                IsDownloading = false;
                // A cancelled token is replaced here, so the next download can run.
                if (_cancellationTokenSource.IsCancellationRequested)
                    _cancellationTokenSource = new CancellationTokenSource();
            }
            
            DownloadFileCompleted?.Invoke(null, new AsyncCompletedEventArgs(null, _cancellationTokenSource.Token.IsCancellationRequested, null));
        } );
    }

    private void ProgressHandler((long BytesRead, long TotalBytes) obj)
    {
        // totalbytes must be != 0 - but for some reason it sometimes is?!
        int progressPercentage = (int)((double)obj.BytesRead / obj.TotalBytes * 100);
        DownloadProgressChanged?.Invoke(this, new NetSparkleUpdater.Events.ItemDownloadProgressEventArgs(progressPercentage, null, obj.BytesRead, obj.TotalBytes));
    }

    protected virtual void Dispose(bool disposing) 
    {
        // Makes repeated Dispose calls harmless.
        if (!disposedValue) 
        {
            if (disposing) 
            {
                _httpClient.Dispose();
            }
            
            disposedValue = true;
        }
    }
}
