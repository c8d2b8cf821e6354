/*
 * Keeps a local SQL Server Compact table named Boxnet that mirrors Box.Net files and folders, one
 * row per entry keyed by ID and linked to its parent through ParentID, where "0" marks the top
 * level. Flag columns (IsChanged, IsDeleted, IsRenamed, IsMoved, OnServer) record local edits
 * waiting to be synced: the rename, move and mark-delete writers set them, GetChangedMetadataEntry
 * reads them back, and ResetFlags clears them. CommitId swaps a temporary id for the server id and
 * relinks the children. Readers turn rows into BoxNetMetadataEntry records or into BoxNetSyncFile
 * and BoxNetSyncFolder objects that carry the shared Provider and parsed categories. ClientPath
 * holds the guid that ties a row to a sync object. Every command runs on the
 * localMetadataConnection inherited from the base class, and GetDeletedEntry depends on
 * LoadOldMetadataList having filled oldMetadataList first.
 */
namespace GarraNor
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlServerCe;
    using System.Linq;
    using System.IO;

    using BoxSync.Core;
    using JoukuuUtility;

    /// <summary>
    /// Local metadata store for Box.Net files and folders
    /// </summary>
    public sealed class BoxNetMetadataStore : BaseProviderMetadataStore<BoxNetMetadataEntry>
    {

        #region Private Member Variable
        /// <summary>
        /// Passed unchanged into every BoxNetSyncFile and BoxNetSyncFolder this store builds, so
        /// each object it returns refers to the same provider.
        /// </summary>
        private readonly StorageProvider Provider;
        
        #endregion

        #region Public Constructor and Deconstructor

        /// <summary>
        /// storeName goes to the base constructor; the provider is kept only for building sync
        /// objects.
        /// </summary>
        public BoxNetMetadataStore(string storeName, StorageProvider provider)
            : base(storeName)
        {
            this.Provider = provider;
        }

        #endregion
      
        #region Public Override Members

        /// <summary>
        /// Initialize metadata table
        /// </summary>
        protected override void initializeTable()
        {
            // The methods below set this connection on their commands without opening it, so
            // opening it here is what allows them to run.
            if (this.localMetadataConnection.State == ConnectionState.Closed)
            {
                this.localMetadataConnection.Open();
            }

            SqlCeCommand command = new SqlCeCommand();
            // The table and the ParentID index are created only when sysobjects has no user table
            // named Boxnet, so running this again on an existing store leaves its rows untouched.
            // IsMoved has a default of 0, which lets InsertBoxNetEntry leave it out, while
            // IsDeleted, IsRenamed and IsNewDownload are NOT NULL with no default and must always
            // be supplied.
            command.CommandText = @"
                                if not exists (select * from sysobjects where type='U' and name = 'Boxnet')
                                begin
                                create table Boxnet(ID nvarchar(20), ParentID nvarchar(20), CreatedTime bigint,
                                                    ModifiedTime bigint, Length bigint,
                                                    Name nvarchar(256), IsShared bit, Categories nvarchar(1024),
                                                    IsDir bit, IsChanged bit, OnServer bit, ClientPath nvarchar(512),
                                                    IsDeleted bit not null, IsRenamed bit not null, IsNewDownload bit not null,
                                                    IsMoved bit not null default 0)
                                IF NOT EXISTS (select * from sysindexes where name = 'IX_Boxnet_Parent' )
                                create index IX_Boxnet_Parent on Boxnet(ParentID)
                                end
                                ";
            command.Connection = this.localMetadataConnection;

            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Any failure while creating the schema is passed on to the caller, so
                // construction or initialization fails rather than continuing without a table.
                throw ex;
            }
        }

        /// <summary>
        /// Get all category entrys that exist in local metadata db
        /// but do not exist on box.net server
        /// </summary>
        /// <param name="newMetadataList"> new entrys lists</param>
        /// <returns>deleted entrys list</returns>
        public override List<BoxNetMetadataEntry> GetDeletedEntry(List<BoxNetMetadataEntry> newMetadataList)
        {
            // Builds the result from the snapshot in oldMetadataList, which LoadOldMetadataList
            // fills.
            List<BoxNetMetadataEntry> listDeletedEntry = new List<BoxNetMetadataEntry>();

            // Each old entry is looked up in the new list with a linear Find, so the cost grows
            // with the product of the two list sizes.
            foreach (BoxNetMetadataEntry oldEntry in this.oldMetadataList)
            {
                // Null items in newMetadataList are skipped by the predicate, so they never match
                // an old entry.
                BoxNetMetadataEntry newEntry = newMetadataList.Find(entry => (entry != null && entry.Id == oldEntry.Id));
                // Only rows flagged OnServer count as deleted. Local-only rows that were never
                // committed are missing from the server list by nature and must not be reported.
                // For example, old rows A (OnServer) and B (not OnServer), with a new list holding
                // neither, yield only A.
                if (newEntry == null && oldEntry.OnServer == true)
                {
                    listDeletedEntry.Add(oldEntry);
                }
            }

            return listDeletedEntry;
        }

        /// <summary>
        /// Literally retrieve old metadata list from local metadata db
        /// </summary>
        public override void LoadOldMetadataList()
        {
            // The list is replaced on every call, so the snapshot always reflects the table at the
            // time of the last load.
            this.oldMetadataList = new List<BoxNetMetadataEntry>();
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "Select * from Boxnet";

            cmd.Connection = this.localMetadataConnection;
            SqlCeDataReader reader = cmd.ExecuteReader(CommandBehavior.Default);

            while (reader.Read())
            {
                // Every column here except ClientPath is cast directly, so a NULL in any of them
                // throws InvalidCastException. ClientPath is read with as and becomes null when
                // the column is NULL.
                this.oldMetadataList.Add(new BoxNetMetadataEntry((string)reader["ID"],
                                                                 (string)reader["ParentID"],
                                                                 (long)reader["ModifiedTime"],
                                                                 (string)reader["Name"],
                                                                 (bool)reader["IsDir"],
                                                                 (bool)reader["IsShared"],
                                                                 (bool)reader["IsDeleted"],
                                                                 (bool)reader["OnServer"],
                                                                 reader["ClientPath"] as string,
                                                                 (bool)reader["IsRenamed"],
                                                                 (bool)reader["IsMoved"]));
            }
        }

        /// <summary>
        /// Try get children directly under the given dir id
        /// </summary>
        /// <param name="children">definitely children list</param>
        /// <param name="dirId">specified dir id</param>
        public void GetChildrenOf(ref List<object> children, string dirId)
        {
            // Walks the tree depth first: each folder is appended and then its whole subtree is
            // appended before the next sibling. A folder 5 holding file a and folder 6, which
            // holds file b, therefore yields 5's children in the order a, 6, b. The order of a and
            // 6 follows the reader, not a sort.
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"Select * from Boxnet Where ParentId = @ParentId";
            cmd.Parameters.Add("@ParentId", dirId);
            cmd.Connection = this.localMetadataConnection;

            try
            {
                SqlCeDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Files get an empty extension string and their stored IsNewDownload flag;
                    // folders get neither.
                    if ((bool)reader["IsDir"] == false)
                    {
                        BoxNetSyncFile child = new BoxNetSyncFile((string)reader["ID"],
                                                                  (string)reader["ParentID"],
                                                                  (long)reader["ModifiedTime"],
                                                                  (string)reader["Name"], 
                                                                  this.Provider,
                                                                  string.Empty, 
                                                                  (long)reader["Length"],
                                                                  (bool)reader["IsShared"],
                                                                  this.ParseCategories((string)reader["Categories"]),
                                                                  (bool)reader["IsNewDownload"],
                                                                  reader["ClientPath"] as string);
                        children.Add(child);
                    }
                    else
                    {
                        BoxNetSyncFolder child = new BoxNetSyncFolder((string)reader["ID"],
                                                                      (string)reader["ParentID"],
                                                                      reader["Name"].ToString(),
                                                                      this.Provider,
                                                                      (long)reader["ModifiedTime"],
                                                                      (bool)reader["IsShared"],
                                                                      this.ParseCategories((string)reader["Categories"]));
                        children.Add(child);
                        // The recursive call appends into the same list passed by ref, so
                        // descendants appear right after their folder.
                        this.GetChildrenOf(ref children, (string)reader["ID"]);
                    }
                }
            }
            catch (Exception)
            {
                // Errors are ignored; the children read so far are kept.
            }
        }

        /// <summary>
        /// Looks up a single entry by its ID and returns null when no row matches; ParentExist and
        /// the sync-object readers use it to resolve parent names.
        /// </summary>
        public BoxNetMetadataEntry TryGetRow(string id)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = @"Select * from Boxnet Where ID = @ID";
            command.Parameters.Add("@ID", id);

            command.Connection = this.localMetadataConnection;
            // SingleRow limits the read to one row, and the loop returns on its first pass, so at
            // most the first matching row is turned into an entry.
            SqlCeDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow);

            while (reader.Read())
            {
                return new BoxNetMetadataEntry((string)reader["ID"],
                                               (string)reader["ParentID"],
                                               (long)reader["ModifiedTime"],
                                               (string)reader["Name"],
                                               (bool)reader["IsDir"],
                                               (bool)reader["IsShared"],
                                               (bool)reader["IsDeleted"],
                                               (bool)reader["OnServer"],
                                               reader["ClientPath"] as string,
                                               (bool)reader["IsRenamed"],
                                               (bool)reader["IsMoved"]);
            }

            return null;
        }

        /// <summary>
        /// Insert a new file or folder entry
        /// </summary>
        /// <param name="id"> Local Path Hash Id</param>
        /// <param name="dirId">Parent Dir Id</param>
        /// <param name="lmt">Last Modification Time</param>
        /// <param name="length">File Length</param>
        /// <param name="isDir">Is Dir</param>
        /// <param name="name">File name</param>
        /// <param name="isShared">is shared or not</param>
        /// <param name="category">category number</param>
        /// <param name="isChanged">if this file has something new need to be uploaded</param>
        /// <param name="onServer">if this entry exists on the server</param>
        /// <param name="clientPath">local client path</param>
        public void InsertBoxNetEntry(string id, string dirId, long lmt, long length, bool isDir, 
            string name, bool isShared, string category, bool isChanged, bool onServer, string clientPath)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            // CreatedTime and IsMoved are not listed. IsMoved takes its column default of 0, and
            // CreatedTime is left NULL.
            cmd.CommandText = @"Insert into Boxnet (ID, ParentID, ModifiedTime, 
                                    Name, IsDir, Length, IsShared, Categories, IsChanged, OnServer, ClientPath,
                                    IsDeleted, IsRenamed, IsNewDownload)
                                    VALUES(@ID, @ParentID, @Last_Modification_Time,
                                    @Name, @IsDir, @Size, @IsShared, @Category, @IsChanged, @OnServer, @ClientPath,
                                            @IsDeleted, @IsRenamed, @IsNewDownload)";

            cmd.Parameters.Add("@ID", id);
            cmd.Parameters.Add("@ParentID", dirId);
            cmd.Parameters.Add("@Last_Modification_Time", lmt);
            cmd.Parameters.Add("@Name", name);
            cmd.Parameters.Add("@IsDir", isDir);
            cmd.Parameters.Add("@Size", length);
            cmd.Parameters.Add("@IsShared", isShared);
            cmd.Parameters.Add("@Category", category);
            cmd.Parameters.Add("@IsChanged", isChanged);
            cmd.Parameters.Add("@OnServer", onServer);
            cmd.Parameters.Add("@ClientPath", clientPath);
            // A new row starts with no pending delete, rename or new-download state, whatever the
            // caller passes for isChanged.
            cmd.Parameters.Add("@IsDeleted", false);
            cmd.Parameters.Add("@IsRenamed", false);
            cmd.Parameters.Add("@IsNewDownload", false);
            cmd.Connection = this.localMetadataConnection;
            
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Only the message is carried into the new exception, so the caller sees a plain
                // Exception whatever the SqlCe error type was.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Refreshes the server-side attributes of an existing row. No flag is touched, and an id
        /// with no row updates nothing without raising an error.
        /// </summary>
        public void UpdateBoxNetEntry(string id, long lmt, long length, string name, bool isShared)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"Update Boxnet set ModifiedTime = @Last_Modification_Time, Name = @Name, 
                                                      Length = @Size, IsShared = @IsShared
                                                where ID = @ID";

            cmd.Parameters.Add("@Last_Modification_Time", lmt);
            cmd.Parameters.Add("@ID", id);
            cmd.Parameters.Add("@Name", name);
            cmd.Parameters.Add("@Size", length);
            cmd.Parameters.Add("@IsShared", isShared);
            cmd.Connection = this.localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Changes only the timestamp of the row with this id, leaving every other column and flag
        /// as it was.
        /// </summary>
        public void UpdateBoxNetEntry(string id, long lmt)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"Update Boxnet set ModifiedTime = @Last_Modification_Time where ID = @ID";

            cmd.Parameters.Add("@Last_Modification_Time", lmt);
            cmd.Parameters.Add("@ID", id);
            cmd.Connection = this.localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Delete the record of a file or a folder
        /// </summary>
        /// <param name="id">The hashid of a file or a folder</param>
        public void DeleteBoxNetEntry(string id)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"Delete from Boxnet where ID = @ID";
            cmd.Parameters.Add("@ID", id);
            cmd.Connection = this.localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Records a local rename. The caller chooses the flags, so passing isChanged true is what
        /// puts the row into GetChangedMetadataEntry's result.
        /// </summary>
        public void RenameBoxNetEntry(string id, long lmt, string name, bool isChanged, bool isRenamed)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"Update Boxnet set Name = @Name, ModifiedTime = @Last_Modification_Time, 
                                IsChanged = @IsChanged, IsRenamed = @IsRenamed where ID = @ID";
            cmd.Parameters.Add("@ID", id);
            cmd.Parameters.Add("@Name", name);
            cmd.Parameters.Add("@Last_Modification_Time", lmt);
            cmd.Parameters.Add("@IsChanged", isChanged);
            cmd.Parameters.Add("@IsRenamed", isRenamed);
            cmd.Connection = this.localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reparents the row and records the move through the caller-supplied flags. ModifiedTime
        /// is not changed here.
        /// </summary>
        public void MoveBoxNetEntry(string id, string dirId, bool isChanged, bool isMoved)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"Update Boxnet set ParentID = @ParentID, 
                                    IsChanged = @IsChanged, IsMoved = @IsMoved where ID = @ID";
            cmd.Parameters.Add("@ParentID", dirId);
            cmd.Parameters.Add("@ID", id);
            cmd.Parameters.Add("@IsChanged", isChanged);
            cmd.Parameters.Add("@IsMoved", isMoved);
            cmd.Connection = this.localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// A soft delete: the row stays in the table with IsDeleted and IsChanged set, so
        /// GetChangedMetadataEntry still returns it. The queries that filter on IsDeleted = 0 or
        /// false (folders, files, layers, searches by parent) stop showing it. ResetFlags later
        /// clears both flags.
        /// </summary>
        public void MarkDeleteBoxNetEntry(string id)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"Update Boxnet set IsDeleted = @IsDeleted,
                                    IsChanged = @IsChanged where ID = @ID";
            cmd.Parameters.Add("@IsDeleted", true);
            cmd.Parameters.Add("@IsChanged", true);
            cmd.Parameters.Add("@ID", id);
            cmd.Connection = this.localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Changes only the sharing flag and raises no pending change.
        /// </summary>
        public void MarkIsSharedBoxNetEntry(string id, bool isShared)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"Update Boxnet set IsShared = @IsShared where ID = @ID";

            cmd.Parameters.Add("@ID", id);
            cmd.Parameters.Add("@IsShared", isShared);
            cmd.Connection = this.localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns every row with pending local edits. This includes soft-deleted rows, which the
        /// caller can tell apart by the IsDeleted value in each entry.
        /// </summary>
        public override List<BoxNetMetadataEntry> GetChangedMetadataEntry()
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"Select * from Boxnet where IsChanged = @IsChanged";
            cmd.Parameters.Add("@IsChanged", true);
            cmd.Connection = this.localMetadataConnection;

            SqlCeDataReader reader = cmd.ExecuteReader();
            List<BoxNetMetadataEntry> list = new List<BoxNetMetadataEntry>();
            while (reader.Read())
            {
                BoxNetMetadataEntry entry = new BoxNetMetadataEntry((string)reader["ID"],
                                                                    (string)reader["ParentID"],
                                                                    (long)reader["ModifiedTime"],
                                                                    (string)reader["Name"],
                                                                    (bool)reader["IsDir"],
                                                                    (bool)reader["IsShared"],
                                                                    (bool)reader["IsDeleted"],
                                                                    (bool)reader["OnServer"],
                                                                    reader["ClientPath"] as string,
                                                                    (bool)reader["IsRenamed"],
                                                                    (bool)reader["IsMoved"]);
                list.Add(entry);
            }

            return list;
        }

        /// <summary>
        /// Get File/Folder Category
        /// </summary>
        /// <param name="primaryKey">HashId or SyncGuid</param>
        /// <returns>Category List</returns>
        public override string GetCategory(string primaryKey)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"Select Categories from Boxnet where ID = @ID";
            cmd.Parameters.Add("@ID", primaryKey);
            cmd.Connection = this.localMetadataConnection;

            // ExecuteScalar gives null when no row matches, and this maps that case to an empty
            // string. A row whose Categories column is NULL yields DBNull, whose ToString is also
            // empty, so both cases look the same to callers.
            object result = cmd.ExecuteScalar();
            if (result == null)
                return string.Empty;
            else
                return result.ToString();
        }
        
        /// <summary>
        /// Change File/Folder Category
        /// </summary>
        /// <param name="primaryKey">HashId or SyncGuid</param>
        /// <param name="categoryId">category id to add</param>
        public override void SetCategory(string primaryKey, int categoryId)
        {
            // Get original category id
            string categoryString = GetCategory(primaryKey);

            // Check if the id already exist in the db
            string[] split = categoryString.Split(',');
            // The check is an exact match on the comma-separated items. With "3,7", adding 7
            // returns here unchanged, while adding 5 continues and stores "3,7,5".
            if (split.Contains(categoryId.ToString()))
                return;

            // Set Category
            if (categoryString.Length > 0)
                categoryString = String.Format("{0},{1}", categoryString, categoryId);
            else
                categoryString = categoryId.ToString();

            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"Update Boxnet set Categories = @Categories where ID = @ID";
            cmd.Parameters.Add("@Categories", categoryString);
            cmd.Parameters.Add("@ID", primaryKey);
            cmd.Connection = this.localMetadataConnection;
            // A failed update is silently dropped, so the caller cannot tell whether the category
            // was stored.
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Delete File/Folder Category
        /// </summary>
        /// <param name="primaryKey">HashId or SyncGuid</param>
        /// <param name="categoryId">category id to remove</param>
        public override void DeleteCategory(string primaryKey, int categoryId)
        {
            // Get original category id
            string categoryString = GetCategory(primaryKey);

            // Check if the id already exist in the db
            string[] split = categoryString.Split(',');
            // Removing an id that is absent, including from an empty category string whose split
            // is a single empty item, leaves the row untouched.
            if (!split.Contains(categoryId.ToString()))
                return;

            // The new array holds one slot fewer than the split, because one matching id is
            // dropped.
            string[] newSplit = new string[split.Length - 1];
            // The remaining ids are written from the last slot backwards, so their order is
            // reversed. Removing 7 from "3,7,5" gives the array [5,3] and stores "5,3".
            int k = newSplit.Length - 1;
            foreach (string tmp in split)
            {
                if (tmp == categoryId.ToString())
                    continue;

                newSplit[k] = tmp;
                k--;
            }

            String newString = String.Join(",", newSplit);

            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"Update Boxnet set Categories = @Categories where ID = @ID";
            cmd.Parameters.Add("@Categories", newString);
            cmd.Parameters.Add("@ID", primaryKey);
            cmd.Connection = this.localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Set guid field with folder object
        /// </summary>
        /// <param name="guidFolder">Guid string</param>
        /// <param name="id">box net object id</param>
        public override void SetGuid(string guidFolder, string id)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            // ClientPath holds the guid that links this row to its local sync folder object;
            // TryGetRowWithGuid and GetIdFromGuid look rows up by this value.
            cmd.CommandText = @"UPDATE Boxnet SET ClientPath = @GuidFolder WHERE ID = @ID";
            cmd.Parameters.Add("@ID", id);
            cmd.Parameters.Add("@GuidFolder", guidFolder);
            cmd.Connection = this.localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Remove a guid variable
        /// Often be usefule used after any change reguard to SyncFolder/SyncFile
        /// happens---like local folder deleted
        /// </summary>
        /// <param name="id"> file/folder ID</param>
        public override void RemoveGuid(string id)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"UPDATE Boxnet SET ClientPath = @GuidFolder WHERE ID = @ID";
            // ClientPath is set back to the empty string that server rows hold.
            cmd.Parameters.Add("@GuidFolder", string.Empty);
            cmd.Parameters.Add("@ID", id);
            cmd.Connection = this.localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Get file/folder corresponding to the guid
        /// if there are several records with the same guid, the last one read is returned
        /// </summary>
        /// <param name="guid">Guid string</param>
        /// <returns>Found entry</returns>
        public override BoxNetMetadataEntry TryGetRowWithGuid(string guid)
        {
            // Returns null when no row carries the guid, because entry stays null through an empty
            // read loop.
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"SELECT * FROM Boxnet WHERE ClientPath = @GuidFolder";
            cmd.Parameters.Add("@GuidFolder", guid);
            cmd.Connection = this.localMetadataConnection;

            SqlCeDataReader reader = null;
            reader = cmd.ExecuteReader();
            
            if (reader != null)
            {
                BoxNetMetadataEntry entry = null;
                while (reader.Read())
                {
                    entry = new BoxNetMetadataEntry((string)reader["ID"],
                                        (string)reader["ParentID"],
                                        (long)reader["ModifiedTime"],
                                        (string)reader["Name"],
                                        (bool)reader["IsDir"],
                                        (bool)reader["IsShared"],
                                        (bool)reader["IsDeleted"],
                                        (bool)reader["OnServer"],
                                        reader["ClientPath"] as string,
                                        (bool)reader["IsRenamed"],
                                        (bool)reader["IsMoved"]);

                }
                return entry;
            }
            return null;
        }

        /// <summary>
        /// Get all folder in sync process
        /// </summary>
        /// <returns> A list of all SyncFolder</returns>
        public override List<SyncFolder> GetAllSyncFolders()
        {
            List<SyncFolder> listAllSyncFolders = new List<SyncFolder>();
            SqlCeCommand cmd = new SqlCeCommand();
            // Only live folders are returned, so soft-deleted folders drop out even before their
            // flags are reset.
            cmd.CommandText = @"SELECT * FROM Boxnet WHERE IsDir = @IsDir AND IsDeleted = 0";
            cmd.Parameters.Add("@IsDir", true);
            cmd.Connection = this.localMetadataConnection;

            try
            {
                SqlCeDataReader reader = cmd.ExecuteReader(CommandBehavior.Default);
                while (reader.Read())
                {
                    BoxNetSyncFolder entry = new BoxNetSyncFolder((string)reader["ID"],
                                                              (string)reader["ParentID"],
                                                              (string)reader["Name"],
                                                              this.Provider,
                                                              (long)reader["ModifiedTime"],
                                                              (bool)reader["IsShared"],
                                                              this.ParseCategories((string)reader["Categories"]));

                    listAllSyncFolders.Add(entry);
                }

                return listAllSyncFolders;
            }
            catch (Exception)
            {
                // Errors are ignored; the folders read so far are returned.
                return listAllSyncFolders;
            }
        }

        public override void ResetFlags(string id)
        {
            // Clears every pending-change flag on one row once the sync engine has handled it.
            // OnServer is not touched.
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"UPDATE Boxnet SET IsChanged = @IsChanged, IsDeleted = @IsDeleted, 
                                   IsRenameD = @IsRenamed, IsMoved = @IsMoved WHERE ID = @ID";
            cmd.Parameters.Add("@IsChanged", false);
            cmd.Parameters.Add("@IsDeleted", false);
            cmd.Parameters.Add("@IsRenamed", false);
            cmd.Parameters.Add("@IsMoved", false);
            // The id is parsed as a 64-bit integer before binding, so an id string that is not a
            // plain number throws FormatException here instead of matching nothing.
            cmd.Parameters.Add("@ID", Int64.Parse(id));

            cmd.Connection = this.localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads the guid stored in ClientPath for this id. It returns null when no row exists and
        /// an empty string when the column is NULL or was cleared by RemoveGuid.
        /// </summary>
        public override string GetFileSyncGuid(string id)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"Select ClientPath from Boxnet where ID = @ID";
            cmd.Parameters.Add("@ID", id);
            cmd.Connection = this.localMetadataConnection;

            object result = cmd.ExecuteScalar();
            if (result == null)
                return null;
            else
                return result.ToString();
        }

        /// <summary>
        /// Get All SyncFiles in the local metadata db
        /// </summary>
        /// <returns> A list of all SyncFile </returns>
        public override List<SyncFile> GetAllSyncFiles()
        {
            List<SyncFile> listAllSyncFiles = new List<SyncFile>();
            SqlCeCommand cmd = new SqlCeCommand();
            // Only live files are returned; soft-deleted rows are left out.
            cmd.CommandText = @"Select * from Boxnet where IsDir = @IsDir AND IsDeleted = @IsDeleted";
            cmd.Parameters.Add("@IsDir", false);
            cmd.Parameters.Add("@IsDeleted", false);
            cmd.Connection = this.localMetadataConnection;

            SqlCeDataReader reader = cmd.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                try
                {
                    string dirId = (string)reader["ParentID"];
                    string dirName = string.Empty;
                    // Only the immediate parent's name is prefixed, so a file two levels deep gets
                    // "parent\name" rather than its full path. Files under "0" keep their bare
                    // name.
                    if (dirId != "0")
                    {
                        // If the parent row is missing, TryGetRow returns null and reading Name
                        // throws; the catch then skips just this file.
                        BoxNetMetadataEntry dirEntry = this.TryGetRow(dirId);
                        dirName = dirEntry.Name;
                    }

                    BoxNetSyncFile entry = new BoxNetSyncFile((string)reader["ID"],
                                                          dirId,
                                                          (long)reader["ModifiedTime"],
                                                          Path.Combine(dirName, (string)reader["Name"]),
                                                          this.Provider,
                                                          string.Empty,
                                                          (long)reader["Length"],
                                                          (bool)reader["IsShared"],
                                                          this.ParseCategories((string)reader["Categories"]),
                                                          (bool)reader["IsNewDownload"],
                                                          (reader["ClientPath"] == DBNull.Value) ? string.Empty:(string)reader["ClientPath"]);

                    listAllSyncFiles.Add(entry);
                }
                catch (Exception)
                {
                    // Errors are ignored; this row is skipped.
                }
            }

            return listAllSyncFiles;
        }

        /// <summary>
        /// Get Layer of SyncFolders
        /// </summary>
        /// <param name="dirId"> if null, get root layer Sync Folders</param>
        /// <returns> A list of SyncFolder</returns>
        public override List<SyncFolder> GetLayerSyncFolders(string dirId)
        {
            List<SyncFolder> listLayerSyncFolders = new List<SyncFolder>();
            SqlCeCommand cmd = new SqlCeCommand();
            // A non-null dirId selects the live folders directly under it.
            if (dirId != null)
            {
                cmd.CommandText = "Select * from Boxnet where ParentID = @ParentID AND IsDir = @IsDir AND IsDeleted = @IsDeleted";
                cmd.Parameters.Add("@ParentID", dirId);
            }
            else
            {
                // A null dirId does not filter on parent at all: it returns every live folder
                // whose ClientPath is not NULL. RemoveGuid writes an empty string rather than
                // NULL, so rows it cleared still match.
                cmd.CommandText = "Select * from Boxnet where ClientPath IS NOT NULL AND IsDir = @IsDir AND IsDeleted = @IsDeleted";
            }
            cmd.Parameters.Add("@IsDir", true);
            cmd.Parameters.Add("@IsDeleted", false);
            cmd.Connection = this.localMetadataConnection;

            try
            {
                SqlCeDataReader reader = cmd.ExecuteReader(CommandBehavior.Default);
                while (reader.Read())
                {
                    BoxNetSyncFolder entry = new BoxNetSyncFolder((string)reader["ID"],
                                                              (string)reader["ParentID"],
                                                              (string)reader["Name"],
                                                              this.Provider,
                                                              (long)reader["ModifiedTime"],
                                                              (bool)reader["IsShared"],
                                                              this.ParseCategories((string)reader["Categories"]));

                    listLayerSyncFolders.Add(entry);
                }

                return listLayerSyncFolders;
            }
            catch (Exception)
            {
                // Errors are ignored; the folders read so far are returned.
                return listLayerSyncFolders;
            }
        }

        /// <summary>
        /// Search File/Folder (Category 0) in local metadata store
        /// </summary>
        /// <param name="searchString">Search String</param>
        /// <param name="parentFolder">Boundary setting</param>
        /// <param name="fileList">outcoming file list</param>
        /// <param name="folderList">outcoming folder list</param>
        public override void SearchFileAndFolderEntry(string searchString, SyncFolder parentFolder, 
            out List<SyncFile> fileList, out List<SyncFolder> folderList)
        {
            // Both out lists are assigned before the guard, so callers always get empty lists
            // rather than null, even for a blank search.
            folderList = new List<SyncFolder>();
            fileList = new List<SyncFile>();

            //Guard code
            if (string.IsNullOrEmpty(searchString))
                return;

            BoxNetSyncFolder parent = parentFolder as BoxNetSyncFolder;
            
            SqlCeCommand cmd = new SqlCeCommand();
            // Only rows with a non-NULL ClientPath are searched. Deleted rows are not filtered out
            // here.
            cmd.CommandText = @"Select * from Boxnet where Name LIKE @Name AND ClientPath IS NOT NULL";
            // The text is wrapped in % wildcards for a contains-match. Any % or _ inside
            // searchString also acts as a LIKE wildcard.
            cmd.Parameters.Add("@Name", "%" + searchString + "%");
            cmd.Connection = this.localMetadataConnection;
            SqlCeDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                if ((bool)reader["IsDir"] == true)
                {
                    BoxNetSyncFolder entry = new BoxNetSyncFolder((string)reader["ID"],
                                                              (string)reader["ParentID"],
                                                              (string)reader["Name"],
                                                              this.Provider,
                                                              (long)reader["ModifiedTime"],
                                                              (bool)reader["IsShared"],
                                                              null);

                    // With no boundary folder, every match is kept. Otherwise IsChildOf climbs the
                    // stored parent chain to decide whether the entry lies under parent.Id.
                    if (parentFolder == null || this.IsChildOf(entry, parent.Id))
                    {
                        folderList.Add(entry);
                    }
                }
                else
                {
                    BoxNetSyncFile entry = new BoxNetSyncFile((string)reader["ID"],
    										  (string)reader["ParentID"],
                                              (long)reader["ModifiedTime"],
                                              (string)reader["Name"],
                                              this.Provider,
											  this.GetExtType((string)reader["Name"], string.Empty),
                                              (long)reader["Length"],
                                              (bool)reader["IsShared"],
                                              this.ParseCategories((string)reader["Categories"]),
											  false,
											  null);
					if (parentFolder == null || this.IsChildOf(entry, parent.Id))
                    {
                        fileList.Add(entry);
                    }                                              
                }
            }
        }

        /// <summary>
        /// Query files and folders of a folder, optionally filtered by category
        /// </summary>
        /// <param name="folder">Boundary of the root search folder</param>
        /// <param name="category">File search category</param>
        /// <param name="files">result file out list</param>
        /// <param name="folders">result folder out list</param>
        /// <param name="ignoreFolder">if ignore boundary or not</param>
        public override void QueryFilesAndFolders(SyncFolder folder, CategoryObject category,
            out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder)
        {
            // ignoreFolder discards the boundary, so dirId becomes "0" and no directory prefix
            // is added to file names.
            if (ignoreFolder)
                folder = null;

            files = new List<SyncFile>();
            folders = new List<SyncFolder>();

            // Without a boundary folder, the query runs against the top level "0".
            string dirId;
            if (folder == null)
                dirId = "0";
            else                
                dirId = (folder as BoxNetSyncFolder).Id;

            string dirName = string.Empty;
            // For any real folder id, a row must exist; otherwise TryGetRow returns null and
            // reading Name throws, since nothing here catches it.
            if (dirId != "0")
            {
                BoxNetMetadataEntry dirEntry = this.TryGetRow(dirId);
                dirName = dirEntry.Name;
            }

            SqlCeCommand cmd = new SqlCeCommand();
            if (ignoreFolder)
            {
               // When the boundary is ignored, every live row with a non-NULL ClientPath is
               // returned, from any depth of the tree.
               cmd.CommandText = @"Select * from Boxnet where ClientPath IS NOT NULL AND IsDeleted = @IsDeleted";
            }
            else
            {
                cmd.CommandText = @"Select * from Boxnet where ParentID = @ParentID AND IsDeleted = @IsDeleted";
                cmd.Parameters.Add("@ParentID", dirId);
            }
            cmd.Parameters.Add("@IsDeleted", false);
            cmd.Connection = this.localMetadataConnection;
            SqlCeDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                if ((bool)reader["IsDir"] == true)
                {
                    // Folders are matched only on the categories stored in their row.
                    List<string> fileCategories = this.ParseCategories((string)reader["Categories"]);
                    if (category != null)
                    {
                        // The filter compares the category id as text against each stored item.
                        // With Categories "2,5", a category of id 5 keeps the folder and id 4
                        // skips it.
                        if (!fileCategories.Contains(category.Id.ToString()))
                            continue;
                    }

                    folders.Add(new BoxNetSyncFolder((string)reader["ID"],
						  (string)reader["ParentID"],
                          (string)reader["Name"],
                          this.Provider,
                          (long)reader["ModifiedTime"],
                          (bool)reader["IsShared"],
                          fileCategories));
                }
                else
                {
                    string ext = string.Empty;
                    List<string> cats = this.ParseCategories((string)reader["Categories"]);
                    // For files, GetExtTypeAndCategory fills in the extension and may extend cats
                    // from the file name, so a file can match a category that is not stored in its
                    // row.
                    this.GetExtTypeAndCategory((string)reader["Name"], ref ext, ref cats);
                    if (category != null)
                    {
                        if (!cats.Contains(category.Id.ToString()))
                            continue;
                    }

                    files.Add(new BoxNetSyncFile((string)reader["ID"],
                                                        (string)reader["ParentID"],
                                                        (long)reader["ModifiedTime"],
                                                        Path.Combine(dirName, (string)reader["Name"]),
                                                        this.Provider,
                                                        ext,
                                                        (long)reader["Length"],
                                                        (bool)reader["IsShared"],
                                                        cats,
                                                        (bool)reader["IsNewDownload"],
                                                        reader["ClientPath"] as string));
                }
            }
        }

        /// <summary>
        /// Get Total File Size in local metadata store db
        /// </summary>
        /// <returns>Total File Size</returns>
        public override long GetTotalStorageSize()
        {
            SqlCeCommand cmd = new SqlCeCommand();
            // Every file row is summed, including soft-deleted ones, because there is no IsDeleted
            // filter. A row with NULL Length throws on the cast.
            cmd.CommandText = @"Select * from Boxnet where IsDir = @IsDir";
            cmd.Parameters.Add("@IsDir", false);
            cmd.Connection = this.localMetadataConnection;
            SqlCeDataReader reader = cmd.ExecuteReader();

            long totalSize = 0;
            while (reader.Read())
            {
                totalSize += (long)reader["Length"];
            }

            return totalSize;
        }

        /// <summary>
        /// Check if the directory's parent exist or not
        /// It is a recursive function and only ends at the root
        /// </summary>
        /// <param name="dirId">start checking directory's id</param>
        /// <returns>yes or no</returns>
        public bool ParentExist(string dirId)
        {
            // "0" is the parent id of top-level entries and has no row of its own, so reaching
            // it ends the climb with success.
            if (dirId == "0")
                return true;

            // Each call reads one ParentID and recurses on it. For example, "12" gives parent "7",
            // "7" gives parent "0", and the result is true.
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"Select ParentID from Boxnet where ID = @ID";
            cmd.Parameters.Add("@ID", dirId);
            cmd.Connection = this.localMetadataConnection;
            object result = cmd.ExecuteScalar();

            // A missing row ends the climb with false. A NULL ParentID comes back as DBNull, whose
            // ToString is empty, so the next lookup finds no row and also ends with false.
            if (result == null)
                return false;
            else
                return this.ParentExist(result.ToString());
        }

        /// <summary>
        /// Replaces a locally created temporary id with the id the server assigned.
        /// </summary>
        public void CommitId(string tempId, string finalId)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            // The row takes the server id and is flagged OnServer. Afterwards, every child still
            // pointing at the old id is moved to the final id so the parent links stay intact.
            cmd.CommandText = "UPDATE Boxnet SET ID = @FinalId, OnServer = @OnServer WHERE ID = @TempId";
            // For example, tempId "t1" and finalId "4567" first turn row t1 into 4567, then move
            // every row with ParentID t1 to ParentID 4567.
            cmd.Parameters.Add("@FinalId", finalId);
            cmd.Parameters.Add("@TempId", tempId);
            cmd.Parameters.Add("@OnServer", true);
            cmd.Connection = this.localMetadataConnection;
            cmd.ExecuteNonQuery();

            SqlCeCommand cmd2 = new SqlCeCommand();
            cmd2.CommandText = "UPDATE Boxnet SET ParentID = @ParentID WHERE ParentID = @ID";
            cmd2.Parameters.Add("@ParentID", finalId);
            cmd2.Parameters.Add("@ID", tempId);
            cmd2.Connection = this.localMetadataConnection;
            cmd2.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the ID of the first row whose ClientPath equals the guid, or null when none
        /// does.
        /// </summary>
        internal string GetIdFromGuid(string guid)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT ID FROM Boxnet WHERE ClientPath = @GuidFolder";
            cmd.Parameters.Add("@GuidFolder", guid);
            cmd.Connection = this.localMetadataConnection;
            object obj = cmd.ExecuteScalar();

            if (obj == null)
                return null;
            else
                return obj.ToString();
        }

        /// <summary>
        /// Check if destfile or destfolder in container object exist
        /// </summary>
        /// <param name="name">File/Folder Name</param>
        /// <param name="dirId">Dir ID</param>
        /// <returns>Null if not exist else Id</returns>
        public string FileOrFolderExist(string name, string dirId)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            // The match ignores IsDeleted, so a soft-deleted entry with the same name in the same
            // folder still counts as existing.
            cmd.CommandText = "SELECT ID FROM Boxnet WHERE Name = @Name AND ParentID = @ParentID";
            cmd.Parameters.Add("@Name", name);
            cmd.Parameters.Add("@ParentID", dirId);
            cmd.Connection = this.localMetadataConnection;
            // When several rows share the name and parent, ExecuteScalar returns the ID from the
            // first row read.
            object obj = cmd.ExecuteScalar();

            if (obj == null)
                return null;
            else
                return obj.ToString();
        }

        /// <summary>
        /// Get SyncFile, called by engine core class
        /// </summary>
        /// <param name="id">Box.Net ID</param>
        /// <returns>SyncFile</returns>
        public SyncFile GetSyncFile(string id)
        {
            // Builds the same file object as GetAllSyncFiles but for one id. The IsDir filter
            // makes a folder id return null.
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"SELECT * FROM Boxnet WHERE IsDir = @IsDir AND ID = @ID";
            cmd.Parameters.Add("@IsDir", false);
            cmd.Parameters.Add("@ID", id);
            cmd.Connection = this.localMetadataConnection;

            SqlCeDataReader reader = cmd.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                try
                {
                    string dirId = (string)reader["ParentID"];
                    string dirName = string.Empty;
                    if (dirId != "0")
                    {
                        // A missing parent row makes reading Name throw; the catch skips the row,
                        // and with no further row the method returns null.
                        BoxNetMetadataEntry dirEntry = this.TryGetRow(dirId);
                        dirName = dirEntry.Name;
                    }

                    BoxNetSyncFile entry = new BoxNetSyncFile((string)reader["ID"],
                                                          dirId,
                                                          (long)reader["ModifiedTime"],
                                                          Path.Combine(dirName, (string)reader["Name"]),
                                                          this.Provider,
                                                          string.Empty,
                                                          (long)reader["Length"],
                                                          (bool)reader["IsShared"],
                                                          this.ParseCategories((string)reader["Categories"]),
                                                          (bool)reader["IsNewDownload"],
                                                          (reader["ClientPath"] == DBNull.Value) ? string.Empty : (string)reader["ClientPath"]);
                    return entry;
                }
                catch (Exception)
                {
                    // Errors are ignored; this row is skipped.
                }
            }

            return null;
        }

        /// <summary>
        /// Get SyncFolder, called by engine core class
        /// </summary>
        /// <param name="id">Box.Net ID</param>
        /// <returns>SyncFolder</returns>
        public SyncFolder GetSyncFolder(string id)
        {
            // Returns null for a file id, an unknown id, or a folder whose parent row is missing.
            // In that last case, reading dirEntry.Name throws and the row is skipped.
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = @"SELECT * FROM Boxnet WHERE IsDir = @IsDir AND ID = @ID";
            cmd.Parameters.Add("@IsDir", true);
            cmd.Parameters.Add("@ID", id);
            cmd.Connection = this.localMetadataConnection;

            SqlCeDataReader reader = cmd.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                try
                {
                    string dirId = (string)reader["ParentID"];
                    string dirName = string.Empty;
                    if (dirId != "0")
                    {
                        // The parent lookup takes part only in that missing-parent check; dirName
                        // is not passed to the folder object, whose name stays its own bare Name.
                        BoxNetMetadataEntry dirEntry = this.TryGetRow(dirId);
                        dirName = dirEntry.Name;
                    }

                    BoxNetSyncFolder entry = new BoxNetSyncFolder((string)reader["ID"],
                                                              dirId,
                                                              (string)reader["Name"],
                                                              this.Provider,
                                                              (long)reader["ModifiedTime"],
                                                              (bool)reader["IsShared"],
                                                              this.ParseCategories((string)reader["Categories"]));
                    
                    return entry;
                }
                catch (Exception)
                {
                    // Errors are ignored; this row is skipped.
                }
            }

            return null;
        }

        #region Recursive Helper Function

        /// <summary>
        /// Check if an object (abject type: SyncFile or SyncFolder)
        /// is inside root id
        /// </summary>
        /// <param name="obj">abject type: SyncFile or SyncFolder</param>
        /// <param name="rootId">root Box.Net ID</param>
        /// <returns>if yes or no</returns>
        public bool IsChildOf(object obj, string rootId)
        {
            // A null obj, which comes from GetSyncFolder finding no folder, ends the climb with
            // false.
            if (obj == null)
                return false;

            // A rootId of "0" returns false here, so nothing counts as a child of the top level
            // even though every entry sits beneath it.
            if (rootId == "0")
                return false;

            // Files and folders follow the same steps; only the cast differs. Any object that is
            // not a BoxNetSyncFile is treated as a folder.
            if (obj is BoxNetSyncFile)
            {
                BoxNetSyncFile file = obj as BoxNetSyncFile;
                if (file.DirId == "0")
                    return false;

                // For example, with rootId "3", a file in folder 7 whose DirId is 3 gives false
                // here, then GetSyncFolder("7") finds folder 7 with DirId 3 and the next call
                // returns true.
                if (file.DirId == rootId)
                    return true;
                else
                {
                    SyncFolder parent = this.GetSyncFolder(file.DirId);
                    // Climbs one folder per call through the stored rows until the parent is
                    // rootId or a folder directly under "0"; if a parent row is missing,
                    // GetSyncFolder returns null and the climb ends with false.
                    return this.IsChildOf(parent, rootId);
                }
            }
            else
            {
                BoxNetSyncFolder folder = obj as BoxNetSyncFolder;
                // A folder directly under the top level has no further parent to climb to, so the
                // answer is false unless an earlier call already matched.
                if (folder.DirId == "0")
                    return false;
                
                if (folder.DirId == rootId)
                    return true;
                else
                {
                    // Each step costs a row lookup through GetSyncFolder plus the parent-name
                    // lookup inside it, so deep entries take proportionally more queries.
                    SyncFolder parent = this.GetSyncFolder(folder.DirId);
                    return this.IsChildOf(parent, rootId);
                }
            }
        }
        #endregion //Recursive, Helper Function

        #endregion

    }
}
