using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace GarraNor
{
    /// <summary>
    /// One account's sync engine: three workers, the local scan, the provider listing and the
    /// executor, that each engine wires and chains itself; StartSync starts the first.
    /// </summary>
    public abstract class BaseSyncEngine : INotifyPropertyChanged
    {
        protected string storagePath;
        protected string password;
        protected string metadataPath;
        protected BackgroundWorker localFilesBgEnumerator;
        protected BackgroundWorker providerBgEnumerator;
        protected BackgroundWorker executeChangesBgWorker;
        protected int currentIndexed;
        protected int currentUploaded;

        protected BaseSyncEngine()
        {
            ErrorList = new List<SyncError>();
            NotificationList = new List<object>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public abstract event SyncCompletedHandler SyncCompleted;

        public StorageProvider CurrentProvider { get; protected set; }

        /// <summary>
        /// A run that only carries local changes, without listing the server.
        /// </summary>
        public bool SoloStart { get; set; }

        public List<SyncError> ErrorList { get; private set; }

        /// <summary>
        /// Holds Notification items and plain message strings.
        /// </summary>
        public List<object> NotificationList { get; private set; }

        public int CurrentIndexed
        {
            get { return currentIndexed; }
        }

        public int CurrentUploaded
        {
            get { return currentUploaded; }
        }

        public long StorageSize
        {
            get { return GetStorageSize(); }
        }

        /// <summary>
        /// Starts one run: the change lists are cleared, the service signs in (a failed sign-in
        /// has reported itself and ends the run), then the local scan starts the worker chain.
        /// </summary>
        public void StartSync()
        {
            SyncStopped = false;
            clearAllChangeList();
            if (!InitializeService()) return;
            localFilesBgEnumerator.RunWorkerAsync();
        }

        /// <summary>
        /// Stops the run in progress: the steps of the chain that have not started do nothing, and
        /// the run ends with SyncCompleted as usual. A worker's own cancel flag is cleared when it
        /// completes, so the stop is kept for the run in SyncStopped.
        /// </summary>
        public virtual void StopSync()
        {
            SyncStopped = true;
            if (providerBgEnumerator.WorkerSupportsCancellation) providerBgEnumerator.CancelAsync();
            if (executeChangesBgWorker.WorkerSupportsCancellation) executeChangesBgWorker.CancelAsync();
        }

        protected bool SyncStopped { get; private set; }

        /// <summary>
        /// An engine whose files are keyed by their path finds the file among GetSyncFiles.
        /// </summary>
        public virtual SyncFile GetSyncFile(string key)
        {
            return GetSyncFiles().Find(f => f.FilePath == key);
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, e);
        }

        protected void controlFormRefresh()
        {
            OnPropertyChanged(new PropertyChangedEventArgs("isRefresh"));
        }

        /// <summary>
        /// The visible file in a GUID folder, or null.
        /// </summary>
        protected string GetFileInGuidFolder(string guidFolderPath)
        {
            foreach (string file in Directory.GetFiles(guidFolderPath))
                if (!JoukuuUtility.JoukuuUtility.IsHidden(file)) return file;
            return null;
        }

        /// <summary>
        /// A synced copy's GUID folder lies in storagePath, one that is not synced under Temp.
        /// </summary>
        protected string GetGuidFolder(string guid)
        {
            return GuidManager.IsSyncGuid(guid) ? Path.Combine(storagePath, guid) : Path.Combine(Path.Combine(storagePath, "Temp"), guid);
        }

        /// <summary>
        /// The file in a GUID folder when its length or write time differs from the
        /// "&lt;guid&gt;.metadata" record beside it, else null (no file, no record, no change).
        /// </summary>
        protected FileInfo isFileUpdated(string guidDirectory)
        {
            string record = Path.Combine(guidDirectory, Path.GetFileName(guidDirectory) + ".metadata");
            string file = GetFileInGuidFolder(guidDirectory);
            if (file == null || !File.Exists(record)) return null;
            long oldLength, oldLmt;
            ClientFileMetadataManager.GetMetadata(record, out oldLength, out oldLmt);
            FileInfo info = new FileInfo(file);
            return info.Length != oldLength || info.LastWriteTime.Ticks != oldLmt ? info : null;
        }

        /// <summary>
        /// "host:port" (or an address) to a proxy; no setting gives none.
        /// </summary>
        protected WebProxy GetProxy(string proxySetting)
        {
            if (string.IsNullOrEmpty(proxySetting)) return null;
            return proxySetting.Contains("://") ? new WebProxy(proxySetting) : new WebProxy("http://" + proxySetting);
        }

        protected abstract void enumerateLFDirectory();
        protected abstract void doLFMetadataComparison();
        protected abstract void insertToLF();
        protected abstract void insertToSP();
        protected abstract void updateToLF();
        protected abstract void updateToSP();
        protected abstract void deleteToLF();
        protected abstract void deleteToSP();
        protected abstract void renameToLF();
        protected abstract void renameToSP();
        protected abstract void moveToLF();
        protected abstract void moveToSP();
        protected abstract void clearAllChangeList();
        protected abstract long GetStorageSize();
        protected abstract void SetProxySetting(WebProxy webProxy);
        protected abstract bool InitializeService();

        public abstract void QueryFilesAndFolders(SyncFolder folder, StorageProvider provider, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder);
        public abstract void SearchFileAndFolder(string keyword, SyncFolder folder, out List<SyncFile> syncFiles, out List<SyncFolder> syncFolders);
        public abstract string OpenFile(SyncFile syncFile, bool openWith);
        public abstract void ClientMoveFileAndFolder(string source, string dest);
        public abstract void ClientDeleteFileAndFolder(object obj);
        public abstract void ClientRenameFileAndFolder(string key, string newName);
        public abstract void UnSynchronizeFile(SyncFile syncFile);
        public abstract void ClientInsertFolder(string folderPath, SyncFolder syncFolder);
        public abstract SyncFolder GetSyncFolder(string key);
        public abstract Stream GetServerStream(string key);
        public abstract void ClearTempFolder();
        public abstract void ClientInsertFile(string sourceAbsoluteName, string parentKey);
        public abstract string GetFileSyncGuid(SyncFile syncFile);
        public abstract void SynchronizeFile(SyncFile syncFile);
        public abstract List<SyncFolder> GetSyncFolders(SyncFolder selectedFolder);
        public abstract List<SyncFile> GetSyncFiles();
        public abstract void RemoveAllCategoryOf(int categoryId);
        public abstract void RemoveIndividualCategory(string key, int categoryId, bool isDir);
        public abstract void SetCategory(string key, int categoryId, bool isDir);
        public abstract void CloseMetadataConnection();
        public abstract void UpdateCredential(string password);
    }
}
