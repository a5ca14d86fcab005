/*
 * Loads the configured file-system plugins, logs in to them, and keeps one LoginTokenExtra for
 * each successful login. It also runs two background threads. DownloadManager, about once a
 * second, gathers pending download items from the registered representers and hands them to four
 * priority channels. DetailLoader, about every 100 ms, reads metadata for one file that has none
 * yet. Initialize must run first: it builds the PluginManager singleton, whose constructor loads
 * plugins and auto-logs in, then starts the download thread, then optionally the list-providing
 * layer. File wrappers share per-login caches of FileItemExtraInfo held by their LoginTokenExtra,
 * and download items made for a file are recorded on that token so logout can offer to delete
 * them. Finilize signals both worker threads to end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FilePreparation.Downloader;
using FilePreparation.FileSystem;
using FilePreparation.ListProviding;
using FilePreparation.Plugin;
using static FilePreparation.Plugin.Settings;
using AplFileManager;
using System.Xml;

namespace FilePreparation
{
	/// <summary>
	/// Static entry point that holds the managers as nested types; Initialize and Finilize bracket
	/// their lifetime.
	/// </summary>
	public class FilePreparationManager
	{
		static FilePreparationManager()
		{
            Initialized = false;
		}
        /// <summary>
        /// Set to true at the start of Initialize, before any plugin is loaded, so it only says
        /// that initialization was begun, not that it succeeded.
        /// </summary>
        public static bool Initialized { get; set; }
		/// <summary>
		/// The order matters. PluginManager is built first so its PluginItems exist before the
		/// download thread starts; that thread's first act is an old-file sweep over each plugin's
		/// DownloadPath. The retention days are also stored before DownloadManager.Instance is
		/// first touched, so that sweep uses them. Problems from the plugin and list-provider steps
		/// are merged into one returned result.
		/// </summary>
		public static FilePreparationInitializationResult Initialize()
        {
            Initialized = true;
            FilePreparationInitializationResult result = PluginManager.Initialize();
		    

            DownloadManager.Initialize(GlobalSettings.Instance.FileRemainDayAfterDownload);
            if (GlobalSettings.Instance.InitializeListProvider)
                result.Add(ListProvidingManager.Initialize());

            return result;
		}
        /// <summary>
        /// Each Dispose sets its thread's finish flag and clears the singleton, so the loops exit
        /// after their current pass. Later Instance reads would build fresh managers with new
        /// threads.
        /// </summary>
        public static void Finilize()
        {
            DownloadManager.Instance.Dispose();
            DetailLoader.Instance.Dispose();
        }

		#region PluginManager
		/// <summary>
		/// Singleton that loads plugins once, performs their automatic logins, and owns the list of
		/// live login tokens that FileItemProvider and logout work from.
		/// </summary>
		public class PluginManager
		{
			private static PluginManager _instance;
			/// <summary>
			/// Collects every validation, load and auto-login problem met in the constructor;
			/// Initialize hands back this same object on every call.
			/// </summary>
			private readonly FilePreparationInitializationResult _initializationResult = new FilePreparationInitializationResult(); 
            /// <summary>
            /// Only the plugins whose Load succeeded; plugins that failed validation or loading are
            /// left out, so lookups by GlobalID never see them.
            /// </summary>
            public List<PluginItem> PluginItems { get; private set; }
            /// <summary>
            /// Grows on each successful Login and shrinks on a successful Logout;
            /// LoginTokensChanged is raised after each change.
            /// </summary>
            public List<LoginTokenExtra> LoggedInTokens { get; private set; }
            /// <summary>
            /// Runs once, on first Instance access. DllLoaderHelper is initialized before any
            /// plugin DLL is loaded; then plugins are loaded, then auto-logins run, then the
            /// ListProvider login hook is attached.
            /// </summary>
            private PluginManager()
			{
                DllLoaderHelper.Initialize();
                
				PluginItems = new List<PluginItem>();
                LoggedInTokens = new List<LoginTokenExtra>();

			    // A plugin that fails validation is recorded and skipped without an attempt to
			    // load it.
			    foreach (PluginItem pluginItem in Setting.PluginItems)
			    {
                    var result = ValidPlugin(pluginItem);
                    if (!result.Ok)
                    {
                        _initializationResult.Add(result);
                        continue;
                    }

			        // A load failure sets the overall status and adds a message naming the DLL
			        // path, then moves on, so one bad plugin does not stop the rest.
			        bool haveError = !pluginItem.Load();
                    if (!haveError)
                    {
                        PluginItems.Add(pluginItem);
                        continue;
                    }

                    _initializationResult.FilePreparationStatus = FilePreparationStatus.ErrorInLoadingOneOfPluginItem;    
                    _initializationResult.ProblemMessages.Add(string.Format("Can not Load Plug-in Item:{0}", pluginItem.DllPath));
			    }

                // Auto-login runs only for loaded plugins, after all loading is done, and in the
                // order they were loaded.
                foreach (var pluginItem in PluginItems.Where(o => o.AutoLoggin))
                {
                    //check saved Address;
                    var info = from o in SavedData.Data.LoginInfos
                        where
                            o.Plugin.Equals(pluginItem.FileSystem.GlobalID) &&
                            (o.DontMentionAddress || pluginItem.DefualtAddress.Equals(o.Address))
                        select o;

                    // Saved credentials match when their Plugin equals this plugin's GlobalID and
                    // either the entry ignores the address or its Address equals DefualtAddress.
                    // The first match wins.
                    var loginInfo = info.FirstOrDefault();
                    // With no saved match the login is still tried, with empty user name and
                    // password. The address is always DefualtAddress, never the saved one.
                    var loginExtra = Login(pluginItem, loginInfo != null?loginInfo.UserName:string.Empty, loginInfo != null?loginInfo.Password:string.Empty, pluginItem.DefualtAddress);

                    // A failed auto-login only adds its message; it does not change
                    // FilePreparationStatus.
                    if (!loginExtra.Succeeded)
                    {
                        _initializationResult.ProblemMessages.Add(loginExtra.Message);
                    }
                }
                // Attached once here; ListProvider can then ask for hidden logins by file-system
                // id through ListProvider_LoginRequest.
                ListProvider.LoginRequest += ListProvider_LoginRequest;
            }

            private FilePreparationInitializationResult ValidPlugin(PluginItem pluginItem)
            {
                return new FilePreparationInitializationResult();
            }

            #region static
            public static PluginManager Instance
		    {
                // Created lazily on first read, which runs the whole plugin-loading constructor.
                get { return _instance ?? (_instance = new PluginManager()); }
		    }
            /// <summary>
            /// Forces construction on first call and returns the result gathered then; later calls
            /// return the same object with no new loading.
            /// </summary>
            public static FilePreparationInitializationResult Initialize()
            {
                return Instance._initializationResult;
            }
            #endregion

            #region Events
            
            /// <summary>
            /// Raised after every Login attempt, failed ones included, carrying the same result
            /// object the caller receives.
            /// </summary>
            public event EventHandler<LoggedInExtraEventArgs> LoggedInExtraDone;
            /// <summary>
            /// Raised after a token is added to or removed from LoggedInTokens.
            /// </summary>
            public event EventHandler<EventArgs> LoginTokensChanged;

            #endregion
            
            #region Login
           
		    /// <summary>
		    /// ShowInUi is cleared only after Login returns. Handlers of LoggedInExtraDone and
		    /// LoginTokensChanged therefore still see ShowInUi as true when they run for this
		    /// login.
		    /// </summary>
		    public LoginResultExtra LoginInvisible(PluginItem pluginItem, string userName, string password, string address)
		    {
                var loggedinExtra = Login(pluginItem, userName, password, address);
                if(loggedinExtra.Succeeded)
                    loggedinExtra.LoginTokenExtra.ShowInUi = false;
                return loggedinExtra;
		    }
            /// <summary>
            /// Delegates to the plugin's file system. On success it wraps the raw token, stores the
            /// wrapper and announces the change. On failure LoginTokenExtra in the result is null,
            /// but Succeeded and Message are still passed through.
            /// </summary>
            public LoginResultExtra Login(PluginItem pluginItem, string userName, string password, string address)
            {
                var loginResult = pluginItem.FileSystem.Login(userName, password, address);
                LoginTokenExtra loginToken = null;
                if (loginResult.Succeeded)
                {
                    // The wrapper's constructor also builds its root DirectoryItemExtra from the
                    // token's Root.
                    loginToken = new LoginTokenExtra(loginResult.LoginToken, pluginItem, pluginItem.FileSystem);
                    LoggedInTokens.Add(loginToken);
                    OnLoginTokensChanged();
                }
                    
                var loginResultExtra = new LoginResultExtra(loginToken, loginResult.Succeeded, loginResult.Message);

                // Raised for both outcomes, after LoggedInTokens is already updated.
                if (LoggedInExtraDone != null)
                    LoggedInExtraDone(this, new LoggedInExtraEventArgs(loginResultExtra));
                return loginResultExtra;
            }
		
            #endregion

            #region Logout
		    /// <summary>
		    /// Asks the token's CanLogoutRequested handlers first; a refusal returns a failed
		    /// result without calling the file system. Handlers may also have queued its downloaded
		    /// files for deletion, even when they refuse.
		    /// </summary>
		    public ILogoutResult Logout(LoginTokenExtra loginTokenExtra)
		    {
                if (!loginTokenExtra.CanLogout())
                    return new LogoutResult(false, "Can Not Remove LoginItem");
		        // Logs out through the file system reached from the token's root, not through the
		        // PluginItem stored on the wrapper.
		        var result = loginTokenExtra.LoginToken.Root.FileSystem.Logout(loginTokenExtra.LoginToken);
                // The token is dropped only when the plugin reports success and the wrapper is
                // still in the list, so a second logout of the same wrapper raises no extra change
                // event.
                if (result.Succeeded && LoggedInTokens.Any(o => o.Equals(loginTokenExtra)))
                {                    
                    LoggedInTokens.Remove(loginTokenExtra);
                    OnLoginTokensChanged();
                }
                
		        return result;
		    }   
            #endregion


            #region Properties

		    /// <summary>
		    /// Matches by the GlobalID of the token root's file system; returns null when no loaded
		    /// plugin has that id.
		    /// </summary>
		    public PluginItem FindPluginItem(FilePreparation.FileSystem.ILoginToken loginToken)
		    {
		        return PluginItems.FirstOrDefault(o => o.FileSystem.GlobalID.Equals(loginToken.Root.FileSystem.GlobalID));
		    }
            private void OnLoginTokensChanged()
            {
                if (LoginTokensChanged != null)
                    LoginTokensChanged(this, EventArgs.Empty);
            }

            /// <summary>
            /// Handles login requests raised by ListProvider. An unknown FileSystemId leaves
            /// e.Succeded as the sender set it; otherwise the request becomes a hidden login and
            /// its success is reported back.
            /// </summary>
            private void ListProvider_LoginRequest(object sender, FileSystemLoginRequestEventArgs e)
            {
                var pluginItem = PluginItems.Find(delegate(PluginItem item) { return item.FileSystem.GlobalID.Equals(e.FileSystemId); });
                if (pluginItem == null)
                    return;
                e.Succeded = LoginInvisible(pluginItem, e.UserName, e.Password, e.Address).Succeeded;
            }
            #endregion
		}
		#endregion

		#region Extra Info
        /// <summary>
        /// Per-login state: the raw token, its plugin, a root directory wrapper, a cache of file
        /// metadata objects, and every download item created for files under this login.
        /// </summary>
        public class LoginTokenExtra 
        {
            /// <summary>
            /// Keyed by the hash code of each file's ExternalName, so any FileItemExtra for the
            /// same external name gets the same FileItemExtraInfo.
            /// </summary>
            private Dictionary<int, FileItemExtraInfo> _extraInfoList;
            /// <summary>
            /// Holds every download created through CreateDownloadItemFromFileItem for this login;
            /// nothing in this type removes entries.
            /// </summary>
            private List<DownloadItem> _downloadItems = new List<DownloadItem>(); 
            /// <summary>
            /// True from construction; cleared by LoginInvisible for logins made on behalf of
            /// ListProvider.
            /// </summary>
            public bool ShowInUi{ get; set;}
            public ILoginToken LoginToken { get; private set; }
            public PluginItem PluginItem { get; private set; }
            public IFileSystem FileSystem { get; private set; }
            public DirectoryItemExtra Root { get; set; }

            public event EventHandler<CanLogoutEventArgs> CanLogoutRequested;
            public event EventHandler DownloadItemsRemoved;

            /// <summary>
            /// Returns a new filtered list on each read, only the items with DownloadInProgram set,
            /// so callers can change it without touching the stored list.
            /// </summary>
            public List<DownloadItem> DownloadItems
            {
                get { return _downloadItems.Where(o => o.DownloadInProgram).ToList(); }
            }

            #region static

            /// <summary>
            /// All wrappers are made through PluginManager.Login.
            /// </summary>
            internal LoginTokenExtra(ILoginToken loginToken, PluginItem pluginItem, IFileSystem fileSystem)
			{
				LoginToken = loginToken;
				PluginItem = pluginItem;
                FileSystem = fileSystem;
			    ShowInUi = true;
                _extraInfoList = new Dictionary<int, FileItemExtraInfo>();
                Root = new DirectoryItemExtra(loginToken.Root, this);
			}

            


            /// <summary>
            /// Returns the cached metadata object for the file's external name, or creates and
            /// caches one. FileItemExtra.ExtraInfo calls this, and DetailLoader's Refresh reaches
            /// it through that property.
            /// </summary>
            public FileItemExtraInfo GetFileItemExtraInfo(IFileItem fileItem)
            {
                FileItemExtraInfo result = null;
                
                _extraInfoList.TryGetValue(fileItem.ExternalName.GetHashCode(), out result);
                if(result != null)
                    return result;
                // The new object holds the item cast to the concrete FileItem type, and the cache
                // key is taken from that same object.
                result = new FileItemExtraInfo(fileItem as FileItem);
                _extraInfoList.Add(result.FileItem.ExternalName.GetHashCode(), result);
                return result;
            }

            /// <summary>
            /// Lookup only: returns null rather than creating an entry, which lets a FileItemExtra
            /// start with no metadata object.
            /// </summary>
            internal FileItemExtraInfo FindFileItemExtraInfo(IFileItem fileItem)
            {
                FileItemExtraInfo result = null;

                _extraInfoList.TryGetValue(fileItem.ExternalName.GetHashCode(), out result);
                return result;
            }

            /// <summary>
            /// With no handler attached, logout is allowed without touching downloads.
            /// </summary>
            internal bool CanLogout()
            {
                if (CanLogoutRequested == null)
                    return true;
                // Handlers start from a default of "allowed, keep files". They see a copy of all
                // this login's downloads, including ones not marked DownloadInProgram, and answer
                // by setting CanLogout and RemoveDownloadedItems.
                var eventArgs = new CanLogoutEventArgs(true, this, _downloadItems.ToList(), false);
                CanLogoutRequested(this, eventArgs);
                // Only the DownloadInProgram items are queued. The download thread deletes their
                // local files on its next pass, under LockObject.
                if (eventArgs.RemoveDownloadedItems)
                {
                    DownloadManager.Instance.AddToRemoveList(DownloadItems);

                    if(DownloadItemsRemoved != null)
                        DownloadItemsRemoved(this, EventArgs.Empty);
                    
                }

                return eventArgs.CanLogout;
            }
            /// <summary>
            /// Called only after DownloadItem.CreateNew succeeded, so stored entries are not null.
            /// </summary>
            internal void AddToDownloadList(DownloadItem downloadItem)
            {
                _downloadItems.Add(downloadItem);
            }
            #endregion

		}

        #endregion

        #region DownloadManager
		/// <summary>
		/// Singleton that owns a worker thread and four download channels, one per priority. Each
		/// pass it refreshes the pending list, starts or resumes at most one channel by priority,
		/// deletes queued local files, and about once a day sweeps old downloads from every
		/// plugin's download folder.
		/// </summary>
		public class DownloadManager : IDisposable
        {
            /// <summary>
            /// Guards channel start/pause/resume decisions and _removeList; AddToRemoveList takes
            /// the same lock.
            /// </summary>
            public static object _lockObject = new object();
            /// <summary>
            /// After this many starts at one priority, the next pick at that priority goes to a
            /// failed item, so failed downloads get retried between fresh ones.
            /// </summary>
            private const int HealthyRatio = 5;
            /// <summary>
            /// Items tried this many times or more are left out by Refresh, so an item stops being
            /// retried after its sixth try.
            /// </summary>
            private const int MaxDownloadTryTime = 6;
		    public static  object LockObject{get{return _lockObject;}}
            public Downloader.Downloader DownloadChannelNotLoaded {get; private set;}
            public Downloader.Downloader DownloadChannelUsual {get; private set;}
            public Downloader.Downloader DownloadChannelSuggested {get; private set;}
            public Downloader.Downloader DownloadChannelCritical {get; private set;}

            private static int FileRemainDayAfterDownload { get; set; }
            public IList<DownloadItem> DownloadItems { get { return _downloadItems; } }
            private List<DownloadItem> _downloadItems = new List<DownloadItem>();
            /// <summary>
            /// One counter per priority, indexed by the priority's numeric value; incremented on
            /// each start and reset when a failed-item pick is made.
            /// </summary>
            private int[] _healthyCounter = new int[4] {0, 0, 0, 0};
            /// <summary>
            /// Filled by AddToRemoveList and emptied on each pass of the main loop.
            /// </summary>
            private List<DownloadItem> _removeList = new List<DownloadItem>();
            private System.Threading.Thread _mainThread;
            private bool _finished;
            /// <summary>
            /// Counts loop passes, each ending in a one-second sleep. The sweep therefore runs once
            /// on start-up and then after about 86401 passes, which is a little more than a day.
            /// </summary>
            private const long MaxCheckClearOldFileCounter = 86400;
            private long _checkClearOldFileCounter;
            
            #region Singleton
            private static DownloadManager _instance;
            public static DownloadManager Instance
            {
                get
                {
                    if (_instance == null)
                        _instance = new DownloadManager();
                    return _instance;
                }
            }
            /// <summary>
            /// Building the instance starts the worker thread at once, so the four channels must
            /// exist before Start is called.
            /// </summary>
            private DownloadManager()
            {
                DownloadChannelNotLoaded = new Downloader.Downloader();
                DownloadChannelUsual = new Downloader.Downloader();
                DownloadChannelSuggested = new Downloader.Downloader();
                DownloadChannelCritical = new Downloader.Downloader();
                _mainThread = new Thread(MainThread);
                _mainThread.Start();
            }
            /// <summary>
            /// Sets the retention days before Instance is touched. If the manager already exists,
            /// only later sweeps see the new value.
            /// </summary>
            public static DownloadManager Initialize(int fileRemainDayAfterDownload)
            {
                FileRemainDayAfterDownload = fileRemainDayAfterDownload;
                return Instance;
            }

            #endregion
            #region MainLoop
            /// <summary>
            /// Loop body, in order: refresh pending items outside the lock, pick and start or
            /// resume a channel under the lock, delete queued files, then sleep one second and
            /// count toward the daily sweep. It exits when Dispose sets _finished.
            /// </summary>
            private void MainThread()
            {
                // Sweeps old downloads once before the loop so stale files are cleared at
                // start-up.
                CheckClearOldFile();
                while (!_finished)
                {
                    try
                    {
                        // Exceptions from the representers are swallowed, so _downloadItems keeps
                        // its last value and the loop goes on.
                        Refresh();
                    }catch(Exception){}
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(LockObject, ref lockTaken);
                        // Critical comes first. A waiting critical item starts only when the
                        // critical channel is idle, and all three lower channels are paused first.
                        // A busy critical channel is just resumed, and nothing lower is considered
                        // on that pass.
                        var downloadItem = GetDownloadItem(DownloadPriority.Critical);
                        if (downloadItem != null && !DownloadChannelCritical.Downloading)
                        {
                            DownloadChannelNotLoaded.Pause();
                            DownloadChannelUsual.Pause();
                            DownloadChannelSuggested.Pause();
                            BeforDownloadStarted(downloadItem);
                            DownloadChannelCritical.Start(downloadItem);
                        }
                        else if (DownloadChannelCritical.Downloading)
                            DownloadChannelCritical.Resume();
                        else
                        {
                            // Reached only when no critical item is waiting and the critical
                            // channel is idle. The same start-or-resume pattern repeats for
                            // Suggested, pausing only NotLoaded and Usual.
                            downloadItem = GetDownloadItem(DownloadPriority.Suggested);
                            if (downloadItem != null && !DownloadChannelCritical.Downloading && !DownloadChannelSuggested.Downloading)
                            {
                                DownloadChannelNotLoaded.Pause();
                                DownloadChannelUsual.Pause();
                                BeforDownloadStarted(downloadItem);
                                DownloadChannelSuggested.Start(downloadItem);
                            }
                            else if (!DownloadChannelCritical.Downloading && DownloadChannelSuggested.Downloading)
                                DownloadChannelSuggested.Resume();
                            else
                            {
                                // Usual runs only when both higher channels are idle, and pausing
                                // NotLoaded is the only side effect.
                                downloadItem = GetDownloadItem(DownloadPriority.Usual);
                                if (downloadItem != null && !DownloadChannelCritical.Downloading && !DownloadChannelSuggested.Downloading && !DownloadChannelUsual.Downloading)
                                {
                                    DownloadChannelNotLoaded.Pause();
                                    BeforDownloadStarted(downloadItem);
                                    DownloadChannelUsual.Start(downloadItem);
                                }
                                else if (!DownloadChannelCritical.Downloading && !DownloadChannelSuggested.Downloading && DownloadChannelUsual.Downloading) 
                                    DownloadChannelUsual.Resume();
                                else
                                {
                                    // NotLoaded runs only when all three higher channels are idle.
                                    // It pauses nothing, and a channel paused earlier is resumed
                                    // here once the higher ones finish.
                                    downloadItem = GetDownloadItem(DownloadPriority.NotLoaded);
                                    if (downloadItem != null && !DownloadChannelCritical.Downloading && !DownloadChannelSuggested.Downloading && !DownloadChannelUsual.Downloading && !DownloadChannelNotLoaded.Downloading)
                                    {
                                        BeforDownloadStarted(downloadItem);
                                        DownloadChannelNotLoaded.Start(downloadItem);
                                    }
                                    else if (!DownloadChannelCritical.Downloading && !DownloadChannelSuggested.Downloading && !DownloadChannelUsual.Downloading && DownloadChannelNotLoaded.Downloading)
                                        DownloadChannelNotLoaded.Resume();
                                }
                            }
                        }
                        // Only files of items still marked DownloadInProgram are deleted; failed
                        // deletes are ignored, and the queue is cleared either way, so nothing is
                        // tried twice.
                        foreach (var downloadItemToRemove in _removeList)
                        {
                            if (downloadItemToRemove.DownloadInProgram && File.Exists(downloadItemToRemove.LocalFileName))
                            {
                                try
                                {
                                    File.Delete(downloadItemToRemove.LocalFileName);
                                }catch(Exception){}
                            }
                        }
                        _removeList.Clear();
                        
                    }
                    finally
                    {
                        if (lockTaken)
                            Monitor.Exit(LockObject);
                    }
                    // With this sleep a pass takes at least one second, so at most one new
                    // download is started per second.
                    Thread.Sleep(1000);
                    if (_checkClearOldFileCounter < MaxCheckClearOldFileCounter)
                        _checkClearOldFileCounter++;
                    else
                    {
                        _checkClearOldFileCounter = 0;
                        CheckClearOldFile();
                    }
                }
                
            }


            /// <summary>
            /// While the priority's counter is below five, returns the first item of that priority
            /// that is neither downloading nor failed. Otherwise it resets the counter and returns
            /// the first failed, idle item, or null. Example: after five starts the counter is 5,
            /// so the next call resets it to 0 and offers a failed item. Any call at five resets
            /// it, even if that item is then not started.
            /// </summary>
            private DownloadItem GetDownloadItem(DownloadPriority downloadPriority)
            {
                if (_healthyCounter[(int)downloadPriority] < HealthyRatio)
                    return _downloadItems.FirstOrDefault(o => o.Priority == downloadPriority && o.DownloadState != DownloadState.DownLoading && o.DownloadState != DownloadState.Faild);
                _healthyCounter[(int)downloadPriority] = 0;
                return _downloadItems.FirstOrDefault(o => o.Priority == downloadPriority && o.DownloadState != DownloadState.DownLoading && o.DownloadState == DownloadState.Faild);
            }

            /// <summary>
            /// Counts a start toward the health ratio of its own priority.
            /// </summary>
            private void BeforDownloadStarted(DownloadItem downloadItem)
            {
                _healthyCounter[(int)downloadItem.Priority]++;
            }
            #endregion

		    public static DownloadItem CreateDownloadItemFromExternalPath(string externalPath, object registerd)
            {
                return CreateDownloadItemFromExternalPath(externalPath, registerd, false);
            }
            /// <summary>
            /// Resolves the path to a file through the logged-in tokens; null when no login claims
            /// the path or its file system is not the concrete FileSystem type.
            /// </summary>
            public static DownloadItem CreateDownloadItemFromExternalPath(string externalPath, object registerd, bool createNew)
            {
                PluginItem pluginItem;
                LoginTokenExtra loginTokenExtra;
                var fileItemExtra = FileItemProvider.GetFileItem(externalPath, out pluginItem, out loginTokenExtra);
                if (fileItemExtra == null)
                    return null;
                return CreateDownloadItemFromFileItem(fileItemExtra, registerd, createNew);
            }
            #region DownloadMaker
            public static DownloadItem CreateDownloadItemFromFileItem(FileItemExtra fileItemExtra)
            {
                return CreateDownloadItemFromFileItem(fileItemExtra, null);
            }
            public static DownloadItem CreateDownloadItemFromFileItem(FileItemExtra fileItemExtra, object registerd)
            {
                return CreateDownloadItemFromFileItem(fileItemExtra, registerd, false);
            }
            /// <summary>
            /// DownloadItem.CreateNew may return null, and then nothing is recorded. A created item
            /// is added to its login's list, which is what CanLogout later offers for deletion.
            /// </summary>
            public static DownloadItem CreateDownloadItemFromFileItem(FileItemExtra fileItemExtra, object registerd, bool createNew)
            {
                var download = DownloadItem.CreateNew(fileItemExtra, fileItemExtra.LoginTokenExtra.PluginItem, registerd, createNew);
                if (download == null)
                    return null;
                fileItemExtra.LoginTokenExtra.AddToDownloadList(download);
                return download;
            }
            #endregion

            #region Helpers

            #region Refresh To The Dictionary

            /// <summary>
            /// This runs outside LockObject, so a changed list is put in place of _downloadItems
            /// whole, and a thread reading DownloadItems keeps the list it got unchanged.
            /// </summary>
            private IList<DownloadItem> Refresh()
            {
                
                // Builds a new list on each pass instead of editing _downloadItems in place.
                var result = new List<DownloadItem>();
                foreach (var downloadItemsRepresenter in ListProvidingManager.GetDownloadItemRepresenters())
                {
                    // Skips items already downloaded and items tried MaxDownloadTryTime (six)
                    // times or more.
                    result.AddRange(downloadItemsRepresenter.GetLoadedItems().Where(o => o.DownloadState != DownloadState.DownLoaded && o.DownloadTryTime < MaxDownloadTryTime));
                }
                // Compares element by element in order with each item's Equals, so a reordering
                // alone still counts as a change and raises ListChanged.
                if (!result.SequenceEqual(_downloadItems))
                {
                    _downloadItems = result;
                    if (ListChanged != null)
                        ListChanged(this, EventArgs.Empty);
                }
                return _downloadItems;
            }
            #endregion

            #region File Managements

            /// <summary>
            /// Walks each loaded plugin's DownloadPath. Any exception ends the sweep and returns
            /// false; the two lists collect results but are not read afterwards.
            /// </summary>
            private bool CheckClearOldFile()
            {
                try
                {
                    var removedList = new List<DownloadItem.DownloadItemInFile>();
                    var errorInRemovedList = new List<DownloadItem.DownloadItemInFile>();
                    var downloadPaths = from item in PluginManager.Instance.PluginItems
                                        select item.DownloadPath;
                    foreach (var downloadPath in downloadPaths)
                    {
                        CheckDirectoryOldFile(downloadPath, removedList, errorInRemovedList);
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Recursive. A missing directory is skipped. A DownloadInfo.xml in the directory lists
            /// downloaded files with their download times, expired entries are handled, and then
            /// every subdirectory is visited the same way.
            /// </summary>
            private void CheckDirectoryOldFile(string directoryName, List<DownloadItem.DownloadItemInFile> removedList, List<DownloadItem.DownloadItemInFile> errorInRemovedList)
            {
                //Files and sub items
                if (!Directory.Exists(directoryName))
                    return;
                var info = Path.Combine(directoryName, "DownloadInfo.xml");
                if (File.Exists(info))
                {
                    var downloadItemInFileSettings = DownloadItem.DownloadItemInFileSettings.LoadFromFile(info);
                    var removeList = new List<DownloadItem.DownloadItemInFile>();
                    foreach (var downloadItemInFile in downloadItemInFileSettings.DownloadItemInFile)
                    {
                        // Cutoff is now minus FileRemainDayAfterDownload days. With 3 days, an
                        // entry downloaded 5 days ago is older than the cutoff and is handled; one
                        // from yesterday is kept.
                        var fileTime = DateTime.Now.Subtract(TimeSpan.FromDays(FileRemainDayAfterDownload));
                        if (fileTime > downloadItemInFile.DownloadTime)
                        {
                            if (File.Exists(downloadItemInFile.LocalName))
                            {
                                try
                                {
                                    // An entry leaves the info file only when its file is
                                    // confirmed gone. A file that survives deletion, or whose
                                    // delete throws, keeps its entry so a later sweep tries again.
                                    File.Delete(downloadItemInFile.LocalName);
                                    if (!File.Exists(downloadItemInFile.LocalName))
                                    {
                                        removedList.Add(downloadItemInFile);
                                        removeList.Add(downloadItemInFile);
                                    }
                                    else
                                        errorInRemovedList.Add(downloadItemInFile);
                                    continue;
                                }
                                catch (Exception)
                                {
                                    errorInRemovedList.Add(downloadItemInFile);
                                    continue;
                                }
                            }
                            // Expired entries whose file no longer exists are simply dropped from
                            // the info file.
                            removeList.Add(downloadItemInFile);
                        }
                    }
                    // Removal happens after the loop because the entry list cannot change while it
                    // is being enumerated.
                    foreach (var downloadItemInFile in removeList)
                    {
                        downloadItemInFileSettings.DownloadItemInFile.Remove(downloadItemInFile);
                    }
                    // The info file is rewritten only when something changed.
                    if (removeList.Count > 0)
                        downloadItemInFileSettings.SaveToFile(info);
                }
                //Sub Directories
                foreach (var dir in Directory.GetDirectories(directoryName))
                    CheckDirectoryOldFile(dir, removedList, errorInRemovedList);
            }
            #endregion

            /// <summary>
            /// Taking LockObject means the additions never interleave with the main loop's
            /// delete-and-clear pass; they are handled on the next pass.
            /// </summary>
            internal void AddToRemoveList(IEnumerable<DownloadItem> removeList)
            {
                var lockTaken = false;
                try
                {
                    Monitor.Enter(LockObject, ref lockTaken);
                    _removeList.AddRange(removeList);
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(LockObject);
                }
            }
            #endregion

            /// <summary>
            /// Raised from the worker thread by Refresh when the pending list is replaced, so
            /// handlers run on that thread.
            /// </summary>
            public event EventHandler ListChanged;
            #region IDisposable Members

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Sets the flag that ends the main loop, stops all four channels and clears the
            /// singleton. Called from the finalizer with false, it does nothing.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _finished = true; 
                    DownloadChannelNotLoaded.Stop();
                    DownloadChannelUsual.Stop();
                    DownloadChannelSuggested.Stop();
                    DownloadChannelCritical.Stop();
                    _instance = null;
                }
            }

            #endregion
            // This destructor will run only if the Dispose method 
            // does not get called.
            ~DownloadManager()
            {
                Dispose(false);
            }
        }
        #endregion

        #region ListProvidingManager
		/// <summary>
		/// Singleton registry of ListProviders and of all download-item representers; every
		/// ListProvider is also registered as a representer, and DownloadManager reads the
		/// representers each pass.
		/// </summary>
		public class ListProvidingManager
		{
			private static bool _initialized = false;
			private static ListProvidingManager _instance;
			private ListProvidingManager()
			{
				ListProviders = new List<ListProvider>();
				DownloadItemRepresenters = new List<IDownloadItemsRepresenter>();
			}
            public List<ListProvider> ListProviders { get; private set; }
            public List<IDownloadItemsRepresenter> DownloadItemRepresenters { get; private set; }
			public static bool Initialized
			{
				get {
                    return _initialized;
				}
			}
			/// <summary>
			/// Registers a new root ListProvider, then initializes AplManager and merges its
			/// result; Initialized becomes true after both steps. Each call adds another root
			/// provider.
			/// </summary>
			public static FilePreparationInitializationResult Initialize()
			{
                var result = new FilePreparationInitializationResult();
                var providerRoot = new ListProvider();
                AddListProvider(providerRoot);
                var aplManagerInitializationResult = AplManager.Initialize();
                result.Add(aplManagerInitializationResult);
                _initialized = true;
                return result;
			}
            /// <summary>
            /// Returns an array copy so the download thread enumerates a fixed snapshot while other
            /// code adds representers.
            /// </summary>
            public static IDownloadItemsRepresenter[] GetDownloadItemRepresenters()
            {
                return Instance.DownloadItemRepresenters.ToArray();
            }
			#region Singletone
			public static ListProvidingManager Instance
		    {
                get { return _instance ?? (_instance = new ListProvidingManager()); }
		    }
			#endregion

			#region Management
			/// <summary>
			/// Adds the provider to both lists, so it is both shown as a provider and polled for
			/// download items.
			/// </summary>
			public static void AddListProvider(ListProvider listProvider)
			{
				Instance.ListProviders.Add(listProvider);
                Instance.DownloadItemRepresenters.Add(listProvider);
			}
            /// <summary>
            /// Adds only to the representer list, for sources of download items that are not
            /// ListProviders.
            /// </summary>
            public static void AddListDownloadItemRepresenter(IDownloadItemsRepresenter downloadItemsRepresenter)
            {
                Instance.DownloadItemRepresenters.Add(downloadItemsRepresenter);
            }
            public static void AddListProviders(IEnumerable<ListProvider> listProviders)
			{
                Instance.ListProviders.AddRange(listProviders);
                Instance.DownloadItemRepresenters.AddRange(listProviders);
			}
            public static void AddListDownloadItemRepresenters(IEnumerable<IDownloadItemsRepresenter> downloadItemRepresenters)
            {
                Instance.DownloadItemRepresenters.AddRange(downloadItemRepresenters);
            }
			#endregion

		}
		#endregion

		#region DetailLoader
        /// <summary>
        /// Singleton with a worker thread that, about every 100 ms, collects files without loaded
        /// metadata from the registered representers and loads one of them. Each pass holds a lock
        /// on this instance, which FileItemExtraInfo.ExternalLoad also takes.
        /// </summary>
        public class DetailLoader : IDisposable
        {
            private List<IDetailRepresenter> _detailRepresenter = new List<IDetailRepresenter>();
            private List<FileItemExtra> _fileItems = new List<FileItemExtra>();
            /// <summary>
            /// The thread starts as soon as the instance is built, which happens on first Instance
            /// read.
            /// </summary>
            private DetailLoader()
            {
                _mainThread = new Thread(MainThread);
                _mainThread.Start();
            }

            #region MainLoop
            private void MainThread()
            {
                while (!_finished)
                {
                    bool lockTaken = false;
                    try
                    {
                        // Locks the loader object itself, so ExternalLoad and this loop never load
                        // metadata at the same time.
                        Monitor.Enter(this, ref lockTaken);
                        Refresh();
                        // After Refresh every collected item has a metadata object, because
                        // reading ExtraInfo there creates one; this therefore picks the first
                        // collected item.
                        var fileItemExtra = _fileItems.FirstOrDefault(extra => extra.IsExtraInfoLoaded);
                        if (fileItemExtra != null)
                        {
                            // Load marks the object as loaded even when reading fails, so Refresh
                            // leaves the item out on later passes and one bad file does not block
                            // the rest.
                            fileItemExtra.ExtraInfo.Load();
                            if(ExtraInfoLoaded != null)
                                ExtraInfoLoaded(this, new ExtraInfoLoadedEventArgs(fileItemExtra));
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                            Monitor.Exit(this);
                    }
                    // One item per pass, so at most about ten files are loaded each second.
                    Thread.Sleep(100);
                }
            }

            /// <summary>
            /// Rebuilds the work list from scratch each pass. An exception from a representer is
            /// swallowed and leaves the list holding only what was gathered before it.
            /// </summary>
            private void Refresh()
            {
                try
                {
                    _fileItems.Clear();
                    foreach (IDetailRepresenter representer in _detailRepresenter)
                    {
                        // Reading o.ExtraInfo creates and caches the metadata object on the login
                        // token if none exists yet.
                        _fileItems.AddRange(representer.GetLoadedItems().Where(o => o.ExtraInfo.IsLoaded == false));
                    }
                }
                catch (Exception)
                {
                }
            }
            #endregion

            /// <summary>
            /// Representers are added and removed without taking the loader lock.
            /// </summary>
            public void AddDetailRepresenter(IDetailRepresenter detailRepresenter)
            {
                _detailRepresenter.Add(detailRepresenter);
            }

            public void RemoveDetailRepresenter(IDetailRepresenter detailRepresenter)
            {
                _detailRepresenter.Remove(detailRepresenter);
            }

            public event EventHandler<ExtraInfoLoadedEventArgs> ExtraInfoLoaded;

            #region IDisposable Members
            #region Singleton

            private static DetailLoader _instance;
            public static DetailLoader Instance
            {
                get
                {
                    if (_instance == null)
                        _instance = new DetailLoader();
                    return _instance;
                }
            }

            /// <summary>
            /// Builds the instance and so starts its thread.
            /// </summary>
            public static DetailLoader Initialize()
            {
                return Instance;
            }

            #endregion
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Sets the loop's finish flag and clears the singleton; the thread ends after its
            /// current pass and sleep.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _finished = true;
                    _instance = null;
                }
            }

            #endregion
            // This destructor will run only if the Dispose method 
            // does not get called.
            ~DetailLoader()
            {
                Dispose(false);
            }

            private bool _finished;
            private System.Threading.Thread _mainThread;
        }
        #endregion
		#region SystemItemExtra

        /// <summary>
        /// Base wrapper pairing a file-system item with the login it was reached through.
        /// </summary>
        public class SystemItemExtra
        {
            /// <summary>
            /// Two wrappers are equal when they are the same runtime type and their SystemItems are
            /// equal; the LoginTokenExtra plays no part.
            /// </summary>
            protected bool Equals(SystemItemExtra other)
            {
                return Equals(SystemItem, other.SystemItem);
            }

            /// <summary>
            /// Follows the equality rule: it uses only SystemItem, and a null item hashes to 0.
            /// </summary>
            public override int GetHashCode()
            {
                if (SystemItem == null)
                    return 0;
                return SystemItem.GetHashCode();
            }

            public  SystemItemExtra(LoginTokenExtra loginTokenExtra, ISystemItem systemItem)
            {
                LoginTokenExtra = loginTokenExtra;
                SystemItem = systemItem;
            }
            public LoginTokenExtra LoginTokenExtra { get; private set; }
            public ISystemItem SystemItem { get; private set; }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                // A FileItemExtra and a DirectoryItemExtra are never equal, even when they wrap
                // the same item.
                if (obj.GetType() != GetType()) return false;
                return Equals((SystemItemExtra) obj);
            }
        }

		#endregion

		#region FileItemExtra
		/// <summary>
		/// File wrapper whose metadata object is looked up on creation and created lazily on first
		/// ExtraInfo read.
		/// </summary>
		public class FileItemExtra : SystemItemExtra
        {
            #region static

            public FileItemExtra(IFileItem fileItem, LoginTokenExtra loginTokenExtra)
                : base(loginTokenExtra, fileItem)
            {
                FileItem = fileItem;
                // Picks up a metadata object already cached on the login for this external name
                // without creating one.
                _extraInfo = loginTokenExtra.FindFileItemExtraInfo(FileItem);
            }

            #endregion
            private FileItemExtraInfo _extraInfo;
            public IFileItem FileItem { get; private set; }
            /// <summary>
            /// True once a metadata object exists for this wrapper; it says nothing about whether
            /// its data has been read, which is FileItemExtraInfo.IsLoaded.
            /// </summary>
            public bool IsExtraInfoLoaded { get { return _extraInfo != null; }}
            public FileItemExtraInfo ExtraInfo
            {
                get
                {
                    if (_extraInfo == null)
                    {
                        // Creates and caches the metadata object on the login token, so wrappers
                        // made later for the same file share it.
                        _extraInfo = LoginTokenExtra.GetFileItemExtraInfo(FileItem);
                    }
                    return _extraInfo;
                }
            }

        }
        #endregion

        #region DirectoryItemExtra

        /// <summary>
        /// Directory wrapper that can list its children as wrappers under the same login.
        /// </summary>
        public class DirectoryItemExtra : SystemItemExtra
        {
            #region static

            public DirectoryItemExtra(IDirectoryItem directoryItem, LoginTokenExtra loginTokenExtra)
                : base(loginTokenExtra, directoryItem)
            {
                DirectoryItem = directoryItem;
            }

            #endregion

            public IDirectoryItem DirectoryItem { get; private set; }

            /// <summary>
            /// Builds new wrappers on every call. Children that are neither files nor directories
            /// are skipped, and file wrappers link to any metadata already cached for them.
            /// </summary>
            public IList<SystemItemExtra> GetItems()
            {
                var result = new List<SystemItemExtra>();
                foreach (var systemItem in DirectoryItem.Items)
                {
                    if (systemItem is IFileItem)
                        result.Add(new FileItemExtra(systemItem as IFileItem, LoginTokenExtra));
                    else if (systemItem is IDirectoryItem)
                        result.Add(new DirectoryItemExtra(systemItem as IDirectoryItem, LoginTokenExtra));
                }
                return result;
            }
        }
        #endregion

        #region FileItemProvider
        public class FileItemProvider
        {
            /// <summary>
            /// Tries logged-in tokens in login order and uses the first whose file system claims
            /// the path and is the concrete FileSystem type. The out values are set by each
            /// claiming token, so they can be non-null even when null is returned.
            /// </summary>
            public static FileItemExtra GetFileItem(string externalPath, out PluginItem pluginItem, out LoginTokenExtra loginTokenExtra)
            {
                pluginItem = null;
                loginTokenExtra = null;
                foreach (var loginedInToken in PluginManager.Instance.LoggedInTokens)
                {
                    if (!loginedInToken.LoginToken.Root.FileSystem.IsYourPath(externalPath))
                        continue;
                    pluginItem = PluginManager.Instance.FindPluginItem(loginedInToken.LoginToken);
                    loginTokenExtra = loginedInToken;
                    // A claiming token whose file system is another type is passed over, and the
                    // next token is tried.
                    var fileSystem = loginedInToken.LoginToken.Root.FileSystem as FileSystem.FileSystem;
                    if (fileSystem != null)
                    {
                        return new FileItemExtra(fileSystem.GetItemFromExternalPath(externalPath,
                                                                               loginedInToken.LoginToken as FileSystem.LoginToken),
                                                 loginTokenExtra);
                    }
                }
                return null;
            }
        }
        #endregion

        #region Login & Logged Event Args
        /// <summary>
        /// Login result that also carries the new token wrapper; the wrapper is null when the login
        /// failed.
        /// </summary>
        public class LoginResultExtra : FileSystemResult
        {
            internal LoginResultExtra(LoginTokenExtra loginTokenExtra, bool succeeded, string message)
                : base(succeeded, message)
            {
                LoginTokenExtra = loginTokenExtra;
            }

            public LoginTokenExtra LoginTokenExtra { get; private set; }
        }

        /// <summary>
        /// Passes the same LoginResultExtra that Login returns.
        /// </summary>
        public class LoggedInExtraEventArgs : EventArgs
        {
            public LoggedInExtraEventArgs(LoginResultExtra loginResultExtra)
            {
                LoginResultExtra = loginResultExtra;
            }

            public LoginResultExtra LoginResultExtra { get; private set; }
        }
        #endregion

        #region meta-data,
        /// <summary>
        /// Metadata for one file: its XML sidecar record, its media format and whether it is a list
        /// file. Each part is read at most once, and failures read as null.
        /// </summary>
        public class FileItemExtraInfo
        {
            #region External Events

            internal FileItemExtraInfo(FileItem fileItem)
            {
                FileItem = fileItem;
                DownloadItem = null;
                StreamLength = 0;
            }
            
            /// <summary>
            /// Links a download item; its local file is the first place GetXML looks for a sidecar.
            /// </summary>
            internal FileItemExtraInfo(DownloadItem downloadItem)
                : this(downloadItem.FileItem.FileItem as FileItem)
            {
                DownloadItem = downloadItem;
            }

            #endregion
            
            private bool _xMLLoaded;
            private bool _listLoaded;
            private bool _waveFormatInfoLoaded;
            public FileItem FileItem{ get; private set; }
            public DownloadItem DownloadItem{ get; private set; }
            public long StreamLength{ get; private set;}
            
            /// <summary>
            /// A list file counts as loaded on its own; any other file needs both an XML attempt
            /// and a media-format attempt. The flags are set when an attempt starts, so a failed
            /// read also counts.
            /// </summary>
            public bool IsLoaded{ get { return _xMLLoaded && _waveFormatInfoLoaded || _listLoaded;} }

            XMLInfo _xML;
            public XMLInfo XML { get { return GetXML(); } }
            
            DaldaRa.IMediaFormatInfo _mediaFormat;
            public DaldaRa.IMediaFormatInfo MediaFormat{ get{return GetMediaFormatInfo();} }

            private bool _isList;

            public bool IsList { get { return _isList; } }

            /// <summary>
            /// Called by the DetailLoader thread while it holds the loader lock. Files with an .apl
            /// extension, in any case, are only marked as lists; no XML or media format is read for
            /// them.
            /// </summary>
            internal void Load()
            {
                if (Path.GetExtension(FileItem.Name).Equals(".apl", StringComparison.OrdinalIgnoreCase))
                {
                    _listLoaded = true;
                    _isList = true;
                    return;
                }
                _isList = false;
                GetXML();
                GetMediaFormatInfo();
            }
            /// <summary>
            /// Same steps as Load, but for callers outside the loader thread. It takes the lock on
            /// DetailLoader.Instance so it cannot run while the loader is loading, and it creates
            /// the loader if none exists.
            /// </summary>
            public void ExternalLoad()
            {
                var lockTaken = false;
                try
                {
                    Monitor.Enter(DetailLoader.Instance, ref lockTaken);
                    if (Path.GetExtension(FileItem.Name).Equals(".apl", StringComparison.OrdinalIgnoreCase))
                    {
                        _listLoaded = true;
                        _isList = true;
                        return;
                    }
                    _isList = false;
                    GetXML();
                    GetMediaFormatInfo();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(DetailLoader.Instance);
                }
                
            }
            /// <summary>
            /// Looks first for a sidecar beside the downloaded local file, then for a sibling in
            /// the item's parent listing. Errors are swallowed and give null.
            /// </summary>
            private XMLInfo GetXML()
            {
                // Marked as attempted before anything can fail or return, which is what IsLoaded
                // counts.
                _xMLLoaded = true;
                if (FileItem != null && FileItem.IgnoreXmlLoad)
                    return null;
                try
                {
                    string xMLFullName;
                    if (_xML != null)
                        return _xML;
                    // For a local file "a/song.mp3" the sidecar tried is "a/song.XML".
                    if (DownloadItem != null && DownloadItem.LocalFileName != string.Empty)
                    {
                        xMLFullName = Path.ChangeExtension(DownloadItem.LocalFileName, ".XML");
                        if (File.Exists(xMLFullName))
                        {
                            _xML = XMLInfo.Load(xMLFullName);
                        }
                    }
                    if (_xML != null)
                        return _xML;
                    // Then the listing is searched for a file whose FullName equals the item's
                    // name with an .XML extension, ignoring case, so "song.mp3" matches
                    // "SONG.xml". The match is read through its own stream.
                    xMLFullName = Path.ChangeExtension(FileItem.FullName, ".XML");
                    if (FileItem.Parent != null)
                    {
                        var xmlFile = from o in FileItem.Parent.Items
                                      where o is FileSystem.FileItem && ((o as FileSystem.FileItem).FullName.Equals(xMLFullName, StringComparison.OrdinalIgnoreCase))
                                      select o;
                        var xml = xmlFile.FirstOrDefault() as FileSystem.FileItem;
                        if (xml != null)
                        {
                            _xML = XMLInfo.Load(xml.GetFileStream());
                        }
                    }
                    return _xML;
                }
                catch 
                {
                }
                return null;
            }
            /// <summary>
            /// Picks a parser by file extension and reads the format either from the network path
            /// or from the file's stream. Errors are swallowed and give null.
            /// </summary>
            private DaldaRa.IMediaFormatInfo GetMediaFormatInfo()
            {
                // Marked as attempted up front, even when a parser is missing or throws, so
                // DetailLoader does not pick the item again.
                _waveFormatInfoLoaded = true;
                try
                {
                    if (_mediaFormat != null)
                        return _mediaFormat;
                    // When format loading is turned off for the item, its own MediaFormat is
                    // returned only if SelfFormat is set; this value is not stored in
                    // _mediaFormat.
                    if (FileItem.IgnoreWaveFormatLoad)
                        return FileItem.SelfFormat ? FileItem.MediaFormat : null;
                    // The parser key is the extension without its dot: "x.wav" gives "wav". A name
                    // with no extension makes Remove throw, which the catch turns into null.
                    var parser =
                        DaldaRa.MediaParserProvider.GetParser(Path.GetExtension(FileItem.Name).Remove(0, 1));
                    // URI-based parsers open the item's network path instead of a stream. Their
                    // format is returned without being stored, so each read of MediaFormat opens
                    // the URI again.
                    if (parser is DaldaRa.MediaTypeParsers.GenericUriParser)
                    {
                        var networkPath = FileItem.NetworkPath;
                        if (networkPath == null)
                            return null;
                        parser.OpenMedia(new DaldaRa.MediaUri(networkPath.ToString()));
                        return parser.MediaFormat;
                    }
                    else
                    {
                        // The stream is disposed when the block ends. StreamLength is recorded
                        // before parsing, so it holds the length even when the parser rejects the
                        // stream.
                        using (var stream = FileItem.GetFileStream())
                        {
                            StreamLength = stream.Length;
                            if (!parser.OpenMedia(stream))
                                return null;
                            _mediaFormat = parser.MediaFormat;
                            return _mediaFormat;
                        }
                    }
                }
                catch
                {
                }
                return null;
            }
            #region Helpers
            
            /// <summary>
            /// Flat record of the fields read from an XML sidecar. Elements not listed in Load are
            /// ignored, and fields with no element stay null.
            /// </summary>
            public class XMLInfo
            {
                private XMLInfo()
                { }

                public string AhangSaz { get; private set;}
                public string Halat { get; private set;}
                public string NoeMoosighi { get; private set;}
                public string Mozoo { get; private set;}
                public string NoeManba { get; private set;}
                public string Onvan { get; private set;}
                public string AddreseArchive { get; private set;}
                public string Moddat { get; private set;}
                public string GhabeliatePakhsh { get; private set;}
                public string ID { get; private set; }
                  
                /// <summary>
                /// Reads one node to start, then walks the document filling matching fields. The
                /// reader and the given stream are closed on success; any exception makes the whole
                /// load return null.
                /// </summary>
                public static XMLInfo Load(Stream xMLStream)
                {
                    try
                    {
                        var xmlInfo = new XMLInfo();
                        var reader = System.Xml.XmlReader.Create(xMLStream);
                        try
                        {
                            reader.Read();
                            while (!reader.EOF)
                            {
                                // Element names are matched case-sensitively; the title element is
                                // lowercase "onvan". ReadElementString already moves the reader to
                                // the node after the element, so the loop goes on from there
                                // without another Read; any other node is stepped over.
                                switch (reader.LocalName)
                                {
                                    case "AhangSaz":
                                        xmlInfo.AhangSaz = reader.ReadElementString();
                                        continue;
                                    case "Halat":
                                        xmlInfo.Halat = reader.ReadElementString();
                                        continue;
                                    case "NoeMoosighi":
                                        xmlInfo.NoeMoosighi = reader.ReadElementString();
                                        continue;
                                    case "Mozoo":
                                        xmlInfo.Mozoo = reader.ReadElementString();
                                        continue;
                                    case "NoeManba":
                                        xmlInfo.NoeManba = reader.ReadElementString();
                                        continue;
                                    case "onvan":
                                        xmlInfo.Onvan = reader.ReadElementString();
                                        continue;
                                    case "AddreseArchive":
                                        xmlInfo.AddreseArchive = reader.ReadElementString();
                                        continue;
                                    case "Moddat":
                                        xmlInfo.Moddat = reader.ReadElementString();
                                        continue;
                                    case "GhabeliatePakhsh":
                                        xmlInfo.GhabeliatePakhsh = reader.ReadElementString();
                                        continue;
                                    case "ID":
                                        xmlInfo.ID = reader.ReadElementString();
                                        continue;
                                }
                                reader.Read();
                            }
                        }
                        finally
                        {
                            reader.Close();
                        }
                        xMLStream.Close();
                        return xmlInfo;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }

                public static XMLInfo Load(string xMLFilename)
                {
                    try
                    {
                        // The stream overload closes the file on success, and this closes it
                        // when the file cannot be read.
                        using (var xMLStream = File.OpenRead(xMLFilename))
                            return Load(xMLStream);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }

                /// <summary>
                /// One "Name:value" line per field. A missing field prints the name and colon with
                /// nothing after, and the title is labelled with the lowercase element name.
                /// </summary>
                public override string ToString()
                {
                    var result = new System.Text.StringBuilder();
                    result.AppendLine("AhangSaz:" + AhangSaz);
                    result.AppendLine("Halat:" + Halat);
                    result.AppendLine("NoeMoosighi:" + NoeMoosighi);
                    result.AppendLine("Mozoo:" + Mozoo);
                    result.AppendLine("NoeManba:" + NoeManba);
                    result.AppendLine("onvan:" + Onvan);
                    result.AppendLine("AddreseArchive:" + AddreseArchive);
                    result.AppendLine("Moddat:" + Moddat);
                    result.AppendLine("GhabeliatePakhsh:" + GhabeliatePakhsh);
                    result.AppendLine("ID:" + ID);
                    return result.ToString();
                }
            }
            #endregion

        }
        /// <summary>
        /// Carries the file whose metadata DetailLoader just loaded; raised on the loader thread
        /// while it holds its lock.
        /// </summary>
        public class ExtraInfoLoadedEventArgs : EventArgs
        {
            public ExtraInfoLoadedEventArgs(FileItemExtra fileItemExtra)
            {
                FileItemExtra = fileItemExtra;
            }

            public FileItemExtra FileItemExtra { get; private set; }
        }
        #endregion

        /// <summary>
        /// Sent to CanLogoutRequested handlers, which answer by setting CanLogout and
        /// RemoveDownloadedItems; LoginTokenExtra.CanLogout reads both after all handlers have run.
        /// </summary>
        public class CanLogoutEventArgs:EventArgs
        {
            public CanLogoutEventArgs(bool canLogout, LoginTokenExtra loginToken, IList<DownloadItem> downloadItems, bool removeDownloadedItems)
            {
                LoginToken = loginToken;
                CanLogout = canLogout;
                DownloadItems = downloadItems;
                RemoveDownloadedItems = removeDownloadedItems;
            }
            /// <summary>
            /// Starts as true; any handler can set it to false to block the logout.
            /// </summary>
            public bool CanLogout { get; set; }
            public bool RemoveDownloadedItems { get; set; }
            public LoginTokenExtra LoginToken { get; private set; }
            public IList<DownloadItem> DownloadItems { get; private set; }
        }
    }
}
