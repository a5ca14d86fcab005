/*
 * A read-only view of one queued download: its file item, its download and local names and path,
 * its queue state, priority, retry count and progress.
 */
namespace FilePreparation.Downloader
{
    using static FilePreparation.FilePreparationManager;
    using System;

    public interface IDownloadItem
    {
        FileItemExtra FileItem { get; }

        string DownloadFullName { get; }

        string LocalFileName { get; }

        string DownloadPath { get; }

        DownloadState DownloadState { get; }

        int DownloadTryTime { get; }

        DownloadPriority Priority { get; }

        float Progress { get; }
    }
}
