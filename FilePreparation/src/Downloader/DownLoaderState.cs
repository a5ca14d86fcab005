/*
 * Three state enumerations for downloads: the downloader's overall state, a priority from
 * NotLoaded to Critical, and each item's queue state.
 */
namespace FilePreparation.Downloader
{
    public enum DownLoaderState
    {
        Waited,
        Downloading,
        Canceled,
        CanNotDownload,
        Succeeded
    }

    public enum DownloadPriority
    {
        NotLoaded,
        Usual,
        Suggested,
        Critical
    }

    public enum DownloadState
    {
        InQueue,
        DownLoading,
        DownLoaded,
        Faild
    }
}
