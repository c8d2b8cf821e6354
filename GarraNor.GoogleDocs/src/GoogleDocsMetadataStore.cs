/*
 * Keeps a SQL Server Compact table, GoogleDocsMetadata, that holds one row per Google Docs file or
 * folder keyed by ResourceId, and turns those rows into metadata entries, sync files and sync
 * folders for the provider. initializeTable opens the inherited localMetadataConnection when it is
 * closed and creates the table. Every other method builds one parameterized command on that same
 * connection (two in CommitResourceId) and does not open it itself. MarkDeleteGoogleDocEntry and
 * CommitResourceId set IsChanged, and update, rename and move take it from the caller.
 * GetChangedMetadataEntry collects flagged rows, and ResetFlags clears them and sets OnServer.
 * ClientPath holds the GUID folder name tying a row to its local copy, Category holds a
 * comma-separated id list, and LoadOldMetadataList takes a snapshot that GetDeletedEntry later
 * compares with a newer list passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data.SqlServerCe;
using System.Data.OleDb;
using System.Data;
using Microsoft.Win32;




namespace GarraNor
{
    /// <summary>
    /// Derives from BaseProviderMetadataStore, which supplies the localMetadataConnection and
    /// oldMetadataList used throughout.
    /// </summary>
    public sealed class GoogleDocsMetadataStore : BaseProviderMetadataStore<GoogleDocsMetadataEntry>
    {
        /// <summary>
        /// The provider handed to every GoogleDocsSyncFile and GoogleDocsSyncFolder this store
        /// builds; it is set once, in the constructor.
        /// </summary>
        StorageProvider rootProvider;
        
        /// <summary>
        /// storeName goes to the base class, and provider is kept in rootProvider.
        /// </summary>
        public GoogleDocsMetadataStore(string storeName, StorageProvider provider) : base(storeName)
        {
            rootProvider = provider;
        }

        /// <summary>
        /// Opens the connection only when its state is Closed, then issues CREATE TABLE. If the
        /// table already exists, CREATE TABLE fails, and that error is rethrown as a plain
        /// Exception whose message starts with "GoogleDocsMetadata : ".
        /// </summary>
        protected override void initializeTable()
        {
            try
            {
                if (localMetadataConnection.State == ConnectionState.Closed)
                {
                    localMetadataConnection.Open();
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            SqlCeCommand cmd = new SqlCeCommand();
            // ResourceId is the primary key, so any lookup by it returns at most one row. Only
            // IsDeleted has a default (0); any other column left out of an INSERT is NULL.
            cmd.CommandText = "CREATE TABLE GoogleDocsMetadata(ResourceId nvarchar(255) PRIMARY KEY, ParentId nvarchar(255), FileName nvarchar(255), IsFolder bit , Type nvarchar(max), Length bigint, IsShared bit, IsChanged bit, OnServer bit, LastModifiedTime bigint, ClientPath nvarchar(max), Category nvarchar(max), CategoryChanged bit, IsMoved bit, IsRenamed bit, IsDeleted bit default 0);";
            cmd.Connection = localMetadataConnection;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                 throw new Exception("GoogleDocsMetadata : " + e.Message);
            }
        }

        public override void LoadOldMetadataList()
        {
            // Replaces the previous snapshot rather than adding to it, so each call reflects the
            // table as it is now, including rows flagged IsDeleted.
            oldMetadataList = new List<GoogleDocsMetadataEntry>();
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT * FROM GoogleDocsMetadata";
            cmd.Connection = localMetadataConnection;
            SqlCeDataReader dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                // ClientPath is read with as, so a NULL there becomes null. IsDeleted is not
                // copied onto the entry here, unlike in GetChangedMetadataEntry.
                oldMetadataList.Add(new GoogleDocsMetadataEntry(
                        (string)dr["ResourceId"],
                        (string)dr["ParentId"],
                        (long)dr["LastModifiedTime"],
                        (string)dr["FileName"],
                        (long)dr["Length"],
                        (bool)dr["IsFolder"],
                        (bool)dr["IsShared"],
                        (bool)dr["IsChanged"],
                        (bool)dr["OnServer"],
                        dr["ClientPath"] as string,
                        (bool)dr["IsMoved"],
                        (bool)dr["IsRenamed"]
                    )
                );
            }
        }

        /// <summary>
        /// An old entry counts as deleted when no entry in newMetadataTable has its ResourceId and
        /// it is marked OnServer; entries with OnServer false are left out. For example, old A
        /// (OnServer true) and old B (OnServer false), with neither in the new list, give only A.
        /// Each old entry scans the whole new list, so the cost grows with the product of the two
        /// sizes. The comparison uses the snapshot that LoadOldMetadataList put in oldMetadataList.
        /// </summary>
        public override List<GoogleDocsMetadataEntry> GetDeletedEntry(List<GoogleDocsMetadataEntry> newMetadataTable)
        {
            List<GoogleDocsMetadataEntry> deletedList = new List<GoogleDocsMetadataEntry>();
            foreach (GoogleDocsMetadataEntry oldEntry in oldMetadataList)
            {
                GoogleDocsMetadataEntry hit = newMetadataTable.Find(r => r.ResourceId == oldEntry.ResourceId);
                if (hit == null && oldEntry.OnServer) deletedList.Add(oldEntry);
            }
            return deletedList;
        }

        /// <summary>
        /// Returns null both when ExecuteReader throws and when no row matches. The loop keeps the
        /// last row read, and because ResourceId is the primary key there is at most one.
        /// </summary>
        public GoogleDocsMetadataEntry TryGetRow(string resourceId)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT * FROM GoogleDocsMetadata WHERE ResourceId=@ResourceId";
            cmd.Parameters.Add("@ResourceId", resourceId);
            cmd.Connection = localMetadataConnection;

            SqlCeDataReader dr = null;
            try
            {
                dr = cmd.ExecuteReader();
            }
            catch (Exception)
            {
                return null;
            }
            if (dr != null)
            {
                GoogleDocsMetadataEntry row = null;
                while (dr.Read())
                {
                    row = new GoogleDocsMetadataEntry((string)dr["ResourceId"], (string)dr["ParentId"], (long)dr["LastModifiedTime"], (string)dr["FileName"], (long)dr["Length"], (bool)dr["IsFolder"], (bool)dr["IsShared"], (bool)dr["IsChanged"], (bool)dr["OnServer"], dr["ClientPath"] as string, (bool)dr["IsMoved"], (bool)dr["IsRenamed"]);
                }
                return row;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Copies only eight columns into the dictionary, under their column names.
        /// LastModifiedTime is unboxed to long and the rest stay as read, so NULL columns appear as
        /// DBNull.Value. When no row matches, entry is an empty dictionary rather than null. It is
        /// null only when the query or a read throws.
        /// </summary>
        public void TryGetRow(string resourceId, out Dictionary<string, object> entry)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT * FROM GoogleDocsMetadata WHERE ResourceId=@ResourceId";
            cmd.Parameters.Add("@ResourceId", resourceId);
            cmd.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader dr = cmd.ExecuteReader();
                entry = new Dictionary<string, object>();
                if (dr != null)
                {
                    while (dr.Read())
                    {
                        entry.Add("LastModifiedTime", (long)dr["LastModifiedTime"]);
                        entry.Add("FileName", dr["FileName"]);
                        entry.Add("IsFolder", dr["IsFolder"]);
                        entry.Add("ClientPath", dr["ClientPath"]);
                        entry.Add("Type", dr["Type"]);
                        entry.Add("Length", dr["Length"]);
                        entry.Add("IsShared", dr["IsShared"]);
                        entry.Add("Category", dr["Category"]);
                    }
                }
                else
                {
                    entry = null;
                }
            }
            catch (Exception)
            {
                entry = null;
            }
        }

        /// <summary>
        /// Looks a row up by ClientPath, the GUID folder name that SetGuid writes. ClientPath is
        /// not a key, so when several rows share it the last one read is returned. The result is
        /// null when none match or the query throws. The seven-argument constructor used here gets
        /// Type and IsShared but not IsFolder, the change flags or ClientPath.
        /// </summary>
        public override GoogleDocsMetadataEntry TryGetRowWithGuid(string guid)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT * FROM GoogleDocsMetadata WHERE ClientPath=@GUID";
            cmd.Parameters.Add("@GUID", guid);
            cmd.Connection = localMetadataConnection;

            SqlCeDataReader dr = null;
            try
            {
                dr = cmd.ExecuteReader();
            }
            catch (Exception)
            {
                return null;
            }
            if (dr != null)
            {
                GoogleDocsMetadataEntry row = null;
                while (dr.Read())
                {
                    row = new GoogleDocsMetadataEntry((string)dr["ResourceId"], (string)dr["ParentId"], (long)dr["LastModifiedTime"], (string)dr["FileName"], (long)dr["Length"], (string)dr["Type"], (bool)dr["IsShared"]);
                }
                return row;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// CategoryChanged, IsMoved and IsRenamed start false, and IsDeleted takes its column
        /// default of 0. Inserting a resourceId that already exists breaks the primary key, and
        /// that exception reaches the caller.
        /// </summary>
        public void InsertGoogleDocEntry(string resourceId, string parentId, long lmt, string fileName, bool isFolder, string type, long length, bool isShared, string category, bool isChanged, bool onServer, string clientPath)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "INSERT INTO GoogleDocsMetadata(ResourceId, ParentId, LastModifiedTime, FileName, IsFolder, Type, Length, IsShared, Category, IsChanged, OnServer, ClientPath, CategoryChanged, IsMoved, IsRenamed) VALUES(@resourceId, @parentId, @lmt, @fileName, @isFolder, @type, @Length, @isShared, @category, @isChanged , @onServer, @clientPath, @categoryChanged, @isMoved, @isRenamed);";
            cmd.Parameters.Add("@resourceId", resourceId);
            cmd.Parameters.Add("@parentId", parentId);
            cmd.Parameters.Add("@lmt", lmt);
            cmd.Parameters.Add("@fileName", fileName);
            cmd.Parameters.Add("@isFolder", isFolder);
            cmd.Parameters.Add("@type", type);
            cmd.Parameters.Add("@Length", length);
            cmd.Parameters.Add("@isShared", isShared);
            cmd.Parameters.Add("@category", category);
            cmd.Parameters.Add("@isChanged", isChanged);
            cmd.Parameters.Add("@onServer", onServer);
            cmd.Parameters.Add("@clientPath", clientPath);
            cmd.Parameters.Add("@categoryChanged", false);
            cmd.Parameters.Add("@isMoved", false);
            cmd.Parameters.Add("@isRenamed", false);
            cmd.Connection = localMetadataConnection;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                throw  e;
            }
        }

        /// <summary>
        /// Changes LastModifiedTime only; the change flags stay as they are. An unknown resourceId
        /// updates nothing and raises no error.
        /// </summary>
        public void UpdateGoogleDocLmt(string resourceId, long lmt)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "UPDATE GoogleDocsMetadata SET LastModifiedTime=@LastModifiedTime WHERE ResourceId=@ResourceId";
            cmd.Parameters.Add("@LastModifiedTime", lmt);
            cmd.Parameters.Add("@ResourceId", resourceId);
            cmd.Connection = localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Overwrites the parent, name, time, sharing and IsChanged columns in one statement.
        /// IsMoved and IsRenamed are not touched here; MoveGoogleDocEntry and RenameGoogleDocEntry
        /// set those.
        /// </summary>
        public void UpdateGoogleDocEntry(string resourceId, string parentId, long lmt, string fileName, bool isShared, bool isChanged)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "UPDATE GoogleDocsMetadata SET LastModifiedTime=@lmt, ParentId=@parentId, FileName=@fileName, IsShared=@isShared, IsChanged=@isChanged WHERE ResourceId=@resourceId;";
            cmd.Parameters.Add("@lmt", lmt);
            cmd.Parameters.Add("@parentId", parentId);
            cmd.Parameters.Add("@resourceId", resourceId);
            cmd.Parameters.Add("@fileName", fileName);
            cmd.Parameters.Add("@isShared", isShared);
            cmd.Parameters.Add("@isChanged", isChanged);
            cmd.Connection = localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes the row outright, unlike MarkDeleteGoogleDocEntry. Rows whose ParentId names
        /// this row keep that ParentId.
        /// </summary>
        public void DeleteGoogleDocEntry(string resourceId)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "DELETE FROM GoogleDocsMetadata WHERE ResourceId = @ResourceId;";
            cmd.Parameters.Add("@ResourceId", resourceId);
            cmd.Connection = localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// A set IsDeleted flag takes a row out of GetAllSyncFiles, GetLayerSyncFolders and
        /// QueryFilesAndFolders, which all ask for IsDeleted = false. IsChanged is set too, so
        /// GetChangedMetadataEntry picks the row up.
        /// </summary>
        public void MarkDeleteGoogleDocEntry(string resourceId)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "UPDATE GoogleDocsMetadata SET IsDeleted = @IsDeleted, IsChanged = @IsChanged WHERE ResourceId = @ResourceId;";
            cmd.Parameters.Add("@ResourceId", resourceId);
            cmd.Parameters.Add("@IsDeleted", true);
            cmd.Parameters.Add("@IsChanged", true);
            cmd.Connection = localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Changes IsShared alone and does not set IsChanged, so GetChangedMetadataEntry does not
        /// report this change by itself.
        /// </summary>
        public void MarkIsSharedGoogleDocEntry(string resourceId, bool isShared)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "UPDATE GoogleDocsMetadata SET IsShared = @IsShared WHERE ResourceId = @ResourceId;";
            cmd.Parameters.Add("@IsShared", isShared);
            cmd.Parameters.Add("@ResourceId", resourceId);
            cmd.Connection = localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Both flags come from the caller; ResetFlags is what clears IsRenamed and IsChanged
        /// together.
        /// </summary>
        public void RenameGoogleDocEntry(string resourceId, string fileName, bool isChanged, bool isRenamed)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "UPDATE GoogleDocsMetadata SET FileName = @FileName, IsChanged=@IsChanged, IsRenamed=@IsRenamed WHERE ResourceId = @ResourceId;";
            cmd.Parameters.Add("@ResourceId", resourceId);
            cmd.Parameters.Add("@FileName", fileName);
            cmd.Parameters.Add("@IsChanged", isChanged);
            cmd.Parameters.Add("@IsRenamed", isRenamed);
            cmd.Connection = localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Follows the same pattern as the rename: ParentId is replaced, and IsChanged and IsMoved
        /// come from the caller.
        /// </summary>
        public void MoveGoogleDocEntry(string resourceId, string parentId, bool isChanged, bool isMoved)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "UPDATE GoogleDocsMetadata SET ParentId = @ParentId, IsChanged=@IsChanged, IsMoved=@IsMoved WHERE ResourceId = @ResourceId;";
            cmd.Parameters.Add("@ParentId", parentId);
            cmd.Parameters.Add("@ResourceId", resourceId);
            cmd.Parameters.Add("@IsChanged", isChanged);
            cmd.Parameters.Add("@IsMoved", isMoved);
            cmd.Connection = localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Swaps a temporary resource id for the final one in two steps. First the row itself gets
        /// the new id and IsChanged true; then every row whose ParentId is the temporary id is
        /// repointed, so a folder's children follow it. For example, with temp "t1" and final "f9",
        /// row t1 becomes f9 and its children with ParentId t1 get ParentId f9. The two statements
        /// run separately, with no transaction around them. If finalResourceId already exists, the
        /// first update breaks the primary key and throws before the children are touched.
        /// </summary>
        public void CommitResourceId(string tempResourceId, string finalResourceId)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "UPDATE GoogleDocsMetadata SET ResourceId = @ResourceId, IsChanged=@IsChanged WHERE ResourceId = @tempResourceId;";
            cmd.Parameters.Add("@ResourceId", finalResourceId);
            cmd.Parameters.Add("@IsChanged", true);
            cmd.Parameters.Add("@tempResourceId", tempResourceId);
            cmd.Connection = localMetadataConnection;
            cmd.ExecuteNonQuery();
            SqlCeCommand cmd1 = new SqlCeCommand();
            cmd1.CommandText = "UPDATE GoogleDocsMetadata SET ParentId = @ResourceId WHERE ParentId = @tempResourceId;";
            cmd1.Parameters.Add("@ResourceId", finalResourceId);
            cmd1.Parameters.Add("@tempResourceId", tempResourceId);
            cmd1.Connection = localMetadataConnection;
            cmd1.ExecuteNonQuery();
        }

        /// <summary>
        /// ResetFlags clears IsChanged, IsRenamed and IsMoved together and marks the row as on the
        /// server. CategoryChanged is left as it is.
        /// </summary>
        public override void ResetFlags(string resourceId)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "UPDATE GoogleDocsMetadata SET IsChanged = @IsChanged, OnServer = @OnServer, IsRenamed = @IsRenamed, IsMoved = @IsMoved WHERE ResourceId = @ResourceId;";
            cmd.Parameters.Add("@IsChanged", false);
            cmd.Parameters.Add("@OnServer", true);
            cmd.Parameters.Add("@IsRenamed", false);
            cmd.Parameters.Add("@IsMoved", false);
            cmd.Parameters.Add("@ResourceId", resourceId);
            cmd.Connection = localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads every file row, whatever its IsDeleted flag, and builds files named by the bare
        /// FileName with no parent folder. ResourceId, ParentId, FileName and Type go through
        /// ToString, so a NULL there becomes an empty string, while a NULL ClientPath stays null.
        /// Any exception, including a failed cast on one row, ends the read and returns the files
        /// gathered so far.
        /// </summary>
        public List<SyncFile> GetAllGuidFile()
        {
            List<SyncFile> fileList = new List<SyncFile>();
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT * FROM GoogleDocsMetadata WHERE IsFolder = 0";
            cmd.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    GoogleDocsSyncFile file = new GoogleDocsSyncFile(dr["ResourceId"].ToString(), dr["ParentId"].ToString(), (long)dr["LastModifiedTime"], dr["FileName"].ToString(), rootProvider, dr["Type"].ToString(), (long)dr["Length"], (bool)dr["IsShared"], ParseCategories((string)dr["Category"]), (bool)dr["CategoryChanged"], dr["ClientPath"] as string);
                    fileList.Add(file);
                }
            }
            catch (Exception e)
            {

            }
            return fileList;
        }

        /// <summary>
        /// Returns the non-folder row with this id, or null when there is none. The name gets the
        /// parent folder's FileName, looked up through TryGetRow, in front of it: parent "Reports"
        /// and file "q1.xls" give "Reports\q1.xls" on Windows. Only the direct parent is added, not
        /// a full path, and a parent that cannot be found leaves the bare name.
        /// </summary>
        public SyncFile GetSyncFile(string resourceId)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT ResourceId, ParentId, LastModifiedTime, FileName, Category, Length, IsShared, Type, CategoryChanged, ClientPath FROM GoogleDocsMetadata WHERE IsFolder = @IsFolder AND ResourceId = @ResourceId";
            cmd.Parameters.Add("@IsFolder", false);
            cmd.Parameters.Add("@ResourceId", resourceId);
            cmd.Connection = localMetadataConnection;
            SqlCeDataReader dr = cmd.ExecuteReader(CommandBehavior.Default);
            while (dr.Read())
            {
                // A row that throws while being built is skipped. With at most one matching row,
                // this method then returns null.
                try
                {
                    string parentId = (string)dr["ParentId"];
                    string parentFileName = string.Empty;
                    if (!string.IsNullOrEmpty(parentId))
                    {
                        GoogleDocsMetadataEntry entry = TryGetRow(parentId);
                        if (entry != null)
                        {
                            parentFileName = entry.FileName;
                        }
                    }

                    GoogleDocsSyncFile file = new GoogleDocsSyncFile
                           (
                               (string)dr["ResourceId"],
                               (string)dr["ParentId"],
                               (long)dr["LastModifiedTime"],
                               Path.Combine(parentFileName, (string)dr["FileName"]),
                               rootProvider,
                               (string)dr["Type"],
                               (long)dr["Length"],
                               (bool)dr["IsShared"],
                               ParseCategories((string)dr["Category"]),
                               (bool)dr["CategoryChanged"],
                               dr["ClientPath"] != DBNull.Value ? (string)dr["ClientPath"] : string.Empty
                               );
                    return file;
                }
                catch (Exception e) { }
            }
            return null;
        }

        /// <summary>
        /// Returns the folder row with this id, or null. Unlike GetSyncFile it has no try, so a
        /// failed query or cast reaches the caller. IsChildOf relies on the null result to end its
        /// walk when a parent is missing.
        /// </summary>
        public SyncFolder GetSyncFolder(string resourceId)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT ResourceId, ParentId, LastModifiedTime, FileName, Length, IsShared, Category FROM GoogleDocsMetadata WHERE IsFolder = @IsFolder AND ResourceId = @ResourceId";
            cmd.Parameters.Add("@IsFolder", true);
            cmd.Parameters.Add("@ResourceId", resourceId);
            cmd.Connection = localMetadataConnection;
            SqlCeDataReader dr = cmd.ExecuteReader(CommandBehavior.SingleRow);
            while (dr.Read())
            {
                GoogleDocsSyncFolder folder = new GoogleDocsSyncFolder((string)dr["ResourceId"], (string)dr["ParentId"],
                    (string)dr["FileName"], rootProvider, (long)dr["LastModifiedTime"], (bool)dr["IsShared"], ParseCategories((string)dr["Category"]));
                return folder;
            }
            return null;
        }

        /// <summary>
        /// Builds each file not flagged IsDeleted the same way as GetSyncFile, with the direct
        /// parent folder's name in front. A row whose read or build throws is left out, and the
        /// other rows are still listed.
        /// </summary>
        public override List<SyncFile> GetAllSyncFiles()
        {
            List<SyncFile> fileList = new List<SyncFile>();
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT ResourceId, ParentId, LastModifiedTime, FileName, Category, Length, IsShared, Type, CategoryChanged, ClientPath FROM GoogleDocsMetadata WHERE IsFolder = @IsFolder AND IsDeleted = @IsDeleted";
            cmd.Parameters.Add("@IsFolder", false);
            cmd.Parameters.Add("@IsDeleted", false);
            cmd.Connection = localMetadataConnection;
            SqlCeDataReader dr = cmd.ExecuteReader(CommandBehavior.Default);
            while (dr.Read())
            {
                try
                {
                    string parentId = (string)dr["ParentId"];
                    string parentFileName = string.Empty;
                    if (!string.IsNullOrEmpty(parentId))
                    {
                        GoogleDocsMetadataEntry entry = TryGetRow(parentId);
                        if (entry != null)
                        {
                            parentFileName = entry.FileName;
                        }
                    }
                    GoogleDocsSyncFile file = new GoogleDocsSyncFile
                                             (
                                                 (string)dr["ResourceId"],
                                                 (string)dr["ParentId"],
                                                 (long)dr["LastModifiedTime"],
                                                 Path.Combine(parentFileName, (string)dr["FileName"]),
                                                 rootProvider,
                                                 (string)dr["Type"],
                                                 (long)dr["Length"],
                                                 (bool)dr["IsShared"],
                                                 ParseCategories((string)dr["Category"]),
                                                 (bool)dr["CategoryChanged"],
                                                 dr["ClientPath"] != DBNull.Value ? (string)dr["ClientPath"] : string.Empty
                                                 );
                    fileList.Add(file);
                }
                catch (Exception e) { }
            }
            return fileList;
        }

        /// <summary>
        /// A null parentId selects top-level folders with ParentId IS NULL, because an equality
        /// test never matches NULL in SQL. An empty string is not null and matches only rows that
        /// store ''. Folders flagged IsDeleted are left out, and any exception returns the folders
        /// gathered so far.
        /// </summary>
        public override List<SyncFolder> GetLayerSyncFolders(string parentId)
        {
            List<SyncFolder> folderList = new List<SyncFolder>();
            SqlCeCommand cmd = new SqlCeCommand();
            if (parentId != null)
            {
                cmd.CommandText = "SELECT ResourceId, ParentId, LastModifiedTime, FileName, Length, IsShared, Category FROM GoogleDocsMetadata WHERE IsFolder = @IsFolder AND IsDeleted = @IsDeleted AND ParentId =@ParentId";
                cmd.Parameters.Add("@ParentId", parentId);
            }
            else
            {
                cmd.CommandText = "SELECT ResourceId, ParentId, LastModifiedTime, FileName, Length, IsShared, Category FROM GoogleDocsMetadata WHERE IsFolder = @IsFolder AND IsDeleted = @IsDeleted AND ParentId IS Null";
            }
            cmd.Parameters.Add("@IsFolder", true);
            cmd.Parameters.Add("@IsDeleted", false);
            cmd.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader dr = cmd.ExecuteReader(CommandBehavior.Default);
                while (dr.Read())
                {
                    // ParentId is read with as here, so a folder stored with a NULL parent is
                    // built with a null ParentId.
                    GoogleDocsSyncFolder folder = new GoogleDocsSyncFolder((string)dr["ResourceId"], dr["ParentId"] as string,
                        (string)dr["FileName"], rootProvider, (long)dr["LastModifiedTime"], (bool)dr["IsShared"], ParseCategories((string)dr["Category"]));
                    folderList.Add(folder);
                }
                return folderList;
            }
            catch (Exception e)
            {
                return folderList;
            }
        }

        /// <summary>
        /// Any exception ends the read and returns the folders gathered so far.
        /// </summary>
        public override List<SyncFolder> GetAllSyncFolders()
        {
            List<SyncFolder> folderList = new List<SyncFolder>();
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT ResourceId, ParentId, LastModifiedTime, FileName, Length, IsShared, Category FROM GoogleDocsMetadata WHERE IsFolder = @IsFolder";
            cmd.Parameters.Add("@IsFolder", true);
            cmd.Connection = localMetadataConnection;
            // This lists every folder row, including those whose IsDeleted flag is set.
            try
            {
                SqlCeDataReader dr = cmd.ExecuteReader(CommandBehavior.Default);
                while (dr.Read())
                {
                    GoogleDocsSyncFolder folder = new GoogleDocsSyncFolder((string)dr["ResourceId"], (string)dr["ParentId"],
                        (string)dr["FileName"], rootProvider, (long)dr["LastModifiedTime"], (bool)dr["IsShared"], ParseCategories((string)dr["Category"]));
                    folderList.Add(folder);
                }
                return folderList;
            }
            catch (Exception e)
            {
                return folderList;
            }
        }

        /// <summary>
        /// Stores the GUID folder name in ClientPath. That column is what TryGetRowWithGuid,
        /// GetParentId and GetFileSyncGuid read.
        /// </summary>
        public override void SetGuid(string guidFolder, string resourceId)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "UPDATE GoogleDocsMetadata SET ClientPath=@GUID WHERE ResourceId = @ResourceId";
            cmd.Parameters.Add("@ResourceId", resourceId);
            cmd.Parameters.Add("@GUID", guidFolder);
            cmd.Connection = localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns null only when no row has this id. For a row whose ClientPath is NULL the scalar
        /// is DBNull, whose ToString gives an empty string, so that case returns "" rather than
        /// null.
        /// </summary>
        public override string GetFileSyncGuid(string resourceId)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT ClientPath FROM GoogleDocsMetadata WHERE ResourceId=@ResourceId";
            cmd.Parameters.Add("@ResourceId", resourceId);
            cmd.Connection = localMetadataConnection;
            var obj = cmd.ExecuteScalar();
            if (obj == null) return null;
            else return obj.ToString();
        }

        /// <summary>
        /// Writing NULL here means TryGetRowWithGuid and GetParentId no longer find this row.
        /// </summary>
        public override void RemoveGuid(string resourceId)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "UPDATE GoogleDocsMetadata SET ClientPath=@GUID WHERE ResourceId=@ResourceId";
            // DBNull.Value makes the parameter write SQL NULL into ClientPath.
            cmd.Parameters.Add("@GUID", DBNull.Value);
            cmd.Parameters.Add("@ResourceId", resourceId);
            cmd.Connection = localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The resource id of the row whose local copy is in the GUID folder named; null when none.
        /// </summary>
        public string TryGetAbsPathResourceId(string guid)
        {
            GoogleDocsMetadataEntry entry = TryGetRowWithGuid(guid);
            return entry == null ? null : entry.ResourceId;
        }

        /// <summary>
        /// Returns the ParentId of the first row read whose ClientPath equals this GUID. The result
        /// is null when no row matches, and an empty string when that row's ParentId is NULL.
        /// </summary>
        internal string GetParentId(string clientPath)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT ParentId FROM GoogleDocsMetadata WHERE ClientPath=@GUID";
            cmd.Parameters.Add("@GUID", clientPath);
            cmd.Connection = localMetadataConnection;
            var obj = cmd.ExecuteScalar();
            if (obj == null) return null;
            else return obj.ToString();
        }

        /// <summary>
        /// Walks the tree depth first, appending to the caller's list. Each child row is appended
        /// in the order read, and a folder is followed at once by its whole subtree before the next
        /// sibling. Rows flagged IsDeleted are included, and file names are bare, with no parent
        /// prefix. Each level has its own catch, so an error inside a subfolder stops only that
        /// subfolder's listing, and the outer level goes on.
        /// </summary>
        public void GetChildrenOf(ref List<object> children, string parentResourceId)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT * FROM GoogleDocsMetadata WHERE ParentId = @ParentId";
            cmd.Parameters.Add("@ParentId", parentResourceId);
            cmd.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    if (!(bool)dr["IsFolder"])
                    {
                        GoogleDocsSyncFile file = new GoogleDocsSyncFile(dr["ResourceId"].ToString(), dr["ParentId"].ToString(),
                            (long)dr["LastModifiedTime"], dr["FileName"].ToString(), rootProvider, dr["Type"].ToString(),
                            (long)dr["Length"], (bool)dr["IsShared"], ParseCategories((string)dr["Category"]), (bool)dr["CategoryChanged"], dr["ClientPath"] as string);
                        children.Add(file);
                    }
                    else
                    {
                        GoogleDocsSyncFolder folder = new GoogleDocsSyncFolder(dr["ResourceId"].ToString(), dr["ParentId"].ToString(),
                            dr["FileName"].ToString(), rootProvider, (long)dr["LastModifiedTime"], (bool)dr["IsShared"], ParseCategories((string)dr["Category"]));
                        children.Add(folder);
                        // The recursive call runs while this level's reader is still open and adds
                        // to the same list through ref.
                        GetChildrenOf(ref children, dr["ResourceId"].ToString());
                    }
                }
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Returns "" both when the row is missing and when Category is NULL, because DBNull's
        /// ToString is empty.
        /// </summary>
        public override string GetCategory(string resourceId)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT Category FROM GoogleDocsMetadata WHERE ResourceId = @ResourceId";
            cmd.Parameters.Add("@ResourceId", resourceId);
            cmd.Connection = localMetadataConnection;
            var obj = cmd.ExecuteScalar();
            if (obj == null) return string.Empty;
            else return obj.ToString();
        }

        public override void SetCategory(string resourceId, int categoryId)
        {
            string category = GetCategory(resourceId);
            // An empty value splits into a single empty string, which never equals a number's
            // text, so the new id is still added.
            string[] categoryIds = category.Split(',');
            // An id that is already in the list leaves the row unchanged and runs no update.
            if (categoryIds.Contains(categoryId.ToString()))
            {
                return;
            }
            // New ids are appended with ','. For example, an empty value plus id 4 gives "4", and
            // then adding 7 gives "4,7".
            if (category.Length > 0)
            {
                category += "," + categoryId;
            }
            else
            {
                category = categoryId.ToString();
            }
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "UPDATE GoogleDocsMetadata SET Category = @Category WHERE ResourceId = @ResourceId";
            cmd.Parameters.Add("@Category", category);
            cmd.Parameters.Add("@ResourceId", resourceId);
            cmd.Connection = localMetadataConnection;
            // Update errors are swallowed, and an unknown resourceId updates nothing.
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {

            }
        }

        public override void DeleteCategory(string resourceId, int categoryId)
        {
            string category = GetCategory(resourceId);
            string[] categoryIds = category.Split(',');
            // An id that is not in the list returns without writing anything.
            if (!categoryIds.Contains(categoryId.ToString()))
            {
                return;
            }
            else
            {
                // The result holds one fewer id than before. It is filled from the end, so the
                // remaining ids are stored in reverse order: 3, 5, 7 minus 5 is written as 7 then
                // 3, joined with ','.
                string[] newCategoryIds = new string[categoryIds.Length - 1];
                int index = newCategoryIds.Length - 1;
                foreach (string id in categoryIds)
                {
                    if (id != categoryId.ToString())
                    {
                        newCategoryIds[index] = id;
                        index--;
                    }
                }
                // Removing the only id gives an empty array, which joins to "", the same value
                // SetCategory treats as empty.
                string newCategory = string.Join(",", newCategoryIds);
                {
                    SqlCeCommand cmd = new SqlCeCommand();
                    cmd.CommandText = "UPDATE GoogleDocsMetadata SET Category = @Category WHERE ResourceId = @ResourceId";
                    cmd.Parameters.Add("@Category", newCategory);
                    cmd.Parameters.Add("@ResourceId", resourceId);
                    cmd.Connection = localMetadataConnection;
                    cmd.ExecuteNonQuery();
                }
                return;
            }
        }

        /// <summary>
        /// Returns every row with IsChanged set, including rows marked deleted. A failed query or
        /// cast reaches the caller.
        /// </summary>
        public override List<GoogleDocsMetadataEntry> GetChangedMetadataEntry()
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT * FROM GoogleDocsMetadata WHERE IsChanged = @IsChanged";
            cmd.Parameters.Add("@IsChanged", true);
            cmd.Connection = localMetadataConnection;
            SqlCeDataReader dr = cmd.ExecuteReader();
            List<GoogleDocsMetadataEntry> entryList = new List<GoogleDocsMetadataEntry>();
            while (dr.Read())
            {
                GoogleDocsMetadataEntry entry = new GoogleDocsMetadataEntry((string)dr["ResourceId"], (string)dr["ParentId"], (long)dr["LastModifiedTime"], (string)dr["FileName"],
                    (long)dr["Length"], (bool)dr["IsFolder"], (bool)dr["IsShared"], (bool)dr["IsChanged"], (bool)dr["OnServer"], dr["ClientPath"] as string, (bool)dr["IsMoved"], (bool)dr["IsRenamed"]);
                // IsDeleted is copied onto the entry separately because the constructor does not
                // take it.
                entry.IsDeleted = (bool)dr["IsDeleted"];
                entryList.Add(entry);
            }
            return entryList;
        }

        /// <summary>
        /// Walks up from searchId through allFolder by ParentId until it reaches rootId. It returns
        /// true when searchId is rootId itself, and false at an empty id or when searchId matches
        /// no GoogleDocsSyncFolder in the list. For example, with c under b under root a, c finds
        /// b, b finds a, and the result is true. Items of other SyncFolder types are skipped.
        /// </summary>
        private bool isSameOrBelow(string searchId, string rootId, List<SyncFolder> allFolder)
        {
            if (searchId == string.Empty) return false;
            if (searchId == rootId) return true;
            foreach (SyncFolder sf in allFolder)
            {
                if (sf is GoogleDocsSyncFolder)
                {
                    GoogleDocsSyncFolder folder = sf as GoogleDocsSyncFolder;
                    if (searchId == folder.ResourceId)
                    {
                        return isSameOrBelow(folder.ParentId, rootId, allFolder);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Matches FileName with LIKE and the text wrapped in %, so any name containing the text is
        /// found, and %, _ or [ typed in searchString act as LIKE patterns. A null or empty search
        /// string returns two empty lists without querying. There is no IsDeleted filter. With
        /// parentFolder set, each hit is kept only when IsChildOf finds that folder among its
        /// ancestors, which costs one GetSyncFolder query per level.
        /// </summary>
        public override void SearchFileAndFolderEntry(string searchString, SyncFolder parentFolder, out List<SyncFile> fileList, out List<SyncFolder> folderList)
        {
            folderList = new List<SyncFolder>();
            fileList = new List<SyncFile>();
            GoogleDocsSyncFolder parent = parentFolder as GoogleDocsSyncFolder;

            if (string.IsNullOrEmpty(searchString)) return;
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT * FROM GoogleDocsMetadata WHERE FileName LIKE @SearchString";
            cmd.Parameters.Add("@SearchString", "%" + searchString + "%");
            cmd.Connection = localMetadataConnection;
            SqlCeDataReader dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                if ((bool)dr["IsFolder"])
                {
                    // Folders found here get null categories, while the other folder readers parse
                    // Category.
                    GoogleDocsSyncFolder folder = new GoogleDocsSyncFolder((string)dr["ResourceId"], (string)dr["ParentId"],
                        (string)dr["FileName"], rootProvider, (long)dr["LastModifiedTime"], (bool)dr["IsShared"], null);
                    // The || short-circuits, so parent.ResourceId is read only when parentFolder
                    // is set.
                    if (parentFolder == null || IsChildOf(folder, parent.ResourceId))
                    {
                        folderList.Add(folder);
                    }
                }
                else
                {
                    // Files get their type from GetExtType, CategoryChanged false and a null
                    // ClientPath; their names are bare, with no folder prefix.
                    GoogleDocsSyncFile file = new GoogleDocsSyncFile(
                        (string)dr["ResourceId"],
                        (string)dr["ParentId"],
                        (long)dr["LastModifiedTime"],
                        (string)dr["FileName"],
                        rootProvider,
                        GetExtType((string)dr["FileName"], (string)dr["Type"]),
                        (long)dr["Length"],
                        (bool)dr["IsShared"],
                        ParseCategories((string)dr["Category"]),
                        false,
                        null
                        );
                    if (parentFolder == null || IsChildOf(file, parent.ResourceId))
                    {
                        fileList.Add(file);
                    }
                }
            }
        }

        /// <summary>
        /// Climbs the ancestors one GetSyncFolder call at a time. It returns true as soon as a
        /// ParentId equals rootId, and false at a null object, an empty rootId, an empty ParentId,
        /// or a parent that cannot be read, since GetSyncFolder then returns null. Any object that
        /// is not a GoogleDocsSyncFile is treated as a folder. For example, for a file in b, b in
        /// a, and rootId a: the file's ParentId is b, so b is fetched, its ParentId is a, and the
        /// result is true.
        /// </summary>
        public bool IsChildOf(object obj, string rootId)
        {
            if (obj == null) return false;
            if (rootId == string.Empty) return false;

            if (obj is GoogleDocsSyncFile)
            {
                GoogleDocsSyncFile file = obj as GoogleDocsSyncFile;
                if (file.ParentId == string.Empty) return false;
                if (file.ParentId == rootId)
                {
                    return true;
                }
                else
                {
                    return IsChildOf(GetSyncFolder(file.ParentId), rootId);
                }
            }
            else
            {
                GoogleDocsSyncFolder folder = obj as GoogleDocsSyncFolder;
                if (folder.ParentId == string.Empty) return false;
                if (folder.ParentId == rootId)
                {
                    return true;
                }
                else
                {
                    return IsChildOf(GetSyncFolder(folder.ParentId), rootId);
                }
            }
        }

        /// <summary>
        /// The total covers every file row, including those whose IsDeleted flag is set. It is 0
        /// when there are none.
        /// </summary>
        public override long GetTotalStorageSize()
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = "SELECT * FROM GoogleDocsMetadata WHERE IsFolder = @IsFolder";
            cmd.Parameters.Add("@IsFolder", false);
            cmd.Connection = localMetadataConnection;
            SqlCeDataReader dr = cmd.ExecuteReader();
            long length = 0;
            while (dr.Read())
            {
                length += (long)dr["Length"];
            }
            return length;
        }

        public override void QueryFilesAndFolders(SyncFolder folder, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder)
        {
            // Setting ignoreFolder drops the folder. The query then lists every row whose IsDeleted
            // flag is clear, as a flat list, and file names get no folder prefix.
            if (ignoreFolder) folder = null;

            files = new List<SyncFile>();
            folders = new List<SyncFolder>();

            // With no folder, rootId is "", and the non-ignore query asks for ParentId = '', which
            // matches rows storing an empty string, not NULL.
            var rootId =  folder == null ? string.Empty : (folder as GoogleDocsSyncFolder).ResourceId;
            string rootFileName = string.Empty;
            if (!string.IsNullOrEmpty(rootId))
            {
                // The root folder's own row supplies the name put in front of each file name.
                GoogleDocsMetadataEntry entry = TryGetRow(rootId);
                rootFileName = entry.FileName;
            }
            SqlCeCommand cmd = new SqlCeCommand();

            if (ignoreFolder)
            {
                cmd.CommandText = "SELECT * FROM GoogleDocsMetadata WHERE IsDeleted = @IsDeleted";
            }
            else
            {
                cmd.CommandText = "SELECT * FROM GoogleDocsMetadata WHERE ParentId = @ParentId AND IsDeleted = @IsDeleted";
                cmd.Parameters.Add("@ParentId", rootId);
            }
            cmd.Parameters.Add("@IsDeleted", false);
            cmd.Connection = localMetadataConnection;
            SqlCeDataReader dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                if ((bool)dr["IsFolder"])
                {
                    // A folder is kept only when its own Category list holds the id of the
                    // category asked for; a null category keeps every folder.
                    List<string> categories = ParseCategories((string)dr["Category"]);
                    if(category != null)
                    {
                        if(!categories.Contains(category.Id.ToString()))
                        {
                            continue;
                        }
                    }
                    folders.Add(new GoogleDocsSyncFolder((string)dr["ResourceId"], (string)dr["ParentId"],
                        (string)dr["FileName"], rootProvider, (long)dr["LastModifiedTime"], (bool)dr["IsShared"], categories));
                }
                else
                {
                    string type = (string)dr["Type"];
                    List<string> categories = ParseCategories((string)dr["Category"]);
                    // GetExtTypeAndCategory may change type and categories from the file name
                    // before the category test runs, so the test and the built file both see its
                    // result.
                    GetExtTypeAndCategory((string)dr["FileName"],ref type,ref categories);
                    if (category != null)
                    {
                        if (!categories.Contains(category.Id.ToString()))
                        {
                            continue;
                        }
                    }
                    // Files are named rootFileName joined with FileName. With no folder the name
                    // stays bare, because Path.Combine with an empty first part returns the second
                    // part.
                    files.Add(new GoogleDocsSyncFile(
                        (string)dr["ResourceId"],
                        (string)dr["ParentId"],
                        (long)dr["LastModifiedTime"],
                        Path.Combine(rootFileName, (string)dr["FileName"]),
                        rootProvider,
                        type,
                        (long)dr["Length"],
                        (bool)dr["IsShared"],
                        categories,
                        (bool)dr["CategoryChanged"],
                        dr["ClientPath"] as string
                        ));
                }
            }
        }
    }
}
