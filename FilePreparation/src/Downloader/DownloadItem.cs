/*
 * Tracks one file that a plugin needs downloaded, with its state, retry count, priority and local
 * path, and raises change notifications for each. Items are built and shared through one static
 * DownloadItemManager, which returns an existing item with the same external name unless a new one
 * is forced. When it builds an item, the manager reads a DownloadInfo.xml file in the target
 * folder and marks the item downloaded if that file already records it so. DownloadCompleted
 * writes the item's state back to the same file, and every read or write of it goes through one
 * static lock. Property changes on items returned by CreateNew are forwarded to the static
 * DownloadItemChenged event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using FilePreparation.Plugin;
using Registerable;
using static FilePreparation.FilePreparationManager;
using System.Xml.Serialization;
using System.ComponentModel;
using AplFileManager;

namespace FilePreparation.Downloader
{
    /// <summary>
    /// CompareTo sorts items by download state first and by DownloadTryTime second.
    /// </summary>
    public class DownloadItem : Registerable.Registerable, IComparable, INotifyPropertyChanged, IDownloadItem
    {
        #region Instance members
        private bool _disposed;

        /// <summary>
        /// A value other than string.Empty overrides the computed paths and makes DownloadState
        /// report DownLoaded. Assigning null also counts as "not empty", so the getters then return
        /// null.
        /// </summary>
        private string _path = string.Empty;
        private DownloadState _downloadState;
        private int _downloadTryTime;
        private DownloadPriority _priority;
        private int _attachedCount = 1;
        public FileItemExtra FileItem
        {
            get;
            private set;
        }

        /// <summary>
        /// The path is resolved in this order: PathPresenter, then _path, then DownloadPath joined
        /// with the file's FullName. For example, DownloadPath "C:\d" and FullName "a/b.txt" give
        /// "C:\d\a\b.txt". Unlike LocalFileName, this always yields a path, whatever the state.
        /// </summary>
        public string DownloadFullName
        {
            get 
            {
                if (PathPresenter != null)
                {
                    return PathPresenter.GetDownloadFullPath(this);
                }

                if (_path != string.Empty)
                {
                    return _path;
                }
                
                return Path.Combine(DownloadPath, FileItem.FileItem.FullName.Replace('/','\\'));
            }
            
        }

        /// <summary>
        /// Returns string.Empty until the file is known to exist locally. That happens when a path
        /// was assigned, when the item itself is local (its ExternalName is used), or when the
        /// state is DownLoaded. PathPresenter is not consulted here.
        /// </summary>
        public string LocalFileName
        {
            get 
            {
                if (_path != string.Empty)
                {
                    return _path;
                }
                
                if (FileItem.FileItem.IsLocal)
                {
                    return FileItem.FileItem.ExternalName;
                }
                
                if(DownloadState  == DownloadState.DownLoaded)
                {
                    return Path.Combine(DownloadPath,FileItem.FileItem.FullName.Replace('/', '\\'));
                }
                return string.Empty;            
            }
            set
            {
                // The change event is raised even when the value is unchanged. Any non-empty value
                // also switches DownloadState to DownLoaded.
                _path = value; 
                OnpropertyChanged("LocalFileName");
            }
        }

        public string DownloadPath
        {
            get;
            private set;
        }
        /// <summary>
        /// This is a derived state. An assigned path or a local file always reports DownLoaded,
        /// whatever is stored in _downloadState.
        /// </summary>
        public DownloadState DownloadState
        {
            get
            {
                if (_path != string.Empty)
                {
                    return DownloadState.DownLoaded;
                }
                
                if (FileItem != null && FileItem.FileItem.IsLocal)
                {
                    return DownloadState.DownLoaded;
                }
                
                return _downloadState;
            }
            set
            { 
                // Writes are ignored for local files. When a path is assigned, the stored value
                // still changes, but the getter keeps returning DownLoaded.
                if(FileItem == null || !FileItem.FileItem.IsLocal)
                 { 
                     _downloadState = value;
                     OnpropertyChanged("DownloadState");
                 }
            }
        }
        public int DownloadTryTime
        {
            get
            {
                return _downloadTryTime;
            }
            set
            {
                // The event is raised only on an actual change, unlike the DownloadState setter.
                if (value != _downloadTryTime)
                {
                    _downloadTryTime = value;
                    OnpropertyChanged("DownloadTryTime");
                }
            }
        }
        public DownloadPriority Priority
        {
            get
            {
                return _priority;
            }
            set
            {
                if (_priority != value)
                {
                    _priority = value;
                    OnpropertyChanged("Priority");
                }
            }
        }
        /// <summary>
        /// Progress raises no change notification, so listeners are not told about progress
        /// updates.
        /// </summary>
        public float Progress
        {
            get;
            set;            
        }
        public bool DownloadInProgram
        {
            get;
            set;     
               
        }
        /// <summary>
        /// When set, this takes precedence in DownloadFullName and is the key used by
        /// GetDownloadItemFromPathPresenter.
        /// </summary>
        public IDownloadPathPresenter PathPresenter
        {
            get;
            set;
        }

        public AplFile CorrespondingAplFile
        {
            get;
            set;
        }

        public AplItem CorrespondingAplItem
        {
            get;
            set;
        }

        /// <summary>
        /// This lock is static and shared with DownloadItemInFileSettings, so all items serialize
        /// their access to DownloadInfo.xml through it. Monitor locks are reentrant, so the nested
        /// locks taken by LoadFromFile and SaveToFile on the same thread do not deadlock.
        /// </summary>
        private static object _lockObject = new object();
        /// <summary>
        /// Records the item in the DownloadInfo.xml next to DownloadFullName, matching entries by
        /// ExternalName without regard to case. It does nothing when FileItem is null.
        /// </summary>
        internal void DownloadCompleted()
        {
            if (FileItem == null)
            {
                return;
            }
            lock (_lockObject)
            {
                var path = Path.Combine(Path.GetDirectoryName(DownloadFullName), "DownloadInfo.xml");
                var xmlConfig = DownloadItemInFileSettings.LoadFromFile(path);
                var old = xmlConfig.DownloadItemInFile.Find(o => o.ExternalName.Equals(FileItem.FileItem.ExternalName, StringComparison.OrdinalIgnoreCase));
                // LocalName and DownloadTime are written only when the entry is first added. An
                // existing entry gets only its state updated.
                if (old == null)
                {
                    old = new DownloadItemInFile();
                    old.ExternalName = FileItem.FileItem.ExternalName;
                    old.LocalName = DownloadFullName;
                    old.DownloadTime = DateTime.Now;
                    xmlConfig.DownloadItemInFile.Add(old);
                }
                // This stores the derived state, so local or path-assigned items are saved as
                // DownLoaded.
                old.DownloadState = DownloadState;
                xmlConfig.SaveToFile(path);
            }

        }

 
        /// <summary>
        /// The manager uses this constructor, and new items start InQueue.
        /// </summary>
        private DownloadItem(string downloadPath)
        {
            DownloadPath = downloadPath;
            _downloadState = DownloadState.InQueue;
            
        }

        /// <summary>
        /// This constructor leaves DownloadPath null and the state field at its enum default.
        /// </summary>
        private DownloadItem()
        {
            DownloadInProgram = false;
        }

        #endregion

        #region Static members
        /// <summary>
        /// One static manager holds every registered item for the process.
        /// </summary>
        private static readonly DownloadItemManager _downloadItemManager = new DownloadItemManager();
        internal static DownloadItem GetDownloadItemFromPathPresenter(IDownloadPathPresenter pathPresenter)
        {
            // Returns the first registered item whose PathPresenter equals the given one, or null
            // if there is none.
            return _downloadItemManager.Registrables.FirstOrDefault(item => item.PathPresenter != null && item.PathPresenter.Equals(pathPresenter));
        }

        /// <summary>
        /// Returns null for a null fileItemExtra, and pluginItem must be non-null. With createNew
        /// false, an item with the same ExternalName (ignoring case) is reused. With createNew true
        /// the predicate is always false, so a new item is built. The constructor arguments must
        /// stay in this order because CreateNewRegisterable reads index 0 as the path and index 1
        /// as the FileItemExtra.
        /// </summary>
        internal static DownloadItem CreateNew(FileItemExtra fileItemExtra, PluginItem pluginItem,object registered, bool createNew)
        {
            if (fileItemExtra == null)
            {
                return null;
            }

            var result = _downloadItemManager.DoRequest(null, registered,
                o => o.FileItem.FileItem.ExternalName.Equals(fileItemExtra.FileItem.ExternalName, StringComparison.OrdinalIgnoreCase) && !createNew,
                pluginItem.DownloadPath, fileItemExtra); 

            // Removing the handler before adding it keeps it attached only once when an existing
            // item is returned again.
            result.PropertyChanged -= result_PropertyChanged;
            result.PropertyChanged += result_PropertyChanged;
            return result;
        }

        private static void result_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Every property change of a tracked item becomes one static DownloadItemChenged
            // notification carrying that item.
            if (_downloadItemChenged != null)
            {
                _downloadItemChenged(sender, new DownloadItemChangedEventArgs(sender  as DownloadItem));
            }
        }

        #region Event

        private static EventHandler<DownloadItemChangedEventArgs> _downloadItemChenged;
        /// <summary>
        /// The event is static, so subscribers receive changes from all items and stay referenced
        /// until they unsubscribe.
        /// </summary>
        public static event EventHandler<DownloadItemChangedEventArgs> DownloadItemChenged
        {
            add
            {
                _downloadItemChenged = (EventHandler<DownloadItemChangedEventArgs>)Delegate.Combine(_downloadItemChenged, value);
            }
            remove
            {
                _downloadItemChenged = (EventHandler<DownloadItemChangedEventArgs>)Delegate.Remove(_downloadItemChenged, value);
            }
        }
      

        #endregion

        #endregion

        #region IComparable 成员

        /// <summary>
        /// Order: InQueue comes before everything else, and Faild comes after InQueue but before
        /// DownLoading and DownLoaded. DownLoading and DownLoaded compare equal to each other, and
        /// those pairs return 0 without checking retries. obj must be a DownloadItem, because other
        /// is dereferenced without a null check.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = obj as DownloadItem;
            switch (DownloadState)
            {
                case DownloadState.InQueue:
                    switch (other.DownloadState)
                    {
                        case DownloadState.InQueue:
                            break;
                        case DownloadState.DownLoading:
                            return -1;
                        case DownloadState.DownLoaded:
                            return -1;
                        case DownloadState.Faild:
                            return -1;
                        default:
                            break;
                    }
                    break;
                case DownloadState.DownLoading:
                    switch (other.DownloadState)
                    {
                        case DownloadState.InQueue:
                            return 1;
                        case DownloadState.DownLoading:
                            return 0;
                        case DownloadState.DownLoaded:
                            return 0;
                        case DownloadState.Faild:
                            return 1;
                        default:
                            break;
                    }
                    break;
                case DownloadState.DownLoaded:
                    switch (other.DownloadState)
                    {
                        case DownloadState.InQueue:
                            return 1;
                        case DownloadState.DownLoading:
                            return 0;
                        case DownloadState.DownLoaded:
                            return 0;
                        case DownloadState.Faild:
                            return 1;
                        default:
                            break;
                    }
                    break;
                case DownloadState.Faild:
                    switch (other.DownloadState)
                    {
                        case DownloadState.InQueue:
                            return 1;
                        case DownloadState.DownLoading:
                            return -1;
                        case DownloadState.DownLoaded:
                            return -1;
                        case DownloadState.Faild:
                            break;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }

            // This tie-break applies when both items are InQueue, both Faild, or in a state not
            // listed above. Fewer tries sort first; for two InQueue items with 1 and 3 tries, the
            // first gets -1.
            if (DownloadTryTime != other.DownloadTryTime)
            {
                if (DownloadTryTime < other.DownloadTryTime)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }

            return 0;
        }

        #endregion

        #region INotifyPropertyChanged 成员

        private void OnpropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region DownloadItemManager
        /// <summary>
        /// Supplies RegisterableManager with the logic to build a new DownloadItem when no
        /// registered item matches a request.
        /// </summary>
        internal class DownloadItemManager : RegisterableManager<DownloadItem>
        {
            /// <summary>
            /// At this point PathPresenter is still null, so DownloadFullName is built from
            /// DownloadPath. Local files skip the XML check because their state already reports
            /// DownLoaded.
            /// </summary>
            protected override DownloadItem CreateNewRegisterable(object[] constructorParameters)
            {
                var result = new DownloadItem(constructorParameters[0] as string);
                var fileItem = constructorParameters[1] as FileItemExtra;
                result.FileItem = fileItem;

                if (result.FileItem != null && !result.FileItem.FileItem.IsLocal)
                {
                    lock (_lockObject)
                    {
                        var path = Path.Combine(Path.GetDirectoryName(result.DownloadFullName), "DownloadInfo.xml");
                        var xmlConfig = DownloadItemInFileSettings.LoadFromFile(path);
                        var old = xmlConfig.DownloadItemInFile.Find(o => o.ExternalName.Equals(result.FileItem.FileItem.ExternalName, StringComparison.OrdinalIgnoreCase));
                        if (old != null && old.DownloadState == DownloadState.DownLoaded)
                        {
                            // Filling the path makes the new item report DownLoaded. No handler is
                            // attached yet, so no change event reaches DownloadItemChenged.
                            result.LocalFileName = result.DownloadFullName;
                        }

                    }
                }
                return result;
            }
            /// <summary>
            /// Passes the arguments straight to the base Request.
            /// </summary>
            public DownloadItem DoRequest(DownloadItem registerable, object registered, Func<DownloadItem, bool> predicate, params object[] constructorParameters)
            {
                return base.Request(registerable, registered, predicate, constructorParameters);
            }
        }
        #endregion

        #region IDisposable 成员

        /// <summary>
        /// Disposing only sets the _disposed flag and releases nothing else.
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        ~DownloadItem()
        {
            Dispose(false);
        }

         #endregion
        /// <summary>
        /// This is the root object of DownloadInfo.xml, holding one entry per downloaded external
        /// name.
        /// </summary>
        [Serializable]
        public class DownloadItemInFileSettings
        {
            public List<DownloadItemInFile> DownloadItemInFile
            {
                get;
                set;
            }
            public DownloadItemInFileSettings()
            {
                DownloadItemInFile = new List<DownloadItemInFile>();
            }

            /// <summary>
            /// File.Create overwrites any existing file with the full serialized list.
            /// </summary>
            public void SaveToFile(string fileName)
            {
                lock (_lockObject)
                {
                    XmlSerializer s = new XmlSerializer(typeof(DownloadItemInFileSettings));
                    FileStream fs = File.Create(fileName);

                    s.Serialize(fs, this);

                    fs.Close();
                }
            }

            /// <summary>
            /// A missing file yields an empty settings object, and no file is created until
            /// SaveToFile runs.
            /// </summary>
            public static DownloadItemInFileSettings LoadFromFile(string fileName)
            {
                lock (_lockObject)
                {
                    XmlSerializer s = new XmlSerializer(typeof(DownloadItemInFileSettings));

                    DownloadItemInFileSettings result;
                    if (File.Exists(fileName))
                    {
                        using (FileStream fs = File.OpenRead(fileName))
                            result = (DownloadItemInFileSettings)s.Deserialize(fs);
                    }
                    else
                    {
                        result = new DownloadItemInFileSettings();
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Each entry holds the persisted record for one file, which is read back when an item is
        /// created.
        /// </summary>
        [Serializable]
        public class DownloadItemInFile
        {
            public string ExternalName
            {
                get;
                set;
            }

            public string LocalName
            {
                get;
                set;
            }

            public DownloadState DownloadState
            {
                get;
                set;
            }

            public DateTime DownloadTime
            {
                get;
                set;
            }
     
        }
    }
}
