/*
 * Keeps a local metadata store and one DropBox account in step, and lets client code open,
 * download, rename, move, delete and categorise entries through that store. A sync run passes
 * through three background workers in turn: the local enumerator gathers flagged store rows and
 * edited local copies, the provider enumerator walks the whole cloud tree and compares it with the
 * store, and the executor settles update conflicts and applies every change list. With SoloStart
 * set, the provider pass is skipped and the executor follows the local pass directly. The change
 * lists are shared fields that the enumerators fill without creating them, so clearAllChangeList
 * has to run before each sync. Client operations such as rename, move, delete and insert only
 * change store rows, and the next sync carries them to the server.
 */
namespace GarraNor
{
    using JoukuuUtility;

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using AppLimit.CloudComputing.SharpBox;
    using AppLimit.CloudComputing.SharpBox.Common.Net.Web;
    using AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox;

    /// <summary>
    /// Methods and properties used by <see cref="SyncDocumentService"/> and other client app to work with DropBox
    /// Do not use this directly
    /// </summary>
    public class DropBoxSyncEngine : BaseSyncEngine
    {
        #region Private Fields
        /// <summary>
        /// Token to access DropBox server
        /// </summary>
        private Stream token;

        /// <summary>
        /// DropBox Credentials
        /// </summary>
        private DropBoxCredentials dropboxCredential;

        /// <summary>
        /// DropBox configuration
        /// </summary>
        private DropBoxConfiguration dropConfig;

        /// <summary>
        /// Represents a storage provider
        /// </summary>
        private CloudStorage storage;

        /// <summary>
        /// Root directory entry
        /// </summary>
        private ICloudDirectoryEntry rootEntry;

        /// <summary>
        /// Security token
        /// </summary>
        private ICloudStorageAccessToken currentToken;

        //GLOBAL METADATA LIST
        public DropBoxMetadataStore DropBoxMetadataStore;
        /// <summary>
        /// Store rows returned by GetChangedMetadataEntry at the start of the local pass.
        /// doLFMetadataComparison sorts them into the local lists, and remoteMetadataComparison
        /// checks their OriRelativeName so that a server path still waiting for a local rename or
        /// move is not taken for a new server file.
        /// </summary>
        private List<DropBoxMetadataEntry> localPathMetadata;
        /// <summary>
        /// Full listing of the cloud tree built by enumerateCloudDirectory, with one entry per file
        /// and folder. It is made anew on each provider pass and then compared with the store.
        /// </summary>
        private List<DropBoxMetadataEntry> providerMetadata;
        /*LocalFileEnumeratorBackgroundWork Task List*/
        private List<DropBoxMetadataEntry> localFilesToInsert;
        /// <summary>
        /// Unlike the other local lists, this one is rebuilt by enumerateLFDirectory from edited
        /// copies in guid folders rather than from store flags. Before any upload, the executor
        /// trims it against spFilesToUpdate.
        /// </summary>
        private List<DropBoxMetadataEntry> localFilesToUpdate;
        private List<DropBoxMetadataEntry> localFilesToDelete;
        /// <summary>
        /// Rename and move entries carry both the new RelativeName and the OriRelativeName.
        /// renameToSP and moveToSP send the old path to the server.
        /// </summary>
        private List<DropBoxMetadataEntry> localFilesToRename;
        private List<DropBoxMetadataEntry> localFilesToMove;
        /*ProviderEnumeratorBackgroundWork Task List*/
        private List<DropBoxMetadataEntry> spFilesToInsert;
        /// <summary>
        /// Server entries whose Lmt or Length differ from the stored row. updateToLF downloads the
        /// ones that have a guid copy and only refreshes the row for the rest.
        /// </summary>
        private List<DropBoxMetadataEntry> spFilesToUpdate;
        /// <summary>
        /// remoteMetadataComparison replaces this list as a whole with the store's GetDeletedEntry
        /// result instead of adding to it.
        /// </summary>
        private List<DropBoxMetadataEntry> spFilesToDelete;
        private List<DropBoxMetadataEntry> spFilesToRename;
        private List<DropBoxMetadataEntry> spFilesToMove;
        /*Execute Changes Bg Worker*/
        private int totalChanges;
        private int totalLFChanges;
        private int totalSPChanges;
        private AutoResetEvent itemForWatcher = new AutoResetEvent(false);
        private AutoResetEvent syncCompleteSignal = new AutoResetEvent(false);

        //DROPBOX CONFIGURATION
        private string consumerKey = "YOUR_DROPBOX_CONSUMER_KEY";
        private string consumerSecret = "YOUR_DROPBOX_CONSUMER_SECRET";
        #endregion

        #region Default Functions
        /// <summary>
        /// Sets up the paths, the metadata store and the three workers of a sync run. It does not
        /// contact DropBox; InitializeService makes the connection.
        /// </summary>
        public DropBoxSyncEngine(string localPath, StorageProvider provider, string password, Stream token, string proxySetting)
        {
            // A null or empty proxySetting leaves the web request manager's proxy settings as they
            // are.
            if (!string.IsNullOrEmpty(proxySetting))
            {
                SetProxySetting(GetProxy(proxySetting));
            }

            this.token = token;
            this.CurrentProvider = provider;
            // Local copies live under <localPath>/Sync/<provider name>/<account name>, with
            // backslashes turned into forward slashes. Example: localPath C:\App, provider name
            // DropBox and account a give C:/App/Sync/DropBox/a.
            storagePath = Path.Combine(Path.Combine(localPath, @"Sync"), Path.Combine(this.CurrentProvider.Name, this.CurrentProvider.AccountName)).Replace('\\', '/');
            this.password = password;
            // There is one store file per provider account, so two accounts of the same provider
            // keep separate stores. Example: name DropBox and account a give
            // Metadata\DropBox[a].sdf under localPath.
            this.metadataPath = Path.Combine(Path.Combine(localPath, @"Metadata"), provider.Name + "[" + provider.AccountName + "].sdf");
            this.DropBoxMetadataStore = new DropBoxMetadataStore(this.metadataPath, this.CurrentProvider);

            // Local pass. When it completes, it starts either the provider pass or, with
            // SoloStart, the executor.
            localFilesBgEnumerator = new BackgroundWorker();
            localFilesBgEnumerator.DoWork += new DoWorkEventHandler(localFilesBgEnumerator_DoWork);
            localFilesBgEnumerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(localFilesBgEnumerator_RunWorkerCompleted);

            // Provider pass. Cancellation support is turned on here and on the executor, while
            // their DoWork handlers check SyncStopped.
            providerBgEnumerator = new BackgroundWorker();
            providerBgEnumerator.DoWork += new DoWorkEventHandler(providerBgEnumerator_DoWork);
            providerBgEnumerator.WorkerSupportsCancellation = true;
            providerBgEnumerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(providerBgEnumerator_RunWorkerCompleted);

            // Executor. It resolves update conflicts and then applies all change lists.
            executeChangesBgWorker = new BackgroundWorker();
            executeChangesBgWorker.DoWork += new DoWorkEventHandler(executeChangesBgWorker_DoWork);
            executeChangesBgWorker.WorkerSupportsCancellation = true;
            executeChangesBgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(executeChangesBgWorker_RunWorkerCompleted);
            // ReportProgress from the executor raises SyncCompleted with an UploadedSignal for
            // each uploaded file.
            executeChangesBgWorker.ProgressChanged += new ProgressChangedEventHandler(executeChangesBgWorker_ProgressChanged);
            // Without this setting, the ReportProgress call in insertToSP would throw
            // InvalidOperationException.
            executeChangesBgWorker.WorkerReportsProgress = true;

            // enumerateLFDirectory skips Untitled by name, so copies kept there are never uploaded
            // as edits.
            JoukuuUtility.CreateLocalFolder(Path.Combine(storagePath, @"Untitled"), false);
            // The Temp folder holds the copies that enumerateLFDirectory checks for edits.
            JoukuuUtility.CreateLocalFolder(Path.Combine(storagePath, @"Temp"), false);
        }
        #endregion

        #region Exposed Functions
        /// <summary>
        /// Raised with a null signal when the executor finishes or the connection fails, and with
        /// an UploadedSignal for each uploaded file during a run. Subscribers tell the two cases
        /// apart by that last argument.
        /// </summary>
        public override event SyncCompletedHandler SyncCompleted;

        /// <summary>
        /// Forwards each UploadedSignal to the SyncCompleted subscribers while the sync is still
        /// running.
        /// </summary>
        void executeChangesBgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (SyncCompleted != null)
            {
                // BackgroundWorker raises ProgressChanged through the synchronization context
                // captured when the worker started, so with a UI context the handlers run on the
                // UI thread.
                SyncCompleted(this, ErrorList, NotificationList, e.UserState as UploadedSignal);
            }
        }

        /// <summary>
        /// Notifies listeners that ErrorList changed, then loads the store rows flagged since the
        /// last run, looks for edited local copies, and sorts everything into the local change
        /// lists.
        /// </summary>
        void localFilesBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            OnPropertyChanged(new PropertyChangedEventArgs("ErrorList"));

            // Get a new local path metadata
            this.localPathMetadata = this.DropBoxMetadataStore.GetChangedMetadataEntry();
            // localPathMetadata has to be set before doLFMetadataComparison, which iterates it.
            // The provider pass also reads it later to check for pending renames and moves.
            this.enumerateLFDirectory();
            this.doLFMetadataComparison();
        }

        /// <summary>
        /// Chains the next stage. Without SoloStart the provider pass follows; otherwise the
        /// executor runs on the local changes alone. The IsBusy checks stop a stage that is still
        /// running from being started again, which BackgroundWorker would refuse with an exception.
        /// </summary>
        void localFilesBgEnumerator_RunWorkerCompleted(object _, RunWorkerCompletedEventArgs e)
        {
            if (!this.SoloStart)
            {
                if (!this.providerBgEnumerator.IsBusy)
                {
                    this.providerBgEnumerator.RunWorkerAsync();
                }
                return;
            }
            else {
                if (!this.executeChangesBgWorker.IsBusy)
                {
                    this.executeChangesBgWorker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Walks the whole cloud tree from the root into a fresh providerMetadata and compares it
        /// with the store. Any exception from the walk or the comparison is caught and recorded as
        /// one connection error, and the executor still runs afterwards with whatever the lists
        /// hold.
        /// </summary>
        void providerBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            if (SyncStopped)
                return;

            // currentIndexed counts every entry that enumerateCloudDirectory visits, so it starts
            // again at zero on each pass.
            currentIndexed = 0;
            OnPropertyChanged(new PropertyChangedEventArgs("ErrorList"));

            try
            {
                rootEntry = storage.GetRoot();

                // A null root skips both the walk and the comparison, so the server lists are left
                // untouched.
                if (rootEntry != null)
                {

                    // A new list on each pass means entries from an earlier walk never count as
                    // still present on the server when GetDeletedEntry looks for deletions.
                    providerMetadata = new List<DropBoxMetadataEntry>();

                    this.enumerateCloudDirectory(rootEntry, false);

                    //QUERY LIST
                    this.remoteMetadataComparison();
                }
            }
            catch
            {
                ErrorList.Add(new SyncError(Properties.Resources.failedToConnectServer, this.CurrentProvider, Operation.ConnectServer));
            }

        }

        /// <summary>
        /// Starts the executor once the provider pass ends, whether or not that pass recorded an
        /// error.
        /// </summary>
        void providerBgEnumerator_RunWorkerCompleted(object _, RunWorkerCompletedEventArgs e)
        {
            if (!this.executeChangesBgWorker.IsBusy)
            {
                this.executeChangesBgWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Returns at once when the sync was stopped. Otherwise it disposes the two enumerators,
        /// whose work for this run is over, trims conflicting updates, and applies the change
        /// lists.
        /// </summary>
        void executeChangesBgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (SyncStopped)
                return;
            if (providerBgEnumerator != null)
            {
                providerBgEnumerator.Dispose();
            }

            if (localFilesBgEnumerator != null)
            {
                localFilesBgEnumerator.Dispose();
            }

            #region SCENARIO: CHECK CONFLICT UPDATE CHANGE ON LOCAL WHILE UPDATE ON SERVER
            // Conflict rule: when a file was changed both locally and remotely, the newer
            // last-modified time wins, and a tie goes to the local copy. Each local update is
            // compared with the server update of the same path. Example: local Lmt 500 against server Lmt
            // 400 drops the server entry. Local Lmt 300 against server Lmt 400 drops the local
            // entry and stops the inner loop.
            if (localFilesToUpdate != null && spFilesToUpdate != null)
            {
                for (int i = 0; i < localFilesToUpdate.Count; i++)
                {
                    for (int j = 0; j < spFilesToUpdate.Count; j++)
                    {
                        if (localFilesToUpdate[i].RelativeName != spFilesToUpdate[j].RelativeName)
                            continue;
                        if (localFilesToUpdate[i].Lmt >= spFilesToUpdate[j].Lmt)
                        {   //let local update change to server
                            spFilesToUpdate.Remove(spFilesToUpdate[j]);
                            // Decrementing j makes up for the removal, so the entry that shifted
                            // into slot j is checked on the next step.
                            j--;
                        }
                        else
                        {   //let server update change to local
                            localFilesToUpdate.Remove(localFilesToUpdate[i]);
                            // Decrementing i and breaking out re-examines the local entry that
                            // shifted into slot i with a fresh inner loop. At i = 0 the decrement
                            // gives -1, and the outer i++ brings it back to 0.
                            i--;
                            break;
                        }
                    }
                }
            }
            #endregion

            // The order is deletes, inserts, updates, renames and moves. In each pair, the ...ToSP
            // step, which sends local changes to the server, runs before the ...ToLF step, which
            // writes server changes into the store.
            deleteToSP();
            deleteToLF();
            insertToSP();
            insertToLF();
            updateToSP();
            updateToLF();
            renameToSP();
            renameToLF();
            moveToSP();
            moveToLF();

        }

        /// <summary>
        /// Resets the progress counters, tells bound views that ErrorList and both counters
        /// changed, and raises SyncCompleted with a null signal to mark the end of the run.
        /// InitializeService also calls it directly with null arguments when it cannot connect,
        /// which works because neither argument is read.
        /// </summary>
        void executeChangesBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.currentIndexed = 0;
            this.currentUploaded = 0;

            OnPropertyChanged(new PropertyChangedEventArgs("ErrorList"));
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentIndexed"));
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));

            if (this.providerMetadata != null)
            {
                this.providerMetadata.GetEnumerator().Dispose();
            }

            if (SyncCompleted != null)
            {
                SyncCompleted(this, ErrorList, NotificationList, null);
            }

        }
        #endregion

        #region Abstract Functions
        /// <summary>
        /// Gives each of the ten change lists a new empty instance. The enumerators only add to
        /// these lists, and the insert, update and rename steps set their lists to null when done,
        /// so this must run again before every sync.
        /// </summary>
        protected override void clearAllChangeList()
        {
            this.localFilesToInsert = new List<DropBoxMetadataEntry>();
            this.localFilesToUpdate = new List<DropBoxMetadataEntry>();
            this.localFilesToDelete = new List<DropBoxMetadataEntry>();
            this.localFilesToRename = new List<DropBoxMetadataEntry>();
            this.localFilesToMove = new List<DropBoxMetadataEntry>();

            this.spFilesToInsert = new List<DropBoxMetadataEntry>();
            this.spFilesToUpdate = new List<DropBoxMetadataEntry>();
            this.spFilesToDelete = new List<DropBoxMetadataEntry>();
            this.spFilesToRename = new List<DropBoxMetadataEntry>();
            this.spFilesToMove = new List<DropBoxMetadataEntry>();
        }
        #endregion

        #region Cloud & DB
        /// <summary>
        /// Returns the store's files and folders for a folder and category. It returns two empty
        /// lists when the folder or provider belongs to another account. With ignoreFolder, the
        /// folder is dropped first, so the account check is skipped and the store receives a null
        /// folder.
        /// </summary>
        public override void QueryFilesAndFolders(
            SyncFolder folder,
            StorageProvider provider,
            CategoryObject category,
            out List<SyncFile> files,
            out List<SyncFolder> folders,
            bool ignoreFolder)
        {
            if (ignoreFolder)
            {
                folder = null;
            }

            if (folder != null)
            {
                // An engine serves one account. A folder whose provider differs in name or account
                // name gets nothing back instead of this account's data.
                if (folder.Provider.AccountName != this.CurrentProvider.AccountName
                    || folder.Provider.Name != this.CurrentProvider.Name)
                {
                    files = new List<SyncFile>();
                    folders = new List<SyncFolder>();
                    return;
                }

            }

            //query dropbox only
            if (provider == CurrentProvider || provider == null)
            {
                // A null provider is handled the same way as this engine's own provider.
                DropBoxMetadataStore.QueryFilesAndFolders(folder, category, out files, out folders, ignoreFolder);
            }
            else
            {
                files = new List<SyncFile>();
                folders = new List<SyncFolder>();
            }

        }
        protected override long GetStorageSize()
        {
            // The size comes from the store, so it reflects the last sync, not a live server
            // query.
            return DropBoxMetadataStore.GetTotalStorageSize();
        }
        /// <summary>
        /// Searches only the store. A folder from another account gives empty results, and a null
        /// folder is passed through with no account check.
        /// </summary>
        public override void SearchFileAndFolder(string keyword, SyncFolder folder, out List<SyncFile> syncFiles, out List<SyncFolder> syncFolders)
        {
            if (folder != null)
            {
                if (folder.Provider.AccountName != this.CurrentProvider.AccountName
                    || folder.Provider.Name != this.CurrentProvider.Name)
                {
                    syncFiles = new List<SyncFile>();
                    syncFolders = new List<SyncFolder>();
                    return;
                }
            }

            DropBoxMetadataStore.SearchFileAndFolderEntry(keyword, folder, out syncFiles, out syncFolders);
        }
        /// <summary>
        /// Opens a cloud file and downloads it first when needed. Synced files are kept under
        /// storagePath/&lt;sync guid&gt;. Unsynced files are kept under Temp/&lt;guid&gt; (a new guid
        /// when the copy there is gone), or are newly downloaded into Untitled/&lt;new guid&gt;. The
        /// method returns the local path it ended on.
        /// </summary>
        public override string OpenFile(SyncFile syncFile, bool openWith)
        {
            string path = null;
            // An empty guid means the file was never opened or synced here. Otherwise GuidManager
            // tells a sync guid from a non-sync one.
            string syncedGuid = GetFileSyncGuid(syncFile);
            bool isSynced = false;
            bool downloadRequired = false;

            //Determine it download location to temp or not.
            if (string.IsNullOrEmpty(syncedGuid))
            {
                path = System.IO.Path.Combine(this.storagePath, "Temp");
                downloadRequired = true;
            }
            else
            {
                if (GuidManager.IsSyncGuid(syncedGuid))
                {
                    if (Directory.Exists(System.IO.Path.Combine(this.storagePath, syncedGuid)))
                    {
                        path = System.IO.Path.Combine(this.storagePath, syncedGuid);
                        // GetFileInGuidFolder finds the file inside the guid folder. When it
                        // returns null, the path falls back to storagePath, which is a directory,
                        // so the File.Exists check below forces a new download.
                        path = GetFileInGuidFolder(path) ?? this.storagePath;
                    }
                    else
                    {
                        path = this.storagePath;
                        downloadRequired = true;
                    }
                    isSynced = true;
                }
                else
                {
                    if (Directory.Exists(Path.Combine(Path.Combine(storagePath, "Temp"), syncedGuid)))
                    {

                        path = Path.Combine(Path.Combine(storagePath, "Temp"), syncedGuid);
                        path = GetFileInGuidFolder(path) ?? Path.Combine(storagePath, "Temp");
                    }
                    else
                    {
                        path = Path.Combine(this.storagePath, "Untitled");
                        downloadRequired = true;
                    }
                }
            }

            //check if file missing

            if(!File.Exists(path))
            {
                // A directory path also fails File.Exists. Every path that is still a folder at
                // this point, including the storagePath and Temp fallbacks, therefore leads to a
                // download into a new guid folder beneath it.
                downloadRequired = true;
            }
            if (downloadRequired)
            {
                // A synced file stays synced: its new folder gets a sync guid directly under
                // storagePath, where enumerateLFDirectory looks for edits. Any other file gets a
                // non-sync guid under Temp or Untitled.
                if (isSynced)
                {
                    syncedGuid = GuidManager.GenSyncedGuid();
                    path = Path.Combine(path, syncedGuid);
                }
                else
                {
                    syncedGuid = GuidManager.GenNonSyncedGuid();
                    path = Path.Combine(path, syncedGuid);
                }
                JoukuuUtility.CreateLocalFolder(path, false);

                path = Path.Combine(path, syncFile.FileName);

                // Files without an extension get the type of the SyncFile, when it has one, appended,
                // so that the shell can choose an application to open them. Example: "report" with
                // Type "pdf" becomes "report.pdf".
                if (!System.IO.Path.HasExtension(path) && !string.IsNullOrEmpty(syncFile.Type))
                {
                    path = path + "." + syncFile.Type;
                }

                // Only the target directory is passed, so the file is named inside the library.
                // Afterwards the guid is stored on the row and recorded by
                // ClientFileMetadataManager for this path.
                storage.DownloadFile(((DropBoxSyncFile)syncFile).FilePath, Path.GetDirectoryName(path));
                this.DropBoxMetadataStore.SetGuid(syncedGuid, ((DropBoxSyncFile)syncFile).FilePath);
                ClientFileMetadataManager.SetMetadata(path, syncedGuid);
            }



            if (File.Exists(path))
            {
                if (openWith)
                {

                    // "Open with" goes through rundll32 with shell32's OpenAs_RunDLL entry, which
                    // shows the Windows dialog for choosing an application for the file.
                    ProcessStartInfo openWithTarget = new ProcessStartInfo("rundll32.exe");
                    openWithTarget.CreateNoWindow = true;
                    openWithTarget.UseShellExecute = true;
                    openWithTarget.WindowStyle = ProcessWindowStyle.Normal;
                    openWithTarget.Arguments = "shell32.dll,OpenAs_RunDLL " + path;
                    Process.Start(openWithTarget);

                }
                else
                {
                    // UseShellExecute opens the file with the application associated with its
                    // extension.
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
            }
            // The path is returned whether or not a file exists there.
            return path;
        }
        /// <summary>
        /// Only the store is changed here. The server rename happens in renameToSP, the next time a
        /// sync runs. The new path is the same directory with newName in it.
        /// </summary>
        public override void ClientRenameFileAndFolder(string oriRelativeName, string newName)
        {
            // Example: oriRelativeName /a/b.txt and newName c.txt give /a/c.txt. On Windows,
            // Path.GetDirectoryName returns \a, so Combine gives \a\c.txt until the replace turns
            // it into /a/c.txt.
            string newRelativeName = Path.Combine(Path.GetDirectoryName(oriRelativeName), newName).Replace('\\', '/');
            this.DropBoxMetadataStore.RenameDropBoxEntry(oriRelativeName, newRelativeName);
        }
        public override SyncFolder GetSyncFolder(string relativeName)
        {
            return this.DropBoxMetadataStore.GetSyncFolder(relativeName);
        }
        /// <summary>
        /// Keeps the entry's own name and places it under the destination folder. Example: /a/b.txt
        /// moved to /d gives /d/b.txt. Only the store changes here; moveToSP sends the move to the
        /// server on the next sync.
        /// </summary>
        public override void ClientMoveFileAndFolder(string oldRelativeName, string destRelativeName)
        {
            string newRelativeName = Path.Combine(destRelativeName, Path.GetFileName(oldRelativeName)).Replace('\\', '/');
            this.DropBoxMetadataStore.MoveDropBoxEntry(oldRelativeName, newRelativeName);
        }
        /// <summary>
        /// Marks entries instead of deleting them, so that deleteToSP can remove them on the server
        /// during the next sync and then drop the rows. For a folder, the children returned by
        /// GetChildrenOf are marked as well. An object that is neither a DropBox folder nor a
        /// DropBox file is ignored.
        /// </summary>
        public override void ClientDeleteFileAndFolder(object obj)
        {
            if (obj is DropBoxSyncFolder)
            {
                DropBoxSyncFolder syncFolder = obj as DropBoxSyncFolder;
                this.DropBoxMetadataStore.MarkDeleteDropBoxEntry(syncFolder.FolderPath);
                //Get all children.
                List<SyncFile> syncFiles;
                List<SyncFolder> syncFolders;
                this.DropBoxMetadataStore.GetChildrenOf(syncFolder.FolderPath, out syncFiles, out syncFolders);

                // The foreach casts each child to the DropBox type. A child of any other type
                // would throw InvalidCastException.
                foreach (DropBoxSyncFile dbsFile in syncFiles)
                {
                    this.DropBoxMetadataStore.MarkDeleteDropBoxEntry(dbsFile.FilePath);
                }

                foreach (DropBoxSyncFolder dbsFolder in syncFolders)
                {
                    this.DropBoxMetadataStore.MarkDeleteDropBoxEntry(dbsFolder.FolderPath);
                }



            }
            else if (obj is DropBoxSyncFile)
            {
                DropBoxSyncFile dbsFile = obj as DropBoxSyncFile;
                this.DropBoxMetadataStore.MarkDeleteDropBoxEntry(dbsFile.FilePath);
            }
        }
        /// <summary>
        /// Removes the sync guid from the row and deletes the matching guid folder under
        /// storagePath. A file with no guid is left as it is. Errors from the deletion are
        /// swallowed, which can leave the folder on disk while the row no longer points to it.
        /// </summary>
        public override void UnSynchronizeFile(SyncFile syncFile)
        {
            DropBoxSyncFile dbsFile = syncFile as DropBoxSyncFile;
            string guid = DropBoxMetadataStore.GetFileSyncGuid(dbsFile.FilePath);
            if (string.IsNullOrEmpty(guid))
                return;
            DropBoxMetadataStore.RemoveGuid(dbsFile.FilePath);
            string folder = Path.Combine(storagePath, guid);

            if (Directory.Exists(folder))
            {
                try
                {
                    JoukuuUtility.DeleteDirectory(folder);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Adds a folder to the store as a pending insert. A folder that exists on disk is skipped
        /// when hidden; otherwise it goes under the target folder, or under the root when there is
        /// no target, and ClientInsertFolderRecursion adds its contents. A folderName that is not
        /// an existing directory is taken as the name of a new empty folder under
        /// syncFolderWithoutTitle, which must then not be null.
        /// </summary>
        public override void ClientInsertFolder(string folderName, SyncFolder syncFolderWithoutTitle)
        {
            if (Directory.Exists(folderName))
            {
                if (JoukuuUtility.IsHidden(folderName))
                {
                    return;
                }
                string relativeName = string.Empty;
                if (syncFolderWithoutTitle == null)
                {
                    // Example: C:\x\Photos with no target folder gives /Photos.
                    relativeName = ("/" + Path.GetFileName(folderName)).Replace('\\', '/');
                }
                else
                {
                    relativeName = Path.Combine(syncFolderWithoutTitle.FolderPath, Path.GetFileName(folderName)).Replace('\\', '/');
                }

                // The local path is passed last. insertToSP later orders pending inserts by client
                // path length so that parent folders are created before their children.
                this.DropBoxMetadataStore.InsertDropBoxEntry(relativeName, DateTime.Now.Ticks, 0, true, false, string.Empty, true, false, folderName);
                ClientInsertFolderRecursion(folderName, relativeName);
            }
            else
            {

                // In this branch the whole folderName is appended, and the row gets no local path.
                string relativeName = Path.Combine(syncFolderWithoutTitle.FolderPath, folderName).Replace('\\', '/');
                this.DropBoxMetadataStore.InsertDropBoxEntry(relativeName, DateTime.Now.Ticks, 0, true, false, string.Empty, true, false, string.Empty);
            }
        }

        /// <summary>
        /// Downloads the whole file into memory and returns it from its start.
        /// </summary>
        public override Stream GetServerStream(string key)
        {
            try
            {
                string fileName = System.IO.Path.GetFileName(key);
                // The key is split into a folder and a file name. GetDirectoryName yields
                // backslashes on Windows, which the replace turns into forward slashes. Example:
                // /a/b.txt gives folder /a and name b.txt.
                ICloudDirectoryEntry folder = this.storage.GetFolder(System.IO.Path.GetDirectoryName(key).Replace('\\', '/'));

                MemoryStream memStream = new MemoryStream();
                this.storage.DownloadFile(fileName, folder, memStream);
                // Writing the download moves the stream's position to its end. Without the rewind,
                // a caller would read nothing.
                memStream.Position = 0;
                return memStream;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Removes Temp guid folders whose file has not been edited since it was last tracked, or
        /// which have no .metadata tracking file. Their guid is cleared in the store as well.
        /// </summary>
        public override void ClearTempFolder()
        {
            string path = JoukuuUtility.Combine(this.storagePath, "Temp");
            string[] directories = Directory.GetDirectories(path);

            foreach (string dirTemp in directories)
            {
                bool isRemove = false;

                // Both values are in ticks: changesDate is the last write time of the visible
                // file, and trackingDate is the time read from the tracking file. Both start at
                // zero.
                long changesDate = 0;
                long trackingDate = 0;
                long trackingLength = 0;

                string syncGuid = Path.GetFileName(dirTemp);
                string[] files = Directory.GetFiles(dirTemp);

                // A folder without its own hidden "<guid>.metadata" file cannot be tracked, so
                // it is always removed.
                if (!File.Exists(Path.Combine(dirTemp, syncGuid) + ".metadata"))
                {
                    isRemove = true;
                }

                foreach (string file in files)
                {
                    // When a folder holds several visible files, the last one listed sets
                    // changesDate.
                    if (!JoukuuUtility.IsHidden(file))
                    {
                        FileInfo fi = new FileInfo(file);
                        changesDate = fi.LastWriteTime.Ticks;
                    }

                    if (JoukuuUtility.IsHidden(file)
                        && Path.GetFileName(file) == Path.GetFileName(dirTemp) + ".metadata")
                    {
                        ClientFileMetadataManager.GetMetadata(file, out trackingLength, out trackingDate);
                    }
                }

                // A folder with no visible file keeps changesDate at 0, which never exceeds
                // trackingDate, so it is removed too. Example: a file written at tick 900 with a
                // tracking date of 1000 is removed; one written at tick 1100 is kept as an edit.
                if (changesDate <= trackingDate)
                {
                    isRemove = true;
                }

                if (isRemove)
                {

                    // Only IOException is caught. It leaves both the folder and the guid as they
                    // were, because the guid is cleared only after the folder was deleted.
                    try
                    {
                        JoukuuUtility.DeleteDirectory(dirTemp);

                        DropBoxMetadataEntry row = this.DropBoxMetadataStore.TryGetRowWithGuid(syncGuid);
                        if (row != null)
                            this.DropBoxMetadataStore.RemoveGuid(row.RelativeName);

                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Adds a pending insert for a local file under the destination folder, taking its last
        /// write time and length from disk. Example: C:\t\a.txt added to /docs gives /docs/a.txt.
        /// </summary>
        public override void ClientInsertFile(string localAbsoluteName, string destAbsoluteName)
        {
            FileInfo fi = new FileInfo(localAbsoluteName);
            this.DropBoxMetadataStore.InsertDropBoxEntry(Path.Combine(destAbsoluteName, fi.Name).Replace('\\', '/'), fi.LastWriteTime.Ticks, fi.Length, false, false, string.Empty, true, false, localAbsoluteName);
        }

        public override string GetFileSyncGuid(SyncFile syncFile)
        {
            // Only DropBoxSyncFile objects can be passed because of the cast. OpenFile treats an
            // empty result as a file that was never downloaded.
            return this.DropBoxMetadataStore.GetFileSyncGuid(((DropBoxSyncFile)syncFile).FilePath);
        }

        /// <summary>
        /// Downloads the file into a new synced guid folder on a background worker, so the caller
        /// does not wait. Exceptions from the download end the worker without being added to
        /// ErrorList.
        /// </summary>
        public override void SynchronizeFile(SyncFile syncFile)
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate(object s, DoWorkEventArgs arg)
            {
                {
                    // The rows the last sync added are read in first.
                    this.DropBoxMetadataStore.LoadOldMetadataList();
                    // The row must already be in the store. Its Lmt, Length and Hash are written
                    // back unchanged, and the new guid is then set on it.
                    DropBoxMetadataEntry entry = this.DropBoxMetadataStore.TryGetRow(((DropBoxSyncFile)syncFile).FilePath);
                    // The copy goes into a new synced guid folder, which UnSynchronizeFile removes.
                    string guid = GuidManager.GenSyncedGuid();
                    string fileName = Path.Combine(Path.Combine(this.storagePath, guid), syncFile.FileName);
                    JoukuuUtility.CreateLocalFolder(Path.GetDirectoryName(fileName), false);

                    // Same extension rule as in OpenFile. Example: "report" with Type "pdf"
                    // becomes "report.pdf".
                    if (!Path.HasExtension(fileName) && !string.IsNullOrEmpty(syncFile.Type))
                    {
                        fileName = fileName + "." + syncFile.Type;
                    }

                    storage.DownloadFile(((DropBoxSyncFile)syncFile).FilePath, Path.GetDirectoryName(fileName));
                    FileInfo fi = new FileInfo(fileName);

                    if (fi != null)
                    {
                        this.DropBoxMetadataStore.UpdateDropBoxEntry(entry.RelativeName, entry.Lmt, entry.Length, true, entry.Hash);
                        this.DropBoxMetadataStore.SetGuid(guid, entry.RelativeName);
                        ClientFileMetadataManager.UpdateMetadata(guid, fileName);
                    }
                    else
                    {
                        ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToUpdateDesktop, this.CurrentProvider, Operation.Download, entry.RelativeName));
                    }
                }
            };

            // No completion handler is attached, so the caller gets no signal when the download
            // ends.
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// A null selection lists the root layer "/". Otherwise the layer under the selected
        /// folder's path is listed.
        /// </summary>
        public override System.Collections.Generic.List<SyncFolder> GetSyncFolders(SyncFolder selectedFolder)
        {
            if (selectedFolder == null)
            {
                return DropBoxMetadataStore.GetLayerSyncFolders("/");
            }
            else
            {
                return DropBoxMetadataStore.GetLayerSyncFolders(((DropBoxSyncFolder)selectedFolder).FolderPath);
            }
        }

        public override System.Collections.Generic.List<SyncFile> GetSyncFiles()
        {
            return DropBoxMetadataStore.GetAllSyncFiles();
        }

        /// <summary>
        /// Removes all category id belongs to category id in the entire mtadata
        /// </summary>
        /// <param name="categoryId"></param>
        public override void RemoveAllCategoryOf(int categoryId)
        {
            DropBoxMetadataStore.DeleteAllCategory(categoryId);
        }

        /// <summary>
        /// Removes the category from one entry. For a folder, it recurses into each child folder
        /// and file whose ParentFolderPath equals this path. Every level of recursion reloads the
        /// full folder and file lists from the store, so the work grows with both depth and the
        /// number of entries.
        /// </summary>
        public override void RemoveIndividualCategory(string relativeName, int categoryId, bool isDir)
        {
            if (isDir)
            {

                DropBoxMetadataStore.DeleteCategory(relativeName, categoryId);
                List<SyncFolder> folders = DropBoxMetadataStore.GetAllSyncFolders();
                DropBoxSyncFolder dir = null;
                foreach (SyncFolder syncFolder in folders)
                {
                    dir = syncFolder as DropBoxSyncFolder;
                    // Only direct children match here; deeper levels are reached through
                    // recursion. Example: removing a category from /a visits /a/b, whose own call
                    // then visits /a/b/c.
                    if (dir.ParentFolderPath == relativeName)
                    {
                        RemoveIndividualCategory(dir.FolderPath, categoryId, true);
                    }
                }

                List<SyncFile> files = GetSyncFiles();
                {
                    DropBoxSyncFile file = null;
                    foreach (SyncFile syncFile in files)
                    {
                        file = syncFile as DropBoxSyncFile;
                        if (file.ParentFolderPath == relativeName)
                        {
                            RemoveIndividualCategory(file.FilePath, categoryId, false);
                        }
                    }
                }

            }
            else
            {
                DropBoxMetadataStore.DeleteCategory(relativeName, categoryId);
            }
        }

        /// <summary>
        /// Sets the category on one entry and, for a folder, walks down to its direct children and
        /// their descendants in the same way as RemoveIndividualCategory, reloading the store lists
        /// at every level.
        /// </summary>
        public override void SetCategory(string relativeName, int categoryId, bool isFolder)
        {
            DropBoxMetadataStore.SetCategory(relativeName, categoryId);
            if (isFolder)
            {
                #region sets all child folder's category id to the received one
                List<SyncFolder> folders = DropBoxMetadataStore.GetAllSyncFolders();
                DropBoxSyncFolder dir = null;
                foreach (SyncFolder syncFolder in folders)
                {
                    dir = syncFolder as DropBoxSyncFolder;
                    if (dir.ParentFolderPath == relativeName)
                    {
                        SetCategory(dir.FolderPath, categoryId, true);
                    }
                }

                List<SyncFile> files = GetSyncFiles();
                {
                    DropBoxSyncFile file = null;
                    foreach (SyncFile syncFile in files)
                    {
                        file = syncFile as DropBoxSyncFile;
                        if (file.ParentFolderPath == relativeName)
                        {
                            SetCategory(file.FilePath, categoryId, false);
                        }
                    }
                }
                #endregion
            }
            else
            {
                DropBoxMetadataStore.SetCategory(relativeName, categoryId);
            }
        }
        #endregion


        
        #region Synchronization
        #region Protocols

        /// <summary>
        /// Connects to DropBox with up to three attempts. When no token is cached, it uses the
        /// token stream from the constructor or, if there is none, logs in with the account name
        /// and password and saves the new token through SecurityManager. A failed attempt clears
        /// both tokens, so the next attempt falls back to the password login. After three failures
        /// it records an error, runs the executor's completion handler so that subscribers still
        /// get SyncCompleted, and returns false.
        /// </summary>
        protected override bool InitializeService()
        {
            bool isConnected = false;
            this.storage = new CloudStorage();
            this.dropboxCredential = new DropBoxCredentials();
            dropboxCredential.ConsumerKey = this.consumerKey;
            dropboxCredential.ConsumerSecret = this.consumerSecret;
            this.dropConfig = DropBoxConfiguration.GetStandardConfiguration();

            // i counts 3, 2, 1, and the break leaves the loop early on the first successful Open.
            for (int i = 3; i > 0; --i)
            {
                try
                {
                    if (this.currentToken == null)
                    {
                        if (this.token == null)
                        {
                            dropboxCredential.UserName = this.CurrentProvider.AccountName;
                            dropboxCredential.Password = this.password;
                            this.currentToken = this.storage.Open(this.dropConfig, this.dropboxCredential);

                            if (this.currentToken != null)
                            {
                                // The account is saved under the local application data folder
                                // together with the serialized token as bytes.
                                SecurityManager sm = new SecurityManager(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"/GarraNor");
                                sm.UpdateAccount(this.CurrentProvider.AccountName, this.password, this.CurrentProvider, JoukuuUtility.GetByte(this.storage.SerializeSecurityToken(this.currentToken)));
                            }
                        }
                        else
                        {
                            this.token.Flush();
                            // The stream is read into currentToken only while no token is cached.
                            // After a failed attempt it is null, and the password path runs
                            // instead.
                            this.currentToken = this.storage.DeserializeSecurityToken(this.token);
                        }
                    }
                    // Both login paths end here. Only this Open succeeding counts as connected.
                    this.storage.Open(this.dropConfig, this.currentToken);
                    isConnected = true;
                    break;
                }
                catch
                {
                    this.currentToken = null;
                    this.token = null;
                }
            }

            if (!isConnected)
            {
                ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToConnectServer, this.CurrentProvider, Operation.ConnectServer));
                // Passing nulls works because the handler does not read its arguments.
                this.executeChangesBgWorker_RunWorkerCompleted(null,null);
                return false;
            }
            return true;
        }

        public override void UpdateCredential(string password)
        {
            // The new password is only stored. It is used at the next password login in
            // InitializeService, which happens only when no token is cached and no token stream is
            // left.
            this.password = password;
        }

        public override void CloseMetadataConnection()
        {
            this.DropBoxMetadataStore.CloseStoreConnection();
        }
        #endregion

        #region Enumerator

        /// <summary>
        /// Finds local copies edited since they were last tracked and turns each one into an update
        /// entry. It scans every guid folder directly under storagePath except Temp and Untitled,
        /// then every folder under Temp. For each changed file that base.isFileUpdated reports, the
        /// name of its folder gives the guid, and the guid gives the store row. The new entry
        /// copies the row's flags and Hash but takes the file's write time, length and full path.
        /// </summary>
        protected override void enumerateLFDirectory()
        {
            Thread.Sleep(500);
            // The run starts from the store as it is now, with the rows and GUIDs set since the last run.
            this.DropBoxMetadataStore.LoadOldMetadataList();
            this.localFilesToUpdate = new List<DropBoxMetadataEntry>();
            string[] directories = Directory.GetDirectories(storagePath);
            FileInfo tempFileInfo;
            string tempRelativeName;
            DropBoxMetadataEntry entryTracked;
            foreach (string d in directories)
            {
                // Names are compared without regard to case, so a folder named temp is skipped as
                // well.
                if (string.Compare(Path.GetFileName(d), "Temp", true) != 0
                    && string.Compare(Path.GetFileName(d), "Untitled", true) != 0)
                {
                    tempFileInfo = base.isFileUpdated(d);
                    if (tempFileInfo != null)
                    {
                        // The changed file's parent directory is its guid folder, so that
                        // directory's name is the guid. Example:
                        // .../Sync/DropBox/a/<guid>/report.pdf gives <guid>.
                        tempRelativeName = this.DropBoxMetadataStore.GetRelativeNameWithGuid(Path.GetFileName(Path.GetDirectoryName(tempFileInfo.FullName)));
                        if (tempRelativeName != null)
                        {
                            entryTracked = this.DropBoxMetadataStore.TryGetRow(tempRelativeName);
                            // A guid with no matching row is skipped here, so its copy is not
                            // uploaded.
                            if (entryTracked != null)
                            {
                                // tempFileInfo.FullName becomes ClientPath, the file that
                                // updateToSP uploads. The false after the length is the folder
                                // flag, matching how enumerateCloudDirectory builds file entries.
                                this.localFilesToUpdate.Add(new DropBoxMetadataEntry(entryTracked.Id, tempRelativeName, tempFileInfo.LastWriteTime.Ticks, tempFileInfo.Length, false, entryTracked.IsShared, entryTracked.IsDeleted, entryTracked.OnServer, tempFileInfo.FullName, entryTracked.IsRenamed, entryTracked.IsMoved, entryTracked.Hash));
                            }
                        }
                    }
                }
            }
            // Copies under Temp belong to files that are not synced, yet edits to them are also
            // collected for upload.
            string[] tempDirectories = Directory.GetDirectories(Path.Combine(storagePath, @"Temp"));
            foreach (string d in tempDirectories)
            {

                tempFileInfo = base.isFileUpdated(d);
                if (tempFileInfo != null)
                {
                    tempRelativeName = this.DropBoxMetadataStore.GetRelativeNameWithGuid(Path.GetFileName(Path.GetDirectoryName(tempFileInfo.FullName)));
                    if (tempRelativeName != null)
                    {
                        entryTracked = this.DropBoxMetadataStore.TryGetRow(tempRelativeName);
                        this.localFilesToUpdate.Add(new DropBoxMetadataEntry(entryTracked.Id, tempRelativeName, tempFileInfo.LastWriteTime.Ticks, tempFileInfo.Length, false, entryTracked.IsShared, entryTracked.IsDeleted, entryTracked.OnServer, tempFileInfo.FullName, entryTracked.IsRenamed, entryTracked.IsMoved, entryTracked.Hash));
                    }
                }
            }

        }
        /// <summary>
        /// Sorts the changed store rows into the local lists by priority. A deleted row goes only
        /// to the delete list, and a row not yet on the server goes only to the insert list. Any
        /// other row can go to both the rename and move lists. Example: a row with IsDeleted and
        /// IsRenamed both set is only deleted, while a row that was renamed and moved lands in both
        /// lists.
        /// </summary>
        protected override void doLFMetadataComparison()
        {
            foreach (DropBoxMetadataEntry entry in this.localPathMetadata)
            {
                if (entry.IsDeleted)
                {
                    this.localFilesToDelete.Add(entry);
                    continue;
                }

                if (!entry.OnServer)
                {
                    this.localFilesToInsert.Add(entry);
                    continue;
                }

                if (entry.IsRenamed)
                {
                    this.localFilesToRename.Add(entry);
                }

                if (entry.IsMoved)
                {
                    this.localFilesToMove.Add(entry);
                }
            }
        }

        /// <summary>
        /// Compares the cloud listing with the store. A path with no row is a server insert, and a
        /// path whose stored Lmt or Length differs is a server update. GetDeletedEntry then finds
        /// the rows missing from the listing. As in the local pass, LoadOldMetadataList is called
        /// first.
        /// </summary>
        private void remoteMetadataComparison()
        {
            DropBoxMetadataEntry oldMetadata = null;
            //IF it is a new files
            this.DropBoxMetadataStore.LoadOldMetadataList();
            foreach (DropBoxMetadataEntry entry in this.providerMetadata)
            {
                oldMetadata = this.DropBoxMetadataStore.TryGetRow(entry.RelativeName);
                if (oldMetadata == null)
                {
                    // A path that a local rename or move has yet to carry to the server, or one
                    // below such a folder, is not new.
                    if (this.localPathMetadata.Exists(p => p.OriRelativeName != null && (p.OriRelativeName == entry.RelativeName || entry.RelativeName.StartsWith(p.OriRelativeName + "/"))))
                        continue;
                    // Example: with a pending local rename from /old to /new, the server still
                    // lists /old and /old/x.txt. Neither has a row, yet both are skipped by the
                    // check above. Appending "/" keeps /older from matching /old.
                    this.spFilesToInsert.Add(entry);
                    continue;
                }
                else
                {

                    // Only Lmt and Length are compared, so a server change with the same time and
                    // size goes unnoticed.
                    if (oldMetadata.Lmt != entry.Lmt || oldMetadata.Length != entry.Length)
                    {
                        this.spFilesToUpdate.Add(entry);
                        continue;
                    }
                }
            }

            #region Deleted Entry on Provider (deleted on provider by user)
            // The whole list is replaced, so anything spFilesToDelete held before is dropped.
            this.spFilesToDelete = this.DropBoxMetadataStore.GetDeletedEntry(this.providerMetadata);
            #endregion



        }

        /// <summary>
        /// Depth-first walk that adds every file and folder below folder to providerMetadata, each
        /// folder before its contents. A folder counts as shared when its parent is shared or its
        /// IsShared property reads TRUE or OWNER, and files take the shared flag of the folder they
        /// are in. Paths are cleaned by EncodeToDropBoxCharSet before they are stored.
        /// </summary>
        private void enumerateCloudDirectory(ICloudDirectoryEntry folder, bool isSharedFolder)
        {
            // Raised once for each folder visited, so views see currentIndexed grow folder by
            // folder.
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentIndexed"));
            foreach (ICloudFileSystemEntry file in folder)
            {
                currentIndexed++;
                if (file is ICloudDirectoryEntry)
                {
                    // The comparison is case-sensitive, so only the exact strings TRUE and OWNER
                    // count.
                    string sharedFolder = file.GetPropertyValue("IsShared");

                    bool newIsShared = false;
                    if (isSharedFolder == true)
                    {
                        newIsShared = true;
                    }
                    else if (sharedFolder == "TRUE" || sharedFolder == "OWNER")
                    {
                        newIsShared = true;
                    }

                    this.providerMetadata.Add(new DropBoxMetadataEntry(null, EncodeToDropBoxCharSet(file.GetPropertyValue("path")), file.Modified.Ticks, file.Length, true, newIsShared, false, true, string.Empty));
                    this.enumerateCloudDirectory(file as ICloudDirectoryEntry, newIsShared);
                }
                else
                {
                    this.providerMetadata.Add(new DropBoxMetadataEntry(null, EncodeToDropBoxCharSet(file.GetPropertyValue("path")), file.Modified.Ticks, file.Length, false, isSharedFolder, false, true, string.Empty));
                }
            }
        }

        /// <summary>
        /// Cleans each path segment with RemoveIllegalChar and joins the segments with "/". A
        /// leading "/" produces an empty first part, so it survives: /a/b splits into "", "a" and
        /// "b", is built as /a/b/, and becomes /a/b once the trailing slash is removed. An empty
        /// path gives "/" and then "".
        /// </summary>
        private string EncodeToDropBoxCharSet(string path)
        {
            string[] parts = path.Split(new char[] { '/' });
            StringBuilder builder = new StringBuilder();
            foreach (string part in parts)
            {
                builder.AppendFormat("{0}/", JoukuuUtility.RemoveIllegalChar(part));
            }
            builder.Remove(builder.Length - 1, 1);
            return builder.ToString();
        }

        private void enumerateChangedCloudDirectory(ICloudDirectoryEntry folder, bool isSharedFolder)
        {
            string parentHash = null;
            string hashChange = null;

            parentHash = folder.GetPropertyValue("parent_hash");
            DropBoxMetadataEntry folderEntry = this.DropBoxMetadataStore.TryGetRow(folder.GetPropertyValue("path"));
            hashChange = folderEntry == null ? null : folderEntry.Hash;
            if (parentHash == hashChange)
            {
                return;
            }

            if (folderEntry == null)
            {
                this.spFilesToInsert.Add(new DropBoxMetadataEntry(null, folder.GetPropertyValue("path"), folder.Modified.Ticks, folder.Length, true, isSharedFolder, false, true, string.Empty,false,false,parentHash));
            }
            else
            {
                this.spFilesToUpdate.Add(new DropBoxMetadataEntry(folderEntry.Id, folder.GetPropertyValue("path"), folder.Modified.Ticks, folder.Length, true, isSharedFolder, false, true, string.Empty,false,false,parentHash));
            }

            foreach (ICloudFileSystemEntry file in folder)
            {
                if (file is ICloudDirectoryEntry)
                {
                    string sharedFolder = folder.GetPropertyValue("IsShared");

                    bool newIsShared = false;
                    if (isSharedFolder == true)
                    {
                        newIsShared = true;

                    }
                    else if (sharedFolder == "TRUE" || sharedFolder == "OWNER")
                    {
                        newIsShared = true;
                    }

                    this.enumerateChangedCloudDirectory(file as ICloudDirectoryEntry, newIsShared);
                }
                else
                {
                    DropBoxMetadataEntry entry = this.DropBoxMetadataStore.TryGetRow(file.GetPropertyValue("path"));
                    if (entry == null)
                    {
                        this.spFilesToInsert.Add(new DropBoxMetadataEntry(null, file.GetPropertyValue("path"), file.Modified.Ticks, file.Length, false, isSharedFolder, false, true, string.Empty));
                        continue;
                    }
                    if (entry.Length == file.Length)
                    {
                        if (entry.Lmt == file.Modified.Ticks && entry.IsShared == isSharedFolder)
                        {
                            continue;
                        }
                    }
                    this.spFilesToUpdate.Add(new DropBoxMetadataEntry(entry.Id, file.GetPropertyValue("path"), file.Modified.Ticks, file.Length, false, isSharedFolder, false, true, string.Empty));


                }
            }
        }
        #endregion

        #region Inserts-Changes-Deletes
        private void backgroundWorkerForSignalCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.totalLFChanges++;
            this.totalChanges++;
            this.itemForWatcher.Set();
            if (this.totalSPChanges == this.totalLFChanges)
            {
                this.syncCompleteSignal.Set();
            }
        }
        #region FilesToInsert
        /// <summary>
        /// Records each new server entry as a store row without downloading anything, then sets the
        /// list to null. clearAllChangeList must therefore run before the list is filled again.
        /// </summary>
        protected override void insertToLF()
        {
            if (this.spFilesToInsert == null || this.spFilesToInsert.Count == 0)
            {
                return;
            }
            foreach (DropBoxMetadataEntry entry in this.spFilesToInsert)
            {
                this.DropBoxMetadataStore.InsertDropBoxEntry(entry.RelativeName, entry.Lmt, entry.Length, entry.IsFolder, entry.IsShared, string.Empty, false, true, string.Empty,entry.Hash);
            }
            this.spFilesToInsert = null;
        }

        /// <summary>
        /// Uploads pending local inserts in two passes: first the folders, ordered by client path
        /// length so that parents exist before their children, then the files into their folders.
        /// Each success clears the row's flags and stores the server's time and length. A failure
        /// is recorded for its entry, and the remaining entries still run.
        /// </summary>
        protected override void insertToSP()
        {
            this.currentUploaded = 0;
            if (this.localFilesToInsert == null || this.localFilesToInsert.Count == 0)
            {
                return;
            }

            #region Create Root Directory

            // Shorter client paths sort first. Example: C:/x/Photos (11 characters) comes before
            // C:/x/Photos/Trip (16). List.Sort is not stable, so paths of equal length keep no
            // fixed order.
            this.localFilesToInsert.Sort(delegate(DropBoxMetadataEntry x, DropBoxMetadataEntry y)
            {
                if (x.ClientPath.Length == y.ClientPath.Length)
                {
                    return 0;
                }
                else if (x.ClientPath.Length < y.ClientPath.Length)
                {
                    return -1;
                }
                return 1;
            });
            #endregion

            ICloudDirectoryEntry creationResult;
            foreach (DropBoxMetadataEntry entry in this.localFilesToInsert)
            {
                if (entry.IsFolder)
                {
                    this.totalSPChanges--;
                    try
                    {
                        creationResult = storage.CreateFolder(entry.RelativeName);
                        if (creationResult != null)
                        {
                            this.currentUploaded++;
                            OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));
                            this.DropBoxMetadataStore.ResetFlags(entry.RelativeName);
                            this.DropBoxMetadataStore.UpdateDropBoxEntry(entry.RelativeName, creationResult.Modified.Ticks, creationResult.Length, true, entry.Hash);
                        }
                    }
                    catch (Exception)
                    {
                        ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToCreateFolder, this.CurrentProvider, Operation.Upload, entry.ClientPath));
                    }
                }
            }
            foreach (DropBoxMetadataEntry entry in this.localFilesToInsert)
            {
                if (!entry.IsFolder)
                {
                    try
                    {
                        // Path.GetDirectoryName yields backslashes on Windows, so they are turned
                        // back into slashes before the folder lookup. Example: /a/b.txt gives /a.
                        string folderName = Path.GetDirectoryName(entry.RelativeName).Replace(@"\", "/");
                        ICloudFileSystemEntry result = storage.UploadFile(entry.ClientPath, storage.GetFolder(folderName));
                        if (result != null)
                        {
                            this.currentUploaded++;
                            OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));
                            // Only file uploads report progress. Folder creations update
                            // CurrentUploaded but send no UploadedSignal.
                            this.executeChangesBgWorker.ReportProgress(0, new UploadedSignal(entry.RelativeName, true));
                            this.DropBoxMetadataStore.ResetFlags(entry.RelativeName);
                            this.DropBoxMetadataStore.UpdateDropBoxEntry(entry.RelativeName, result.Modified.Ticks, result.Length, true, entry.Hash);
                        }
                    }
                    catch (Exception)
                    {
                        ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToUpload, this.CurrentProvider, Operation.Upload, entry.RelativeName));
                    }
                }

            }
            this.localFilesToInsert = null;
        }

        #endregion

        #region FilesToUpdate

        /// <summary>
        /// Applies server updates. For an entry with a local copy, it downloads the new version
        /// into that copy's guid folder and refreshes the row and the copy's tracking data. For an
        /// entry without a copy, it only updates the row. Afterwards the list is set to null.
        /// </summary>
        protected override void updateToLF()
        {
            if (this.spFilesToUpdate == null || this.spFilesToUpdate.Count == 0)
            {
                return;
            }

            this.spFilesToUpdate.Sort(delegate(DropBoxMetadataEntry x, DropBoxMetadataEntry y)
            {
                return x.RelativeName.CompareTo(y.RelativeName);
            });

            // Sorting by name and then reversing handles deeper paths before their parents.
            // Example: /a/b.txt comes before /a.
            this.spFilesToUpdate.Reverse();

            foreach (DropBoxMetadataEntry justChanged in this.spFilesToUpdate)
            {
                string syncedGuid = this.DropBoxMetadataStore.GetFileSyncGuid(justChanged.RelativeName);

                if (!string.IsNullOrEmpty(syncedGuid))
                {
                    // A copy that is not synced lives under Temp, where OpenFile put it.
                    string guidFolder = GetGuidFolder(syncedGuid);
                    if (!Directory.Exists(guidFolder))
                    {
                        Directory.CreateDirectory(guidFolder);
                    }

                    // Inside the guid folder, the file keeps its server name.
                    string filePath = Path.Combine(guidFolder, Path.GetFileName(justChanged.RelativeName));

                    try
                    {
                        storage.DownloadFile(justChanged.RelativeName, Path.GetDirectoryName(filePath));
                        FileInfo fi = new FileInfo(filePath);

                        if (fi != null)
                        {
                            this.DropBoxMetadataStore.UpdateDropBoxEntry(justChanged.RelativeName, justChanged.Lmt, justChanged.Length, true, syncedGuid);
                            ClientFileMetadataManager.UpdateMetadata(syncedGuid, filePath);
                        }
                        else
                        {
                            ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToUpdateDesktop, this.CurrentProvider, Operation.Download, justChanged.RelativeName));
                        }

                    }
                    catch (Exception)
                    {
                        ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToUpdateDesktop, this.CurrentProvider, Operation.Download, justChanged.RelativeName));
                    }
                }
                else
                {
                    this.DropBoxMetadataStore.UpdateDropBoxEntry(justChanged.RelativeName, justChanged.Lmt, justChanged.Length, true, justChanged.Hash);
                }
            }

            this.spFilesToUpdate = null;

        }

        /// <summary>
        /// Uploads each edited local copy over its server file, stores the server's new time and
        /// length on the row, and refreshes the copy's tracking data. Entries that lost the
        /// conflict check in the executor are no longer in this list.
        /// </summary>
        protected override void updateToSP()
        {
            if (this.localFilesToUpdate == null || this.localFilesToUpdate.Count == 0)
            {
                return;
            }



            foreach (DropBoxMetadataEntry justChanged in this.localFilesToUpdate)
            {
                try
                {
                    ICloudFileSystemEntry result = storage.UploadFile(justChanged.ClientPath, Path.GetDirectoryName(justChanged.RelativeName).Replace('\\', '/'));
                    if (result != null)
                    {
                        // The timestamps do not come from the upload result. GetFile fetches the
                        // entry again by its relative name.
                        ICloudFileSystemEntry file = storage.GetFile(justChanged.RelativeName, null);
                        ClientFileMetadataManager.UpdateMetadata(this.DropBoxMetadataStore.GetFileSyncGuid(justChanged.RelativeName), justChanged.ClientPath);
                        this.DropBoxMetadataStore.UpdateDropBoxEntry(justChanged.RelativeName, file.Modified.Ticks, file.Length, true, justChanged.Hash);

                    }
                }
                catch (Exception)
                {
                    ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToUpdate, this.CurrentProvider, Operation.Update, justChanged.RelativeName));
                }

            }
            this.localFilesToUpdate = null;
        }

        private void backgroundWorkerForSignalResult(object sender, DoWorkEventArgs e)
        {
            DropBoxMetadataEntry justChanged = e.Argument as DropBoxMetadataEntry;
            try
            {
                ICloudFileSystemEntry result = storage.UploadFile(justChanged.ClientPath, Path.GetDirectoryName(justChanged.RelativeName).Replace('\\', '/'));
                if (result != null)
                {
                    ICloudFileSystemEntry file = storage.GetFile(justChanged.RelativeName, null);
                    ClientFileMetadataManager.UpdateMetadata(this.DropBoxMetadataStore.GetFileSyncGuid(justChanged.RelativeName), justChanged.ClientPath);
                    this.DropBoxMetadataStore.UpdateDropBoxEntry(justChanged.RelativeName, file.Modified.Ticks, file.Length, true, justChanged.Hash);
                }
            }
            catch (Exception)
            {
                ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToUpdate, this.CurrentProvider, Operation.Update, justChanged.RelativeName));
            }
        }
        #endregion

        #region FilesToDelete

        /// <summary>
        /// Removes the store rows of entries deleted on the server, processing children before
        /// their parents through the reversed name order. When a removal fails, the exception's
        /// message becomes the error text.
        /// </summary>
        protected override void deleteToLF()
        {
            if (spFilesToDelete == null || spFilesToDelete.Count == 0)
            {
                return;
            }

            spFilesToDelete.Sort(delegate(DropBoxMetadataEntry x, DropBoxMetadataEntry y)
            {
                return x.RelativeName.CompareTo(y.RelativeName);
            });

            spFilesToDelete.Reverse();

            foreach (DropBoxMetadataEntry entry in this.spFilesToDelete)
            {
                try
                {
                    this.DropBoxMetadataStore.DeleteDropBoxEntry(entry.RelativeName);
                }
                catch (Exception ex)
                {
                    ErrorList.Add(new SyncError(ex.Message, this.CurrentProvider, Operation.DeleteLocal, entry.RelativeName));
                }
            }
        }

        /// <summary>
        /// Sends pending local deletes to the server, deepest paths first. Example: /a/b.txt is
        /// handled before /a. A row that never reached the server is dropped without a server call.
        /// Any other row is dropped only when DeleteFileSystemEntry reports success, so after a
        /// failed delete the row stays marked.
        /// </summary>
        protected override void deleteToSP()
        {
            if (this.localFilesToDelete == null || this.localFilesToDelete.Count == 0)
            {
                return;
            }

            this.localFilesToDelete.Sort(delegate(DropBoxMetadataEntry x, DropBoxMetadataEntry y)
            {
                return x.RelativeName.CompareTo(y.RelativeName);
            });
            this.localFilesToDelete.Reverse();


            foreach (DropBoxMetadataEntry entry in this.localFilesToDelete)
            {
                try
                {
                    bool isDelete = false;
                    if (!entry.OnServer)
                    {
                        isDelete = true;
                    }
                    else
                    {
                        isDelete = storage.DeleteFileSystemEntry(entry.RelativeName);
                    }

                    if (isDelete)
                    {
                        this.DropBoxMetadataStore.DeleteDropBoxEntry(entry.RelativeName);
                    }
                }
                catch (Exception)
                {
                    ErrorList.Add(new SyncError(GarraNor.Properties.Resources.unableToDelete, this.CurrentProvider, Operation.Delete, entry.RelativeName));
                }
            }
        }
        #endregion

        #region FilesToRename

        protected override void renameToLF()
        {
            if (this.spFilesToRename == null || this.spFilesToRename.Count == 0)
            {
                return;
            }
        }

        /// <summary>
        /// Carries store renames to the server in reversed name order, deepest first. On success,
        /// the row's flags and original name are cleared. When the server refuses, the row goes
        /// back to its original name, and the thrown exception records the error.
        /// </summary>
        protected override void renameToSP()
        {
            if (this.localFilesToRename == null || this.localFilesToRename.Count == 0)
            {
                return;
            }

            this.localFilesToRename.Sort(delegate(DropBoxMetadataEntry x, DropBoxMetadataEntry y)
            {
                return x.RelativeName.CompareTo(y.RelativeName);
            });
            this.localFilesToRename.Reverse();

            foreach (DropBoxMetadataEntry entry in this.localFilesToRename)
            {
                try
                {
                    // The old path is renamed to the last segment of the new path. Example:
                    // OriRelativeName /a/old.txt and RelativeName /a/new.txt rename /a/old.txt to
                    // new.txt.
                    bool isSuccessful = storage.RenameFileSystemEntry(entry.OriRelativeName, Path.GetFileName(entry.RelativeName));
                    if (isSuccessful)
                    {
                        this.DropBoxMetadataStore.ResetFlags(entry.RelativeName);
                        this.DropBoxMetadataStore.RemoveOriRelativeName(entry.RelativeName, entry.IsFolder);
                    }
                    else
                    {
                        this.DropBoxMetadataStore.ResetFlags(entry.RelativeName);
                        this.DropBoxMetadataStore.RestoreOriRelativeName(entry.RelativeName);
                        throw new Exception();
                    }
                }
                catch (Exception)
                {
                    ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToRename, this.CurrentProvider, Operation.Rename, entry.RelativeName));
                }
            }
            this.localFilesToRename = null;
        }
        #endregion

        #region FilesToMove

        protected override void moveToLF()
        {
            if (this.spFilesToMove == null || this.spFilesToMove.Count == 0)
            {
                return;
            }
        }

        /// <summary>
        /// Moves each entry from its original path into the directory of its new path, in ascending
        /// name order so that parents come first. On success, the row's flags and original name are
        /// cleared. A false result leaves the row flagged, and only exceptions are recorded as
        /// errors.
        /// </summary>
        protected override void moveToSP()
        {
            if (this.localFilesToMove == null || this.localFilesToMove.Count == 0)
            {
                return;
            }

            this.localFilesToMove.Sort(delegate(DropBoxMetadataEntry x, DropBoxMetadataEntry y)
            {
                return x.RelativeName.CompareTo(y.RelativeName);
            });

            foreach (DropBoxMetadataEntry entry in this.localFilesToMove)
            {
                try
                {
                    // Only the target directory is passed, and the entry keeps its name. Example:
                    // moving /a/x.txt to /d/x.txt passes /d.
                    bool isSuccessful = storage.MoveFileSystemEntry(entry.OriRelativeName, Path.GetDirectoryName(entry.RelativeName).Replace('\\', '/'));
                    if (isSuccessful)
                    {
                        this.DropBoxMetadataStore.ResetFlags(entry.RelativeName);
                        this.DropBoxMetadataStore.RemoveOriRelativeName(entry.RelativeName, entry.IsFolder);
                    }
                }
                catch (Exception)
                {
                    ErrorList.Add(new SyncError(GarraNor.Properties.Resources.failedToMove, this.CurrentProvider, Operation.Move, entry.RelativeName));
                }
            }

        }
        #endregion

        #endregion

        #region Settings

        /// <summary>
        /// Hands the proxy host, port and credentials to the SharpBox web request manager. Host and
        /// port are joined and then split again at the colon, so host h with port 8080 gives the
        /// parts h and 8080. A port that does not parse leaves the settings unchanged.
        /// </summary>
        protected override void SetProxySetting(WebProxy webProxy)
        {
            string hostAndPort = webProxy.Address.Host + ":" + webProxy.Address.Port;
            string[] parts = hostAndPort.Split(new char[]{':'});

            if(parts.Length<2)
            {
                throw new Exception(Properties.Resources.failedToDetectProxySetupFromRegistry);
            }

            int port = 0;
            if(int.TryParse(parts[1],out port))
            {
                WebRequestManager.Instance.SetProxySettings(parts[0], port, webProxy.Credentials);
            }
        }
        #endregion

        #region Local Private methods
        private int createNecessaryFolder()
        {
            int count = 0;
            string folderPath = null;
            foreach (DropBoxMetadataEntry metaEntry in this.spFilesToInsert)
            {
                if (metaEntry.IsFolder)
                {
                    folderPath = JoukuuUtility.Combine(storagePath, metaEntry.RelativeName);
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                        NotificationList.Add(new Notification(metaEntry.RelativeName, this.CurrentProvider, Directory.GetLastWriteTime(folderPath), NotificationStatus.Update));
                    }
                    count++;
                }
            }
            return count;
        }
        /// <summary>
        /// Adds every non-hidden subfolder and file below folder to the store as pending inserts,
        /// depth first, with relative names built under pathInFolder. A hidden folder is skipped
        /// together with everything inside it. Files are stored with length 0 and the current time,
        /// unlike ClientInsertFile, which takes both from disk.
        /// </summary>
        private void ClientInsertFolderRecursion(string folder, string pathInFolder)
        {
            string[] directories = Directory.GetDirectories(folder);
            foreach (string directory in directories)
            {
                if (!JoukuuUtility.IsHidden(directory))
                {
                    // Example: pathInFolder /Photos and subfolder C:\x\Photos\Trip give
                    // /Photos/Trip.
                    string relativeName = Path.Combine(pathInFolder, Path.GetFileName(directory)).Replace('\\', '/');
                    this.DropBoxMetadataStore.InsertDropBoxEntry(relativeName, DateTime.Now.Ticks, 0, true, false, string.Empty, true, false, directory);
                    ClientInsertFolderRecursion(directory, relativeName);
                }
            }

            string[] files = Directory.GetFiles(folder);
            foreach (string file in files)
            {

                if (!JoukuuUtility.IsHidden(file))
                {
                    string relativeName = Path.Combine(pathInFolder, Path.GetFileName(file)).Replace('\\', '/');
                    this.DropBoxMetadataStore.InsertDropBoxEntry(relativeName, DateTime.Now.Ticks, 0, false, false, string.Empty, true, false, file);
                }
            }
        }
        #endregion

        #endregion
    }
}
