/*
 * Keeps one Box account in step with a local metadata database and with local copies of its files,
 * and answers browsing, opening, search, sharing and category requests from that database. A run
 * chains three BackgroundWorkers. The local enumerator gathers flagged store rows and changed
 * local copies. The provider enumerator, skipped when SoloStart is set, walks the whole server
 * tree and diffs it against the stored rows. The change executor then applies the ten change lists
 * in a fixed order. The change lists are shared fields: the enumerators fill them and each apply
 * step sets its list to null when done. Client-side edits such as insert, rename, move and delete
 * only change rows in the store, and reach the server in a later run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Net;
using JoukuuUtility;
using System.Diagnostics;
using BoxSync.Core;
using BoxSync.Core.Statuses;
using BoxSync.Core.Primitives;
using System.Security.AccessControl;

namespace GarraNor
{
    /// <summary>
    /// Synced files are kept in storagePath/&lt;guid&gt; folders. Non-synced copies are kept in
    /// storagePath/Temp/&lt;guid&gt; or storagePath/backup/&lt;guid&gt;, and the store maps each
    /// guid to a server id.
    /// </summary>
    public class BoxNetSyncEngine : BaseSyncEngine
    {

        #region Local Variables and Constructor



        /// <summary>
        /// Created, or replaced, in InitializeService with the current token. Box API calls go
        /// through it, except the raw content downloads in GetServerStream and downloadToLocal.
        /// </summary>
        private BoxManager boxManager;
        /// <summary>
        /// Access token passed to BoxManager and also sent as a query parameter on raw downloads.
        /// When it is null or empty, InitializeService fetches a new one.
        /// </summary>
        private string token;

        /// <summary>
        /// Opened on the database file at metadataPath; every row read and write in this class goes
        /// through it.
        /// </summary>
        public BoxNetMetadataStore BoxNetMetadataStore;

        //dar ibtedaye barname ie bar ka(ba udpator shoroo to java) list haye mokhtasere
        //local filesystem va server ra mosbate mikonim
        // dar in halt tamame safhe croot local file system va server ra misazim
        // va mihazf mikonim agar pak shodand, dar inja list tashkil mishavad
        //k peida ast ba metadata chek konim
        private List<BoxNetMetadataEntry> enumerateServerList;

        /// <summary>
        /// Store rows that carry pending local change flags. They are read at the start of the
        /// local pass and sorted into the S lists by doLFMetadataComparison.
        /// </summary>
        private List<BoxNetMetadataEntry> localValidateList;
        /// <summary>
        /// Server items with no stored row. insertToLF records them in the store.
        /// </summary>
        private List<BoxNetMetadataEntry> lInsertList;
        /// <summary>
        /// Local rows not yet on the server, uploaded by insertToSP. Their Id is a locally made
        /// GUID until CommitId is called with the server id.
        /// </summary>
        private List<BoxNetMetadataEntry> sInsertList;
        /// <summary>
        /// Rows flagged deleted locally; deleteToSP removes them from the server and then from the
        /// store.
        /// </summary>
        private List<BoxNetMetadataEntry> deleteSList;
        //filepath,filename == filepath && updatetime(local) > updatetime(LocalDB) : OneWay -> Upload ba LMT baroztar shavand
        private List<BoxNetMetadataEntry> updateSList;

        /// <summary>
        /// Server items whose Lmt or shared flag differ from the stored row. Items also present in
        /// updateSList are first settled by Lmt in executeChangesBgWorker_DoWork.
        /// </summary>
        private List<BoxNetMetadataEntry> updateLList;
        // dar db peyda mishavad ama server&local == null
        private List<BoxNetMetadataEntry> deleteList;
        //fileid == fileid && filepath != filepath : oneWay -> rename
        private List<BoxNetMetadataEntry> renameSList;
        /// <summary>
        /// Server renames with a strictly newer Lmt; they are applied to the store only.
        /// </summary>
        private List<BoxNetMetadataEntry> renameLList;
        //fileid == fileid && parentfileid != parentfileid : oneWay -> move
        private List<BoxNetMetadataEntry> moveSList;
        /// <summary>
        /// Server moves with a strictly newer Lmt; they are applied to the store only.
        /// </summary>
        private List<BoxNetMetadataEntry> moveLList;

        /// <summary>
        /// Only builds paths, opens the store and wires the three workers. No server call happens
        /// here, so a bad token first shows up in InitializeService.
        /// </summary>
        public BoxNetSyncEngine(string localPath, StorageProvider provider, string password, string token)
        {
            this.token = token;
            CurrentProvider = provider;
            // Example: localPath C:\App, provider name Box and account a give storagePath
            // C:/App/Metadata/Box/a. Backslashes become forward slashes, so paths built from
            // storagePath can mix separators, and isInFolder normalizes both sides with
            // GetFullPath before comparing.
            base.storagePath = Path.Combine(Path.Combine(localPath, "Metadata"), Path.Combine(CurrentProvider.Name, CurrentProvider.AccountName)).Replace('\\', '/');
            base.password = password;
            // Unlike storagePath, the database path keeps the platform separators, for example
            // C:\App\Database\Box-a.db.
            base.metadataPath = Path.Combine(Path.Combine(localPath, "Database"), provider.Name + "-" + provider.AccountName + ".db");

            BoxNetMetadataStore = new BoxNetMetadataStore(metadataPath, CurrentProvider);
            localFilesBgEnumerator = new BackgroundWorker();
            localFilesBgEnumerator.DoWork += new DoWorkEventHandler(localFilesBgEnumerator_DoWork);
            localFilesBgEnumerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(localFilesBgEnumerator_RunWorkerCompleted);
            providerBgEnumerator = new BackgroundWorker();
            providerBgEnumerator.DoWork += new DoWorkEventHandler(providerBgEnumerator_DoWork);
            providerBgEnumerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(providerBgEnumerator_RunWorkerCompleted);
            executeChangesBgWorker = new BackgroundWorker();
            executeChangesBgWorker.DoWork += new DoWorkEventHandler(executeChangesBgWorker_DoWork);
            executeChangesBgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(executeChangesBgWorker_RunWorkerCompleted);
            executeChangesBgWorker.ProgressChanged += new ProgressChangedEventHandler(executeChangesBgWorker_ProgressChanged);
            // ReportProgress throws unless this is set, and insertToSP reports progress after
            // every created folder and uploaded file.
            executeChangesBgWorker.WorkerReportsProgress = true;


            // Makes sure Temp exists, because enumerateLFDirectory and ClearTempFolder list its
            // subfolders without checking for it first.
            JoukuuUtility.JoukuuUtility.CreateLocalFolder(Path.Combine(storagePath, "Temp"), false);
        }
        /// <summary>
        /// Raised with the error and notification lists. The last argument is an UploadedSignal for
        /// per-item progress, or null when a run finishes or fails.
        /// </summary>
        public override event SyncCompletedHandler SyncCompleted;

        #endregion

        #region BG Worker Methods


        /// <summary>
        /// First stage of a run. It raises CurrentIndexed so listeners can refresh, then fills the
        /// S lists from changed local copies and flagged rows. The lists must already exist,
        /// because the methods called here add to them without null checks.
        /// </summary>
        void localFilesBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentIndexed"));
            localValidateList = BoxNetMetadataStore.GetChangedMetadataEntry();
            enumerateLFDirectory();
            doLFMetadataComparison();
        }

        /// <summary>
        /// Starts the next stage. Normally that is the server walk. With SoloStart the walk is
        /// skipped and changes are applied at once, so that run pushes local changes only. The
        /// IsBusy checks keep a worker that is still running from being started a second time.
        /// </summary>
        void localFilesBgEnumerator_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!SoloStart)
            {
                if (!providerBgEnumerator.IsBusy)
                {
                    providerBgEnumerator.RunWorkerAsync();
                }
            }
            else
            {
                if (!executeChangesBgWorker.IsBusy)
                {
                    executeChangesBgWorker.RunWorkerAsync();
                }
            }
        }
        /// <summary>
        /// Finds local copies that isFileUpdated reports, first in the synced guid folders directly
        /// under storagePath and then in the Temp guid folders. The name of the folder holding the
        /// file is the guid, and the store maps it to a server id. A guid with no id is skipped.
        /// Otherwise an updateSList entry is built from the disk file and the stored row.
        /// </summary>
        protected override void enumerateLFDirectory()
        {

            Thread.Sleep(500);
            string[] allDirectories = Directory.GetDirectories(storagePath);
            foreach (string directory in allDirectories)
            {
                string directoryName = Path.GetFileName(directory);
                // The name test ignores case, so folders named TEMP or Backup are excluded as
                // well.
                if (string.Compare(directoryName, "Temp", true) != 0 && string.Compare(directoryName, "backup", true) != 0)
                {

                    FileInfo fileinfo = isFileUpdated(directory);
                    if (fileinfo != null)
                    {


                        // The guid is the name of the file's parent folder; for example
                        // .../Metadata/Box/a/<guid>/report.docx gives <guid>.
                        string id = BoxNetMetadataStore.GetIdFromGuid(System.IO.Path.GetFileName(Path.GetDirectoryName(fileinfo.FullName)));
                        if (id != null)
                        {
                            BoxNetMetadataEntry row = BoxNetMetadataStore.TryGetRow(id);
                            // Only the Lmt, name and full path come from the disk; IsDir is false
                            // and the shared, deleted, on-server, renamed and moved flags are
                            // copied from the stored row.
                            if (row != null)
                                updateSList.Add(new BoxNetMetadataEntry(id, row.DirId, fileinfo.LastWriteTime.Ticks, fileinfo.Name, false, row.IsShared, row.IsDeleted, row.OnServer, fileinfo.FullName, row.IsRenamed, row.IsMoved));
                        }
                    }
                }
            }

            allDirectories = Directory.GetDirectories(Path.Combine(storagePath, "Temp"));
            foreach (string directory in allDirectories)
            {
                FileInfo fileinfo = isFileUpdated(directory);
                if (fileinfo != null)
                {

                    // Same guid lookup as above, but for copies under Temp, which OpenFile creates
                    // for files opened without syncing them.
                    string directoryName = System.IO.Path.GetFileName(Path.GetDirectoryName(fileinfo.FullName));

                    string id = BoxNetMetadataStore.GetIdFromGuid(directoryName);
                    if (id != null)
                    {
                        BoxNetMetadataEntry row = BoxNetMetadataStore.TryGetRow(id);
                        updateSList.Add(new BoxNetMetadataEntry(id, row.DirId, fileinfo.LastWriteTime.Ticks, fileinfo.Name, false, row.IsShared, row.IsDeleted, row.OnServer, fileinfo.FullName, row.IsRenamed, row.IsMoved));
                    }
                }
            }
        }
        /// <summary>
        /// Sorts flagged rows by priority. A delete flag wins over every other flag, and a row not
        /// yet on the server becomes an insert. Only a row already on the server can be a rename, a
        /// move, or both. Example: a row flagged both deleted and renamed goes only into
        /// deleteSList.
        /// </summary>
        protected override void doLFMetadataComparison()
        {
            foreach (BoxNetMetadataEntry entry in localValidateList)
            {
                if (entry.IsDeleted)
                    deleteSList.Add(entry);
                else if (!entry.OnServer)
                    sInsertList.Add(entry);
                else
                {
                    if (entry.IsRenamed)
                        renameSList.Add(entry);
                    if (entry.IsMoved)
                        moveSList.Add(entry);
                }
            }
        }
        /// <summary>
        /// Second stage. It returns at once when the sync was stopped, and the completed handler
        /// still starts the executor, which checks SyncStopped itself. Otherwise it resets the item
        /// counter that enumerateBNDirectory advances and diffs a fresh server snapshot.
        /// </summary>
        void providerBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            if (SyncStopped)
                return;
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentIndexed"));
            this.currentIndexed = 0;

            // If the root listing fails, the error is reported and the completed handler fires
            // here. The run is then marked cancelled, so executeChangesBgWorker is not started.
            GetFolderStructureResponse getFolderStructureResponse = boxManager.GetRootFolderStructure(RetrieveFolderStructureOptions.NoZip);
            if (getFolderStructureResponse.Status == GetAccountTreeStatus.listOK)
            {
                enumerateServerList = new List<BoxNetMetadataEntry>();
                enumerateBNDirectory(getFolderStructureResponse.Folder, false);
                getBNMetadataEntry();
            }
            else
            {
                ErrorList.Add(new SyncError(Properties.Resources.failedToConnectServer, this.CurrentProvider, Operation.None, null));
                if (SyncCompleted != null)
                    SyncCompleted(this, ErrorList, NotificationList, null);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// An exception thrown in DoWork sets Error, not Cancelled, so in that case the executor
        /// still starts and applies whatever lists were filled.
        /// </summary>
        void providerBgEnumerator_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled && !executeChangesBgWorker.IsBusy)
            {
                executeChangesBgWorker.RunWorkerAsync();
            }
        }


        /// <summary>
        /// Depth-first walk that makes one GetFolderStructure request for each subfolder. Every
        /// folder and file is added to enumerateServerList with the ID of its containing folder as
        /// DirId. Sharing is inherited: once a folder is shared, or the caller passes shared, every
        /// item below it is recorded as shared. Example: root, then A (shared), then B (not
        /// shared), then f.txt records A, B and f.txt as shared.
        /// </summary>
        void enumerateBNDirectory(BoxSync.Core.Primitives.Folder folder, bool shared)
        {
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentIndexing"));
            bool isShared = false;
            foreach (Folder fold in folder.Folders)
            {
                // Counts folders and files alike, which gives the number of server items seen so
                // far.
                currentIndexed++;
                isShared = false;
                if (shared)
                {
                    isShared = true;
                }
                else
                {
                    isShared = fold.IsShared.Value;
                }
                enumerateServerList.Add(new BoxNetMetadataEntry(fold.Name, fold.Updated.Ticks, fold.Size.Value, true, fold.ID.ToString(), folder.ID.ToString(), isShared));
                GetFolderStructureResponse getFolderStructureResponse = boxManager.GetFolderStructure(fold.ID, RetrieveFolderStructureOptions.NoZip);
                enumerateBNDirectory(getFolderStructureResponse.Folder, isShared);
            }

            foreach (BoxSync.Core.Primitives.File file in folder.Files)
            {
                currentIndexed++;
                // A file is shared when any folder above it is shared or when its own flag is set.
                enumerateServerList.Add(new BoxNetMetadataEntry(file.Name, file.Updated.Value.Ticks, file.Size, false, file.ID.ToString(), folder.ID.ToString(), shared || file.IsShared.Value));
            }
        }

        void getBNMetadataEntry()
        {

            // Reconciles the server snapshot with the stored metadata. An id with no row is new
            // locally. A name change counts as a rename only when the server Lmt is strictly
            // newer. A parent change counts as a move when the server Lmt is strictly newer too, so
            // an entry that was both renamed and moved is recorded as both. Any other difference in
            // Lmt or the shared flag is a content or share update.
            BoxNetMetadataEntry row = null;
            // The old metadata list is loaded before the loop, so every TryGetRow lookup below
            // happens after it.
            BoxNetMetadataStore.LoadOldMetadataList();
            foreach (BoxNetMetadataEntry entry in enumerateServerList)
            {
                row = BoxNetMetadataStore.TryGetRow(entry.Id);
                if (row == null)
                {
                    lInsertList.Add(entry);
                }
                else if (row.Name != entry.Name || row.DirId != entry.DirId)
                {
                    // Example: the stored row is a.txt with Lmt 100. A server name b.txt with Lmt
                    // 120 is queued as a rename. With an equal Lmt of 100, neither inner test
                    // passes and the Lmt/shared branch is never reached, so nothing is recorded
                    // for that item.
                    if (row.Name != entry.Name && entry.Lmt > row.Lmt)
                    {
                        renameLList.Add(entry);
                        if (renameSList.Contains(entry))
                            renameSList.Remove(row);
                    }
                    if (row.DirId != entry.DirId && entry.Lmt > row.Lmt)
                    {
                        moveLList.Add(entry);
                        if (moveSList.Contains(entry))
                            moveSList.Remove(entry);
                    }
                }
                else if (row.Lmt != entry.Lmt || row.IsShared != entry.IsShared)
                {
                    updateLList.Add(entry);
                }
            }

            // The store is given the whole snapshot and returns the entries for deleteList, which
            // deleteToLF then removes from the store.
            deleteList = BoxNetMetadataStore.GetDeletedEntry(enumerateServerList);
        }

        /// <summary>
        /// Third stage. An item changed on both sides is kept in only one update list: the larger
        /// Lmt wins and a tie goes to the local copy. Example: local Lmt 500 and server Lmt 400
        /// drops the server entry, so the file is uploaded. Local 400 and server 500 drops the
        /// local entry, so the file is downloaded.
        /// </summary>
        void executeChangesBgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (SyncStopped)
                return;
            if (updateSList != null && updateLList != null)
            {
                for (int i = 0; i < updateSList.Count; i++)
                {
                    for (int j = 0; j < updateLList.Count; j++)
                    {
                        if (updateSList[i].Id == updateLList[j].Id)
                        {
                            if (updateSList[i].Lmt >= updateLList[j].Lmt)
                            {
                                updateLList.Remove(updateLList[j]);
                                j--;
                            }
                            else
                            {
                                updateSList.Remove(updateSList[i]);
                                // Stepping i back makes the outer loop look at index i again,
                                // which now holds the next local entry. The break then leaves the
                                // inner loop after the first match.
                                i--;
                            }
                            break;
                        }
                    }
                }
            }

            // Fixed order: deletions, inserts, updates, renames and moves, each applied first to
            // the local store and then to the server.
            this.deleteToLF();
            this.deleteToSP();
            this.insertToLF();
            this.insertToSP();
            this.updateToLF();
            this.updateToSP();
            this.renameToLF();
            this.renameToSP();
            this.moveToLF();
            this.moveToSP();
        }

        /// <summary>
        /// Resets the counters, refreshes the three progress properties, and tells listeners the
        /// run ended by passing a null signal. InitializeService also calls this method directly
        /// with null arguments, which it never reads.
        /// </summary>
        void executeChangesBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            currentIndexed = 0;
            currentUploaded = 0;
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentIndexed"));
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentIndexing"));
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));

            if (enumerateServerList != null)
                enumerateServerList.GetEnumerator().Dispose();
            if (SyncCompleted != null)
                SyncCompleted(this, this.ErrorList, this.NotificationList, null);

        }

        void executeChangesBgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // A listener may have left before a late progress report arrives.
            if (SyncCompleted != null)
                SyncCompleted(this, this.ErrorList, this.NotificationList, e.UserState as UploadedSignal);
        }


        /// <summary>
        /// Records new server items in the store only; no file content is downloaded here. The list
        /// is then set to null, so a second call in the same run does nothing.
        /// </summary>
        protected override void insertToLF()
        {
            if (lInsertList == null || lInsertList.Count == 0)
                return;
            foreach (BoxNetMetadataEntry entry in lInsertList)
            {
                BoxNetMetadataStore.InsertBoxNetEntry(entry.Id, entry.DirId, entry.Lmt, entry.Length, entry.IsDir, entry.Name, entry.IsShared, "", false, true, "");
            }

            lInsertList = null;

        }

        /// <summary>
        /// Uploads locally created items in two passes. Folders go first, shortest ClientPath
        /// first, so each parent exists on the server before its children. Files follow. After a
        /// folder is created, CommitId and updateIDs give the store row and every pending child's
        /// DirId the server id, which later long.Parse calls on DirId depend on.
        /// </summary>
        protected override void insertToSP()
        {
            if (sInsertList == null || sInsertList.Count == 0)
                return;

            // The sort puts every folder ahead of its subfolders, because a parent's path is
            // shorter than its child's path.
            sInsertList.Sort(compareFolder);
            foreach (BoxNetMetadataEntry entry in sInsertList)
            {
                if (entry.IsDir)
                {

                    try
                    {
                        // long.Parse needs DirId to be a server id already. A parent still holding
                        // a GUID makes it throw, and the folder is reported as failed.
                        CreateFolderResponse response = boxManager.CreateFolder(Path.GetFileName(entry.ClientPath), long.Parse(entry.DirId), false);
                        if (response.Status == CreateFolderStatus.folderCreated)
                        {
                            currentUploaded++;
                            OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));

                            // The id is committed first; the following ResetFlags and
                            // UpdateBoxNetEntry calls then address the row by its server id.
                            this.BoxNetMetadataStore.CommitId(entry.Id, response.Folder.ID.ToString());
                            this.updateIDs(entry.Id, response.Folder.ID.ToString());
                            this.BoxNetMetadataStore.ResetFlags(response.Folder.ID.ToString());
                            this.BoxNetMetadataStore.UpdateBoxNetEntry(response.Folder.ID.ToString(), response.Folder.Updated.Ticks);

                            // The signal pairs the old local id with the new server id for
                            // listeners.
                            executeChangesBgWorker.ReportProgress(0, new UploadedSignal(entry.Id, true, response.Folder.ID.ToString()));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ErrorList.Add(new SyncError(Properties.Resources.failedToCreateFolder, this.CurrentProvider, Operation.Upload, entry.ClientPath));
                    }
                }
            }

            // Files are uploaded only after every folder above has been tried, so their parent ids
            // can already be server ids.
            foreach (BoxNetMetadataEntry entry in sInsertList)
            {
                if (!entry.IsDir)
                {
                    try
                    {
                        UploadFileResponse response = null;
                        // The parent id is read from the stored row, not from the list entry.
                        BoxNetMetadataEntry row = this.BoxNetMetadataStore.TryGetRow(entry.Id);
                        using (Stream fileStream = System.IO.File.OpenRead(entry.ClientPath))
                        {
                            response = boxManager.AddFile(Path.GetFileName(entry.ClientPath), long.Parse(row.DirId), fileStream);
                        }
                        if (response.Status == UploadFileStatus.Succeed)
                        {
                            currentUploaded++;
                            OnPropertyChanged(new PropertyChangedEventArgs("CurrentUploaded"));
                            // Only the first uploaded-file result is read, because a single file
                            // stream was sent.
                            KeyValuePair<BoxSync.Core.Primitives.File, UploadFileError> first = response.UploadedFileStatus.First();
                            BoxSync.Core.Primitives.File file = first.Key;
                            this.BoxNetMetadataStore.CommitId(entry.Id, file.ID.ToString());
                            this.BoxNetMetadataStore.ResetFlags(file.ID.ToString());
                            // ClientPath held the upload's source path; the row has no local copy now.
                            this.BoxNetMetadataStore.RemoveGuid(file.ID.ToString());
                            this.BoxNetMetadataStore.UpdateBoxNetEntry(file.ID.ToString(), file.Updated.Value.Ticks, file.Size, file.Name, file.IsShared.Value);
                            executeChangesBgWorker.ReportProgress(0, new UploadedSignal(entry.Id, true));
                        }
                        else
                        {
                            ErrorList.Add(new SyncError(Properties.Resources.failedToUpload, this.CurrentProvider, Operation.Upload, entry.ClientPath));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ErrorList.Add(new SyncError(Properties.Resources.failedToUpload, this.CurrentProvider, Operation.Upload, entry.ClientPath));
                    }
                }
            }

            sInsertList = null;
        }

        /// <summary>
        /// Applies server-side content or share changes. A failed download adds an error and leaves
        /// the row's Lmt unchanged.
        /// </summary>
        protected override void updateToLF()
        {
            if (updateLList == null || updateLList.Count == 0)
                return;

            // A server update for a folder, or an item with no local sync guid, only refreshes the
            // metadata row.
            // Otherwise the file is downloaded into the guid folder, stamped with the server time,
            // and the row is updated only when the download succeeds.
            foreach (BoxNetMetadataEntry entry in updateLList)
            {
                string guid = this.BoxNetMetadataStore.GetFileSyncGuid(entry.Id);

                if (string.IsNullOrEmpty(guid) || entry.IsDir)
                {
                    BoxNetMetadataStore.UpdateBoxNetEntry(entry.Id, entry.Lmt, entry.Length, entry.Name, entry.IsShared);
                    continue;
                }


                // A copy that is not synced lives under Temp, where OpenFile put it.
                string guidFolder = GetGuidFolder(guid);
                // The guid folder is recreated when it was removed from disk, so the download has
                // a place to land.
                if (!Directory.Exists(guidFolder))
                    Directory.CreateDirectory(guidFolder);
                string downloadDestinationFile = Path.Combine(guidFolder, entry.Name);
                try
                {
                    // Rejects an entry.Name such as ../x.txt, which would resolve outside the guid
                    // folder.
                    if (!isInFolder(guidFolder, downloadDestinationFile))
                    {
                        ErrorList.Add(new SyncError(Properties.Resources.failedToUpdateDesktop, this.CurrentProvider, Operation.Download, entry.Name));
                        continue;
                    }
                    // downloadToLocal returns null when the download or the write throws, which
                    // leads to the else branch below.
                    FileInfo fileInfo = downloadToLocal(entry.Id, downloadDestinationFile, new DateTime(entry.Lmt));
                    if (fileInfo != null)
                    {
                        BoxNetMetadataStore.UpdateBoxNetEntry(entry.Id, entry.Lmt, entry.Length, entry.Name, entry.IsShared);
                        ClientFileMetadataManager.UpdateMetadata(guid, downloadDestinationFile);
                    }
                    else
                        ErrorList.Add(new SyncError(Properties.Resources.failedToUpdateDesktop, this.CurrentProvider, Operation.Download, entry.Name));
                    continue;
                }
                catch (System.Exception ex)
                {
                    ErrorList.Add(new SyncError(Properties.Resources.failedToUpdateDesktop, this.CurrentProvider, Operation.Download, entry.Name));
                    continue;
                }
            }
            updateLList = null;
        }
        /// <summary>
        /// Pushes local edits by overwriting the server file by id. The upload reads a hidden
        /// sibling copy rather than the original; for example C:/s/g/report.docx is copied to
        /// C:/s/g/report.FSAECopy. On success the row's flags are reset and the local metadata file
        /// is refreshed. The row also takes the server's new Lmt and size, so the next server diff
        /// sees no change for it.
        /// </summary>
        protected override void updateToSP()
        {
            if (updateSList == null || updateSList.Count == 0)
                return;

            OverwriteFileResponse overwriteFileResponse = null;
            foreach (BoxNetMetadataEntry entry in updateSList)
            {
                overwriteFileResponse = null;
                try
                {
                    string tempPath = JoukuuUtility.JoukuuUtility.Combine(Path.GetDirectoryName(entry.ClientPath), Path.GetFileNameWithoutExtension(entry.ClientPath) + ".FSAECopy");
                    // Any earlier copy is removed before the fresh copy is made and hidden.
                    if (System.IO.File.Exists(tempPath))
                        System.IO.File.Delete(tempPath);
                    System.IO.File.Copy(entry.ClientPath, tempPath, true);
                    System.IO.File.SetAttributes(tempPath, FileAttributes.Hidden);
                    using (Stream fileStream = System.IO.File.OpenRead(tempPath))
                    {
                        overwriteFileResponse = boxManager.OverwriteFile(Path.GetFileName(entry.ClientPath), long.Parse(entry.Id), fileStream);
                    }
                }
                catch (System.Exception ex)
                {
                    ErrorList.Add(new SyncError(Properties.Resources.failedToUpdate, this.CurrentProvider, Operation.Update, Path.GetFileName(entry.ClientPath)));
                    continue;
                }
                if (overwriteFileResponse != null && overwriteFileResponse.Status == OverwriteFileStatus.Succeed)
                {
                    this.BoxNetMetadataStore.ResetFlags(entry.Id);
                    ClientFileMetadataManager.UpdateMetadata(BoxNetMetadataStore.GetFileSyncGuid(entry.Id), entry.ClientPath);
                    BoxSync.Core.Primitives.File file =this.boxManager.GetFileInfo(long.Parse(entry.Id)).File;
                    BoxNetMetadataStore.UpdateBoxNetEntry(file.ID.ToString(),file.Updated.Value.Ticks, file.Size, file.Name, file.IsShared.Value);
                }
                else
                {
                    ErrorList.Add(new SyncError(Properties.Resources.failedToUpdate, this.CurrentProvider, Operation.Update, Path.GetFileName(entry.ClientPath)));
                }
            }

            updateSList = null;
        }
        /// <summary>
        /// Removes the rows listed in deleteList from the store; no local file or folder is
        /// touched.
        /// </summary>
        protected override void deleteToLF()
        {
            if (deleteList == null || deleteList.Count == 0)
                return;

            foreach (BoxNetMetadataEntry entry in deleteList)
            {
                BoxNetMetadataStore.DeleteBoxNetEntry(entry.Id);
            }
            deleteList = null;
        }
        protected override void deleteToSP()
        {
            if (deleteSList == null || deleteSList.Count == 0)
                return;
            // Deepest paths first, so children go before their folders.
            deleteSList.Sort(compareFolderDeepestFirst);
            foreach (BoxNetMetadataEntry entry in deleteSList)
            {
                bool isDeleted;
                // A row that never reached the server only needs its store row removed.
                if (!entry.OnServer)
                {
                    isDeleted = true;
                }
                else
                    isDeleted = this.deleteFromServer(entry.Id, entry.Name, entry.IsDir);

                // When the server delete fails, the row stays in the store and an error is
                // recorded.
                if (isDeleted)
                {
                    BoxNetMetadataStore.DeleteBoxNetEntry(entry.Id);
                }
                else
                {
                    ErrorList.Add(new SyncError(Properties.Resources.unableToDelete, this.CurrentProvider, Operation.Delete, entry.Name));
                }
            }

            deleteSList = null;
        }
        /// <summary>
        /// Takes the server name and Lmt into the store. It passes false for the two flags that
        /// ClientRenameFileAndFolder sets to true.
        /// </summary>
        protected override void renameToLF()
        {
            if (renameLList == null || renameLList.Count == 0)
                return;

            foreach (BoxNetMetadataEntry entry in renameLList)
            {
                BoxNetMetadataStore.RenameBoxNetEntry(entry.Id, entry.Lmt, entry.Name, false, false);
            }
            renameLList = null;
        }
        /// <summary>
        /// Renames on the server. On success it copies the server's current Lmt into the row, so
        /// that a later Lmt difference caused by the rename is not queued as an update in the next
        /// diff. Folders are read back with GetFolderStructure and files with GetFileInfo.
        /// </summary>
        protected override void renameToSP()
        {
            if (renameSList == null || renameSList.Count == 0)
                return;

            foreach (BoxNetMetadataEntry entry in renameSList)
            {
                bool renamed = renameOnServer(long.Parse(entry.Id), entry.Name, entry.IsDir);
                if (renamed)
                {
                    this.BoxNetMetadataStore.ResetFlags(entry.Id);

                    if (entry.IsDir)
                    {
                        GetFolderStructureResponse getFolderStructureResponse = boxManager.GetFolderStructure(long.Parse(entry.Id), RetrieveFolderStructureOptions.None);
                        BoxNetMetadataStore.UpdateBoxNetEntry(entry.Id, getFolderStructureResponse.Folder.Updated.Ticks);
                    }
                    else
                    {
                        BoxSync.Core.Primitives.GetFileInfoResponse response = boxManager.GetFileInfo(long.Parse(entry.Id));
                        BoxNetMetadataStore.UpdateBoxNetEntry(entry.Id, response.File.Updated.Value.Ticks);
                    }
                }
                else
                {
                    ErrorList.Add(new SyncError(Properties.Resources.failedToRename, this.CurrentProvider, Operation.Delete, entry.Name));
                }
            }
        }
        /// <summary>
        /// Applies server moves to the store, with false for the two flags that
        /// ClientMoveFileAndFolder sets to true, then stores the server Lmt.
        /// </summary>
        protected override void moveToLF()
        {
            if (moveLList == null || moveLList.Count == 0)
                return;

            foreach (BoxNetMetadataEntry entry in moveLList)
            {
                BoxNetMetadataStore.MoveBoxNetEntry(entry.Id, entry.DirId, false, false);
                BoxNetMetadataStore.UpdateBoxNetEntry(entry.Id, entry.Lmt);
            }
            moveLList = null;
        }
        /// <summary>
        /// Moves each item under entry.DirId on the server. Success resets its flags; failure adds
        /// an error whose text names the object type.
        /// </summary>
        protected override void moveToSP()
        {
            if (moveSList == null || moveSList.Count == 0)
                return;

            foreach (BoxNetMetadataEntry entry in moveSList)
            {
                ObjectType type;
                if (entry.IsDir)
                    type = ObjectType.Folder;
                else
                    type = ObjectType.File;

                BoxSync.Core.Statuses.MoveObjectStatus status = boxManager.MoveObject(long.Parse(entry.Id), type, long.Parse(entry.DirId));
                if (status == BoxSync.Core.Statuses.MoveObjectStatus.objectMoved)
                {
                    this.BoxNetMetadataStore.ResetFlags(entry.Id);
                }
                else
                    ErrorList.Add(new SyncError(Properties.Resources.failedToMove + type.ToString(), this.CurrentProvider, Operation.Move, entry.Name));
            }
            moveSList = null;
        }

        /// <summary>
        /// Gives every change list a fresh empty list. The enumerators add to these lists without
        /// null checks, so this must run before they do.
        /// </summary>
        protected override void clearAllChangeList()
        {
            sInsertList = new List<BoxNetMetadataEntry>();
            updateSList = new List<BoxNetMetadataEntry>();
            deleteSList = new List<BoxNetMetadataEntry>();
            renameSList = new List<BoxNetMetadataEntry>();
            moveSList = new List<BoxNetMetadataEntry>();
            lInsertList = new List<BoxNetMetadataEntry>();
            updateLList = new List<BoxNetMetadataEntry>();
            deleteList = new List<BoxNetMetadataEntry>();
            renameLList = new List<BoxNetMetadataEntry>();
            moveLList = new List<BoxNetMetadataEntry>();
        }
        #endregion
        #region		Other Operations

        /// <summary>
        /// Returns empty lists when the folder belongs to another account or provider, or when
        /// provider is neither null nor this engine's provider. ignoreFolder clears folder first,
        /// so the account check is skipped and the store query runs with a null folder.
        /// </summary>
        public override void QueryFilesAndFolders(SyncFolder folder, StorageProvider provider, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder)
        {

            if (ignoreFolder)
                folder = null;
            if (folder != null)
            {
                if (folder.Provider.AccountName != this.CurrentProvider.AccountName || folder.Provider.Name != this.CurrentProvider.Name)
                {
                    files = new List<SyncFile>();
                    folders = new List<SyncFolder>();
                    return;
                }
            }
            // The provider is compared by reference, so a different object describing the same
            // account yields empty lists.
            if (provider == CurrentProvider || provider == null)
            {
                BoxNetMetadataStore.QueryFilesAndFolders(folder, category, out files, out folders, ignoreFolder);
                return;
            }
            files = new List<SyncFile>();
            folders = new List<SyncFolder>();
        }

        protected override long GetStorageSize()
        {
            return BoxNetMetadataStore.GetTotalStorageSize();
        }

        /// <summary>
        /// Applies the same account check as QueryFilesAndFolders; a null folder skips the check
        /// and searches the whole store.
        /// </summary>
        public override void SearchFileAndFolder(string keyword, SyncFolder folder, out List<SyncFile> syncFiles, out List<SyncFolder> syncFolders)
        {
            if (folder != null)
            {
                if (folder.Provider.AccountName != this.CurrentProvider.AccountName || folder.Provider.Name != this.CurrentProvider.Name)
                {
                    syncFiles = new List<SyncFile>();
                    syncFolders = new List<SyncFolder>();
                    return;
                }
            }

            BoxNetMetadataStore.SearchFileAndFolderEntry(keyword, folder, out syncFiles, out syncFolders);
        }

        /// <summary>
        /// Returns the local path of a file, downloading it when no usable copy exists, and then
        /// opens it. Files with no guid get a new non-synced folder under Temp. A non-synced guid
        /// whose folder is gone is downloaded into a new folder under backup. A synced guid whose
        /// folder is gone gets a new synced folder under storagePath.
        /// </summary>
        public override string OpenFile(SyncFile syncFile, bool openWith)
        {
            string path = null;
            string guid = GetFileSyncGuid(syncFile);
            bool isSynced = false;
            bool needToDownload = false;
            if (string.IsNullOrEmpty(guid))
            {
                path = Path.Combine(storagePath, "Temp");
                needToDownload = true;
            }
            else if (GuidManager.IsSyncGuid(guid))
            {
                if (Directory.Exists(Path.Combine(storagePath, guid)))
                {
                    path = Path.Combine(storagePath, guid);
                    // When the folder holds no file, the fallback is storagePath itself, a
                    // directory. File.Exists then fails on it and a fresh download follows into a
                    // new synced folder.
                    path = GetFileInGuidFolder(path) ?? storagePath;
                }
                else
                {
                    path = storagePath;
                    needToDownload = true;
                }
                isSynced = true;
            }
            else
            {
                if (Directory.Exists(Path.Combine(Path.Combine(storagePath, "Temp"), guid)))
                {
                    path = Path.Combine(Path.Combine(storagePath, "Temp"), guid);
                    path = GetFileInGuidFolder(path) ?? Path.Combine(storagePath, "Temp");
                }
                else
                {
                    path = Path.Combine(storagePath, "backup");
                    needToDownload = true;
                }
            }

            // Also catches the directory paths left by the fallbacks above.
            if (!System.IO.File.Exists(path))
                needToDownload = true;

            if (needToDownload)
            {
                if (isSynced)
                {
                    // Every download gets a new guid and folder; an old guid folder is never
                    // written into again.
                    guid = GuidManager.GenSyncedGuid();
                    path = Path.Combine(path, guid);
                }
                else
                {
                    guid = GuidManager.GenNonSyncedGuid();
                    path = Path.Combine(path, guid);
                }
                string downloadFolder = path;
                JoukuuUtility.JoukuuUtility.CreateLocalFolder(path, false);
                path = Path.Combine(path, syncFile.FileName);
                // Example: FileName notes with Type txt becomes notes.txt.
                if (!Path.HasExtension(path))
                {
                    path = path + "." + syncFile.Type;
                }
                // Throws instead of writing outside the new guid folder when FileName contains a
                // path such as ..\x.
                if (!isInFolder(downloadFolder, path))
                    throw new IOException("Invalid file name: " + syncFile.FileName);
                using (var getFileStream = this.GetServerStream(((BoxNetSyncFile)syncFile).Id))
                {
                    using (Stream fileStream = System.IO.File.Create(path))
                    {
                        byte[] buffer = new byte[8192];
                        int bytesRead;
                        while ((bytesRead = getFileStream.Read(buffer, 0, buffer.Length)) > 0)
                            fileStream.Write(buffer, 0, bytesRead);
                    }

                }
                // The guid is stored only after the file is fully written. A failed download
                // leaves the store unchanged, but the new folder stays on disk.
                this.BoxNetMetadataStore.SetGuid(guid, ((BoxNetSyncFile)syncFile).Id);
                ClientFileMetadataManager.SetMetadata(path, guid);
            }
            if (System.IO.File.Exists(path))
            {
                if (openWith)
                {
                    // explorer.exe with /select opens the containing folder with the file
                    // highlighted, instead of opening the file itself.
                    ProcessStartInfo processStartInfo = new ProcessStartInfo("explorer.exe");
                    processStartInfo.CreateNoWindow = true;
                    processStartInfo.UseShellExecute = true;
                    processStartInfo.WindowStyle = ProcessWindowStyle.Normal;
                    processStartInfo.Arguments = "/select," + path;
                    Process.Start(processStartInfo);
                }
                else
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
            }
            return path;
        }

        /// <summary>
        /// Changes the store only; the server is changed later, when a run finds this row flagged.
        /// </summary>
        public override void ClientMoveFileAndFolder(string sourceId, string destId)
        {
            this.BoxNetMetadataStore.MoveBoxNetEntry(sourceId, destId, true, true);
        }

        /// <summary>
        /// Marks a folder together with the items GetChildrenOf returns for it, or marks a single
        /// file. Nothing is removed here; deleteToSP does that in a later run. Objects of any other
        /// type are ignored.
        /// </summary>
        public override void ClientDeleteFileAndFolder(object obj)
        {
            if (obj is BoxNetSyncFolder)
            {
                BoxNetSyncFolder folder = obj as BoxNetSyncFolder;

                this.BoxNetMetadataStore.MarkDeleteBoxNetEntry(folder.Id);

                List<object> list = new List<object>();
                this.BoxNetMetadataStore.GetChildrenOf(ref list, folder.Id);
                BoxNetSyncFile childfile = null;
                BoxNetSyncFolder childFolder = null;
                foreach (object o in list)
                {
                    if (o is BoxNetSyncFile)
                    {
                        childfile = o as BoxNetSyncFile;
                        this.BoxNetMetadataStore.MarkDeleteBoxNetEntry(childfile.Id);
                    }
                    else
                    {
                        childFolder = o as BoxNetSyncFolder;
                        this.BoxNetMetadataStore.MarkDeleteBoxNetEntry(childFolder.Id);
                    }
                }
            }
            else if (obj is BoxNetSyncFile)
            {
                BoxNetSyncFile file = obj as BoxNetSyncFile;
                this.BoxNetMetadataStore.MarkDeleteBoxNetEntry(file.Id);
            }
        }

        /// <summary>
        /// The new Lmt comes from the local clock, not from the server.
        /// </summary>
        public override void ClientRenameFileAndFolder(string id, string newName)
        {
            this.BoxNetMetadataStore.RenameBoxNetEntry(id, DateTime.Now.Ticks, newName, true, true);
        }

        /// <summary>
        /// Forgets the file's guid and deletes its synced copy folder. A file with no guid is left
        /// alone. A failure to delete the folder is swallowed, so the folder can stay on disk while
        /// the store no longer points to it.
        /// </summary>
        public override void UnSynchronizeFile(SyncFile syncFile)
        {
            BoxNetSyncFile file = syncFile as BoxNetSyncFile;
            string guid = this.BoxNetMetadataStore.GetFileSyncGuid(file.Id);
            if (string.IsNullOrEmpty(guid))
                return;
            this.BoxNetMetadataStore.RemoveGuid(file.Id);
            string path = Path.Combine(storagePath, guid);
            if (Directory.Exists(path))
            {
                try
                {
                    JoukuuUtility.JoukuuUtility.DeleteDirectory(path);
                }
                catch (System.Exception )
                {
                }
            }
        }

        /// <summary>
        /// An existing, non-hidden local folder gets a new GUID id under the given folder, or
        /// parent id 0 when none is given. createMetadataList then adds its whole subtree, and
        /// insertToSP later creates it on the server. A path that does not exist instead records a
        /// row keyed by the given folder's own id and parent id.
        /// </summary>
        public override void ClientInsertFolder(string folderPath, SyncFolder syncFolder)
        {
            if (Directory.Exists(folderPath))
            {
                if (JoukuuUtility.JoukuuUtility.IsHidden(folderPath))
                    return;
                BoxNetSyncFolder folder = syncFolder as BoxNetSyncFolder;
                string parentId = syncFolder == null ? "0" : folder.Id;
                string id = Guid.NewGuid().ToString();
                BoxNetMetadataStore.InsertBoxNetEntry(id, parentId, 0, 0, true, Path.GetFileName(folderPath), false, string.Empty, true,false,folderPath);

                createMetadataList(folderPath, id);
            }
            else
            {
                BoxNetSyncFolder folder = syncFolder as BoxNetSyncFolder;

                this.BoxNetMetadataStore.InsertBoxNetEntry(folder.Id, folder.DirId, 0, 0, true, Path.GetFileName(folderPath), false, "", true, false, folderPath);
            }
        }

        public override SyncFile GetSyncFile(string key)
        {
            return BoxNetMetadataStore.GetSyncFile(key);
        }

        public override SyncFolder GetSyncFolder(string key)
        {
            return BoxNetMetadataStore.GetSyncFolder(key);

        }

        /// <summary>
        /// Opens a raw HTTP GET on the Box file content endpoint, with the token in the query
        /// string. The caller owns and must dispose the returned stream. An HTTP error status
        /// surfaces as a WebException from GetResponse.
        /// </summary>
        public override Stream GetServerStream(string id)
        {

            HttpWebRequest webRequest = HttpWebRequest.Create(string.Format("https://api.box.com/2.0/files/{1}/content?access_token={0}", token, id)) as HttpWebRequest;
            HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse;
            return response.GetResponseStream();
        }


        /// <summary>
        /// Deletes a Temp guid folder when it has no "&lt;guid&gt;.metadata" file, or when its
        /// newest visible file is not newer than the Lmt stored in the anchor. The file's guid is
        /// then cleared in the store. An IOException leaves that folder in place and moves on to
        /// the next one.
        /// </summary>
        public override void ClearTempFolder()
        {
            string tempPath = JoukuuUtility.JoukuuUtility.Combine(storagePath, "Temp");
            string[] directories = Directory.GetDirectories(tempPath);
            foreach (string directory in directories)
            {
                bool deleteThis = false;
                long uploadedLmt = 0;
                long uploadedLength = 0;
                long currentLmt = 0;
                string folderId = Path.GetFileName(directory);
                string[] files = Directory.GetFiles(directory);
                if (!System.IO.File.Exists(Path.Combine(directory, folderId) + ".metadata"))
                    deleteThis = true;
                foreach (string file in files)
                {
                    if (!JoukuuUtility.JoukuuUtility.IsHidden(file))
                    {
                        FileInfo fileinfo = new FileInfo(file);
                        // The value is overwritten for each visible file, so currentLmt holds the
                        // last one Directory.GetFiles returns, and that order is not guaranteed.
                        currentLmt = fileinfo.LastWriteTime.Ticks;
                    }

                    if (JoukuuUtility.JoukuuUtility.IsHidden(file) && System.IO.Path.GetFileName(file) == Path.GetFileName(directory) + ".metadata")
                        ClientFileMetadataManager.GetMetadata(file, out uploadedLength, out uploadedLmt);
                }

                // A folder with a metadata file but no visible file compares 0 with the stored Lmt
                // and is deleted as well.
                if (currentLmt <= uploadedLmt)
                    deleteThis = true;

                if (deleteThis)
                {
                    try
                    {
                        JoukuuUtility.JoukuuUtility.DeleteDirectory(directory);
                        BoxNetMetadataEntry file = BoxNetMetadataStore.TryGetRowWithGuid(folderId);
                        if (file != null)
                            this.BoxNetMetadataStore.RemoveGuid(file.Id);
                    }
                    catch (IOException ex)
                    {
                        continue;
                    }
                }
            }
        }

        #endregion

        #region Private Functions


        /// <summary>
        /// Depth-first. Each visible subfolder gets a new GUID id and is recursed into before the
        /// files of parentPath are added with their size and last write time. Hidden folders and
        /// files are skipped, and so is everything below a hidden folder.
        /// </summary>
        private void createMetadataList(string parentPath, string parentId)
        {
            string[] folders = Directory.GetDirectories(parentPath);

            foreach (string folder in folders)
            {
                if (JoukuuUtility.JoukuuUtility.IsHidden(folder))
                    continue;

                string folderId = Guid.NewGuid().ToString();

                this.BoxNetMetadataStore.InsertBoxNetEntry(folderId, parentId, 0, 0, true, Path.GetFileName(folder), false, string.Empty, true, false, folder);

                createMetadataList(folder, folderId);
            }

            string[] files = Directory.GetFiles(parentPath);

            foreach (string file in files)
            {
                if (JoukuuUtility.JoukuuUtility.IsHidden(file))
                    continue;

                FileInfo fileInfo = new FileInfo(file);
                this.BoxNetMetadataStore.InsertBoxNetEntry(Guid.NewGuid().ToString(), parentId, fileInfo.LastWriteTime.Ticks, fileInfo.Length, false, fileInfo.Name, false, string.Empty, true, false, file);
            }
        }

        /// <summary>
        /// Returns true when the server reports the delete, when the store says the parent no
        /// longer exists, or for a file when GetFileInfo throws. Otherwise it returns false and the
        /// row stays; the folder listing does not change that result.
        /// </summary>
        private bool deleteFromServer(string id, string name, bool isFolder)
        {
            ObjectType type = ObjectType.File;
            if (isFolder)
                type = ObjectType.Folder;
            var deleteResponse = boxManager.DeleteObject(long.Parse(id), type);
            if (deleteResponse == BoxSync.Core.Statuses.DeleteObjectStatus.objectDeleted)
                return true;

            bool parentExist = BoxNetMetadataStore.ParentExist(id);
            if (!parentExist)
                return true;
            if (isFolder)
            {
                GetFolderStructureResponse getFolderStructureResponse = boxManager.GetFolderStructure(long.Parse(id), RetrieveFolderStructureOptions.OneLevel);
            }
            else
            {
                try
                {
                    var fileInfoResponse = boxManager.GetFileInfo(long.Parse(id));

                }
                catch (System.Exception ex)
                {
                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// True only for the objectRenamed status; any other status counts as a failed rename.
        /// </summary>
        private bool renameOnServer(long id, string name, bool isFolder)
        {
            ObjectType type = ObjectType.File;
            if (isFolder)
                type = ObjectType.Folder;
            var renameResponse = boxManager.RenameObject(id, type, name);
            if (renameResponse == BoxSync.Core.Statuses.RenameObjectStatus.objectRenamed)
                return true;

            return false;
        }
        #endregion
        #region Add/ Remove/ Move file and folder
        /// <summary>
        /// Records a local file with a new GUID id under dirId, using its size and last write time;
        /// insertToSP uploads it in a later run.
        /// </summary>
        public override void ClientInsertFile(string sourceAbsoluteName, string dirId)
        {
            FileInfo fileInfo = new FileInfo(sourceAbsoluteName);
            this.BoxNetMetadataStore.InsertBoxNetEntry(Guid.NewGuid().ToString(), dirId, fileInfo.LastWriteTime.Ticks, fileInfo.Length, false, fileInfo.Name, false, string.Empty, true, false, sourceAbsoluteName);
        }

        public override string GetFileSyncGuid(SyncFile syncFile)
        {
            return this.BoxNetMetadataStore.GetFileSyncGuid(((BoxNetSyncFile)syncFile).Id);
        }

        /// <summary>
        /// Returns before the download finishes, because the file is written on a separate
        /// BackgroundWorker.
        /// </summary>
        public override void SynchronizeFile(SyncFile syncFile)
        {
            BackgroundWorker bgWorker = new BackgroundWorker();
            bgWorker.DoWork += delegate
            {
                // The copy goes into a new synced guid folder, which UnSynchronizeFile removes.
                string guid = GuidManager.GenSyncedGuid();
                string path = Path.Combine(Path.Combine(storagePath, guid), syncFile.FileName);
                JoukuuUtility.JoukuuUtility.CreateLocalFolder(Path.GetDirectoryName(path), false);
                using (Stream serverStream = this.GetServerStream(((BoxNetSyncFile)syncFile).Id))
                using (Stream fileStream = System.IO.File.Create(path))
                    JoukuuUtility.JoukuuUtility.CopyStream(serverStream, fileStream);
                this.BoxNetMetadataStore.SetGuid(guid, ((BoxNetSyncFile)syncFile).Id);
                ClientFileMetadataManager.SetMetadata(path, guid);
            };
            bgWorker.RunWorkerAsync();
        }

        /// <summary>
        /// 0 is the parent id of top-level folders, the same value ClientInsertFolder uses.
        /// </summary>
        public override List<SyncFolder> GetSyncFolders(SyncFolder selectedFolder)
        {
            if (selectedFolder == null)
                return BoxNetMetadataStore.GetLayerSyncFolders("0");
            return BoxNetMetadataStore.GetLayerSyncFolders(((BoxNetSyncFolder)selectedFolder).Id.ToString());
        }

        public override List<SyncFile> GetSyncFiles()
        {
            return BoxNetMetadataStore.GetAllSyncFiles();
        }

        /// <summary>
        /// Top-level folders recurse through RemoveIndividualCategory to reach nested items. Every
        /// file is also visited directly from the full file list.
        /// </summary>
        public override void RemoveAllCategoryOf(int categoryId)
        {
            List<SyncFile> files = GetSyncFiles();
            List<SyncFolder> folders = GetSyncFolders(null);
            foreach (SyncFile file in files)
            {
                RemoveIndividualCategory(((BoxNetSyncFile)file).Id, categoryId, false);
            }
            foreach (SyncFolder folder in folders)
            {
                RemoveIndividualCategory(((BoxNetSyncFolder)folder).Id, categoryId, true);
            }
        }
        protected override void SetProxySetting(WebProxy webProxy)
        {
            throw new NotImplementedException("To Be implemented");
        }

        /// <summary>
        /// For a folder, removes the category and then recurses into each folder and file whose
        /// DirId equals this id. Each level reads the full folder and file lists from the store
        /// again.
        /// </summary>
        public override void RemoveIndividualCategory(string id, int categoryId, bool isDir)
        {
            if (isDir)
            {
                BoxNetMetadataStore.DeleteCategory(id, categoryId);
                List<SyncFolder> folders = GetAllSyncFolders();

                BoxNetSyncFolder childFolder = null;
                foreach (SyncFolder folder in folders)
                {
                    childFolder = folder as BoxNetSyncFolder;
                    if (childFolder.DirId == id)
                    {
                        RemoveIndividualCategory(childFolder.Id, categoryId, true);
                    }
                }
                List<SyncFile> files = GetSyncFiles();


                BoxNetSyncFile childFile = null;
                foreach (SyncFile file in files)
                {
                    childFile = file as BoxNetSyncFile;
                    if (childFile.DirId == id)
                    {
                        RemoveIndividualCategory(childFile.Id, categoryId, false);
                    }
                }
            }
            else
            {
                BoxNetMetadataStore.DeleteCategory(id, categoryId);
            }
        }

        /// <summary>
        /// Sets the category and, for a folder, recurses into its direct children the same way
        /// RemoveIndividualCategory does.
        /// </summary>
        public override void SetCategory(string id, int categoryId, bool isDir)
        {
            BoxNetMetadataStore.SetCategory(id, categoryId);
            if (isDir)
            {
                List<SyncFolder> folders = GetAllSyncFolders();

                BoxNetSyncFolder childFolder = null;
                foreach (SyncFolder folder in folders)
                {
                    childFolder = folder as BoxNetSyncFolder;
                    if (childFolder.DirId == id)
                    {
                        SetCategory(childFolder.Id, categoryId, true);
                    }
                }
                List<SyncFile> files = GetSyncFiles();


                BoxNetSyncFile childFile = null;
                foreach (SyncFile file in files)
                {
                    childFile = file as BoxNetSyncFile;
                    if (childFile.DirId == id)
                    {
                        SetCategory(childFile.Id, categoryId, false);
                    }
                }
            }
            else
            {
                BoxNetMetadataStore.SetCategory(id, categoryId);
            }
        }

        public override void CloseMetadataConnection()
        {
            BoxNetMetadataStore.CloseStoreConnection();
        }
        /// <summary>
        /// Makes up to three attempts to list the root folder. An attempt without a token first
        /// fetches one using the account name and password. An invalidAuthToken reply clears the
        /// token, so the next attempt fetches a new one. Returns true once the loop ends, and false
        /// only when an exception is thrown.
        /// </summary>
        protected override bool InitializeService()
        {
            try
            {
                for (int i = 3; i > 0; i--)
                {
                    if (string.IsNullOrEmpty(token))
                    {
                        token = JoukuuUtility.JoukuuUtility.GetNewBNToken(this.CurrentProvider.AccountName, this.password);
                        // The new token is saved with the account under FSAESystem\Journey in the
                        // local application data folder.
                        SecurityManager securityManager = new SecurityManager(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\FSAESystem\Journey");
                        securityManager.UpdateAccount(CurrentProvider.AccountName, password, CurrentProvider, JoukuuUtility.JoukuuUtility.GetByte(token));

                    }
                    boxManager = new BoxSync.Core.BoxManager("BOX_CLIENT_ID", "BOX_CLIENT_SECRET", null, token);
                    BoxSync.Core.Primitives.GetFolderStructureResponse response = boxManager.GetRootFolderStructure(RetrieveFolderStructureOptions.NoZip);
                    if (response.Status == GetAccountTreeStatus.listOK)
                        break;
                    else if (response.Status == GetAccountTreeStatus.invalidAuthToken)
                        token = null;

                }
                return true;
            }
            catch (System.Exception ex)
            {
                ErrorList.Add(new SyncError(Properties.Resources.failedToConnectServer, this.CurrentProvider, Operation.None, null));
                // Called directly, with null arguments, so that SyncCompleted still fires and
                // carries the connection error.
                executeChangesBgWorker_RunWorkerCompleted(null, null);
                return false;
            }
        }

        #endregion

        public override void StopSync()
        {
            base.StopSync();
        }

        /// <summary>
        /// The token is dropped, so the next sync signs in with the new password.
        /// </summary>
        public override void UpdateCredential(string password)
        {
            this.password = password;
            this.token = null;
        }

        public List<SyncFolder> GetAllSyncFolders()
        {
            return BoxNetMetadataStore.GetAllSyncFolders();
        }

        /// <summary>
        /// Downloads the whole body into memory and then writes it to the destination file. Returns
        /// the file's FileInfo, or null when any step throws.
        /// </summary>
        private FileInfo downloadToLocal(string id, string localdest, DateTime lmt)
        {
            string destinationPath = JoukuuUtility.JoukuuUtility.Combine(storagePath, localdest);
            bool result = false;
            try
            {
                WebClient client = new WebClient();

                byte[] buffer = client.DownloadData(string.Format("https://api.box.com/2.0/files/{1}/content?access_token={0}", token, id));

                using (MemoryStream fileStream = new MemoryStream(buffer))
                    using (Stream destinationFile = System.IO.File.Create(destinationPath))
                    {
                        JoukuuUtility.JoukuuUtility.CopyStream(fileStream, destinationFile);
                        result = true;
                    }
            }
            catch (System.Exception ex)
            {

                return null;
            }
            if (result)
                return new FileInfo(destinationPath);
            return null;
        }

        /// <summary>
        /// Shares an item by email: shareOption 0 asks for a public share and any other value for a
        /// private one. The text Add Comment counts as no message, and a fixed suffix is always
        /// appended. Connects first when no BoxManager exists yet, and throws with the localized
        /// message when sharing fails.
        /// </summary>
        public void ShareWith(IEnumerable<ShareUser> shareUsers, string id, int shareOption, string body, ObjectType type)
        {
            string[] users = new string[shareUsers.Count()];
            for (int i = 0; i < shareUsers.Count(); i++)
                users[i] = shareUsers.ElementAt(i).Email;

            if (body == "Add Comment")
                body = string.Empty;
            body += " via fs.example";
            if (this.boxManager == null)
                InitializeService();
            if (shareOption == 0)
            {
                PublicShareResponse response = boxManager.PublicShare(long.Parse(id), type, null, body, users);
                if (response.Status != PublicShareStatus.publicShareSucceeded)
                    throw new Exception(Properties.Resources.failedToShare);
            }
            else
            {
                PrivateShareStatus status = boxManager.PrivateShare(long.Parse(id), type, null, body, users, true);
                if (status != PrivateShareStatus.privateShareSucceeded)
                    throw new Exception(Properties.Resources.failedToShare);
            }
        }

        /// <summary>
        /// Adds every folder whose DirId is id and recurses into each one; a folder whose own Id is
        /// id is also added.
        /// </summary>
        private void getChildren(string id, List<SyncFolder> allFolders, ref List<SyncFolder> result)
        {
            foreach (BoxNetSyncFolder folder in allFolders)
            {
                if (folder.DirId.ToString() == id)
                {
                    result.Add(folder);
                    getChildren(folder.Id.ToString(), allFolders, ref result);
                }
                if (folder.Id.ToString() == id)
                    result.Add(folder);
            }
        }

        /// <summary>
        /// Points pending uploads whose parent was the old local id at the new server id. Deeper
        /// levels are handled when their own parent folder is created, because folders are
        /// processed shortest path first.
        /// </summary>
        private void updateIDs(string oldId, string newId)
        {
            foreach (BoxNetMetadataEntry entry in sInsertList)
            {
                if (entry.DirId == oldId)
                {
                    entry.DirId = newId;
                }
            }
        }

        public void MarkIsShared(string id, bool isShared)
        {
            this.BoxNetMetadataStore.MarkIsSharedBoxNetEntry(id, isShared);
        }

        /// <summary>
        /// Orders by ClientPath length only, shortest first. Paths of equal length compare as 0,
        /// and List.Sort is not stable, so their order is unspecified.
        /// </summary>
        private static int compareFolder(BoxNetMetadataEntry x, BoxNetMetadataEntry y)
        {
            if (x.ClientPath.Length == y.ClientPath.Length) return 0;
            if (x.ClientPath.Length < y.ClientPath.Length) return -1;
            return 1;
        }

        /// <summary>
        /// True when path resolves inside folder. A separator is added to the folder first, so
        /// C:/a/b matches C:/a/b/x but not C:/a/bc. Case is ignored.
        /// </summary>
        private static bool isInFolder(string folder, string path)
        {
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reverse of compareFolder: the longest ClientPath sorts first.
        /// </summary>
        private static int compareFolderDeepestFirst(BoxNetMetadataEntry x, BoxNetMetadataEntry y)
        {
            if (x.ClientPath.Length == y.ClientPath.Length) return 0;
            if (x.ClientPath.Length < y.ClientPath.Length) return 1;
            return -1;
        }
    }
}
