/*
 * Copies one DownloadItem's file to its download path on a thread-pool thread, one item at a time
 * per Downloader. Start claims the downloader and queues Download, which opens the source, copies
 * it in 1,000,000-byte chunks, and can also write an SPK file next to the copy from sample data
 * collected while reading. Pause, Resume and Stop only flip flags, which the copy loop and the end
 * of Download check. Each state change goes through OnDownloaderChanged, which mirrors it onto the
 * current item and raises DownloaderChanged. Every flag is read and written under the download
 * manager's shared lock object, so the manager and this class see consistent values.
 */
using System;
using System.IO;
using System.Threading;
using Registerable;
using WaveForm;

namespace FilePreparation.Downloader
{
    public class Downloader
    {
        private const int BufferSize = 1000000;

        private bool _downloading;
        private bool _canceled;
        private DownloadItem _downloadItem;
        private bool _paused;

        public bool Downloading
        {
            get
            {
                // Locks on the manager's object rather than a private one, so callers holding that
                // lock can read several flags as one consistent set.
                lock (FilePreparationManager.DownloadManager.LockObject)
                    return _downloading;
            }
            private set
            {
                lock (FilePreparationManager.DownloadManager.LockObject)
                    _downloading = value;
            }
        }

        public DownloadItem DownloadItem
        {
            get
            {
                lock (FilePreparationManager.DownloadManager.LockObject)
                    return _downloadItem;
            }
            private set
            {
                lock (FilePreparationManager.DownloadManager.LockObject)
                    _downloadItem = value;
            }
        }

        public bool Canceled
        {
            get
            {
                lock (FilePreparationManager.DownloadManager.LockObject)
                    return _canceled;
            }
            private set
            {
                lock (FilePreparationManager.DownloadManager.LockObject)
                    _canceled = value;
            }
        }

        public bool Paused
        {
            get
            {
                lock (FilePreparationManager.DownloadManager.LockObject)
                    return _paused;
            }
            set
            {
                lock (FilePreparationManager.DownloadManager.LockObject)
                    _paused = value;
            }
        }

        /// <summary>
        /// Returns false if a download is already running. Downloading is set before the work is
        /// queued and cleared by the worker once Download returns, which catches its own exceptions
        /// so the flag is reset.
        /// </summary>
        internal bool Start(DownloadItem downloadItem)
        {
            if (Downloading)
                return false;
            try
            {
                Downloading = true;
                Canceled = false;
                downloadItem.DownloadState = DownloadState.DownLoading;
                ThreadPool.QueueUserWorkItem(state =>
                    {
                        Download(downloadItem);
                        Downloading = false;
                    });
            }
            catch (Exception)
            {
                // Reached only if queueing itself throws; the flag is rolled back so the
                // downloader can be started again.
                Downloading = false;
                return false;
            }

            return true;
        }
        /// <summary>
        /// Only raises the flag; Download checks it in the pause wait and after the copy loop.
        /// Returns false when already canceled; Start clears it for the next item.
        /// </summary>
        internal bool Stop()
        {
            if (Canceled)
                return false;

            Canceled = true;

            return true;
        }
        /// <summary>
        /// Test and set under one lock so two callers cannot both get true; returns false if
        /// already paused.
        /// </summary>
        internal bool Pause()
        {
            lock (FilePreparationManager.DownloadManager.LockObject)
            {
                if (_paused)
                    return false;

                _paused = true;
                return true;
            }
        }
        /// <summary>
        /// Mirror of Pause: returns true only when it actually clears a pause.
        /// </summary>
        internal bool Resume()
        {
            lock (FilePreparationManager.DownloadManager.LockObject)
            {
                if (!_paused)
                    return false;

                _paused = false;
                return true;
            }
        }
        private void Download(DownloadItem downloadItem)
        {
            // Clears a pause left over from an earlier item before this one starts.
            Paused = false;
            DownloadItem = downloadItem;
            // A missing file item or prohibited access fails the item before any file is opened or
            // the item is registered.
            if (downloadItem.FileItem == null || downloadItem.FileItem.FileItem.FileAccess == FileSystem.FileAccess.Prohibited)
            {

                // DownloadItem is already set, so this call also marks the item failed and sets
                // its progress to 0.
                OnDownloaderChanged(0, DownLoaderState.CanNotDownload, downloadItem);
                downloadItem.DownloadState = DownloadState.Faild;
                DownloadItem = null;
                return;
            }

            // Paired with the Release in the finally below, which runs on every exit from the
            // inner try.
            downloadItem.Register(this);
            try
            {
                FileStream cacheStream = null;
                Stream packFileStream = null;
                MemoryStream sampleStream = null;
                if (GlobalSettings.Instance.CreateSpk)
                    sampleStream = new MemoryStream();
                try
                {
                    var directory = Path.GetDirectoryName(downloadItem.DownloadFullName);
                    if (!Directory.Exists(directory))
                        Directory.CreateDirectory(directory);
                    // FileMode.Create replaces any existing file at the download path.
                    cacheStream = new FileStream(downloadItem.DownloadFullName, FileMode.Create);
                    packFileStream = downloadItem.FileItem.FileItem.GetFileStream();

                    // Returning here still runs the finally, which closes the cache file just
                    // created and releases the item.
                    if(packFileStream == null)
                    {
                        OnDownloaderChanged(0, DownLoaderState.CanNotDownload, downloadItem);
                        downloadItem.DownloadState = DownloadState.Faild;
                        DownloadItem = null;
                        return;
                    }
                    bool spkEnabled;
                    if (GlobalSettings.Instance.CreateSpk)
                        packFileStream = WaveStreamListener.CreateReader(packFileStream, sampleStream, out spkEnabled);
                    else
                        spkEnabled = false;
                    // total counts the bytes not yet copied and is reduced after each chunk's
                    // report.
                    var total = packFileStream.Length;
                    long readCount;
                    var buffer = new byte[BufferSize];

                    OnDownloaderChanged(0, DownLoaderState.Downloading, downloadItem);
                    downloadItem.DownloadState = DownloadState.DownLoading;
                    while ((readCount = packFileStream.Read(buffer, 0, BufferSize)) != 0)
                    {
                        // The cast cannot overflow because a read never returns more than
                        // BufferSize bytes.
                        cacheStream.Write(buffer, 0, (int)readCount);
                        // Progress is computed before total is reduced, so for a 3,000,000-byte
                        // source the chunk reports are 0, 0.333 and 0.667, and the success report
                        // supplies 1.
                        OnDownloaderChanged(1 - (float)total / packFileStream.Length, DownLoaderState.Downloading, downloadItem);
                        total -= readCount;
                        // Pausing blocks this thread between chunks, checking once a second, until
                        // a resume or a cancel; the open streams stay open meanwhile.
                        while (Paused && !Canceled)
                            Thread.Sleep(1000);
                    }
                    cacheStream.Close();
                    cacheStream = null;
                    // Counted for canceled and completed attempts alike.
                    downloadItem.DownloadTryTime++;

                    if (Canceled)
                    {
                        OnDownloaderChanged(0, DownLoaderState.Canceled, downloadItem);
                        // Set after the event, so InQueue replaces the failed state that
                        // OnDownloaderChanged assigns for Canceled, leaving the item ready to be
                        // tried again.
                        downloadItem.DownloadState = DownloadState.InQueue;
                    }
                    else
                    {
                        if (spkEnabled && sampleStream != null)
                        {
                            // The sample stream was written during the copy, so it is rewound
                            // before being read.
                            sampleStream.Seek(0, SeekOrigin.Begin);
                            // The cache file has just been closed, so its write time is the end of
                            // the copy.
                            var time = File.GetLastWriteTime(downloadItem.DownloadFullName);
                            var spkStream = WaveFormHelper.GetSpkFromSpkSampleStream(sampleStream, time, (packFileStream as WaveStreamListener).WaveFormat);
                            // The SPK file sits beside the download with only its extension
                            // changed, e.g. song.wav becomes song.SPK.
                            var spkFile = File.Create(Path.ChangeExtension(downloadItem.DownloadFullName, "SPK"));

                            int spkCount;
                            byte[] spkBuffer = new byte[10000];
                            while ((spkCount = spkStream.Read(spkBuffer, 0, spkBuffer.Length)) != 0)
                                spkFile.Write(spkBuffer, 0, spkCount);
                            spkFile.Close();
                        }

                        // Reported before the item's flags are set, so handlers see the Succeeded
                        // state before DownloadCompleted runs.
                        OnDownloaderChanged(1, DownLoaderState.Succeeded, downloadItem);
                        downloadItem.DownloadState = DownloadState.DownLoaded;
                        downloadItem.DownloadInProgram = true;
                        downloadItem.DownloadCompleted();
                    }
                    // Cleared after the final report so later OnDownloaderChanged calls no longer
                    // touch this item.
                    DownloadItem = null;
                }
                finally
                {
                    if (cacheStream != null)
                        cacheStream.Close();
                    if (packFileStream != null)
                        packFileStream.Close();
                    if (sampleStream != null)
                        sampleStream.Dispose();

                    // Runs after the streams are closed, so the item is released only when its
                    // files are no longer held open.
                    downloadItem.Release(this);
                }
            }
            catch (Exception)
            {
                // Any exception, including one thrown from the finally, ends as CanNotDownload
                // with the item failed and detached.
                OnDownloaderChanged(0, DownLoaderState.CanNotDownload, downloadItem);
                downloadItem.DownloadState = DownloadState.Faild;
                DownloadItem = null;
            }
        }
        /// <summary>
        /// Mirrors the state onto the current item only while one is set, then raises the event
        /// with the item that was passed in, so reports made after DownloadItem is cleared still
        /// name the item.
        /// </summary>
        private void OnDownloaderChanged(float progress, DownLoaderState downloaderState, DownloadItem downloadItem)
        {
            if(DownloadItem != null)
            {
                switch (downloaderState)
                {
                    case DownLoaderState.Downloading:
                        // Written only on change, so repeated chunk reports do not reassign the
                        // state.
                        if(DownloadItem.DownloadState != DownloadState.DownLoading)
                            DownloadItem.DownloadState = DownloadState.DownLoading;
                        break;
                    case DownLoaderState.Canceled:
                        DownloadItem.DownloadState = DownloadState.Faild;
                        break;
                    case DownLoaderState.CanNotDownload:
                        DownloadItem.DownloadState = DownloadState.Faild;
                        break;
                    case DownLoaderState.Succeeded:
                        DownloadItem.DownloadState = DownloadState.DownLoaded;
                        break;
                    // Waited leaves the item's state as it is and only updates progress.
                    case DownLoaderState.Waited:
                        break;
                }

                // Failure and cancel reports pass 0, so the item's progress falls back to 0 on
                // those.
                DownloadItem.Progress = progress;
            }
            if (DownloaderChanged != null)
                DownloaderChanged(this, new DownLoaderEventArgs(progress, downloaderState, downloadItem));

        }
        /// <summary>
        /// ダウンロードの様子が変わると発生します。
        /// </summary>
        public event EventHandler<DownLoaderEventArgs> DownloaderChanged;
    }
}
