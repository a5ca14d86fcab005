/*
 * Event data for Downloader.DownloaderChanged: the progress fraction, the downloader's state and
 * the item being worked on, fixed at construction.
 */
using System;

namespace FilePreparation.Downloader
{
    public class DownLoaderEventArgs : EventArgs
    {
        /// <summary>
        /// Progress is the value Downloader passes, from 0 while starting up to 1 on success.
        /// </summary>
        public DownLoaderEventArgs(float progress,DownLoaderState downloaderState,DownloadItem downloadItem)
        {
            Progress = progress;
            DownloaderState = downloaderState;
            DownloadItem = downloadItem;
        }

        /// <summary>
        /// 進捗状況の割合を取得します。
        /// </summary>
        public float Progress { get; private set; }
        /// <summary>
        /// ダウンロードの様子を取得します。
        /// </summary>
        public DownLoaderState DownloaderState { get; private set; }
        /// <summary>
        /// 現在対象となっているDownloadItemを取得します。
        /// </summary>
        public DownloadItem DownloadItem { get; private set; }
    }
}
