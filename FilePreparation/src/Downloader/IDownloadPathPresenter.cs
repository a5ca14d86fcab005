/*
 * Returns a full download path string for a given download item.
 */
namespace FilePreparation.Downloader
{
    public interface IDownloadPathPresenter
    {
        string GetDownloadFullPath(DownloadItem downloadItem);
    }
}
