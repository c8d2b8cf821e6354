/*
 * Keeps a local metadata store and a local folder tree in step with a Google Documents List
 * account through the GData client libraries. A sync run chains three BackgroundWorkers. The local
 * enumerator fills the up-cloud lists from changed metadata rows and from edited files in GUID
 * folders. The provider enumerator reads the whole online feed and fills the down-cloud lists. The
 * execute worker settles update conflicts, then applies deletes, inserts, updates, renames and
 * moves in both directions. File uploads in insertToSP and downloads in _runDownCloudDownload run
 * on at most ten extra workers, which share slot counters and two AutoResetEvents with the blocked
 * dispatching thread. Outside a run, the engine serves browsing, search, categories, sharing and
 * opening of files, and it connects lazily through InitializeService whenever _request is still
 * null.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Xml;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Resources;
using System.Collections.Generic;
using System.ComponentModel;

using Google.GData.Client;
using Google.GData.AccessControl;
using Google.GData.Client.ResumableUpload;
using Google.GData.Documents;
using Google.GData.Extensions;

using Google.Documents;

namespace GarraNor
{
    using JoukuuUtility;

    #region SyncEngine
    /// <summary>
    /// Sealed engine for one provider account. storagePath, metadataPath, password,
    /// CurrentProvider, ErrorList, NotificationList, SoloStart, SyncStopped, currentIndexed and
    /// currentUploaded are not declared in this class, so they come from BaseSyncEngine. Every
    /// worker started here reads and writes them.
    /// </summary>
    public sealed class GoogleSyncEngine : BaseSyncEngine
    {
        /// <summary>
        /// Set to true only by GetOnlineAndFolderInfo or GetOnlineAndFolderInfoFromFeed, when the
        /// account metadata carries the gsfeaturename feature. While it is false, TryUploadFile
        /// returns null, so every file upload in insertToSP ends as a failed UploadedSignal.
        /// </summary>
        private bool _allowSendBack;
        private string _accessToken;
        /// <summary>
        /// _service, _settings and _request are built in that order inside InitializeService. If
        /// the metadata fetch at the end of InitializeService throws, _request is already assigned
        /// even though the call returns false.
        /// </summary>
        private DocumentsService _service;
        private RequestSettings _settings;
        private DocumentsRequest _request;
        /// <summary>
        /// Online feed read by GetAllOnlineMetadata. UpdateFileMove searches it for the entry to
        /// move and requests it itself only when it is still null, for example when the provider
        /// stage has not run.
        /// </summary>
        private Feed<Document> _updatedFeed;
        private string _proxyString;
        /// <summary>
        /// Public handle to the metadata store opened in the constructor. Nearly every operation
        /// here reads or changes rows through it, and CloseMetadataConnection closes it.
        /// </summary>
        public GoogleDocsMetadataStore GoogleDocsMetadataStore;
        /// <summary>
        /// One entry per item in the online feed, rebuilt on each provider pass. It is null after a
        /// failed feed request, and CompareLocalAndOnlineMetadata then queues no down-cloud work.
        /// </summary>
        private List<GoogleDocsMetadataEntry> _rebuiltList;
        /// <summary>
        /// Rows that the store reports as changed locally. doLFMetadataComparison sorts them into
        /// the up-cloud delete, save, rename and move lists.
        /// </summary>
        private List<GoogleDocsMetadataEntry> _changedMetadataList;
        /// <summary>
        /// The five down-cloud lists hold server changes to apply to the store, and
        /// CompareLocalAndOnlineMetadata fills them. The *ToLF methods only read them. Each one
        /// returns at once when its list is null or empty.
        /// </summary>
        private List<GoogleDocsMetadataEntry> _downCloudSaveList;
        private List<GoogleDocsMetadataEntry> _downCloudUpdateList;
        private List<GoogleDocsMetadataEntry> _downCloudDeleteList;
        private List<GoogleDocsMetadataEntry> _downCloudRenameList;
        private List<GoogleDocsMetadataEntry> _downCloudMoveList;
        /// <summary>
        /// The five up-cloud lists hold local changes to send to the server. enumerateLFDirectory
        /// fills the update list and doLFMetadataComparison fills the rest. insertToSP, updateToSP
        /// and renameToSP set their list to null when done, so clearAllChangeList must allocate
        /// them again before the next enumeration adds to them.
        /// </summary>
        private List<GoogleDocsMetadataEntry> _upCloudSaveList;
        private List<GoogleDocsMetadataEntry> _upCloudUpdateList;
        private List<GoogleDocsMetadataEntry> _upCloudDeleteList;
        private List<GoogleDocsMetadataEntry> _upCloudRenameList;
        private List<GoogleDocsMetadataEntry> _upCloudMoveList;
        /// <summary>
        /// Work list for _runDownCloudDownload, which sets it to null once its whole batch has
        /// finished.
        /// </summary>
        private List<PendingDownload> _pendingDownloadFileList;
        /// <summary>
        /// Import mappings from the account metadata, as pairs of source MIME type and target.
        /// InitializeService fetches them when this list or _liExportMimes is null, and it sets
        /// this list back to null on a failed connection so that the next connection fetches them
        /// again.
        /// </summary>
        private List<GoogleDocsFileMime> _liMimes;
        /// <summary>
        /// Export mappings, filled from the same metadata entry as _liMimes.
        /// </summary>
        private List<GoogleDocsFileMime> _liExportMimes;
        /// <summary>
        /// _freeWorkerSlots starts at 10, drops by one per started worker and rises by one per
        /// completion. _finishedWorkers counts completions, and _expectedWorkers is how many file
        /// jobs the current batch expects.
        /// </summary>
        private int _freeWorkerSlots;
        private int _finishedWorkers;
        /// <summary>
        /// insertToSP and _runDownCloudDownload first set this to the whole list count. They then
        /// decrement it once per folder before any worker starts, so it ends up counting only the
        /// file jobs that will signal completion.
        /// </summary>
        private int _expectedWorkers;
        /// <summary>
        /// Set by every worker completion. A dispatcher that found all ten slots taken waits on it
        /// before it starts the next worker.
        /// </summary>
        private AutoResetEvent _resetEventBg = new AutoResetEvent(false);
        /// <summary>
        /// Set by the completion that brings _finishedWorkers up to _expectedWorkers. The
        /// dispatcher blocks on it after it has started every file worker.
        /// </summary>
        private AutoResetEvent _resetEventFg = new AutoResetEvent(false);

        /// <summary>
        /// Derives the storage and metadata paths, opens the metadata store, wires the three
        /// chained workers and creates the upload-temp and server-files folders. The proxy string,
        /// token and password are only stored here; no server call happens until InitializeService
        /// runs.
        /// </summary>
        public GoogleSyncEngine(String localPath, StorageProvider provider, String password, String token, String proxySetting)
        {
            this.CurrentProvider = provider;

            _proxyString = proxySetting;
            this._accessToken = token;
            // storagePath is localPath/<gsdf>/<provider name>/<account name> with every backslash
            // turned into a forward slash. For example, localPath "C:\d", provider name "N" and
            // account "A" give "C:/d/<gsdf>/N/A".
            this.storagePath = Path.Combine(Path.Combine(localPath, Properties.Resources.gsdf), Path.Combine(CurrentProvider.Name, CurrentProvider.AccountName)).Replace('\\', '/');
            this.password = password;
            _updatedFeed = null;

            // The metadata file sits under localPath/<gsdm>. Its name joins the provider name,
            // gsuser, the account name and gsxml with no separators.
            this.metadataPath = Path.Combine(Path.Combine(localPath, Properties.Resources.gsdm), provider.Name + Properties.Resources.gsuser + provider.AccountName + Properties.Resources.gsxml);
            GoogleDocsMetadataStore = new GoogleDocsMetadataStore(this.metadataPath, this.CurrentProvider);

            // The local enumerator is the first stage. Its completed handler starts either the
            // provider enumerator or the execute worker.
            localFilesBgEnumerator = new BackgroundWorker();
            localFilesBgEnumerator.DoWork += new DoWorkEventHandler(localFilesBgEnumerator_DoWork);
            localFilesBgEnumerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(localFilesBgEnumerator_RunWorkerCompleted);

            providerBgEnumerator = new BackgroundWorker();
            providerBgEnumerator.DoWork += new DoWorkEventHandler(providerBgEnumerator_DoWork);
            providerBgEnumerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(providerBgEnumerator_RunWorkerCompleted);

            // The execute worker runs the apply stage. insertToSP and the file-worker completions
            // send per-item progress through it.
            executeChangesBgWorker = new BackgroundWorker();
            executeChangesBgWorker.DoWork += new DoWorkEventHandler(executeChangesBgWorker_DoWork);
            executeChangesBgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(executeChangesBgWorker_RunWorkerCompleted);
            executeChangesBgWorker.ProgressChanged += executeChangesBgWorker_ProgressChanged;
            // BackgroundWorker.ReportProgress throws InvalidOperationException unless this is
            // true, and both insertToSP and fileWorker_RunWorkerCompleted call it.
            executeChangesBgWorker.WorkerReportsProgress = true;

            // Both working folders are created when the engine is built. Later downloads into
            // upload-temp or server-files then find their parent folder already present.
            JoukuuUtility.CreateLocalFolder(Path.Combine(this.storagePath, Properties.Resources.gsuploadtemp), false);
            JoukuuUtility.CreateLocalFolder(Path.Combine(this.storagePath, Properties.Resources.gsserverfiles), false);
        }

        /// <summary>
        /// Forwards one item's UploadedSignal to SyncCompleted together with the current error and
        /// notification lists. A non-null signal marks one finished item, while the null sent from
        /// executeChangesBgWorker_RunWorkerCompleted marks the end of the run.
        /// </summary>
        void executeChangesBgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // A listener may have left before a late progress report arrives.
            if (SyncCompleted != null)
                SyncCompleted(this, ErrorList, NotificationList, e.UserState as UploadedSignal);
        }
        #region Bg Worker metadata and files enumerator

        /// <summary>
        /// First stage of a run. It loads the rows the store flags as changed, queues edited files
        /// found in GUID folders, then sorts the changed rows into the up-cloud lists. Both steps
        /// add to lists that clearAllChangeList must already have created.
        /// </summary>
        void localFilesBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            OnPropertyChanged(new PropertyChangedEventArgs("currentIndexed"));
            this._changedMetadataList = this.GoogleDocsMetadataStore.GetChangedMetadataEntry();
            enumerateLFDirectory();
            doLFMetadataComparison();
        }

        /// <summary>
        /// Chains the next stage. Normally the server is enumerated next. With SoloStart set, the
        /// provider stage is skipped and local changes are applied at once, so the down-cloud lists
        /// stay as clearAllChangeList left them. The IsBusy checks avoid calling RunWorkerAsync on
        /// a worker that is still running, which would throw.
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
        /// Second stage. It reads the complete online feed into _rebuiltList and compares it with
        /// the stored rows to fill the down-cloud lists. When SyncStopped is set it does nothing,
        /// but its completed handler still starts the execute stage, and that stage checks the flag
        /// again.
        /// </summary>
        void providerBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            if (SyncStopped)
                return;
            OnPropertyChanged(new PropertyChangedEventArgs("currentIndexed"));
            currentIndexed = 0;
            GetAllOnlineMetadata();
            CompareLocalAndOnlineMetadata();
        }

        void providerBgEnumerator_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!executeChangesBgWorker.IsBusy)
            {
                executeChangesBgWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Third stage. It settles files changed on both sides, then applies every queued change in
        /// a fixed order: delete, insert, update, rename, move, with the local side of each pair
        /// before the server side.
        /// </summary>
        void executeChangesBgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (SyncStopped)
                return;
            #region We cross check if a file is updated locally, and also updated at cloud.

            // Runs only when both update lists hold entries. For a resource present in both, the
            // larger Lmt wins. Local 700 against cloud 650 drops the cloud entry. A tie of 650
            // against 650 goes to the cloud and drops the local entry.
            if (this._upCloudUpdateList != null && this._downCloudUpdateList != null && this._upCloudUpdateList.Count > 0 && this._downCloudUpdateList.Count > 0)
            {
                for (int i = 0; i < this._upCloudUpdateList.Count; i++)
                {
                    GoogleDocsMetadataEntry upEntry = this._upCloudUpdateList[i];
                    for (int j = 0; j < this._downCloudUpdateList.Count; j++)
                    {
                        GoogleDocsMetadataEntry downEntry = this._downCloudUpdateList[j];

                        if (upEntry.ResourceId == downEntry.ResourceId)
                        {
                            if (upEntry.Lmt > downEntry.Lmt) //local wins
                            {
                                // The break that follows stops the inner loop right after this
                                // removal, so the index j is never used on the shortened list.
                                this._downCloudUpdateList.Remove(downEntry);
                            }
                            else //cloud wins
                            {
                                this._upCloudUpdateList.Remove(upEntry);
                                // Stepping i back makes the next outer pass read the entry that
                                // moved into slot i when the current one was removed.
                                i--;
                            }
                            break;
                        }
                    }
                }
            }
            #endregion

            // Deletes run before inserts, and inserts run before updates, renames and moves. Each
            // step is synchronous, and insertToSP blocks until all of its upload workers have
            // finished.
            deleteToLF();
            deleteToSP();
            insertToLF();
            insertToSP();
            updateToLF();
            updateToSP();
            renameToLF();
            renameToSP();
            moveToLF();
            moveToSP();
        }

        /// <summary>
        /// InitializeService also calls this handler directly with null arguments after a failed
        /// connection, so it must never read e. A null UploadedSignal tells listeners the whole run
        /// has finished.
        /// </summary>
        void executeChangesBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Resets both counters and raises the three property changes, so bound views show an
            // idle state before listeners hear that the run is over.
            currentIndexed = 0;
            currentUploaded = 0;
            OnPropertyChanged(new PropertyChangedEventArgs("currentIndexed"));
            OnPropertyChanged(new PropertyChangedEventArgs("currentUploaded"));
            OnPropertyChanged(new PropertyChangedEventArgs("isRefresh"));
            if (_updatedFeed != null)
                _updatedFeed.Entries.GetEnumerator().Dispose();
            if (_rebuiltList != null)
                _rebuiltList.GetEnumerator().Dispose();
            if (SyncCompleted != null)
                SyncCompleted(this, ErrorList, NotificationList, null);
        }

        #endregion

        #region file process

        /// <summary>
        /// Shared completion handler for both upload and download workers. It frees one slot,
        /// counts one finished job and wakes the dispatcher waiting in WaitOne. When the count
        /// reaches _expectedWorkers, it wakes the thread that is waiting for the whole batch. The
        /// workers are started from inside a DoWork handler, where there is no UI synchronization
        /// context. This handler therefore runs on the thread pool and can signal while the
        /// starting thread blocks.
        /// </summary>
        void fileWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Upload workers set Result on every path except the empty-file return. Download
            // workers never set it, so only uploads send a progress report.
            if (e.Result != null)
            {
                // Reports through executeChangesBgWorker, which is still inside its DoWork waiting
                // on _resetEventFg, so the report is raised from that worker while its run is
                // still active.
                executeChangesBgWorker.ReportProgress(0, e.Result);
            }
            // Completions can land on several pool threads at once. Using the value returned by
            // Interlocked.Increment gives each thread its own count to compare with
            // _expectedWorkers.
            int finished = Interlocked.Increment(ref _finishedWorkers);
            Interlocked.Increment(ref _freeWorkerSlots);
            // If no dispatcher is waiting, the event stays set. The dispatcher's later WaitOne
            // then returns at once, and its Reset after the wait clears any extra signal.
            _resetEventBg.Set();
            // For three expected files, the third completion gets 3 back from Increment and
            // releases the thread blocked on _resetEventFg.
            if (_expectedWorkers == finished)
            {
                _resetEventFg.Set();
            }
        }
        #region downcloud

        /// <summary>
        /// Adds one store row for each item that is new on the server. Only metadata is written; no
        /// content is downloaded here.
        /// </summary>
        protected override void insertToLF()
        {
            if (_downCloudSaveList == null || _downCloudSaveList.Count == 0)
            {
                return;
            }

            foreach (GoogleDocsMetadataEntry entry in _downCloudSaveList)
            {
                // Folders are recognised by the gsfolder marker inside their resource id, not by a
                // type field.
                bool isFolder = entry.ResourceId.Contains(Properties.Resources.gsfolder);
                GoogleDocsMetadataStore.InsertGoogleDocEntry(entry.ResourceId,
                    entry.ParentId, entry.Lmt, entry.FileName, isFolder, entry.Type, entry.Length, entry.IsShared, string.Empty, false, true, string.Empty);
            }
        }

        /// <summary>
        /// Applies server-side edits. If the row is linked to a synced GUID, the new content is
        /// downloaded into storagePath/&lt;guid&gt; and the GUID's client metadata is refreshed.
        /// The row's parent, time, name and sharing are then updated. A failed download logs
        /// failedToUpdateDesktop and skips the row update, so the stored time stays the old one.
        /// </summary>
        protected override void updateToLF()
        {
            if (_downCloudUpdateList == null || _downCloudUpdateList.Count == 0)
            {
                return;
            }

            foreach (GoogleDocsMetadataEntry entry in this._downCloudUpdateList)
            {
                string syncGuid = this.GoogleDocsMetadataStore.GetFileSyncGuid(entry.ResourceId);
                // Rows with no GUID or with a non-synced GUID are not downloaded; for them only
                // the metadata row is updated below.
                if (GuidManager.IsSyncGuid(syncGuid))
                {
                    if (!Directory.Exists(JoukuuUtility.Combine(this.storagePath, syncGuid)))
                    {
                        Directory.CreateDirectory(Path.Combine(this.storagePath, syncGuid));
                    }
                    string desfileName;

                    try
                    {
                        // LocalFileName throws IOException for a name with nothing usable in it.
                        // The catch below turns that into an error for this entry.
                        desfileName = Path.Combine(Path.Combine(this.storagePath, syncGuid), LocalFileName(entry.FileName));
                        // A title without an extension takes the entry's Type. For example,
                        // "Report" with Type "doc" becomes "Report.doc".
                        if (!Path.HasExtension(desfileName))
                        {
                            desfileName = desfileName + "." + entry.Type;
                        }

                        // File.Create replaces any file with the same name already in the GUID
                        // folder.
                        using (Stream serverStream = GetServerStream(entry.ResourceId))
                        {
                            using (Stream desStream = File.Create(desfileName))
                            {
                                JoukuuUtility.CopyStream(serverStream, desStream);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        ErrorList.Add(new SyncError(Properties.Resources.failedToUpdateDesktop, this.CurrentProvider, Operation.LocalUpdate, entry.FileName));
                        continue;
                    }

                    // Runs only after the new content is fully written, so the GUID's client
                    // metadata describes the downloaded file.
                    ClientFileMetadataManager.UpdateMetadata(syncGuid, desfileName);
                }

                this.GoogleDocsMetadataStore.UpdateGoogleDocEntry(entry.ResourceId, entry.ParentId, entry.Lmt, entry.FileName
                    , entry.IsShared, false);
            }
        }

        /// <summary>
        /// Removes the rows of items that are gone from the server. No local file or folder is
        /// touched here.
        /// </summary>
        protected override void deleteToLF()
        {
            if (_downCloudDeleteList == null || _downCloudDeleteList.Count == 0)
            {
                return;
            }

            foreach (GoogleDocsMetadataEntry entry in _downCloudDeleteList)
            {
                this.GoogleDocsMetadataStore.DeleteGoogleDocEntry(entry.ResourceId);
            }
        }

        /// <summary>
        /// Writes server-side names into the stored rows. Both flags are false here, while the
        /// user-driven ClientRenameFileAndFolder passes true for both.
        /// </summary>
        protected override void renameToLF()
        {
            if (_downCloudRenameList == null || _downCloudRenameList.Count == 0)
            {
                return;
            }

            foreach (GoogleDocsMetadataEntry entry in _downCloudRenameList)
            {
                this.GoogleDocsMetadataStore.RenameGoogleDocEntry(entry.ResourceId, entry.FileName, false, false);
            }
        }

        /// <summary>
        /// Writes server-side parents into the stored rows. Both flags are false here, while
        /// ClientMoveFileAndFolder passes true for both.
        /// </summary>
        protected override void moveToLF()
        {
            if (_downCloudMoveList == null || _downCloudMoveList.Count == 0)
            {
                return;
            }

            foreach (GoogleDocsMetadataEntry entry in _downCloudMoveList)
            {
                this.GoogleDocsMetadataStore.MoveGoogleDocEntry(entry.ResourceId, entry.ParentId, false, false);
            }
        }


        #endregion

        #region uploadcloud

        /// <summary>
        /// Creates new local items on the server in two passes over the list after sorting it by
        /// client-path length. The first pass creates folders one at a time on this thread. The
        /// second pass sends files through up to ten parallel upload workers. This method blocks
        /// until every file worker has finished and then sets the list to null.
        /// </summary>
        protected override void insertToSP()
        {
            // currentUploaded is reset on every run, even when there is nothing to upload.
            currentUploaded = 0;
            if (_upCloudSaveList == null || _upCloudSaveList.Count == 0)
            {
                return;
            }

            // Shorter paths sort first, so a folder always comes before anything inside it. For
            // example, "a/b" (3 characters) comes before "a/b/c.txt" (9). FixParent relies on this
            // to give children the server id of a folder created earlier in the same pass.
            _upCloudSaveList.Sort(delegate(GoogleDocsMetadataEntry one, GoogleDocsMetadataEntry two)
            {
                if (one.ClientPath.Length == two.ClientPath.Length)
                {
                    return 0;
                }
                else if (one.ClientPath.Length < two.ClientPath.Length)
                {
                    return -1;
                }
                return 1;
            });

            // Clears signals left over from an earlier batch, so that no wait below returns before
            // a worker of this batch has finished.
            _resetEventBg.Reset();
            _resetEventFg.Reset();
            _freeWorkerSlots = 10;
            _finishedWorkers = 0;
            // With 2 folders and 5 files the count starts at 7 and drops to 5 in the first pass,
            // one step per folder.
            _expectedWorkers = _upCloudSaveList.Count;
            foreach (GoogleDocsMetadataEntry eachEntry in _upCloudSaveList)
            {
                bool result = false;
                if (eachEntry.IsFolder)
                {
                    // The count is decremented even if creating the folder fails, because folders
                    // never get a worker that would signal completion.
                    _expectedWorkers--;
                    DocumentEntry entry = new DocumentEntry();
                    entry.IsFolder = true;
                    entry.Title.Text = eachEntry.FileName;
                    string parId = eachEntry.ParentId;
                    DocumentEntry folder = null;
                    try
                    {
                        // An empty ParentId means the root, so the folder is posted to the base
                        // documents feed. Otherwise it goes into the parent's contents feed, built
                        // from foldersUriTemplate.
                        if (parId != string.Empty)
                            folder = _request.Service.Insert(new Uri(String.Format(DocumentsListQuery.foldersUriTemplate, parId)), entry);
                        else
                            folder = _request.Service.Insert(new Uri(DocumentsListQuery.documentsBaseUri), entry);
                        result = true;

                    }
                    catch (Exception)
                    {
                        ErrorList.Add(new SyncError(Properties.Resources.failedToCreateFolder, this.CurrentProvider, Operation.Upload, eachEntry.ClientPath));
                    }

                    if (result == true)
                    {
                        currentUploaded++;
                        OnPropertyChanged(new PropertyChangedEventArgs("isRefresh"));
                        // The signal carries the temporary local id, the result and the new server
                        // id, so listeners can match the item they already show.
                        executeChangesBgWorker.ReportProgress(0, new UploadedSignal(eachEntry.ResourceId, result, folder.ResourceId));

                        // The row is rekeyed from its temporary GUID to the server id first.
                        // FixParent then points the waiting children at that id, and the remaining
                        // calls use the new key.
                        this.GoogleDocsMetadataStore.CommitResourceId(eachEntry.ResourceId, folder.ResourceId);
                        FixParent(eachEntry.ResourceId, folder.ResourceId);
                        this.GoogleDocsMetadataStore.ResetFlags(folder.ResourceId);
                        // The row now stands for the server's folder: its time, and no local path.
                        this.GoogleDocsMetadataStore.UpdateGoogleDocLmt(folder.ResourceId, folder.Updated.Ticks);
                        this.GoogleDocsMetadataStore.RemoveGuid(folder.ResourceId);
                    }
                }
            }

            foreach (GoogleDocsMetadataEntry eachEntry in _upCloudSaveList)
            {
                if (!eachEntry.IsFolder)
                {
                    // Only completions raise the slot count, so a reading of 0 means waiting for a
                    // completion signal. AutoResetEvent clears itself when it releases the wait,
                    // and the Reset drops any extra signal from completions that arrived in the
                    // meantime.
                    if (_freeWorkerSlots == 0)
                    {
                        _resetEventBg.WaitOne();
                        _resetEventBg.Reset();
                    }
                    BackgroundWorker uploadWorker = new BackgroundWorker();
                    uploadWorker.DoWork += new DoWorkEventHandler(uploadWorker_DoWork);
                    // Uploads and downloads share one completion handler, which keeps the slot,
                    // count and event bookkeeping in one place.
                    uploadWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(fileWorker_RunWorkerCompleted);
                    // The slot is taken before RunWorkerAsync, so the count has already dropped by
                    // the time the worker's completion gives it back.
                    Interlocked.Decrement(ref _freeWorkerSlots);
                    uploadWorker.RunWorkerAsync(eachEntry);
                }
            }

            // When the list held only folders, no worker will ever set _resetEventFg. Skipping the
            // wait keeps this thread from blocking forever.
            if (_expectedWorkers != 0)
            {
                _resetEventFg.WaitOne();
            }
            _upCloudSaveList = null;
        }

        /// <summary>
        /// Runs once per file on a pool thread. It refuses empty files, uploads through
        /// TryUploadFile and, on success, rekeys the row to the server id and stores the server's
        /// Updated time. Result holds the old id on success, or a failed signal with a null id.
        /// </summary>
        void uploadWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            GoogleDocsMetadataEntry entry = e.Argument as GoogleDocsMetadataEntry;

            // Folders are created in the first pass of insertToSP, so a folder that reaches this
            // worker is skipped.
            if (entry.IsFolder)
                return;

            bool result = false;
            string newResourceId = null;

            try
            {
                // A zero-length file logs noEmptyFileToGoogleDocs and returns before Result is
                // set, so no progress report is sent for it.
                if (new FileInfo(entry.ClientPath).Length == 0)
                {
                    ErrorList.Add(new SyncError(Properties.Resources.noEmptyFileToGoogleDocs, this.CurrentProvider, Operation.Upload, entry.ClientPath));
                    return;
                }
                newResourceId = TryUploadFile(entry.ClientPath, entry.ParentId);

                // A null id means TryUploadFile did not send the file because _allowSendBack was
                // false, or the upload returned no location.
                if (newResourceId != null)
                    result = true;
            }
            catch (Exception)
            {
                ErrorList.Add(new SyncError(Properties.Resources.failedToUpload, this.CurrentProvider, Operation.Upload, entry.ClientPath));
            }

            if (result == true)
            {
                // Several uploads can finish at the same moment, so the shared counter is raised
                // atomically.
                Interlocked.Increment(ref currentUploaded);
                OnPropertyChanged(new PropertyChangedEventArgs("isRefresh"));
                e.Result = new UploadedSignal(entry.ResourceId, result);
                this.GoogleDocsMetadataStore.CommitResourceId(entry.ResourceId, newResourceId);
                this.GoogleDocsMetadataStore.ResetFlags(newResourceId);
                // The row now stands for the server's file: its time, and no local path.
                this.GoogleDocsMetadataStore.UpdateGoogleDocLmt(newResourceId, _request.Retrieve<Document>(new Uri(DocumentsListQuery.documentsBaseUri + "/" + newResourceId)).Updated.Ticks);
                this.GoogleDocsMetadataStore.RemoveGuid(newResourceId);
            }
            else
            {
                e.Result = new UploadedSignal(null, false);
            }


        }

        /// <summary>
        /// Sends locally edited files as new content of existing server items. Each file is copied
        /// to a hidden ".temp" sibling, and the upload streams that copy, not the original. A PUT
        /// to the resumable edit URI, with the entry's ETag in If-Match, opens a session at the
        /// returned Location, and ResumableUploader then sends the bytes there. Afterwards the row
        /// takes the server's time, parent, title and sharing state.
        /// </summary>
        protected override void updateToSP()
        {
            if (_upCloudUpdateList == null || _upCloudUpdateList.Count == 0)
            {
                return;
            }

            DocumentEntry docEntry = null;

            for (int i = 0; i < _upCloudUpdateList.Count; i++)
            {
                GoogleDocsMetadataEntry entry = _upCloudUpdateList[i];
                try
                {
                    // A file removed since it was detected is skipped without an error.
                    if (!File.Exists(entry.ClientPath))
                    {
                        continue;
                    }

                    // The copy drops the extension: "C:/s/g1/Report.docx" gives
                    // "C:/s/g1/Report.temp".
                    string tempFile = JoukuuUtility.Combine(Path.GetDirectoryName(entry.ClientPath), Path.GetFileNameWithoutExtension(entry.ClientPath) + ".temp");

                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }

                    File.Copy(entry.ClientPath, tempFile, true);
                    // GetFileInGuid and ClearTempFolder both skip hidden files, so the copy is
                    // never taken for the document itself.
                    File.SetAttributes(tempFile, FileAttributes.Hidden);

                    string entryUri = DocumentsListQuery.documentsBaseUri + "/" + entry.ResourceId;

                    // The current entry is fetched for its ETag. Under the HTTP If-Match rule, the
                    // server refuses the edit when the item changed after that ETag was issued,
                    // and the catch below logs that case like any other failure.
                    docEntry = _request.Service.Get(entryUri) as DocumentEntry;
                    using (Stream stream = File.OpenRead(tempFile))
                    {
                        ResumableUploader ru = new ResumableUploader();
                        Authenticator clAuth = new ClientLoginAuthenticator(Properties.Resources.gsservice, ServiceNames.Documents, _request.Service.Credentials);
                        AtomLinkCollection links = new AtomLinkCollection();
                        AtomLink linkObj = new AtomLink(Properties.Resources.gstext, ResumableUploader.EditMediaRelation);
                        // The edit-media link is built from the URL-encoded resource id, and
                        // GetResumableEditUri picks the link with that relation.
                        linkObj.HRef = new AtomUri(Properties.Resources.gshttp + HttpUtility.UrlEncode(entry.ResourceId));
                        links.Add(linkObj);

                        Uri ruUri = ResumableUploader.GetResumableEditUri(links);

                        HttpWebRequest editRequest = (HttpWebRequest)WebRequest.Create(ruUri);

                        editRequest.Method = Properties.Resources.gsput;
                        editRequest.Headers.Add(Properties.Resources.gsgdatavPrompt, Properties.Resources.gsgdatavnum);
                        editRequest.Headers.Add(Properties.Resources.gsauthorization, Properties.Resources.gsgoogleLogin + _request.Service.QueryClientLoginToken());

                        editRequest.Headers.Add(Properties.Resources.gsifmatch, docEntry.Etag);
                        editRequest.ContentType = JoukuuUtility.GetMimeType(entry.ClientPath);
                        editRequest.Headers.Add(Properties.Resources.gscontenttype, JoukuuUtility.GetMimeType(entry.ClientPath));
                        // The real byte count goes in its own header, while the session-opening
                        // request itself has an empty body, set on the next line.
                        editRequest.Headers.Add(Properties.Resources.gscontentlength, stream.Length.ToString());
                        editRequest.ContentLength = 0;

                        HttpWebResponse editResponse = editRequest.GetResponse() as HttpWebResponse;
                        // The Location header of the response names the upload session that
                        // ResumableUploader writes to.
                        Uri retrievedUri = new Uri(editResponse.Headers.Get(Properties.Resources.gslocation));
                        editResponse.Close();

                        if (retrievedUri != null)
                        {
                            HttpWebResponse response = ru.UploadStream(Properties.Resources.gsput, retrievedUri, clAuth, stream, editRequest.ContentType, null) as HttpWebResponse;
                            response.Close();

                            // The entry is read back through documentsAclUri, the same base that
                            // GetAllOnlineMetadata uses, so it carries the ACL feed link that
                            // RetrieveShareStatus walks.
                            DocumentEntry updatedEntry = _request.Retrieve<Google.Documents.Document>(new Uri(DocumentsListQuery.documentsAclUri + "/" + entry.ResourceId)).DocumentEntry;

                            bool isSharedValue;
                            this.RetrieveShareStatus(updatedEntry, out isSharedValue);

                            this.GoogleDocsMetadataStore.UpdateGoogleDocEntry(entry.ResourceId,
                             this.DetectGoogleDocsParent(updatedEntry), updatedEntry.Updated.Ticks, updatedEntry.Title.Text, isSharedValue, false);

                            // Refreshes the client metadata kept for the file's GUID, using the
                            // file that was just sent.
                            ClientFileMetadataManager.UpdateMetadata(this.GoogleDocsMetadataStore.GetFileSyncGuid(entry.ResourceId), entry.ClientPath);
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure, including a rejected ETag, logs failedToUpdate for this entry,
                    // and the loop goes on with the next one.
                    ErrorList.Add(new SyncError(Properties.Resources.failedToUpdate, this.CurrentProvider, Operation.RemoteUpdate, entry.FileName));
                }
            }
            _upCloudUpdateList = null;
        }

        /// <summary>
        /// Deletes items marked as deleted locally. Items never uploaded, with OnServer false, only
        /// lose their rows. Other items are deleted on the server first, and their rows, together
        /// with all child rows, are removed only if that succeeds. After a failure the rows stay.
        /// </summary>
        protected override void deleteToSP()
        {
            if (_upCloudDeleteList == null || _upCloudDeleteList.Count == 0)
            {
                return;
            }

            foreach (GoogleDocsMetadataEntry entry in _upCloudDeleteList)
            {
                bool result = false;
                if (!entry.OnServer)
                    result = true;
                else
                {
                    // ServerDeleteFileAndFolder logs its own error and returns false when the
                    // delete fails.
                    result = ServerDeleteFileAndFolder(entry.ResourceId, entry.FileName);
                }

                if (result)
                {
                    // The rows below a deleted folder go with it.
                    List<object> children = new List<object>();
                    this.GoogleDocsMetadataStore.GetChildrenOf(ref children, entry.ResourceId);
                    // A child is either a folder or a file row, and the cast chosen here picks the
                    // ResourceId of whichever it is.
                    foreach (object child in children)
                        this.GoogleDocsMetadataStore.DeleteGoogleDocEntry(child is GoogleDocsSyncFolder ? ((GoogleDocsSyncFolder)child).ResourceId : ((GoogleDocsSyncFile)child).ResourceId);
                    this.GoogleDocsMetadataStore.DeleteGoogleDocEntry(entry.ResourceId);
                }
            }
        }

        /// <summary>
        /// Pushes local name changes to the server. When the server refuses with the read-only
        /// message, the row takes back the server's title and its flags are cleared, so the local
        /// name no longer differs. Every exception, read-only or not, also logs failedToRename.
        /// </summary>
        protected override void renameToSP()
        {
            if (_upCloudRenameList == null || _upCloudRenameList.Count == 0)
            {
                return;
            }

            foreach (GoogleDocsMetadataEntry entry in _upCloudRenameList)
            {
                bool result = false;
                try
                {
                    result = UpdateFileRename(entry.ResourceId, entry.FileName);
                }
                catch (Exception ex)
                {
                    if (ex.Message == Properties.Resources.cannotUpdateReadOnly)
                    {
                        var serverEntry = _request.Retrieve<Google.Documents.Document>(new Uri(DocumentsListQuery.documentsBaseUri + "/" + entry.ResourceId));
                        this.GoogleDocsMetadataStore.RenameGoogleDocEntry(entry.ResourceId, serverEntry.Title, false, false);
                        this.GoogleDocsMetadataStore.ResetFlags(entry.ResourceId);
                    }
                    ErrorList.Add(new SyncError(Properties.Resources.failedToRename, this.CurrentProvider, Operation.RemoteRename, entry.FileName));
                    continue;
                }
                // A false result means the entry could not be fetched as a DocumentEntry, and the
                // row keeps its flags.
                if (result)
                {
                    this.GoogleDocsMetadataStore.ResetFlags(entry.ResourceId);
                }
            }

            _upCloudRenameList = null;
        }

        /// <summary>
        /// Moves server items to their new parent through UpdateFileMove. Flags are cleared only
        /// when it returns true.
        /// </summary>
        protected override void moveToSP()
        {
            if (_upCloudMoveList == null || _upCloudMoveList.Count == 0)
            {
                return;
            }

            foreach (GoogleDocsMetadataEntry entry in _upCloudMoveList)
            {
                bool result = false;
                try
                {
                    result = UpdateFileMove(entry.ResourceId, entry.ParentId);
                }
                catch (Exception ex)
                {
                    // The exception's own message becomes the error text here, unlike the fixed
                    // resource messages used elsewhere.
                    ErrorList.Add(new SyncError(ex.Message, this.CurrentProvider, Operation.RemoteMove, entry.FileName));
                    continue;
                }
                if (result)
                {
                    this.GoogleDocsMetadataStore.ResetFlags(entry.ResourceId);
                }
            }
        }

        #endregion

        #region Shared Functions

        /// <summary>
        /// Downloads pending files with the same ten-slot scheme as insertToSP. Folders are created
        /// locally first, with illegal characters removed from their last segment. Files then go to
        /// download workers, and this method blocks until every file has completed before it sets
        /// the list to null.
        /// </summary>
        void _runDownCloudDownload()
        {
            if (_pendingDownloadFileList == null || _pendingDownloadFileList.Count == 0)
            {
                return;
            }

            _resetEventBg.Reset();
            _resetEventFg.Reset();
            _freeWorkerSlots = 10;
            _finishedWorkers = 0;
            _expectedWorkers = _pendingDownloadFileList.Count;
            // The SortedList orders items by local path, so a parent folder comes before its
            // contents. SortedList.Add throws ArgumentException if two downloads share the same
            // DownloadedPath.
            SortedList<String, PendingDownload> sortedList = new SortedList<String, PendingDownload>();
            foreach (PendingDownload download in _pendingDownloadFileList)
            {
                sortedList.Add(download.DownloadedPath, download);
            }
            foreach (KeyValuePair<String, PendingDownload> itemPair in sortedList)
            {
                PendingDownload download = itemPair.Value;
                if (download.IsFolder)
                {
                    _expectedWorkers--;
                    // Only the last segment is cleaned. For example, "C:/s/x/A:B" keeps "C:/s/x"
                    // and passes "A:B" through RemoveIllegalChar.
                    String absFolderPath = JoukuuUtility.Combine(Path.GetDirectoryName(download.DownloadedPath), JoukuuUtility.RemoveIllegalChar(Path.GetFileName(download.DownloadedPath)));
                    JoukuuUtility.CreateLocalFolder(absFolderPath, false);
                }
            }

            foreach (KeyValuePair<String, PendingDownload> itemPair in sortedList)
            {
                PendingDownload download = itemPair.Value;
                if (!download.IsFolder)
                {
                    if (_freeWorkerSlots == 0)
                    {
                        _resetEventBg.WaitOne();
                        _resetEventBg.Reset();
                    }

                    BackgroundWorker worker = new BackgroundWorker();
                    worker.DoWork += new DoWorkEventHandler(downloadWorker_DoWork);
                    worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(fileWorker_RunWorkerCompleted);
                    worker.RunWorkerAsync(download);
                    // Here the slot is taken after the worker has been started.
                    _freeWorkerSlots--;
                }
            }

            // When only folders were pending, no worker will signal, so the wait is skipped.
            if (_expectedWorkers != 0)
                _resetEventFg.WaitOne();
            _pendingDownloadFileList = null;
        }

        #endregion

        #region downloadworker

        /// <summary>
        /// Runs once per file on a pool thread. It reads the entry only to pick an extension when
        /// the target path has none, then streams the content through DownloadFile. Any failure
        /// logs failedToMove with the path made relative to storagePath: "C:/s/A/x.doc" with
        /// storagePath "C:/s/A" gives "/x.doc".
        /// </summary>
        void downloadWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            PendingDownload download = e.Argument as PendingDownload;

            try
            {
                // The worker connects on demand, like the other server calls here.
                if (this._request == null)
                {
                    InitializeService();
                }
                Document entry = _request.Retrieve<Document>(new Uri(DocumentsListQuery.documentsBaseUri + "/" + download.SourceKey));
                string desFilePath = download.DownloadedPath;
                if (!Path.HasExtension(desFilePath))
                {
                    desFilePath = desFilePath + "." + CategoryType(entry);
                }

                DownloadFile(download.SourceKey, desFilePath);

            }
            catch (Exception)
            {
                ErrorList.Add(new SyncError(Properties.Resources.failedToMove, CurrentProvider, Operation.Download, download.DownloadedPath.Substring(this.storagePath.Length).Replace('\\', '/')));
            }
        }

        #endregion

        /// <summary>
        /// Gives all ten change lists fresh empty instances. The enumeration steps add to them
        /// without null checks, so this must run before the local and provider stages of a run.
        /// </summary>
        protected override void clearAllChangeList()
        {
            _upCloudSaveList = new List<GoogleDocsMetadataEntry>();
            _upCloudUpdateList = new List<GoogleDocsMetadataEntry>();
            _upCloudDeleteList = new List<GoogleDocsMetadataEntry>();
            _upCloudRenameList = new List<GoogleDocsMetadataEntry>();
            _upCloudMoveList = new List<GoogleDocsMetadataEntry>();

            _downCloudSaveList = new List<GoogleDocsMetadataEntry>();
            _downCloudUpdateList = new List<GoogleDocsMetadataEntry>();
            _downCloudDeleteList = new List<GoogleDocsMetadataEntry>();
            _downCloudRenameList = new List<GoogleDocsMetadataEntry>();
            _downCloudMoveList = new List<GoogleDocsMetadataEntry>();
        }

        /// <summary>
        /// query files and folders for giving syncfolder
        /// the rule is:if ignoreFolder is true, we ignore the value of folder, otherwise
        /// if the giving folder is null,return the top folder under provider node, otherwise
        /// return the subfolders and subfiles for the giving folder
        /// </summary>
        /// <param name="folder">the giving folder</param>
        /// <param name="provider">the giving provider</param>
        /// <param name="ignoreFolder">ignore the giving folder,and return all files and folders under the giving provider</param>
        public override void QueryFilesAndFolders(SyncFolder folder, StorageProvider provider, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder)
        {
            if (ignoreFolder)
            {
                folder = null;
            }
            if (folder != null)
            {
                // A folder that belongs to another account or provider yields empty lists instead
                // of a store query.
                if (folder.Provider.AccountName != CurrentProvider.AccountName || folder.Provider.Name != CurrentProvider.Name)
                {
                    files = new List<SyncFile>();
                    folders = new List<SyncFolder>();
                    return;
                }
            }
            // The provider is compared by reference, and a null provider stands for the current
            // one.
            if (provider == CurrentProvider || provider == null)
            {
                this.GoogleDocsMetadataStore.QueryFilesAndFolders(folder, category, out files, out folders, ignoreFolder);
            }
            else
            {
                files = new List<SyncFile>();
                folders = new List<SyncFolder>();
            }
        }


        /// <summary>
        /// The total comes from the sizes stored in the metadata rows, not from the server.
        /// </summary>
        protected override long GetStorageSize()
        {
            return this.GoogleDocsMetadataStore.GetTotalStorageSize();
        }

        /// <summary>
        /// search with specified keyword both for files and folders
        /// </summary>
        /// <param name="keyword">the specified search keyword</param>
        /// <param name="syncFiles">the output search result for files</param>
        /// <param name="syncFolders">the output search result for folders</param>
        public override void SearchFileAndFolder(string keyword, SyncFolder folder, out List<SyncFile> syncFiles, out List<SyncFolder> syncFolders)
        {
            if (folder != null)
            {
                // A folder from another account or provider yields empty results.
                if (folder.Provider.AccountName != CurrentProvider.AccountName || folder.Provider.Name != CurrentProvider.Name)
                {
                    syncFiles = new List<SyncFile>();
                    syncFolders = new List<SyncFolder>();
                    return;
                }
            }
            // A null folder is passed through to the store as a null GoogleDocsSyncFolder.
            this.GoogleDocsMetadataStore.SearchFileAndFolderEntry(keyword, (GoogleDocsSyncFolder)folder, out syncFiles, out syncFolders);
        }

        /// <summary>
        /// Chooses where the local copy lives. With no GUID, a new non-synced GUID folder goes
        /// under the server-doc folder. A synced GUID uses storagePath/&lt;guid&gt;, or gets a
        /// fresh synced GUID if that folder is gone. A non-synced GUID with an existing folder
        /// reuses its file. A GUID folder with no visible file left gets a fresh GUID of its kind.
        /// Anything else gets a new folder under the upload-temp folder.
        /// </summary>
        public override String OpenFile(SyncFile syncFile, bool openWith)
        {
            String path = null;
            string syncGuid = this.GetFileSyncGuid(syncFile);
            bool isSynced = false;
            bool needToDownload = false;

            if (String.IsNullOrEmpty(syncGuid))
            {
                path = Path.Combine(this.storagePath, Properties.Resources.gsserverdoc);
                needToDownload = true;
            }
            else if (GuidManager.IsSyncGuid(syncGuid))
            {
                if (Directory.Exists(Path.Combine(this.storagePath, syncGuid)))
                {
                    path = Path.Combine(this.storagePath, syncGuid);
                    // A GUID folder with no visible file leaves path as storagePath, which is a
                    // directory. File.Exists below then reports false and a download into a new
                    // synced GUID folder follows.
                    path = GetFileInGuid(path) ?? this.storagePath;
                }
                else
                {
                    path = this.storagePath;
                    needToDownload = true;
                }
                isSynced = true;
            }
            else if (Directory.Exists(Path.Combine(Path.Combine(this.storagePath, Properties.Resources.gsserverdoc), syncGuid)))
            {
                path = Path.Combine(Path.Combine(this.storagePath, Properties.Resources.gsserverdoc), syncGuid);
                path = GetFileInGuid(path) ?? Path.Combine(this.storagePath, Properties.Resources.gsserverdoc);
            }
            else
            {
                path = Path.Combine(this.storagePath, Properties.Resources.gsuploadtemp);
                needToDownload = true;
            }

            // path may still be a folder at this point, for example the server-doc folder, so
            // File.Exists is false and a download is forced.
            if (!File.Exists(path))
            {
                needToDownload = true;
            }

            // The new GUID keeps the kind of the old one. A synced file goes to storagePath/<new
            // guid>, while a server-doc or upload-temp copy goes to <that folder>/<new non-synced
            // guid>.
            if (needToDownload)
            {
                if (isSynced)
                {
                    syncGuid = GuidManager.GenSyncedGuid();
                    path = Path.Combine(path, syncGuid);
                }
                else
                {
                    syncGuid = GuidManager.GenNonSyncedGuid();
                    path = Path.Combine(path, syncGuid);
                }

                JoukuuUtility.CreateLocalFolder(path, false);

                path = Path.Combine(path, LocalFileName(syncFile.FileName));

                if (!Path.HasExtension(path))
                {
                    path = path + "." + syncFile.Type;
                }

                using (Stream serverStream = GetServerStream((syncFile as GoogleDocsSyncFile).ResourceId))
                {
                    using (Stream localStream = File.Create(path))
                    {
                        // The server stream is copied in 8 KB blocks until Read returns 0.
                        byte[] buffer = new byte[8192];
                        int amountRead;
                        while ((amountRead = serverStream.Read(buffer, 0, buffer.Length)) > 0)
                            localStream.Write(buffer, 0, amountRead);
                    }
                }

                //We have to maintain a metadata file.
                this.GoogleDocsMetadataStore.SetGuid(syncGuid, (syncFile as GoogleDocsSyncFile).ResourceId);
                // SetMetadata records the GUID next to the new file, the same step SynchronizeFile
                // performs.
                ClientFileMetadataManager.SetMetadata(path, syncGuid);
            }

            if (File.Exists(path))
            {
                if (openWith)
                {
                    // Calls the Windows shell's "Open with" dialog through rundll32, with the path
                    // added to the command line.
                    ProcessStartInfo startInfo = new ProcessStartInfo("rundll32.exe");
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = true;
                    startInfo.WindowStyle = ProcessWindowStyle.Normal;
                    startInfo.Arguments = "shell32.dll,OpenAs_RunDLL " + path;
                    Process.Start(startInfo);
                }
                else
                {
                    // UseShellExecute opens the file with the application registered for its type.
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
            }

            return path;
        }

        /// <summary>
        /// Only marks the row as deleted. doLFMetadataComparison later queues it for deleteToSP.
        /// Anything that is not a GoogleDocsSyncFolder is treated as a GoogleDocsSyncFile.
        /// </summary>
        public override void ClientDeleteFileAndFolder(Object obj)
        {
            if (obj is GoogleDocsSyncFolder)
            {
                GoogleDocsSyncFolder folder = obj as GoogleDocsSyncFolder;
                this.GoogleDocsMetadataStore.MarkDeleteGoogleDocEntry(folder.ResourceId);
            }
            else
            {
                GoogleDocsSyncFile file = obj as GoogleDocsSyncFile;
                this.GoogleDocsMetadataStore.MarkDeleteGoogleDocEntry(file.ResourceId);
            }
        }

        /// <summary>
        /// For a folder that exists on disk, it registers a row keyed by a new random GUID, which
        /// serves as a temporary resource id until insertToSP rekeys it. The row hangs under the
        /// given folder, or under the root (empty id) when syncFolder is null, and listSubFolder
        /// then registers everything beneath it. For a path not on disk, it registers a row with
        /// the given folder's own resource id and parent.
        /// </summary>
        public override void ClientInsertFolder(string folderPath, SyncFolder syncFolder)
        {
            GoogleDocsSyncFolder googlefolder = syncFolder as GoogleDocsSyncFolder;

            if (Directory.Exists(folderPath)) //try to notify upload notify
            {
                // Hidden folders are ignored together with everything inside them.
                if (JoukuuUtility.IsHidden(folderPath))
                {
                    return;
                }
                string guid = Guid.NewGuid().ToString();
                string parentId = syncFolder == null ? string.Empty : googlefolder.ResourceId;
                this.GoogleDocsMetadataStore.InsertGoogleDocEntry(guid, parentId, 0, Path.GetFileName(folderPath), true, string.Empty, 0, false, string.Empty, true, false, folderPath);
                listSubFolder(folderPath, guid);
            }
            else //try to notify download notify
            {
                string parentid = googlefolder.ParentId;
                this.GoogleDocsMetadataStore.InsertGoogleDocEntry(googlefolder.ResourceId, parentid, 0, Path.GetFileName(folderPath), true, string.Empty, 0, false, string.Empty, true, false, folderPath);
            }
        }

        /// <summary>
        /// Marks the row as renamed with both flags true. doLFMetadataComparison then queues it for
        /// renameToSP.
        /// </summary>
        public override void ClientRenameFileAndFolder(string resourceId, string newName)
        {
            this.GoogleDocsMetadataStore.RenameGoogleDocEntry(resourceId, newName, true, true);
        }

        /// <summary>
        /// Registers a local file as a new row keyed by a random GUID, with its write time and
        /// size, using the same arguments as the file rows in listSubFolder. A file that is missing
        /// or hidden is ignored.
        /// </summary>
        public override void ClientInsertFile(string sourceAbsoluteName, string parentId)
        {
            if (!File.Exists(sourceAbsoluteName))
            {
                return;
            }

            if (JoukuuUtility.IsHidden(sourceAbsoluteName))
            {
                return;
            }

            FileInfo fileInfo = new FileInfo(sourceAbsoluteName);
            string guid = Guid.NewGuid().ToString();
            this.GoogleDocsMetadataStore.InsertGoogleDocEntry(guid, parentId, fileInfo.LastWriteTime.Ticks, fileInfo.Name, false, string.Empty, fileInfo.Length, false, string.Empty, true, false, sourceAbsoluteName);

        }

        public override SyncFolder GetSyncFolder(string resourceId)
        {
            return this.GoogleDocsMetadataStore.GetSyncFolder(resourceId);
        }

        /// <summary>
        /// Each subfolder of the server-doc folder is named by a GUID and holds a hidden
        /// "&lt;guid&gt;.metadata" file. The folder is deleted when that metadata file is
        /// missing, or when the visible file is not newer than the recorded timestamp. For example,
        /// write ticks 500 against recorded 500 means it is deleted, while 600 means it is kept.
        /// </summary>
        public override void ClearTempFolder()
        {
            string tempFolder = JoukuuUtility.Combine(this.storagePath, Properties.Resources.gsserverdoc);
            string[] tempFolderList = Directory.GetDirectories(tempFolder);
            foreach (string eachFolderPath in tempFolderList)
            {
                bool needDeleteFolder = false;
                long currentLMT = 0;
                long currentTimeStamp = 0;
                long fileLength = 0;
                string tempGuid = Path.GetFileName(eachFolderPath);
                string[] tempFiles = Directory.GetFiles(eachFolderPath);
                // A missing "<guid>.metadata" file marks the folder for deletion straight away.
                if (!File.Exists(Path.Combine(eachFolderPath, tempGuid) + ".metadata"))
                {
                    needDeleteFolder = true;
                }
                // If several visible files exist, the last one enumerated supplies currentLMT and
                // the length.
                foreach (string eachfile in tempFiles)
                {
                    if (!JoukuuUtility.IsHidden(eachfile))
                    {
                        FileInfo fileInfo = new FileInfo(eachfile);
                        currentLMT = fileInfo.LastWriteTime.Ticks;
                        fileLength = fileInfo.Length;
                    }
                    if (JoukuuUtility.IsHidden(eachfile) && Path.GetFileName(eachfile) == Path.GetFileName(eachFolderPath) + ".metadata")
                    {
                        // The metadata read overwrites fileLength and gives the recorded timestamp
                        // used in the comparison below.
                        ClientFileMetadataManager.GetMetadata(eachfile, out fileLength, out currentTimeStamp);
                    }
                }
                // A folder with no visible file keeps currentLMT at 0, so any recorded timestamp
                // of 0 or more deletes it.
                if (currentLMT <= currentTimeStamp)
                {
                    needDeleteFolder = true;
                }
                if (needDeleteFolder)
                {
                    try
                    {
                        // Any failure, such as a locked file or a GUID with no matching row, is
                        // ignored, and the loop moves on to the next folder.
                        JoukuuUtility.DeleteDirectory(eachFolderPath);
                        GoogleDocsMetadataEntry row = this.GoogleDocsMetadataStore.TryGetRowWithGuid(Path.GetFileName(tempGuid));
                        this.GoogleDocsMetadataStore.RemoveGuid(row.ResourceId);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

        }

        /// <summary>
        /// Deletes the item on the server and reports whether that worked. A failure is logged as
        /// unableToDelete and returns false. The "*" ETag makes the delete unconditional, so it
        /// does not depend on the item's current version.
        /// </summary>
        public bool ServerDeleteFileAndFolder(string resourceId, string name)
        {
            try
            {
                if (_request == null)
                {
                    InitializeService();
                }
                _request.Service.Delete(new Uri(DocumentsListQuery.documentsBaseUri + "/" + resourceId), "*");
                return true;
            }
            catch (Exception)
            {
                ErrorList.Add(new SyncError(Properties.Resources.unableToDelete, CurrentProvider, Operation.RemoteDelete, name));
            }
            return false;
        }

        #region server files
        /// <summary>
        /// Throws FileNotFoundException with sourceFileChanged when the file is gone by upload
        /// time. uploadWorker_DoWork catches it and logs failedToUpload.
        /// </summary>
        private string UploadFile(string fileUri, string parentId)
        {
            if (!File.Exists(fileUri))
            {
                throw new FileNotFoundException(Properties.Resources.sourceFileChanged, fileUri);
            }
            using (Stream fileStream = File.OpenRead(fileUri))
            {
                return UploadFile(fileStream, fileUri, parentId);
            }
        }

        /// <summary>
        /// Creates a new server item in two requests. First, a POST whose body is only an Atom
        /// entry with the file name opens a resumable session named by the Location header. Then
        /// ResumableUploader sends the bytes there. The new resource id is taken from the final
        /// response URI. The stream is disposed in the finally block, whatever the outcome.
        /// </summary>
        private string UploadFile(Stream dataStream, string contentPath, string parentId)
        {
            try
            {
                if (_request == null)
                {
                    InitializeService();
                }

                ResumableUploader ru = new ResumableUploader(4);
                Authenticator clAuth = new ClientLoginAuthenticator(Properties.Resources.gsservice, ServiceNames.Documents, _request.Service.Credentials);

                AtomLinkCollection links = new AtomLinkCollection();
                AtomLink linkObj = new AtomLink(Properties.Resources.gstext, ResumableUploader.CreateMediaRelation);
                linkObj.HRef = new AtomUri(Properties.Resources.gsroot);
                links.Add(linkObj);

                Uri ruUri = ResumableUploader.GetResumableCreateUri(links);

                HttpWebRequest createRequest;
                // An empty parentId sends the item to the root feed; otherwise it goes into the
                // parent folder's contents.
                if (parentId == string.Empty)
                    createRequest = (HttpWebRequest)WebRequest.Create(new Uri(ruUri.AbsoluteUri + Properties.Resources.gsfeeds));
                else
                {
                    createRequest = (HttpWebRequest)WebRequest.Create(new Uri(ruUri.AbsoluteUri + "/" + parentId + Properties.Resources.gscontents));
                }

                DocumentEntry slugEntry = new DocumentEntry();
                slugEntry.Title.Text = Path.GetFileName(contentPath);

                createRequest.Method = Properties.Resources.gspost;
                createRequest.Headers.Add(Properties.Resources.gsgdatavPrompt, Properties.Resources.gsgdatavnum);
                createRequest.Headers.Add(Properties.Resources.gsauthorization, Properties.Resources.gsgoogleLogin + _request.Service.QueryClientLoginToken());

                // The POST body is the Atom entry, so its content type is gstext. The file's own
                // MIME type and byte count travel in separate headers.
                createRequest.ContentType = Properties.Resources.gstext;
                createRequest.Headers.Add(Properties.Resources.gscontenttype, JoukuuUtility.GetMimeType(contentPath));
                createRequest.Headers.Add(Properties.Resources.gscontentlength, dataStream.Length.ToString());

                Stream reqStream = createRequest.GetRequestStream();

                // The entry is serialized into memory and copied into the request stream, which is
                // closed before the response is read.
                MemoryStream ms = new MemoryStream();
                slugEntry.SaveToXml(ms);
                ms.Position = 0;

                JoukuuUtility.CopyStream(ms, reqStream);
                reqStream.Close();
                ms.Close();

                HttpWebResponse response = createRequest.GetResponse() as HttpWebResponse;
                Uri retrievedUri = new Uri(response.Headers.Get(Properties.Resources.gslocation));
                response.Close();

                if (retrievedUri != null)
                {
                    HttpWebResponse uploadResponse = ru.UploadStream(Properties.Resources.gsput, retrievedUri, clAuth, dataStream, createRequest.ContentType, null) as HttpWebResponse;

                    try
                    {
                        // The id is the tail of the response path after one of two markers, did or
                        // fid, and is then URL-decoded.
                        string slugLocation = uploadResponse.ResponseUri.AbsolutePath;
                        string resourceId = null;
                        if (slugLocation.Contains(Properties.Resources.did))
                            resourceId = slugLocation.Substring(slugLocation.IndexOf(Properties.Resources.did) + 9);
                        else
                            resourceId = slugLocation.Substring(slugLocation.IndexOf(Properties.Resources.fid) + 5);
                        resourceId = HttpUtility.UrlDecode(resourceId);
                        return resourceId;
                    }
                    finally
                    {
                        uploadResponse.Close();
                    }
                }

                return null;
            }
            finally
            {
                dataStream.Dispose();
            }
        }

        /// <summary>
        /// Connects if needed and uploads only when _allowSendBack is set; otherwise it returns
        /// null without touching the file.
        /// </summary>
        private string TryUploadFile(string filePath, string parentId)
        {
            if (_request == null)
            {
                InitializeService();
            }

            if (_allowSendBack)
            {
                return UploadFile(filePath, parentId);
            }
            return null;
        }

        public override string GetFileSyncGuid(SyncFile syncFile)
        {
            return this.GoogleDocsMetadataStore.GetFileSyncGuid((syncFile as GoogleDocsSyncFile).ResourceId);
        }

        /// <summary>
        /// Removes the GUID link from the row, then deletes storagePath/&lt;guid&gt;. Errors while
        /// deleting the folder are ignored.
        /// </summary>
        public override void UnSynchronizeFile(SyncFile syncFile)
        {
            GoogleDocsSyncFile googleFile = syncFile as GoogleDocsSyncFile;

            string syncGuid = this.GoogleDocsMetadataStore.GetFileSyncGuid(googleFile.ResourceId);
            this.GoogleDocsMetadataStore.RemoveGuid(googleFile.ResourceId);

            string syncedDirectory = Path.Combine(this.storagePath, syncGuid);
            if (Directory.Exists(syncedDirectory))
            {
                try
                {
                    JoukuuUtility.DeleteDirectory(syncedDirectory);
                }
                catch (Exception)
                {

                }

            }
        }

        /// <summary>
        /// On a background worker, it creates storagePath/&lt;new synced guid&gt;, downloads the
        /// file into it and links the GUID to the row. The finally block always adds a notification
        /// and refreshes the form: the syncOff text with the file name on success, the syncOn text
        /// with the exception message on failure. The GUID folder is created before the download
        /// and is kept if the download fails.
        /// </summary>
        public override void SynchronizeFile(SyncFile syncFile)
        {
            // Down load the file

            BackgroundWorker syncWorker = new BackgroundWorker();
            syncWorker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {

                string guid = GuidManager.GenSyncedGuid();
                string savedAbsDir = Path.Combine(this.storagePath, guid);
                Directory.CreateDirectory(Path.Combine(this.storagePath, guid));
                String msg = null;

                try
                {
                    string filePath = Path.Combine(savedAbsDir, LocalFileName(syncFile.FileName));
                    if (!Path.HasExtension(filePath))
                    {
                        filePath = filePath + "." + syncFile.Type;
                    }

                    using (Stream localStream = File.Create(filePath))
                    {
                        using (Stream serverStream = GetServerStream((syncFile as GoogleDocsSyncFile).ResourceId))
                        {
                            JoukuuUtility.CopyStream(serverStream, localStream);
                        }
                    }
                    msg = String.Format(Properties.Resources.syncOff, syncFile.FileName);

                    this.GoogleDocsMetadataStore.SetGuid(guid, (syncFile as GoogleDocsSyncFile).ResourceId);
                    ClientFileMetadataManager.SetMetadata(filePath, guid);
                }
                catch (Exception ex)
                {
                    msg = String.Format(Properties.Resources.syncOn, ex.Message);
                }
                finally
                {
                    NotificationList.Add(msg);
                    controlFormRefresh();
                }
            };

            syncWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Opens a download stream for one item, choosing the export format from the resource id's
        /// prefix rather than from the entry type. Ids starting with gsdocument use a null format,
        /// ids starting with gsspread use zip, and all others use CategoryType.
        /// </summary>
        public override Stream GetServerStream(string resourceId)
        {
            if (_request == null)
            {
                InitializeService();
            }

            Uri entryUri = new Uri(DocumentsListQuery.documentsBaseUri + "/" + resourceId);
            Document entry = _request.Retrieve<Document>(entryUri);
            Stream inStream = null;
            string title = entry.Title;
            string dataCategory = null;

            if (entry.ResourceId.Substring(0, 4) == Properties.Resources.gsdocument)
            {
                inStream = _request.Download(entry, null);
            }
            else if (entry.ResourceId.Substring(0, 7) == Properties.Resources.gsspread)
            {
                inStream = _request.Download(entry, Properties.Resources.zip);
                title += Properties.Resources.gsspreadext;
            }
            else
            {
                dataCategory = CategoryType(entry);
                inStream = _request.Download(entry, dataCategory);
            }
            return inStream;
        }
        #endregion

        /// <summary>
        /// Get a collection of SyncFolder according to the giving folder
        /// </summary>
        /// <param name="selectedFolder">The giving folder for returned SyncFolder collection.
        /// if the giving folder is null, return all the folders under the provider</param>
        /// <returns></returns>
        public override List<SyncFolder> GetSyncFolders(SyncFolder selectedFolder)
        {
            List<SyncFolder> folders;
            if (selectedFolder == null)
            {
                folders = GoogleDocsMetadataStore.GetLayerSyncFolders(string.Empty);
            }
            else
            {
                folders = GoogleDocsMetadataStore.GetLayerSyncFolders((selectedFolder as GoogleDocsSyncFolder).ResourceId);
            }
            return folders;
        }

        public override SyncFile GetSyncFile(string resourceId)
        {
            return this.GoogleDocsMetadataStore.GetSyncFile(resourceId);
        }

        /// <summary>
        /// Get all the files under the provider
        /// </summary>
        /// <returns></returns>
        public override List<SyncFile> GetSyncFiles()
        {
            return GoogleDocsMetadataStore.GetAllSyncFiles();
        }

        /// <summary>
        /// Called only from InitializeService, after _request has been built. A null proxy leaves
        /// the request settings unchanged.
        /// </summary>
        protected override void SetProxySetting(System.Net.WebProxy webProxy)
        {

            if (webProxy == null)
            {
                return;
            }
            _request.Proxy = webProxy;
        }

        /// <summary>
        /// Removes the category from every file and from each top-level folder, and the folder
        /// calls recurse through their children. A file inside a folder is therefore visited both
        /// directly and through its folder.
        /// </summary>
        public override void RemoveAllCategoryOf(int categoryId)
        {
            List<SyncFile> files = GetSyncFiles();
            List<SyncFolder> folders = GetSyncFolders(null);
            foreach (SyncFile file in files)
            {
                RemoveIndividualCategory(((GoogleDocsSyncFile)file).ResourceId, categoryId, false);
            }
            foreach (SyncFolder folder in folders)
            {
                RemoveIndividualCategory(((GoogleDocsSyncFolder)folder).ResourceId, categoryId, true);
            }
        }

        /// <summary>
        /// Removes the category from the item and, for a folder, from every folder and file whose
        /// ParentId is its id, recursing downward. Each folder level reloads all folders and files
        /// from the store and scans them for children.
        /// </summary>
        public override void RemoveIndividualCategory(string resourceId, int categoryId, bool isFolder)
        {
            if (isFolder)
            {
                GoogleDocsMetadataStore.DeleteCategory(resourceId, categoryId);
                List<SyncFolder> subDirs = GetAllSyncFolders();
                GoogleDocsSyncFolder gSubFolder = null;
                foreach (SyncFolder subDir in subDirs)
                {
                    gSubFolder = subDir as GoogleDocsSyncFolder;
                    if (gSubFolder.ParentId == resourceId)
                    {
                        RemoveIndividualCategory(gSubFolder.ResourceId, categoryId, true);
                    }
                }
                List<SyncFile> subFiles = GetSyncFiles();
                GoogleDocsSyncFile gSubFile = null;
                foreach (SyncFile subfile in subFiles)
                {
                    gSubFile = subfile as GoogleDocsSyncFile;
                    if (gSubFile.ParentId == resourceId)
                    {
                        RemoveIndividualCategory(gSubFile.ResourceId, categoryId, false);
                    }
                }
            }
            else
            {
                GoogleDocsMetadataStore.DeleteCategory(resourceId, categoryId);
            }

        }

        /// <summary>
        /// Sets the category on the item and, for a folder, on every descendant, using the same
        /// reload and scan at each level as RemoveIndividualCategory.
        /// </summary>
        public override void SetCategory(string resourceId, int categoryId, bool isFolder)
        {
            if (isFolder)
            {
                GoogleDocsMetadataStore.SetCategory(resourceId, categoryId);
                List<SyncFolder> subDirs = GetAllSyncFolders();
                GoogleDocsSyncFolder gSubFolder = null;
                foreach (SyncFolder subDir in subDirs)
                {
                    gSubFolder = subDir as GoogleDocsSyncFolder;
                    if (gSubFolder.ParentId == resourceId)
                    {
                        SetCategory(gSubFolder.ResourceId, categoryId, true);
                    }
                }
                List<SyncFile> subFiles = GetSyncFiles();
                GoogleDocsSyncFile gSubFile = null;
                foreach (SyncFile subfile in subFiles)
                {
                    gSubFile = subfile as GoogleDocsSyncFile ;
                    if (gSubFile.ParentId == resourceId)
                    {
                        SetCategory(gSubFile.ResourceId, categoryId, false);
                    }
                }
            }
            else
            {
                GoogleDocsMetadataStore.SetCategory(resourceId, categoryId);
            }
        }

        /// <summary>
        /// Connects with ClientLogin credentials made of the account name and stored password,
        /// applies the proxy, and loads the MIME lists on the first connection. Any exception
        /// clears _liMimes, logs failedToConnectServer and calls the execute-completed handler
        /// directly, so listeners get the end-of-run signal even when no run is active.
        /// </summary>
        protected override bool InitializeService()
        {
            try
            {
                _service = new DocumentsService(Properties.Resources.gsservice);
                _service.setUserCredentials(this.CurrentProvider.AccountName, this.password);

                _settings = new RequestSettings(Properties.Resources.gsservice, _service.Credentials);
                // With AutoPaging the GData request follows next links while a feed is enumerated,
                // fetching 100 entries per page.
                _settings.AutoPaging = true;
                _settings.PageSize = 100;

                _request = new DocumentsRequest(_settings);

                if (!String.IsNullOrEmpty(_proxyString))
                {
                    // GetProxy builds the proxy from the stored string, and SetProxySetting
                    // assigns it to _request.
                    SetProxySetting(GetProxy(_proxyString));
                }

                if (_liMimes == null || _liExportMimes == null)
                {
                    GetOnlineAndFolderInfo();
                }

                return true;
            }
            catch (Exception)
            {
                _liMimes = null;
                ErrorList.Add(new SyncError(Properties.Resources.failedToConnectServer, CurrentProvider, Operation.ConnectServer, null));
                executeChangesBgWorker_RunWorkerCompleted(null, null);
                return false;
            }
        }

        /// <summary>
        /// Only stores the password; it takes effect the next time InitializeService builds the
        /// service.
        /// </summary>
        public override void UpdateCredential(string password)
        {
            this.password = password;
        }

        public override void StopSync()
        {
            base.StopSync();
        }

        public override void CloseMetadataConnection()
        {
            this.GoogleDocsMetadataStore.CloseStoreConnection();
        }

        /// <summary>
        /// Looks for edited files. Each top-level folder of storagePath other than server-doc and
        /// server-files, and each folder under server-doc, is treated as a GUID folder. For each
        /// file that isFileUpdated reports, the folder name is mapped back to a resource id and an
        /// update entry is queued with the file's write time, name, size and full path.
        /// </summary>
        protected override void enumerateLFDirectory()
        {
            Thread.Sleep(500);

            // Get the list of local files
            string[] directory = Directory.GetDirectories(this.storagePath);

            foreach (String eachDir in directory)
            {
                if (String.Compare(Path.GetFileName(eachDir), Properties.Resources.gsserverdoc, true) == 0 || String.Compare(Path.GetFileName(eachDir), Properties.Resources.gsserverfiles, true) == 0)
                {
                    continue;
                }

                FileInfo fi = base.isFileUpdated(eachDir);//find the updated file inside of each directory
                if (fi != null)
                {
                    // The GUID is the name of the file's folder: ".../3f2a/Report.doc" gives
                    // "3f2a".
                    string resourceId = this.GoogleDocsMetadataStore.TryGetAbsPathResourceId(Path.GetFileName(Path.GetDirectoryName(fi.FullName)));
                    if (resourceId != null)
                    {
                        GoogleDocsMetadataEntry entry = this.GoogleDocsMetadataStore.TryGetRow(resourceId);
                        if (entry != null)
                        {
                            _upCloudUpdateList.Add(new GoogleDocsMetadataEntry(resourceId, entry.ParentId, fi.LastWriteTime.Ticks, fi.Name, fi.Length, false, false, false, true, fi.FullName, false, false));
                        }
                    }
                }
            }

            {
                string[] subTempdirs = Directory.GetDirectories(Path.Combine(this.storagePath, Properties.Resources.gsserverdoc));
                foreach (String eachDir in subTempdirs)
                {
                    FileInfo fi = base.isFileUpdated(eachDir);//find the updated file inside of each directory
                    if (fi != null)
                    {
                        string resourceId = this.GoogleDocsMetadataStore.TryGetAbsPathResourceId(Path.GetFileName(Path.GetDirectoryName(fi.FullName)));
                        if (resourceId != null)
                        {
                            GoogleDocsMetadataEntry entry = this.GoogleDocsMetadataStore.TryGetRow(resourceId);
                            _upCloudUpdateList.Add(new GoogleDocsMetadataEntry(resourceId, entry.ParentId, fi.LastWriteTime.Ticks, fi.Name, fi.Length, false, false, false, true, fi.FullName, false, false));
                        }
                    }
                }
            }
         
        }
        /// <summary>
        /// A deleted row goes only to the delete list. An unsent row goes to the save list. A row
        /// already on the server is checked for rename and move separately, so it can sit in both
        /// lists.
        /// </summary>
        protected override void doLFMetadataComparison()
        {
            foreach (GoogleDocsMetadataEntry entry in this._changedMetadataList)
            {
                if (entry.IsDeleted)
                {
                    this._upCloudDeleteList.Add(entry);
                }
                else
                {
                    if (!entry.OnServer)
                    {
                        this._upCloudSaveList.Add(entry);
                    }
                    else
                    {
                        if (entry.IsRenamed)
                        {
                            this._upCloudRenameList.Add(entry);
                        }
                        if (entry.IsMoved)
                        {
                            this._upCloudMoveList.Add(entry);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the item in the cached feed and changes its folder links. An empty new parent only
        /// removes it from the old parent. An item in no folder is only added to the new one.
        /// Otherwise it is removed from the old parent and then added to the new one. Returns false
        /// when the item is not in the feed or any call throws.
        /// </summary>
        private bool UpdateFileMove(string resourceId, string parentId)
        {
            try
            {
                Document document = null;
                if (_updatedFeed == null)
                {
                    _updatedFeed = _request.Get<Document>(new Uri(DocumentsListQuery.documentsAclUri + "/default?" + Properties.Resources.gsmax + "&" + Properties.Resources.gsshowfol));
                }
                foreach (Document eachDocument in _updatedFeed.Entries)
                {
                    if (eachDocument.ResourceId == resourceId)
                    {
                        document = eachDocument;
                        break;
                    }
                }

                if (document != null)
                {
                    // When the item sits in several folders, only the parent chosen by
                    // DetectGoogleDocsParent is removed.
                    string oldParentId = this.DetectGoogleDocsParent(document.DocumentEntry);
                    if (parentId == string.Empty)
                    {
                        RemoveFromFolder(resourceId, oldParentId);
                    }
                    else if (document.ParentFolders.Count == 0)
                    {
                        AddToFolder(parentId, resourceId);
                    }
                    else
                    {
                        RemoveFromFolder(resourceId, oldParentId);
                        AddToFolder(parentId, resourceId);
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// An item counts as shared when any ACL entry has default scope, or when there is more
        /// than one entry. An ACL with only the owner gives false; owner plus one user gives true.
        /// Scope types other than user, group and domain map to default in RetrieveUserShareInfo,
        /// so they also count as shared.
        /// </summary>
        private void RetrieveShareStatus(DocumentEntry entry, out bool isShared)
        {
            FeedLink feedLink = entry.FindExtension(Properties.Resources.gsacllink, Properties.Resources.gsnsgd) as FeedLink;
            int aclCount = 0;
            foreach (AtomEntry aclEntry in feedLink.Feed.Entries)
            {
                aclCount++;
                string valueStored;
                ShareUser.ScopeType type;
                ShareUser.RoleValue role;
                RetrieveUserShareInfo(aclEntry, out valueStored, out type, out role);
                if (type == ShareUser.ScopeType.@default)
                {
                    isShared = true;
                    return;
                }
            }
            isShared = aclCount > 1;
        }

        /// <summary>
        /// Registers a local tree depth-first. Each visible subfolder gets a fresh GUID row, and
        /// that GUID becomes the parent id of its own contents. Folder rows carry time 0 and length
        /// 0, while file rows carry write time and size. Hidden folders are skipped together with
        /// their contents.
        /// </summary>
        private void listSubFolder(string folderPath, string parentId)
        {
            string[] subDirs = Directory.GetDirectories(folderPath);
            foreach (string subDir in subDirs)
            {
                if (!JoukuuUtility.IsHidden(subDir))
                {
                    string guid = Guid.NewGuid().ToString();
                    this.GoogleDocsMetadataStore.InsertGoogleDocEntry(guid, parentId, 0, Path.GetFileName(subDir), true, string.Empty, 0, false, string.Empty, true, false, subDir);
                    listSubFolder(subDir, guid);
                }
            }

            string[] subFiles = Directory.GetFiles(folderPath);
            foreach (string subFile in subFiles)
            {
                if (!JoukuuUtility.IsHidden(subFile))
                {
                    FileInfo fileInfo = new FileInfo(subFile);
                    this.GoogleDocsMetadataStore.InsertGoogleDocEntry(Guid.NewGuid().ToString(), parentId, fileInfo.LastWriteTime.Ticks, fileInfo.Name, false, string.Empty, fileInfo.Length, false, string.Empty, true, false, subFile);
                }
            }
        }

        /// <summary>
        /// Adds the folder with the given id, and every folder below it, to result. The order
        /// follows the order of allFolders, since the folder itself is added only when the scan
        /// reaches it.
        /// </summary>
        private void CollectSubFolders(string resourceId, List<SyncFolder> allFolders, ref List<SyncFolder> result)
        {
            foreach (GoogleDocsSyncFolder folder in allFolders)
            {
                if (folder.ParentId == resourceId)
                {
                    CollectSubFolders(folder.ResourceId, allFolders, ref result);
                }
                if (folder.ResourceId == resourceId)
                {
                    result.Add(folder);
                }
            }
        }

        /// <summary>
        /// Fetches the entry, sets its title and writes it back. Exceptions reach renameToSP, which
        /// checks their message for the read-only case.
        /// </summary>
        private bool UpdateFileRename(string resourceId, string newName)
        {
            if (_request == null)
            {
                InitializeService();
            }

            DocumentEntry entry = _request.Service.Get(DocumentsListQuery.documentsBaseUri + "/" + resourceId) as DocumentEntry;
            if (entry != null)
            {
                entry.Title.Text = newName;
                _request.Service.Update(entry);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Points waiting children from a folder's temporary GUID to its new server id. Only direct
        /// children need it: a grandchild's parent is itself a folder created later in the same
        /// pass, which triggers its own rewrite.
        /// </summary>
        private void FixParent(string oldResourceId, string newResourceId)
        {
            foreach (GoogleDocsMetadataEntry entry in _upCloudSaveList)
            {
                if (entry.ParentId == oldResourceId)
                {
                    entry.ParentId = newResourceId;
                }
            }
        }

        /// <summary>
        /// Removes the item from the folder's contents with the "*" ETag, so the removal is
        /// unconditional.
        /// </summary>
        private void RemoveFromFolder(string resourceId, string folderId)
        {
            Uri removeUri = new Uri(_request.BaseUri + "/" + folderId + Properties.Resources.gsfoldercontents + resourceId);
            _request.Delete(removeUri, "*");
        }

        /// <summary>
        /// POSTs an Atom entry naming the resource into the folder's contents feed. The body is the
        /// resource id wrapped in two template strings and ASCII-encoded. Returns true only for 201
        /// Created; error statuses are raised by GetResponse as WebException.
        /// </summary>
        private bool AddToFolder(string folderId, string resourceId)
        {
            string body = Properties.Resources.gsentrystart + resourceId + Properties.Resources.gsentryend;
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] data = encoding.GetBytes(body);

            HttpWebRequest addRequest = (HttpWebRequest)WebRequest.Create(new Uri(Properties.Resources.gshtp + folderId + Properties.Resources.gsfoldercontentsfeed));
            addRequest.ContentLength = data.Length;
            addRequest.Method = Properties.Resources.gspost;
            addRequest.Headers.Add(Properties.Resources.gsgdataversionheader);
            addRequest.Headers.Add(Properties.Resources.gsauthorizationheader + _request.Service.QueryClientLoginToken());
            addRequest.ContentType = Properties.Resources.gstext;

            Stream requestStream = addRequest.GetRequestStream();
            requestStream.Write(data, 0, data.Length);
            requestStream.Close();

            using (HttpWebResponse response = addRequest.GetResponse() as HttpWebResponse)
            {
                return response.StatusCode == HttpStatusCode.Created;
            }
        }

        /// <summary>
        /// Reads the account metadata entry. Import format pairs go into _liMimes and export pairs
        /// into _liExportMimes. Scanning stops at the gsfeature element with the gsfeaturename
        /// text, which sets _allowSendBack, so pairs listed after that element are not collected.
        /// </summary>
        private void GetOnlineAndFolderInfo()
        {
            _liMimes = new List<GoogleDocsFileMime>();
            _liExportMimes = new List<GoogleDocsFileMime>();

            AtomEntry metadataEntry = _request.Service.Get(Properties.Resources.gsmetadatauri);
            foreach (object extension in metadataEntry.ExtensionElements)
            {
                if (extension is XmlExtension)
                {
                    XmlExtension xmlExtension = extension as XmlExtension;
                    if (xmlExtension.XmlName == Properties.Resources.gsimportformat)
                    {
                        string source = xmlExtension.Node.Attributes[Properties.Resources.gssource].InnerText;
                        string target = xmlExtension.Node.Attributes[Properties.Resources.gstarget].InnerText;
                        _liMimes.Add(new GoogleDocsFileMime(source, target));
                    }
                    else if (xmlExtension.XmlName == Properties.Resources.gsexportformat)
                    {
                        string source = xmlExtension.Node.Attributes[Properties.Resources.gssource].InnerText;
                        string target = xmlExtension.Node.Attributes[Properties.Resources.gstarget].InnerText;
                        _liExportMimes.Add(new GoogleDocsFileMime(source, target));
                    }
                    else if (xmlExtension.XmlName == Properties.Resources.gsfeature && xmlExtension.Node.InnerText == Properties.Resources.gsfeaturename)
                    {
                        _allowSendBack = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the documents feed as raw XML. If the text contains gsfeaturename anywhere, it
        /// sets _allowSendBack and returns without parsing. Otherwise it appends import and export
        /// pairs found by XPath, taking the first and second attributes as source and target. Both
        /// lists must already exist.
        /// </summary>
        private void GetOnlineAndFolderInfoFromFeed()
        {
            HttpWebRequest feedRequest = (HttpWebRequest)WebRequest.Create(new Uri(DocumentsListQuery.documentsAclUri + "/default?" + Properties.Resources.gsmax + "&" + Properties.Resources.gsshowfol));
            feedRequest.Method = Properties.Resources.gsget;
            feedRequest.Headers.Add(Properties.Resources.gsgdataversionheader);
            feedRequest.Headers.Add(Properties.Resources.gsauthorizationheader + _request.Service.QueryClientLoginToken());

            HttpWebResponse response = feedRequest.GetResponse() as HttpWebResponse;
            Stream responseStream = response.GetResponseStream();
            Encoding encoding = Encoding.GetEncoding(response.CharacterSet);
            StreamReader reader = new StreamReader(responseStream, encoding);
            string content = reader.ReadToEnd();

            if (content.Contains(Properties.Resources.gsfeaturename))
            {
                _allowSendBack = true;
                return;
            }

            XmlDocument xmlDoc = new XmlDocument();
            // A null XmlResolver keeps LoadXml from fetching external resources referenced by the
            // document.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(content);
            XmlNamespaceManager nsManager = new XmlNamespaceManager(xmlDoc.NameTable);
            nsManager.AddNamespace(Properties.Resources.gsdocsprefix, Properties.Resources.gsdocsnamespace);

            foreach (XmlNode node in xmlDoc.SelectNodes(Properties.Resources.gsimportxpath, nsManager))
            {
                _liMimes.Add(new GoogleDocsFileMime(node.Attributes[0].InnerText, node.Attributes[1].InnerText));
            }

            foreach (XmlNode node in xmlDoc.SelectNodes(Properties.Resources.gsexportxpath, nsManager))
            {
                _liExportMimes.Add(new GoogleDocsFileMime(node.Attributes[0].InnerText, node.Attributes[1].InnerText));
            }

            responseStream.Close();
            response.Close();
        }

        /// <summary>
        /// Reads one ACL entry's role and scope. If the entry holds them as raw XmlExtensions, the
        /// attributes are read; otherwise the first typed AclRole or AclScope is used. Roles map to
        /// reader, writer or, for anything else, owner. Scopes map to user, group, domain or, for
        /// anything else, default.
        /// </summary>
        private void RetrieveUserShareInfo(AtomEntry aclEntry, out string valueStored, out ShareUser.ScopeType type, out ShareUser.RoleValue role)
        {
            XmlExtension roleExtension = aclEntry.FindExtension(Properties.Resources.gsrole, Properties.Resources.gsnsacl) as XmlExtension;
            XmlExtension scopeExtension = aclEntry.FindExtension(Properties.Resources.gsscope, Properties.Resources.gsnsacl) as XmlExtension;
            string roleValue;
            string scopeType;
            string scopeValue;

            if (roleExtension == null)
            {
                ExtensionList roles = aclEntry.FindExtensions(Properties.Resources.gsrole, Properties.Resources.gsnsacl);
                AclRole aclRole = roles.First() as AclRole;
                roleValue = aclRole.Value;
            }
            else
            {
                roleValue = roleExtension.Node.Attributes[Properties.Resources.gsvalue].Value;
            }

            if (scopeExtension == null)
            {
                ExtensionList scopes = aclEntry.FindExtensions(Properties.Resources.gsscope, Properties.Resources.gsnsacl);
                AclScope aclScope = scopes.First() as AclScope;
                scopeType = aclScope.Type;
                scopeValue = aclScope.Value;
            }
            else
            {
                try
                {
                    // A default scope has a type but no value attribute. The indexer then returns
                    // null, reading .Value throws, and the catch reads only the type, leaving the
                    // value null.
                    scopeValue = scopeExtension.Node.Attributes[Properties.Resources.gsvalue].Value;
                    scopeType = scopeExtension.Node.Attributes[Properties.Resources.gstype].Value;
                }
                catch
                {
                    scopeType = scopeExtension.Node.Attributes[Properties.Resources.gstype].Value;
                    scopeValue = null;
                }
            }

            if (roleValue == Properties.Resources.gsreader)
            {
                role = ShareUser.RoleValue.reader;
            }
            else if (roleValue == Properties.Resources.gswriter)
            {
                role = ShareUser.RoleValue.writer;
            }
            else
            {
                role = ShareUser.RoleValue.owner;
            }

            if (scopeType == Properties.Resources.gsscopeuser)
            {
                type = ShareUser.ScopeType.user;
            }
            else if (scopeType == Properties.Resources.gsscopegroup)
            {
                type = ShareUser.ScopeType.group;
            }
            else if (scopeType == Properties.Resources.gsscopedomain)
            {
                type = ShareUser.ScopeType.domain;
            }
            else
            {
                type = ShareUser.ScopeType.@default;
            }

            valueStored = scopeValue;
        }

        /// <summary>
        /// Fetches every document and folder through the gsmax and gsshowfol query and builds one
        /// entry per item, holding its parent, Updated ticks, title, quota bytes, category and
        /// sharing state. A failed request logs the error, sets _rebuiltList to null and returns.
        /// </summary>
        private void GetAllOnlineMetadata()
        {
            try
            {
                _updatedFeed = _request.Get<Google.Documents.Document>(new Uri(DocumentsListQuery.documentsAclUri + "/default?" + Properties.Resources.gsmax + "&" + Properties.Resources.gsshowfol));
            }
            catch (Exception)
            {
                ErrorList.Add(new SyncError(Properties.Resources.failedToConnectServer, this.CurrentProvider, Operation.ConnectServer, string.Empty));
                _rebuiltList = null;
                return;
            }
            _rebuiltList = new List<GoogleDocsMetadataEntry>();
            foreach (Google.Documents.Document entry in _updatedFeed.Entries)
            {
                this.currentIndexed++;
                OnPropertyChanged(new PropertyChangedEventArgs("currentIndexed"));
                bool isSharedValue;
                this.RetrieveShareStatus(entry.DocumentEntry, out isSharedValue);

                string dataCategory = this.CategoryType(entry);

                this._rebuiltList.Add(new GoogleDocsMetadataEntry(entry.ResourceId, this.DetectGoogleDocsParent(entry.DocumentEntry), entry.Updated.Ticks, entry.Title, (long)entry.QuotaBytesUsed, dataCategory, isSharedValue));
            }

        }

        /// <summary>
        /// Compares each online entry with its stored row. With no row, the entry is queued for
        /// local insert. If the name differs, a rename is queued only when the server time is
        /// newer. If the name matches, a move is queued when the parent differs and no local move
        /// is pending, and an update when the server is newer or sharing changed. Finally, the rows
        /// missing from the feed become deletes.
        /// </summary>
        private void CompareLocalAndOnlineMetadata()
        {
            GoogleDocsMetadataEntry row = null;
            GoogleDocsMetadataStore.LoadOldMetadataList();
            if (this._rebuiltList == null)
            {
                return;
            }

            foreach (GoogleDocsMetadataEntry eachEntry in _rebuiltList)
            {
                row = GoogleDocsMetadataStore.TryGetRow(eachEntry.ResourceId);
                if (row == null) //new file or folder in server should trigger a download action
                {

                    this._downCloudSaveList.Add(eachEntry);
                }
                else if (eachEntry.FileName != row.FileName)//rename
                {
                    // Row "a.doc" with Lmt 100 against server "b.doc" with Lmt 150 queues a
                    // rename. With a server Lmt of 100 nothing is queued, not even a move or an
                    // update.
                    if (eachEntry.Lmt > row.Lmt) //to test if a file name is changed in google, if we don't have this then, 
                        //we would download and we cause 2 file with same name//to test if the file rename time stamp is newer.//rename should trigger a Rename action
                    {
                        this._downCloudRenameList.Add(eachEntry);

                        if (this._upCloudRenameList.Contains(eachEntry))
                            this._upCloudRenameList.Remove(row);
                    }
                }
                else//move or update
                {
                    if (row.ParentId != eachEntry.ParentId && !row.IsMoved)
                    {
                        this._downCloudMoveList.Add(eachEntry);
                    }
                    if (row.Lmt < eachEntry.Lmt || row.IsShared != eachEntry.IsShared)
                    {
                        this._downCloudUpdateList.Add(eachEntry);
                    }
                }
            }

            this._downCloudDeleteList = GoogleDocsMetadataStore.GetDeletedEntry(this._rebuiltList);
        }



        /// <summary>
        /// Returns the id of the item's parent folder, or an empty string for the root, the same
        /// empty id used for root items elsewhere. With several parents, the link that sorts lowest
        /// under String.Compare is chosen, so the result does not depend on link order. The id is
        /// cut from the gsfolder marker onward and unescaped.
        /// </summary>
        private string DetectGoogleDocsParent(DocumentEntry entry)
        {
            if (entry.ParentFolders.Count == 0)
                return string.Empty;
            string parentFolder = entry.ParentFolders[0].AbsoluteUri;
            foreach (AtomLink link in entry.ParentFolders)
            {
                if (String.Compare(link.AbsoluteUri, parentFolder) < 0)
                {
                    parentFolder = link.AbsoluteUri;
                }
            }

            return Uri.UnescapeDataString(parentFolder.Substring(entry.ParentFolders[0].AbsoluteUri.IndexOf(Properties.Resources.gsfolder)));
        }

        /// <summary>
        /// Removes each listed marker substring, then every "/" and every "*" in turn, leaving the
        /// bare id.
        /// </summary>
        private string ParseDocsId(string googleDocsID)
        {
            //It seems google change their uri format, that's why we need to refine its this function.
            return googleDocsID.Replace(Properties.Resources.gsspreadsheets, Properties.Resources.gsempty).Replace("/", Properties.Resources.gsempty).Replace(Properties.Resources.gsdocumentprefix, Properties.Resources.gsempty).Replace("*", Properties.Resources.gsempty).Replace(Properties.Resources.gsfolderprefix, Properties.Resources.gsempty).Replace(Properties.Resources.gsfile, Properties.Resources.gsempty).Replace(Properties.Resources.gscolonescaped, Properties.Resources.gsempty).Replace(Properties.Resources.gspresentation, Properties.Resources.gsempty).Replace(Properties.Resources.gsexternal, Properties.Resources.gsempty);
        }

        /// <summary>
        /// Picks the download format. Ids containing gsspread always give pdf. Otherwise entry.Type
        /// decides, and the title's own lower-cased extension is kept when it is one that type
        /// accepts, else doc, xls or ppt. PDF and Unknown give pdf. Any other type gives an empty
        /// string, so "Report" would become "Report.".
        /// </summary>
        private string CategoryType(Document entry)
        {
            if (entry.ResourceId.Contains(Properties.Resources.gsspread))
            {
                return Document.DownloadType.pdf.ToString();
            }
            string extension = null;
            int dotindex = entry.DocumentEntry.Title.Text.LastIndexOf(".");
            // A title without a dot, such as "Plan", leaves extension null, so the type's default
            // format is used.
            if (dotindex != -1)
            {
                extension = entry.DocumentEntry.Title.Text.Substring(dotindex + 1).ToLower();
            }
            switch (entry.Type)
            {
                case Document.DocumentType.Document:
                    {
                        if (extension != null)
                            if (extension == Properties.Resources.odt || extension == Properties.Resources.doc || extension == Properties.Resources.docx || extension == Properties.Resources.rtf || extension == Properties.Resources.zip || extension == Properties.Resources.htm || extension == Properties.Resources.html || extension == Properties.Resources.txt || extension == Properties.Resources.pdf || extension == Properties.Resources.extension)
                            {
                                return extension;
                            }
                        return Document.DownloadType.doc.ToString();
                    }
                case Document.DocumentType.Spreadsheet:
                    {
                        if (extension != null)
                            if (extension == Properties.Resources.ods || extension == Properties.Resources.xls || extension == Properties.Resources.zip || extension == Properties.Resources.csv || extension == Properties.Resources.xlsx || extension == Properties.Resources.doc)
                            {
                                return extension;
                            }
                        return Document.DownloadType.xls.ToString();
                    }
                case Document.DocumentType.Presentation:
                    {
                        if (extension != null)
                            if (extension == Properties.Resources.zip || extension == Properties.Resources.htm || extension == Properties.Resources.odp || extension == Properties.Resources.ppt || extension == Properties.Resources.pdf)
                            {
                                return extension;
                            }
                        return Document.DownloadType.ppt.ToString();
                    }
                case Document.DocumentType.PDF:
                    {
                        return Document.DownloadType.pdf.ToString();
                    }
                case Document.DocumentType.Unknown:
                    {
                        return Document.DownloadType.pdf.ToString();
                    }
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// True when the file's MIME type equals the source of some import mapping in _liMimes.
        /// </summary>
        private bool IsMime(string filePath)
        {
            String fileMime = JoukuuUtility.GetMimeType(filePath);
            GoogleDocsFileMime result = _liMimes.Find(
                delegate(GoogleDocsFileMime mime) { return mime.Mime == fileMime; }
                );
            if (result == null)
                return false;
            return true;
        }
        #endregion sync

        public override void ClientMoveFileAndFolder(string sourceResourceId, string destResourceId)
        {
            this.GoogleDocsMetadataStore.MoveGoogleDocEntry(sourceResourceId, destResourceId, true, true);
        }     

        /// <summary>
        /// Downloads into upload-temp under the cleaned title, adding the CategoryType extension
        /// when the title has none. The folder is created first in case it is missing.
        /// </summary>
        public string DownloadFile(string resourceId)
        {
            if (_request == null)
            {
                InitializeService();
            }

            Document docEntry = _request.Retrieve<Document>(new Uri(DocumentsListQuery.documentsBaseUri + "/" + resourceId));
            string absolutePath = Path.Combine(Path.Combine(this.storagePath, Properties.Resources.gsuploadtemp), LocalFileName(docEntry.Title));
            if (!Path.HasExtension(absolutePath))
            {
                absolutePath = absolutePath + "." + CategoryType(docEntry);
            }

            Directory.CreateDirectory(Path.Combine(this.storagePath, Properties.Resources.gsuploadtemp));
            return DownloadFile(resourceId, absolutePath);
        }

        /// <summary>
        /// Cleans the name with RemoveIllegalChar and keeps only its file-name part. A null name,
        /// or one that is empty or made only of dots and spaces once cleaned, throws IOException.
        /// </summary>
        private static string LocalFileName(string name)
        {
            string fileName = Path.GetFileName(JoukuuUtility.RemoveIllegalChar(name ?? string.Empty));
            if (String.IsNullOrEmpty(fileName) || fileName.Trim('.', ' ').Length == 0)
            {
                throw new IOException();
            }
            return fileName;
        }

        /// <summary>
        /// The path is first passed through JoukuuUtility.GetUniqueFileName, and the returned path
        /// is the one actually written, which can differ from the argument.
        /// </summary>
        public string DownloadFile(string resourceId, string absolutePath)
        {
            absolutePath = JoukuuUtility.GetUniqueFileName(absolutePath);

            using (Stream localStream = File.Create(absolutePath))
            {
                using (Stream serverStream = GetServerStream(resourceId))
                {
                    JoukuuUtility.CopyStream(serverStream, localStream);
                }
            }
            return absolutePath;
        }

        /// <summary>
        /// Raised once per uploaded item with its UploadedSignal, and once at the end of a run with
        /// a null signal.
        /// </summary>
        public override event SyncCompletedHandler SyncCompleted;

        #region webshare and internal sharing
        public List<SyncFolder> GetAllSyncFolders()
        {
            return this.GoogleDocsMetadataStore.GetAllSyncFolders();
        }

        public void MarkIsShared(string resourceId, bool isShared)
        {
            this.GoogleDocsMetadataStore.MarkIsSharedGoogleDocEntry(resourceId, isShared);
        }

        /// <summary>
        /// Makes the document's ACL match shareUsers in one batch request. Each requested user
        /// whose scope value matches an existing entry becomes an update only if type or role
        /// differ, and that entry is struck from the existing list. Unmatched users become inserts.
        /// Every existing entry left over is sent as a delete, so an entry is kept only if some
        /// requested user carries its scope value. A failed batch throws failedToShare.
        /// </summary>
        public void ShareWith(IEnumerable<ShareUser> shareUsers, string resourceId)
        {
            Document entry = null;
            // An empty id throws fileNotOnGoogleDocs before any connection is made.
            if (String.IsNullOrEmpty(resourceId))
            {
                throw new Exception(Properties.Resources.fileNotOnGoogleDocs);
            }
            else
            {
                if (_request == null)
                {
                    InitializeService();
                }
                entry = _request.Retrieve<Document>(new Uri(DocumentsListQuery.documentsAclUri + "/" + resourceId));
            }

            if (entry == null)
            {
                return;
            }
            FeedLink feedLink = entry.DocumentEntry.FindExtension(Properties.Resources.gsacllink, Properties.Resources.gsnsgd) as FeedLink;

            List<AtomEntry> aclEntries = new List<AtomEntry>();
            foreach (AtomEntry aclEntry in feedLink.Feed.Entries)
            {
                aclEntries.Add(aclEntry);
            }

            AtomFeed batchFeed = new AtomFeed(new Uri(DocumentsListQuery.documentsBaseUri + "/" + resourceId + Properties.Resources.gsacl), _request.Service);

            bool insert;
            foreach (ShareUser shareUser in shareUsers)
            {
                insert = true;
                AclEntry newAclEntry = new AclEntry();
                AclScope aclScope = new AclScope();
                aclScope.Type = shareUser.Scope.ToString().ToLower();
                aclScope.Value = shareUser.Email;
                string roleValue;
                if(shareUser.Role == ShareUser.RoleValue.reader)
                {
                    roleValue = Properties.Resources.gsreader;
                }
                else if (shareUser.Role == ShareUser.RoleValue.writer)
                {
                    roleValue = Properties.Resources.gswriter;
                }
                else
                {
                    roleValue = Properties.Resources.gsowner;
                }
                newAclEntry.Role = new AclRole(roleValue);
                newAclEntry.Scope = aclScope;

                for (int i = 0; i < aclEntries.Count; i++)
                {
                    string valueStored;
                    ShareUser.ScopeType type;
                    ShareUser.RoleValue role;
                    RetrieveUserShareInfo(aclEntries[i], out valueStored, out type, out role);
                    // Matching is by scope value only. A default-scope entry has a null value, so
                    // it matches a requested user whose Email is null, and since valueStored is
                    // null no update is queued for it.
                    if (valueStored == aclScope.Value)//email address found
                    {
                        insert = false;
                        if (valueStored != null)
                        {
                            if (type.ToString().ToLower() != aclScope.Type || role.ToString().ToLower() != roleValue)
                            {
                                // The batch id names the existing ACL entry by the encoded
                                // resource id, the scope type and the stored value.
                                string id = Properties.Resources.gshtp + HttpUtility.UrlEncode(resourceId) + Properties.Resources.gsslash + shareUser.Scope.ToString().ToLower() + Properties.Resources.gscolon + valueStored;
                                GDataBatchEntryData data = new GDataBatchEntryData(GDataBatchOperationType.update);
                                newAclEntry.BatchData = data;
                                AtomId newId = new AtomId(id);
                                newAclEntry.Id = newId;
                                batchFeed.Entries.Add(newAclEntry);

                            }
                        }
                        aclEntries.RemoveAt(i);
                        break;
                    }
                }

                if (insert)//user not found, so we insert
                {

                    // Each insert gets a fresh GUID as its batch id, so its result can be told
                    // apart within the batch.
                    GDataBatchEntryData batchData = new GDataBatchEntryData(Guid.NewGuid().ToString(), GDataBatchOperationType.insert);
                    newAclEntry.BatchData = batchData;
                    batchFeed.Entries.Add(newAclEntry);
                }
            }
            // Existing entries not matched by any requested user are rebuilt as delete operations
            // with the same id layout as the updates.
            foreach (AtomEntry aclEntry in aclEntries)
            {
                string valueStored;
                ShareUser.ScopeType type;
                ShareUser.RoleValue role;
                RetrieveUserShareInfo(aclEntry, out valueStored, out type, out role);
                AclEntry newAclEntry = new AclEntry();
                AclScope aclScope = new AclScope();
                aclScope.Type = type.ToString().ToLower();
                aclScope.Value = valueStored;
                string roleValue;
                if (role == ShareUser.RoleValue.reader)
                {
                    roleValue = Properties.Resources.gsreader;
                }
                else if (role == ShareUser.RoleValue.writer)
                {
                    roleValue = Properties.Resources.gswriter;
                }
                else
                {
                    roleValue = Properties.Resources.gsowner;
                }
                newAclEntry.Role = new AclRole(roleValue);
                newAclEntry.Scope = aclScope;

                string id = Properties.Resources.gshtp + HttpUtility.UrlEncode(resourceId) + Properties.Resources.gsslash + type.ToString().ToLower() + Properties.Resources.gscolon + valueStored;
                GDataBatchEntryData data = new GDataBatchEntryData(GDataBatchOperationType.delete);
                newAclEntry.BatchData = data;
                AtomId newId = new AtomId(id);
                newAclEntry.Id = newId;
                batchFeed.Entries.Add(newAclEntry);
            }

            try
            {
                _request.Service.Batch(batchFeed, new Uri(DocumentsListQuery.documentsBaseUri + "/" + HttpUtility.UrlEncode(resourceId) + Properties.Resources.gsacl));
            }
            catch
            {
                throw new Exception(Properties.Resources.failedToShare);
            }
        }

        /// <summary>
        /// Lists one ShareUser per ACL entry. A default-scope entry gives a user with a null value.
        /// </summary>
        public List<ShareUser> GetShareUsers(DocumentEntry entry)
        {
            FeedLink feedLink = entry.FindExtension(Properties.Resources.gsacllink, Properties.Resources.gsnsgd) as FeedLink;
            ShareUser user = null;
            List<ShareUser> shareUsers = new List<ShareUser>();
            foreach (AtomEntry aclEntry in feedLink.Feed.Entries)
            {
                string valueStored;
                ShareUser.ScopeType type;
                ShareUser.RoleValue role;
                RetrieveUserShareInfo(aclEntry, out valueStored, out type, out role);
                user = new ShareUser(valueStored, role, type);
                shareUsers.Add(user);
            }
            return shareUsers;
        }

        /// <summary>
        /// Returns the first non-hidden file in the folder, or null when there is none. The hidden
        /// metadata file and the hidden ".temp" copies from updateToSP are skipped.
        /// </summary>
        public string GetFileInGuid(string absolutePath)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(absolutePath);
            FileInfo[] fileInfos = directoryInfo.GetFiles();
            foreach (FileInfo fileInfo in fileInfos)
            {
                if (!JoukuuUtility.IsHidden(fileInfo.FullName))
                {
                    return fileInfo.FullName;
                }
            }
            return null;
        }

        /// <summary>
        /// Connects if needed and reads the entry through documentsAclUri. Any failure returns
        /// null.
        /// </summary>
        public DocumentEntry GetDocumentEntry(string resourceId)
        {
            DocumentEntry retValue = null;
            try
            {
                if (this._request == null)
                {
                    InitializeService();
                }

                retValue = _request.Service.Get(DocumentsListQuery.documentsAclUri + "/" + resourceId) as DocumentEntry;
            }
            catch (Exception)
            {

            }
            
            return retValue;
        }
        #endregion

        /// <summary>
        /// Immutable pair of a source MIME type and its target, filled from the account metadata.
        /// IsMime matches on Mime.
        /// </summary>
        private sealed class GoogleDocsFileMime
        {
            public GoogleDocsFileMime(string mime, string target)
            {
                Mime = mime;
                Target = target;
            }

            public string Mime { get; private set; }

            public string Target { get; private set; }
        }
    }
    #endregion
}
