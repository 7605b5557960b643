// Stand-in for the NetSparkleUpdater package: the downloader interface and the types that
// MelteNix's HttpClientFileDownloader and ClientLogger use. The updater itself is not here.
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using NetSparkleUpdater.Events;

namespace NetSparkleUpdater
{
    /// <summary>
    /// Only the download link is kept, unlike NetSparkleUpdater's AppCastItem, which also carries
    /// the version, title and signature of an update.
    /// </summary>
    public class AppCastItem
    {
        public string? DownloadLink { get; set; }
    }

    public delegate void DownloadProgressEvent(object sender, ItemDownloadProgressEventArgs args);

    public delegate void DownloadFromPathToPathEvent(object sender, string from, string to);
}

namespace NetSparkleUpdater.Events
{
    public class ItemDownloadProgressEventArgs : EventArgs
    {
        public ItemDownloadProgressEventArgs(int progressPercentage, object? userState, long bytesReceived, long totalBytesToReceive)
        {
            ProgressPercentage = progressPercentage;
            UserState = userState;
            BytesReceived = bytesReceived;
            TotalBytesToReceive = totalBytesToReceive;
        }

        public int ProgressPercentage { get; }

        public object? UserState { get; }

        public long BytesReceived { get; }

        public long TotalBytesToReceive { get; }
    }
}

namespace NetSparkleUpdater.Interfaces
{
    public interface IUpdateDownloader
    {
        bool IsDownloading { get; }

        event AsyncCompletedEventHandler DownloadFileCompleted;

        event DownloadProgressEvent DownloadProgressChanged;

        event DownloadFromPathToPathEvent DownloadStarted;

        void CancelDownload();

        Task<string> RetrieveDestinationFileNameAsync(AppCastItem item);

        Task DownloadFile(Uri uri, string downloadFilePath);
    }

    public interface ILogger
    {
        void PrintMessage(string message, params object[] arguments);
    }
}
