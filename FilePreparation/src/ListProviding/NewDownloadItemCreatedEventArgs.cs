/*
 * Carries the APL item and the download item made for it when ListProvider raises
 * NewDownloadItemCreated; both are fixed at construction.
 */
using AplFileManager;
using FilePreparation.Downloader;

namespace FilePreparation.ListProviding
{
    public class NewDownloadItemCreatedEventArgs : System.EventArgs
    {
        public AplItem AplItem { get; private set; }

        public DownloadItem DownloadItem { get; private set; }

        public NewDownloadItemCreatedEventArgs(AplItem aplItem, DownloadItem downloadItem)
        {
            AplItem = aplItem;
            DownloadItem = downloadItem;
        }
    }
}
