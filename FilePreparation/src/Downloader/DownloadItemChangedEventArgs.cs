/*
 * Event data carrying the DownloadItem that changed, set once in the constructor.
 */
using System;

namespace FilePreparation.Downloader
{
    public class DownloadItemChangedEventArgs : EventArgs
    {
        public DownloadItemChangedEventArgs(DownloadItem downloadItem)
        {
            DownloadItem = downloadItem;
        }

        /// <summary>
        /// 変更されたDownloadItemを取得します。
        /// </summary>
        public DownloadItem DownloadItem { get; private set; }
    }
}
