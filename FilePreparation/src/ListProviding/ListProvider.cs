/*
 * Builds the list of pending downloads from the items of the loaded APL files, and keeps one
 * DownloadItem for each item's global id across calls. On the first call with FTP details it asks
 * subscribers of LoginRequest to log in, and returns nothing until that succeeds. Under the APL
 * manager's lock it then creates download items for new sources and writes finished downloads back
 * into the APL items and their files. It releases the download items whose ids have dropped out of
 * the files. DownloadPathPresenter decides where each file lands and how two presenters compare.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AplFileManager;
using FilePreparation.Downloader;

namespace FilePreparation.ListProviding
{ 
    public class ListProvider  : IDownloadItemsRepresenter
    {
        /// <summary>
        /// Maps an APL item's global id to its download item, so that repeated calls reuse one item
        /// instead of creating a new one.
        /// </summary>
        private Dictionary<int, DownloadItem> _externalItemDictinary = new Dictionary<int, DownloadItem>();
        /// <summary>
        /// This same empty instance is returned on every call made while not logged in.
        /// </summary>
        private readonly IList<DownloadItem> _emptey = new List<DownloadItem>();


        public static event EventHandler<FileSystemLoginRequestEventArgs> LoginRequest;

        public static event EventHandler ListsChanged;

        /// <summary>
        /// Once set, this stays true for the life of the object; there is no further login attempt.
        /// </summary>
        private bool _loggedIn;
        public ReadOnlyCollection<AplFile> AplFiles
        {
            get { return AplManager.Intance.AplFiles; }
        }

        public ListProvider()
        {
            
        }

        /// <summary>
        /// The outcome depends on a handler setting Succeded; with no subscriber the login counts
        /// as failed.
        /// </summary>
        protected bool OnLoginRequest(Guid fileSystemId, string address, string userName, string password)
        {
            if (LoginRequest != null)
            {
                var e = new FileSystemLoginRequestEventArgs(fileSystemId, address, userName, password);
                LoginRequest(this, e);
                return e.Succeded;
            }
            return false;
        }

        internal void OnListsChanged()
        {

            if (ListsChanged != null)
            {
                ListsChanged(this, EventArgs.Empty);
            }
        }

        #region Implementation of IDownloadItemsRepresenter

        public IList<DownloadItem> GetLoadedItems()
        {
            // A login is attempted only when FTP details exist; without them _loggedIn stays false
            // and the method returns the empty list.
            if (!_loggedIn && Condactor.FtpInfo != null)
            {
                if (!OnLoginRequest(Guid.Parse("{34A9C8F1-B4FC-43AF-A572-00E3952806DB}"), Condactor.FtpInfo.Host.ToString(), Condactor.FtpInfo.UserName, Condactor.FtpInfo.Password))
                {
                    // A failed login is reported as an initialization problem, and a later call
                    // tries again.
                    Registerable.InitializationResult.OnInitializationStatusChanged(new Registerable.InitializationResult() { Ok = false, ProblemMessages = { "Can Not Connect To Ftp Server." } });
                }
                else
                    _loggedIn = true;
            }
           
            if (!_loggedIn)
            {
                return _emptey;
            }

            // The lock is held for the whole walk, so that APL items and files don't change while
            // their paths and flags are written.
            lock (AplManager.LockObject)
            {
                var list = new List<DownloadItem>();
                var externalIds = new List<int>();
                foreach (var aplFile in AplFiles)
                {
                    bool save = false;
                    foreach (var aplItem in aplFile.AplItems)
                    {
                        // An item already downloaded whose file still exists is skipped before its
                        // id is recorded. Any download item held for it is therefore released in
                        // the clean-up below.
                        if (aplItem.Downloaded && !string.IsNullOrEmpty(aplItem.FilePath) && File.Exists(aplItem.FilePath))
                            continue;

                        var externalPath = aplItem.SourcePath;

                        if(string.IsNullOrEmpty(externalPath)) continue;

                        // Each id recorded here keeps its download item alive through the clean-up
                        // after the loop.
                        externalIds.Add(aplItem.Globalid);

                        DownloadItem downloadItem;
                        if (!_externalItemDictinary.TryGetValue(aplItem.Globalid, out downloadItem))
                        {
                            // The item is cached, set up and announced only when a plug-in can
                            // create it from the path; otherwise the next call tries again.
                            downloadItem = FilePreparationManager.DownloadManager.CreateDownloadItemFromExternalPath(externalPath, this, true);
                            if (downloadItem != null)
                            {
                                _externalItemDictinary.Add(aplItem.Globalid, downloadItem);
                                downloadItem.PathPresenter = new DownloadPathPresenter(aplFile, aplItem);
                                downloadItem.CorrespondingAplFile = aplFile;
                                downloadItem.CorrespondingAplItem = aplItem;
                                OnNewDownloadItemCreated(new NewDownloadItemCreatedEventArgs(aplItem, downloadItem));

                            }
                        }
                        
                        // A finished download writes its path into the APL item and its matching
                        // conductor item. The file is then marked to be saved once, after all its
                        // items are seen.
                        if (downloadItem != null && downloadItem.DownloadState ==
                            Downloader.DownloadState.DownLoaded)
                        {
                            aplItem.FilePath = downloadItem.DownloadFullName;
                            var con = Helper.GetCondactorItem(aplItem);
                            con.Download = true;
                            aplItem.Downloaded = true;
                            con.FileName = aplItem.FilePath;
                            Helper.GetCondactorItem(aplItem).UpdateValues("Download", "FileName");
                            save = true;
                        }

                        // An item that no plug-in resolves is left out of the list.
                        if (downloadItem != null)
                            list.Add(downloadItem);
                    }
                    if(save)
                        aplFile.Save();
                }

                // Ids present in the cache but not seen in this pass belong to items that were
                // removed, skipped or already downloaded. Their download items are detached from
                // the APL data and released.
                var droppedIds = _externalItemDictinary.Where(item => !externalIds.Any(s => s.Equals(item.Key))).Select(item => item.Key).ToList();
                foreach (var key in droppedIds)
                {
                    var droppedItem = _externalItemDictinary[key];
                    droppedItem.CorrespondingAplFile = null;
                    droppedItem.CorrespondingAplItem = null;
                    droppedItem.Release(this);
                    _externalItemDictinary.Remove(key);
                }
                return list;

            }
        }

        #endregion

        public static event EventHandler<NewDownloadItemCreatedEventArgs> NewDownloadItemCreated;

        /// <summary>
        /// The event is static, so it is raised with a null sender.
        /// </summary>
        private static void OnNewDownloadItemCreated(NewDownloadItemCreatedEventArgs e)
        {
            var handler = NewDownloadItemCreated;
            if (handler != null) handler(null, e);
        }

        internal class DownloadPathPresenter : IDownloadPathPresenter
        {
            public int GlobalId { get; private set; }

            public AplFile AplFile { get; private set; }

            public AplItem AplItem { get; private set; }

            /// <summary>
            /// Sets only GlobalId, leaving AplFile and AplItem null, so Equals compares this
            /// presenter by id alone.
            /// </summary>
            public DownloadPathPresenter(int globalId)
            {
                GlobalId = globalId;
            }

            public DownloadPathPresenter(AplFile aplFile, AplItem aplItem)
            {
                AplFile = aplFile;
                AplItem = aplItem;
            }



            public string GetDownloadFullPath(DownloadItem downloadItem)
            {
                // Places the file in the APL file's folder, named by the padded global id and the
                // external file name. For id 42 and external name "a/b/song.wav" this gives
                // "00042_song.wav".
                return Path.Combine(Path.GetDirectoryName(AplFile.FileName), AplItem.Globalid.ToString("00000") + "_" +
                                   Path.GetFileName(downloadItem.FileItem.FileItem.ExternalName));
            }


            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != typeof (DownloadPathPresenter)) return false;
                return Equals((DownloadPathPresenter) obj);
            }

            /// <summary>
            /// When both sides hold an APL item, the items are compared. Otherwise the id of the
            /// side with an item, or its GlobalId, is matched against the other side's GlobalId.
            /// </summary>
            public bool Equals(DownloadPathPresenter other)
            {
                if (ReferenceEquals(null, other)) return false;
                if (ReferenceEquals(this, other)) return true;

                if ((AplItem == null && other.AplItem == null))
                    return GlobalId.Equals(other.GlobalId);

                if (AplItem != null && other.AplItem == null)
                    return AplItem.Globalid.Equals(other.GlobalId);
                if (AplItem == null && other.AplItem != null)
                    return GlobalId.Equals(other.AplItem.Globalid);
                
                return Equals(other.AplItem, AplItem);

            }

            public override int GetHashCode()
            {
                // Every presenter built from an id alone hashes to 0.
                if (AplItem == null) return 0;
                return AplItem.GetHashCode();
            }
        }
    }
}
