/*
 * Keeps a local SQL Server Compact table, LocalMetadata, with one row per synced file or folder
 * keyed by its slash-separated relative name. It turns those rows into DropBoxMetadataEntry,
 * DropBoxSyncFile and DropBoxSyncFolder objects. initializeTable opens the base class's connection
 * and creates the table, and the other methods run commands on that same connection, so it must be
 * open first. Edits set IsChanged plus IsDeleted, IsRenamed or IsMoved; GetChangedMetadataEntry
 * reads those rows back, and ResetFlags and RemoveOriRelativeName clear them. LoadOldMetadataList
 * fills a cached snapshot that TryGetRow and GetDeletedEntry read, and none of the write methods
 * here update that snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.IO;

namespace GarraNor
{
    using JoukuuUtility;

    /// <summary>
    /// Store for the DropBox provider: the base class supplies the connection, the oldMetadataList
    /// snapshot and the category and extension helpers used below.
    /// </summary>
    public class DropBoxMetadataStore : BaseProviderMetadataStore<DropBoxMetadataEntry>
    {
        /// <summary>
        /// Handed to every DropBoxSyncFile and DropBoxSyncFolder built from a row, so those objects
        /// point back at the same provider.
        /// </summary>
        private StorageProvider storageProvider;
        /// <summary>
        /// The base constructor receives the metadata path; this constructor only keeps the
        /// provider and does not open the connection or create the table.
        /// </summary>
        public DropBoxMetadataStore(string metadataPath, StorageProvider provider)
            : base(metadataPath)
        {
            storageProvider = provider;
        }

        /// <summary>
        /// Opens the shared connection only when it is Closed, so calling this on an already open
        /// connection does not try to open it twice; then it creates the table.
        /// </summary>
        protected override void initializeTable()
        {
            try
            {
                // Only the Closed state triggers Open; any other state is left as it is.
                if (localMetadataConnection.State == System.Data.ConnectionState.Closed)
                {
                    localMetadataConnection.Open();
                }
            }
            catch (Exception ex)
            {
                // Rethrowing the caught exception this way restarts its stack trace at this line.
                throw ex;
            }

            // Create Local Metadata datatable
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();

            // Column layout that every reader below depends on: Lmt is a long read back as
            // DateTime ticks, Category holds comma-separated ids, HashRepresentation stores the
            // guid, and OriRelativeName keeps the earliest name before a rename or move.
            LocalMetadataTableCommand.CommandText =
                "create table LocalMetadata (RelativeName NText not null, Lmt bigint not null, Length bigint not null,"
                + "IsDir bit not null, OnServer bit not null,Category NText null, IsChanged bit not null,"
                + "IsShared bit not null, ClientPath NText null, HashRepresentation NText null,"
                + "IsDeleted bit not null default 0, IsRenamed bit not null default 0, Categories NText null,"
                + "OriRelativeName NText null, IsMoved bit not null default 0)";

            // The command needs the shared connection set before it runs; without it
            // ExecuteNonQuery throws.
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            try
            {
                // On an existing store the create fails, which is why the failure is turned into
                // the exception below.
                LocalMetadataTableCommand.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // Any failure of the create is reported with this fixed message, so the original
                // exception's details are not passed on.
                throw new Exception("LocalMetadata 表已存在");
            }
        }
       
        
        /// <summary>
        /// Reads every row, including ones marked deleted, into a new list of entries.
        /// </summary>
        public override void LoadOldMetadataList()
        {
            // This always starts a fresh list, put in place once it is whole. Deletion detection and
            // TryGetRow both depend on this snapshot.
            List<DropBoxMetadataEntry> rows = new List<DropBoxMetadataEntry>();

            // Unfiltered select, so the snapshot holds every row regardless of flags.
            SqlCeCommand LocalMetadataCommand = new SqlCeCommand();
            LocalMetadataCommand.CommandText = "select * from LocalMetadata";
            LocalMetadataCommand.Connection = localMetadataConnection;

            SqlCeDataReader LocalMetadataReader;
            LocalMetadataReader = LocalMetadataCommand.ExecuteReader(CommandBehavior.Default);
            while (LocalMetadataReader.Read())
            {
                // RelativeName fills both of the first two constructor arguments; nullable text
                // columns use "as string" so a DB null becomes null instead of throwing a cast
                // error.
                DropBoxMetadataEntry entry = new DropBoxMetadataEntry(LocalMetadataReader["RelativeName"].ToString(),
                    LocalMetadataReader["RelativeName"].ToString(),
                    (long)LocalMetadataReader["Lmt"],
                    (long)LocalMetadataReader["Length"],
                    (bool)LocalMetadataReader["IsDir"],
                    (bool)LocalMetadataReader["IsShared"],
                    (bool)LocalMetadataReader["IsDeleted"],
                    (bool)LocalMetadataReader["OnServer"],
                    LocalMetadataReader["ClientPath"] as string,
                    (bool)LocalMetadataReader["IsRenamed"],
                    (bool)LocalMetadataReader["IsMoved"],
                    LocalMetadataReader["HashRepresentation"] as string);
                // OriRelativeName is set after construction because the constructor takes no
                // argument for it; null means the row was never renamed or moved.
                entry.OriRelativeName = LocalMetadataReader["OriRelativeName"] as string;
                rows.Add(entry);
            }
            // Assigned last, so readers of oldMetadataList never see a half-built list if a cast
            // throws part way.
            oldMetadataList = rows;
        }

        #region Basic Functions

        /// <summary>
        /// Compares the cached snapshot with a freshly scanned list and returns old entries that
        /// have disappeared. Example: the snapshot holds "/a.txt" with OnServer true and no
        /// OriRelativeName, and the new list lacks it, so it is returned. It would not be returned
        /// if OnServer were false or if it carried an OriRelativeName.
        /// </summary>
        public override List<DropBoxMetadataEntry> GetDeletedEntry(List<DropBoxMetadataEntry> newMetadataList)
        {
            List<DropBoxMetadataEntry> deleteList = new List<DropBoxMetadataEntry>();
            // Depends on LoadOldMetadataList having run; the loop reads the base field directly
            // and does not load it.
            foreach (DropBoxMetadataEntry oldEntry in oldMetadataList)
            {
                DropBoxMetadataEntry newEntry = newMetadataList.Find((p) =>
                {
                    // Entries are the same item when their relative names match.
                    return p.RelativeName == oldEntry.RelativeName;
                });
                // A row never uploaded needs no server delete, and a row with an OriRelativeName
                // is in the middle of a rename or move, so its missing name is not taken as a
                // deletion.
                if (newEntry == null && oldEntry.OnServer && oldEntry.OriRelativeName == null)
                {
                    deleteList.Add(oldEntry);
                }
            }
            return deleteList;
        }

        /// <summary>
        /// Looks a name up in the cached snapshot, not in the table, so rows written since the last
        /// load are not seen.
        /// </summary>
        public DropBoxMetadataEntry TryGetRow(string relativeName)
        {
            DropBoxMetadataEntry dropBoxEntry;

            // A null or empty snapshot triggers a load; with an empty table the list stays empty
            // and every call reloads.
            if (null == oldMetadataList || 0 == oldMetadataList.Count)
            {
                LoadOldMetadataList();
            }

            // Exact, case-sensitive comparison of relative names; the first match wins.
            dropBoxEntry = oldMetadataList.Find((p) =>
            {
                return p.RelativeName == relativeName;
            });

            if (dropBoxEntry != default(DropBoxMetadataEntry))
            {
                return dropBoxEntry;
            }

            // No entry with that name gives null.
            return null;
        }

        /// <summary>
        /// Adds a new row with IsDeleted and IsRenamed false; IsMoved and OriRelativeName are left
        /// out of the column list, so they take the table defaults of 0 and null.
        /// </summary>
        public void InsertDropBoxEntry(string relativeName, long lmt, long length, bool isDir, bool isShared, string category, bool isChanged, bool onServer, string clientPath, string hash = null)
        {
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            // The parameter list must match the column list position by position.
            LocalMetadataTableCommand.CommandText = "insert into LocalMetadata (RelativeName, Lmt, Length, IsDir, IsShared, Category, IsChanged, OnServer, ClientPath, IsDeleted, IsRenamed, Categories, HashRepresentation)"
                + " values(@relativeName,@Lmt,@length,@isDir,@isShared,@category,@isChanged,@onServer,@clientPath,@isDeleted,@isRenamed,@categories,@hash)";
            LocalMetadataTableCommand.Parameters.Add("@relativeName", relativeName);
            LocalMetadataTableCommand.Parameters.Add("@Lmt", lmt);
            LocalMetadataTableCommand.Parameters.Add("@length", length);
            LocalMetadataTableCommand.Parameters.Add("@isDir", isDir);
            LocalMetadataTableCommand.Parameters.Add("@isShared", isShared);
            LocalMetadataTableCommand.Parameters.Add("@category", category);
            LocalMetadataTableCommand.Parameters.Add("@isChanged", isChanged);
            LocalMetadataTableCommand.Parameters.Add("@onServer", onServer);
            LocalMetadataTableCommand.Parameters.Add("@clientPath", clientPath);
            LocalMetadataTableCommand.Parameters.Add("@isDeleted", false);
            LocalMetadataTableCommand.Parameters.Add("@isRenamed", false);
            LocalMetadataTableCommand.Parameters.Add("@categories", false);
            // Parameters.Add cannot take a plain null here, so a missing hash is stored as DBNull
            // and later reads back as null through "as string".
            LocalMetadataTableCommand.Parameters.Add("@hash", (hash == null) ? (object)DBNull.Value : (object)hash);

            LocalMetadataTableCommand.Connection = localMetadataConnection;
            try
            {
                LocalMetadataTableCommand.ExecuteNonQuery();
            }
            catch (System.Exception ex)
            {
                // Only the message is carried into the new exception; the original type and stack
                // trace are dropped.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Refreshes a row's time, size, server flag and hash after a sync; IsChanged and the other
        /// flags are left as they are. A name with no row updates nothing and raises no error.
        /// </summary>
        public void UpdateDropBoxEntry(string relativeName, long lmt, long length, bool onServer, string hash)
        {
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "update LocalMetadata set Lmt=@Lmt, Length=@length, OnServer=@onServer,"
                + " HashRepresentation=@hash where RelativeName=@relativeName";
            LocalMetadataTableCommand.Parameters.Add("@Lmt", lmt);
            LocalMetadataTableCommand.Parameters.Add("@length", length);
            LocalMetadataTableCommand.Parameters.Add("@onServer", onServer);
            LocalMetadataTableCommand.Parameters.Add("@relativeName", relativeName);
            // Same null handling as in InsertDropBoxEntry: a null hash clears the column.
            LocalMetadataTableCommand.Parameters.Add("@hash", (hash == null) ? (object)DBNull.Value : (object)hash);
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            LocalMetadataTableCommand.ExecuteNonQuery();
        }


        /// <summary>
        /// Soft delete: the row stays in the table with IsDeleted and IsChanged set, so
        /// GetChangedMetadataEntry returns it until ResetFlags or DeleteDropBoxEntry runs. Rows
        /// below a folder are not marked.
        /// </summary>
        public void MarkDeleteDropBoxEntry(string relativeName)
        {
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "update LocalMetadata set IsDeleted=@isDeleted, IsChanged=@isChanged"
                + " where RelativeName=@relativeName";
            LocalMetadataTableCommand.Parameters.Add("@isDeleted", true);
            LocalMetadataTableCommand.Parameters.Add("@isChanged", true);
            LocalMetadataTableCommand.Parameters.Add("@relativeName", relativeName);
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            LocalMetadataTableCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes the row outright; rows under a folder name are not removed by this call.
        /// </summary>
        public void DeleteDropBoxEntry(string relativeName)
        {
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "delete from LocalMetadata where RelativeName=@relativeName";
            LocalMetadataTableCommand.Parameters.Add("@relativeName", relativeName);
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            LocalMetadataTableCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Renames a row and, for a folder, every row below it, keeping the earliest name in
        /// OriRelativeName so a later step can still find the name known on the server.
        /// </summary>
        public void RenameDropBoxEntry(string oldRelativeName, string newRelativeName)
        {
            string oriRelativeName = null;
            bool isDir = false;
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "select OriRelativeName, IsDir from LocalMetadata where RelativeName=@oldRelativeName";
            LocalMetadataTableCommand.Parameters.Add("@oldRelativeName", oldRelativeName);
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            // Reads the current OriRelativeName and IsDir before the update replaces RelativeName;
            // if no row has the old name, both keep their defaults and the updates below affect
            // nothing.
            SqlCeDataReader LocalMetadataReader = LocalMetadataTableCommand.ExecuteReader(CommandBehavior.SingleResult);
            if (LocalMetadataReader.Read())
            {
                oriRelativeName = LocalMetadataReader["OriRelativeName"] as string;
                isDir = (bool)LocalMetadataReader["IsDir"];
            }
            // Update LocalMetadataTable
            SqlCeCommand newLocalMetadataTableCommand = new SqlCeCommand();
            newLocalMetadataTableCommand.CommandText = "update LocalMetadata set RelativeName=@newRelativeName, OriRelativeName=@oriRelativeName,"
                + "IsChanged=@isChanged, IsRenamed=@isRenamed where RelativeName=@oldRelativeName";
            newLocalMetadataTableCommand.Parameters.Add("@newRelativeName", newRelativeName);
            newLocalMetadataTableCommand.Parameters.Add("@oldRelativeName", oldRelativeName);
            // A row renamed twice keeps its first name. Example: "/a" renamed to "/b" stores "/a";
            // renaming "/b" to "/c" still stores "/a".
            newLocalMetadataTableCommand.Parameters.Add("@oriRelativeName", oriRelativeName != null ? oriRelativeName : oldRelativeName);
            // IsChanged puts the row into GetChangedMetadataEntry; IsRenamed tells the consumer
            // what kind of change it was.
            newLocalMetadataTableCommand.Parameters.Add("@isChanged", true);
            newLocalMetadataTableCommand.Parameters.Add("@isRenamed", true);
            newLocalMetadataTableCommand.Connection = localMetadataConnection;
            newLocalMetadataTableCommand.ExecuteNonQuery();

            // Only folders have rows below them to carry along.
            if (isDir)
            {
                SqlCeCommand folderTableCommand = new SqlCeCommand();
                // Matches every row under the old folder at any depth; the trailing slash keeps
                // "/ab" from matching when "/a" is renamed.
                folderTableCommand.CommandText = "select RelativeName, OriRelativeName from LocalMetadata where RelativeName like @oldRelativeName";
                folderTableCommand.Parameters.Add("@oldRelativeName", oldRelativeName + "/%");
                folderTableCommand.Parameters.Add("@length", oldRelativeName.Length + 1);
                folderTableCommand.Connection = localMetadataConnection;
                SqlCeDataReader folderReader = folderTableCommand.ExecuteReader();
                while (folderReader.Read())
                {
                    // The old folder prefix is replaced by the new one. Example: "/a" renamed to
                    // "/b" and a child "/a/x/y.txt": "/a".Length is 2, Substring(2) gives
                    // "/x/y.txt", and the new name is "/b/x/y.txt".
                    var newName = newRelativeName + ((string)folderReader["RelativeName"]).Substring(oldRelativeName.Length);
                    SqlCeCommand updateFolderTableCommand = new SqlCeCommand();
                    // A child keeps its own first name, or takes the one it had until now.
                    updateFolderTableCommand.CommandText = "update LocalMetadata set RelativeName=@newRelativeName, OriRelativeName=@oriRelativeName where RelativeName=@oldRelativeName";
                    updateFolderTableCommand.Parameters.Add("@newRelativeName", newName);
                    // Children get their new RelativeName and OriRelativeName but not the
                    // IsChanged or IsRenamed flags; those are set on the renamed folder's row
                    // only.
                    updateFolderTableCommand.Parameters.Add("@oriRelativeName", folderReader["OriRelativeName"] as string ?? (string)folderReader["RelativeName"]);
                    updateFolderTableCommand.Parameters.Add("@oldRelativeName", (string)folderReader["RelativeName"]);
                    updateFolderTableCommand.Connection = localMetadataConnection;
                    updateFolderTableCommand.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Same steps as RenameDropBoxEntry, including the walk over a folder's rows, but it flags
        /// the row with IsMoved.
        /// </summary>
        public void MoveDropBoxEntry(string oldRelativeName, string newRelativeName)
        {
            string oriRelativeName = null;
            bool isDir = false;
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "select OriRelativeName, IsDir from LocalMetadata where RelativeName=@oldRelativeName";
            LocalMetadataTableCommand.Parameters.Add("@oldRelativeName", oldRelativeName);
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            // The lookup must run before the update, since the update moves the row away from the
            // old name.
            SqlCeDataReader LocalMetadataReader = LocalMetadataTableCommand.ExecuteReader(CommandBehavior.SingleResult);
            if (LocalMetadataReader.Read())
            {
                oriRelativeName = LocalMetadataReader["OriRelativeName"] as string;
                isDir = (bool)LocalMetadataReader["IsDir"];
            }
            // Update LocalMetadataTable
            SqlCeCommand newLocalMetadataTableCommand = new SqlCeCommand();
            // IsChanged and IsMoved are set only on the moved row itself, not on the rows below a
            // moved folder.
            newLocalMetadataTableCommand.CommandText = "update LocalMetadata set RelativeName=@newRelativeName, OriRelativeName=@oriRelativeName, "
                + "IsChanged=@isChanged, IsMoved=@isMoved where RelativeName=@oldRelativeName";
            newLocalMetadataTableCommand.Parameters.Add("@newRelativeName", newRelativeName);
            // Like a rename, a move keeps the earliest known name in OriRelativeName. The
            // difference is that a move sets IsMoved instead of IsRenamed.
            newLocalMetadataTableCommand.Parameters.Add("@oriRelativeName", oriRelativeName != null ? oriRelativeName : oldRelativeName);
            newLocalMetadataTableCommand.Parameters.Add("@oldRelativeName", oldRelativeName);
            newLocalMetadataTableCommand.Parameters.Add("@isChanged", true);
            newLocalMetadataTableCommand.Parameters.Add("@isMoved", true);
            newLocalMetadataTableCommand.Connection = localMetadataConnection;
            newLocalMetadataTableCommand.ExecuteNonQuery();

            // For a folder every row below it follows it to the new location.
            if (isDir)
            {
                SqlCeCommand folderTableCommand = new SqlCeCommand();
                folderTableCommand.CommandText = "select RelativeName, OriRelativeName from LocalMetadata where RelativeName like @oldRelativeName";
                // Trailing slash so only rows inside the folder match, at any depth.
                folderTableCommand.Parameters.Add("@oldRelativeName", oldRelativeName + "/%");
                folderTableCommand.Parameters.Add("@length", oldRelativeName.Length + 1);
                folderTableCommand.Connection = localMetadataConnection;
                SqlCeDataReader folderReader = folderTableCommand.ExecuteReader();
                while (folderReader.Read())
                {
                    // Reuses the outer variable, which is safe here because the top-level row was
                    // already updated above.
                    oriRelativeName = folderReader["OriRelativeName"] as string;

                    // Example: "/a/b" moved to "/c/b" with a child "/a/b/f.txt": Substring(4)
                    // gives "/f.txt", so the new name is "/c/b/f.txt".
                    var newName = newRelativeName + ((string)folderReader["RelativeName"]).Substring(oldRelativeName.Length);
                    var oldName = (string)folderReader["RelativeName"];

                    SqlCeCommand updateFolderTableCommand = new SqlCeCommand();
                    updateFolderTableCommand.CommandText = "update LocalMetadata set RelativeName=@newRelativeName, OriRelativeName=@oriRelativeName where RelativeName=@oldRelativeName";
                    updateFolderTableCommand.Parameters.Add("@newRelativeName", newName);
                    // A child that was already renamed or moved keeps its first name; otherwise
                    // its name before this move becomes its OriRelativeName.
                    updateFolderTableCommand.Parameters.Add("@oriRelativeName", oriRelativeName != null ? oriRelativeName : oldName);
                    updateFolderTableCommand.Parameters.Add("@oldRelativeName", oldName);
                    updateFolderTableCommand.Connection = localMetadataConnection;
                    updateFolderTableCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the Category string of one row. A missing row makes ExecuteScalar return null,
        /// giving an empty string; a DB null Category comes back as DBNull, whose ToString is also
        /// empty.
        /// </summary>
        public override string GetCategory(string primaryKey)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = " SELECT Category"
                    + " From LocalMetadata"
                    + " where RelativeName = @RelativeName";
            command.Parameters.Add("@RelativeName", primaryKey);
            command.Connection = localMetadataConnection;
            object result = command.ExecuteScalar();
            if (result == null)
            {
                return string.Empty;
            }
            return result.ToString();
        }

        /// <summary>
        /// Appends a category id to a row's comma-separated list unless it is already there.
        /// Example: "3,7" with id 9 becomes "3,7,9"; with id 7 it is left alone; an empty list
        /// becomes "9".
        /// </summary>
        public override void SetCategory(string relativeName, int categoryId)
        {
            var categoryStr = GetCategory(relativeName);
            
            // An empty string splits to a single empty item, which never matches an id, so the
            // code falls through to the else branch below.
            var categoryArray = categoryStr.Split(',');
            // Whole-item comparison, so id 7 does not match "17".
            if (categoryArray.Contains(categoryId.ToString()))
            {
                return;
            }

            // Length tells an empty list apart from a filled one, so no leading comma is written.
            if (categoryStr.Length > 0)
            {
                categoryStr += ","+categoryId;
            }
            else
            {
                categoryStr = categoryId.ToString();
            }
            // A name with no row updates nothing, since the WHERE finds no match.
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "UPDATE LocalMetadata"
                                     + " set Category = @Category"
                                     + " where RelativeName = @RelativeName";
            command.Parameters.Add("@Category", categoryStr);
            command.Parameters.Add("@RelativeName", relativeName);
            command.Connection = localMetadataConnection;
            try
            {
                // Any failure of the update is swallowed, so callers get no signal that the
                // category was not stored.
                command.ExecuteNonQuery();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Removes one category id from every row that carries it, one UPDATE per matching row
        /// while the reader over all rows is still open.
        /// </summary>
        public void DeleteAllCategory(int categoryId)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = " SELECT RelativeName, Category"
                                     + " From LocalMetadata";
            command.Connection = localMetadataConnection;
            SqlCeDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                string relativeName = (string)reader["RelativeName"];
                // Cast straight to string, so a row whose Category is DB null makes this throw.
                string categoryStr = (string)reader["Category"];

                // Whole-item match on the split list, the same test as in SetCategory.
                var categoryArray = categoryStr.Split(',');
                if (categoryArray.Contains(categoryId.ToString()))
                {
                    // One slot fewer than before, which fits only when the id appears once;
                    // SetCategory never adds an id twice.
                    var newArray = new string[categoryArray.Length - 1];
                    // Filled from the last slot backwards, so the kept ids come out reversed.
                    // Example: "3,7,9" without 7 becomes "9,3".
                    int i = newArray.Length - 1;
                    foreach (string category in categoryArray)
                    {
                        if (category != categoryId.ToString())
                        {
                            newArray[i] = category;
                            i--;
                        }
                    }
                    // An id that was the only one leaves an empty array, so Category becomes an
                    // empty string and not DB null.
                    string newCategoryStr = string.Join(",", newArray);

                    SqlCeCommand updateCommand = new SqlCeCommand();
                    updateCommand.CommandText = "UPDATE LocalMetadata"
                                             + " set Category = @Category"
                                             + " where RelativeName = @RelativeName";
                    updateCommand.Parameters.Add("@Category", newCategoryStr);
                    updateCommand.Parameters.Add("@RelativeName", relativeName);
                    updateCommand.Connection = localMetadataConnection;
                    updateCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Same removal as DeleteAllCategory for a single row, read through GetCategory so a
        /// missing row or a null Category gives an empty list and an early return.
        /// </summary>
        public override void DeleteCategory(string relativeName, int categoryId)
        {
            var categoryStr = GetCategory(relativeName);

            var categoryArray = categoryStr.Split(',');
            // Nothing to remove means no write at all.
            if (!categoryArray.Contains(categoryId.ToString()))
            {
                return;
            }

            // Same backwards fill as DeleteAllCategory: "3,7,9" without 7 is written as "9,3".
            var newArray = new string[categoryArray.Length - 1];
            int i = newArray.Length - 1;
            foreach (string category in categoryArray)
            {
                if (category != categoryId.ToString())
                {
                    newArray[i] = category;
                    i--;
                }
            }

            // Removing the only id stores an empty string.
            string newCategoryStr = string.Join(",", newArray);

            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE LocalMetadata"
                                     + " set Category = @Category"
                                     + " where RelativeName = @RelativeName";
            updateCommand.Parameters.Add("@Category", newCategoryStr);
            updateCommand.Parameters.Add("@RelativeName", relativeName);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Clears OriRelativeName on a row and, for a folder, on every row under it, so the rename
        /// or move is treated as settled by GetDeletedEntry and RestoreOriRelativeName.
        /// </summary>
        public void RemoveOriRelativeName(string relativeName, bool isDir)
        {
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "update LocalMetadata set OriRelativeName = @oriRelativeName where RelativeName=@relativeName";
            LocalMetadataTableCommand.Parameters.Add("@oriRelativeName", DBNull.Value);
            LocalMetadataTableCommand.Parameters.Add("@relativeName", relativeName);
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            // The row's own name is cleared first, then its descendants.
            LocalMetadataTableCommand.ExecuteNonQuery();
            if (isDir)
            {
                SqlCeCommand updateFolderTableCommand = new SqlCeCommand();
                // Trailing slash restricts the update to rows inside the folder, at any depth.
                updateFolderTableCommand.CommandText = "update LocalMetadata set OriRelativeName=@oriRelativeName where RelativeName like @relativeName";
                updateFolderTableCommand.Parameters.Add("@relativeName", relativeName + "/%");
                updateFolderTableCommand.Parameters.Add("@length", relativeName.Length + 1);
                updateFolderTableCommand.Parameters.Add("@oriRelativeName", DBNull.Value);
                updateFolderTableCommand.Connection = localMetadataConnection;
                updateFolderTableCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Puts a row whose rename the server refused, and the rows below it, back under the name
        /// each had before; a row that already held the new name has no OriRelativeName and stays.
        /// </summary>
        public void RestoreOriRelativeName(string relativeName)
        {
            // Both columns are set from values as they were before the update, so RelativeName
            // takes the old OriRelativeName while OriRelativeName becomes null in the same
            // statement.
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "update LocalMetadata set RelativeName=OriRelativeName, OriRelativeName=@oriRelativeName"
                + " where OriRelativeName is not null and (RelativeName=@relativeName or RelativeName like @children)";
            LocalMetadataTableCommand.Parameters.Add("@oriRelativeName", DBNull.Value);
            LocalMetadataTableCommand.Parameters.Add("@relativeName", relativeName);
            LocalMetadataTableCommand.Parameters.Add("@children", relativeName + "/%");
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            LocalMetadataTableCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Clears the four change flags after the change has been handled, so the row drops out of
        /// GetChangedMetadataEntry; OriRelativeName is kept, and only RemoveOriRelativeName clears
        /// it.
        /// </summary>
        public override void ResetFlags(string relativeName)
        {
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "update LocalMetadata set IsChanged=@isChanged, IsDeleted=@isDeleted, IsRenamed=@isRenamed, IsMoved=@isMoved"
                + " where RelativeName=@relativeName";
            LocalMetadataTableCommand.Parameters.Add("@isChanged", false);
            LocalMetadataTableCommand.Parameters.Add("@isDeleted", false);
            LocalMetadataTableCommand.Parameters.Add("@isRenamed", false);
            LocalMetadataTableCommand.Parameters.Add("@isMoved", false);
            LocalMetadataTableCommand.Parameters.Add("@relativeName", relativeName);
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            LocalMetadataTableCommand.ExecuteNonQuery();
        }

        #endregion



        #region Public App Functions

        /// <summary>
        /// Reads the guid stored in HashRepresentation. A missing row returns null, while a row
        /// whose column is DB null returns an empty string through DBNull.ToString.
        /// </summary>
        public override string GetFileSyncGuid(string relativeName)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "SELECT HashRepresentation from LocalMetadata"
                                     + " where RelativeName = @relativeName";
            command.Parameters.Add("@relativeName", relativeName);
            command.Connection = localMetadataConnection;
            object result = command.ExecuteScalar();
            if (result == null)
            {
                return null;
            }
            return result.ToString();
        }

        /// <summary>
        /// Clears the guid by writing DB null; a later GetFileSyncGuid for that row returns an
        /// empty string.
        /// </summary>
        public override void RemoveGuid(string primaryKey)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "update LocalMetadata set HashRepresentation=@guid where RelativeName=@relativeName";
            command.Parameters.Add("@guid", DBNull.Value);
            command.Parameters.Add("@relativeName", primaryKey);
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Finds the row holding a guid and builds its entry. When several rows match, the loop
        /// keeps overwriting, so the last row read is returned; with none, entry stays null.
        /// </summary>
        public override DropBoxMetadataEntry TryGetRowWithGuid(string guid)
        {
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "select * from LocalMetadata where HashRepresentation=@guid";
            LocalMetadataTableCommand.Parameters.Add("@guid", guid);
            LocalMetadataTableCommand.Connection = localMetadataConnection;

            SqlCeDataReader LocalMetadataReader = null;
            LocalMetadataReader = LocalMetadataTableCommand.ExecuteReader();

            // The reader is used straight away, so this branch is the one taken in practice.
            if (LocalMetadataReader != null)
            {
                DropBoxMetadataEntry entry = null;
                while (LocalMetadataReader.Read())
                {
                    entry = new DropBoxMetadataEntry(LocalMetadataReader["RelativeName"].ToString(),
                    LocalMetadataReader["RelativeName"].ToString(),
                    (long)LocalMetadataReader["Lmt"],
                    (long)LocalMetadataReader["Length"],
                    (bool)LocalMetadataReader["IsDir"],
                    (bool)LocalMetadataReader["IsShared"],
                    (bool)LocalMetadataReader["IsDeleted"],
                    (bool)LocalMetadataReader["OnServer"],
                    LocalMetadataReader["ClientPath"] as string,
                    (bool)LocalMetadataReader["IsRenamed"],
                    (bool)LocalMetadataReader["IsMoved"],
                    LocalMetadataReader["HashRepresentation"] as string);
                }
                // Unlike LoadOldMetadataList, OriRelativeName is not copied onto this entry, so it
                // stays unset.
                return entry;
            }
            else
                return null;
        }
        #endregion



        /// <summary>
        /// Lists every file row not marked deleted as a DropBoxSyncFile; rows that fail to convert
        /// are skipped, not reported.
        /// </summary>
        public override List<SyncFile> GetAllSyncFiles()
        {
            List<SyncFile> fileList = new List<SyncFile>();

            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "select * from LocalMetadata where IsDir=@isDir and IsDeleted=@isDeleted";
            LocalMetadataTableCommand.Parameters.Add("@isDir", false);
            LocalMetadataTableCommand.Parameters.Add("@isDeleted", false);
            LocalMetadataTableCommand.Connection = localMetadataConnection;

            SqlCeDataReader LocalMetadataReader = null;
            // The shared connection must be open; otherwise ExecuteReader throws here, outside the
            // try below.
            LocalMetadataReader = LocalMetadataTableCommand.ExecuteReader(CommandBehavior.Default);
            while (LocalMetadataReader.Read())
            {
                try
                {
                    // Lmt feeds both the raw value and a DateTime built from it as ticks, so Lmt
                    // is expected to hold tick counts. The format argument is always an empty
                    // string here.
                    DropBoxSyncFile newFile = new DropBoxSyncFile(
                    (long)LocalMetadataReader["Lmt"],
                    new DateTime((long)LocalMetadataReader["Lmt"]),
                    (string)LocalMetadataReader["RelativeName"],
                    storageProvider,
                    string.Empty,
                    (long)LocalMetadataReader["Length"],
                    (bool)LocalMetadataReader["IsShared"],
                    base.ParseCategories((string)LocalMetadataReader["Category"]),
                    (bool)LocalMetadataReader["IsRenamed"],
                    (LocalMetadataReader["ClientPath"] != DBNull.Value) ? (string)LocalMetadataReader["ClientPath"] : string.Empty
                    );
                    fileList.Add(newFile);
                }
                catch (Exception)
                {
                    // A row that throws during conversion, for example a DB null Category on the
                    // direct cast, is dropped and the scan continues.
                    continue;
                }
            }
            return fileList;
        }

        /// <summary>
        /// Lists the folders directly inside one folder, not deeper ones, by counting slashes.
        /// Example: "/docs" has depth 1, so "/docs/a" (2 slashes) is kept and "/docs/a/b" (3) is
        /// skipped.
        /// </summary>
        public override List<SyncFolder> GetLayerSyncFolders(string relativeName)
        {
            // depth is the slash count of the parent; a direct child has exactly one more.
            int depth = JoukuuUtility.CountChar(relativeName, '/');
            List<SyncFolder> folderList = new List<SyncFolder>();
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            if (relativeName != null)
            {
                // The root is "/" itself, so no extra slash is added to the pattern or the prefix.
                if (relativeName == "/")
                {
                    LocalMetadataTableCommand.CommandText =
                        "select * from LocalMetadata where RelativeName like @relativeName and IsDeleted = @isDeleted and substring(RelativeName, 1, @length)=@prefix and IsDir = @isDir";
                    // LIKE narrows the candidates; the substring test repeats the prefix check
                    // exactly, with length 1 for "/".
                    LocalMetadataTableCommand.Parameters.Add("@relativeName", relativeName + "%");
                    LocalMetadataTableCommand.Parameters.Add("@prefix", relativeName);
                    LocalMetadataTableCommand.Parameters.Add("@length", relativeName.Length);
                }
                else
                {
                    LocalMetadataTableCommand.CommandText =
                        "select * from LocalMetadata where RelativeName like @relativeName and IsDeleted = @isDeleted and substring(RelativeName, 1, @length)=@prefix and IsDir = @isDir";
                    // Example: "/docs" gives the pattern "/docs/%", the prefix "/docs/" and a
                    // length of 6.
                    LocalMetadataTableCommand.Parameters.Add("@relativeName", relativeName + "/%");
                    LocalMetadataTableCommand.Parameters.Add("@prefix", relativeName + "/");
                    LocalMetadataTableCommand.Parameters.Add("@length", relativeName.Length + 1);
                }
            }
            else
            {
                // With a null name the query instead returns rows marked shared, with no folder or
                // deleted filter in the SQL.
                LocalMetadataTableCommand.CommandText =
                    "select * from LocalMetadata where IsShared = @isShared";
            }
            // All three parameters are added in every branch, even when the chosen SQL names only
            // some of them.
            LocalMetadataTableCommand.Parameters.Add("@isDeleted", false);
            LocalMetadataTableCommand.Parameters.Add("@isShared", true);
            LocalMetadataTableCommand.Parameters.Add("@isDir", true);
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader LocalMetadataReader = LocalMetadataTableCommand.ExecuteReader(CommandBehavior.Default);
                while (LocalMetadataReader.Read())
                {
                    // At the root a direct child has exactly one slash, as in "/docs".
                    if (relativeName == "/")
                    {
                        if (JoukuuUtility.CountChar((string)LocalMetadataReader["RelativeName"], '/') != 1)
                        {
                            continue;
                        }
                    }
                    else if (relativeName == (string)LocalMetadataReader["RelativeName"] ||
                        JoukuuUtility.CountChar((string)LocalMetadataReader["RelativeName"], '/') != depth + 1)
                    {
                        continue;
                    }

                    DropBoxSyncFolder syncFolder = new DropBoxSyncFolder(
                        (string)LocalMetadataReader["RelativeName"], storageProvider, false,
                         (long)LocalMetadataReader["Lmt"],
                        (bool)LocalMetadataReader["IsShared"],
                          base.ParseCategories((string)LocalMetadataReader["Category"]));
                    folderList.Add(syncFolder);
                }
                return folderList;
            }
            catch (Exception)
            {
                // Any failure, including a cast error on one row, ends the scan and returns the
                // folders gathered so far.
                return folderList;
            }
        }

        /// <summary>
        /// Returns every folder row, including ones marked deleted, since the query filters only on
        /// IsDir.
        /// </summary>
        public override List<SyncFolder> GetAllSyncFolders()
        {
            List<SyncFolder> folderList = new List<SyncFolder>();
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "select * from LocalMetadata where IsDir = @isDir";
            LocalMetadataTableCommand.Parameters.Add("@isDir", true);
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader LocalMetadataReader = LocalMetadataTableCommand.ExecuteReader(CommandBehavior.Default);
                while (LocalMetadataReader.Read())
                {
                    DropBoxSyncFolder syncFolder = new DropBoxSyncFolder(
                                    (string)LocalMetadataReader["RelativeName"], storageProvider, false,
                                     (long)LocalMetadataReader["Lmt"],
                                    (bool)LocalMetadataReader["IsShared"],
                                          base.ParseCategories((string)LocalMetadataReader["Category"]));
                    folderList.Add(syncFolder);
                }
                // As in GetLayerSyncFolders, a failure returns the folders collected so far rather
                // than throwing.
                return folderList;
            }
            catch (Exception)
            {
                return folderList;
            }
        }


        /// <summary>
        /// Stores a guid in HashRepresentation for the named row; no row means nothing is written.
        /// </summary>
        public override void SetGuid(string guidFolder, string relativeName)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = "update LocalMetadata set HashRepresentation=@guid where RelativeName=@relativeName";
            command.Parameters.Add("@relativeName", relativeName);
            command.Parameters.Add("@guid", guidFolder);
            command.Connection = localMetadataConnection;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns every row with IsChanged set, so the caller can replay new, deleted, renamed and
        /// moved items. HashRepresentation is not selected, so the entries carry a null hash.
        /// </summary>
        public override List<DropBoxMetadataEntry> GetChangedMetadataEntry()
        {
            // Get meta data where IsChanged is true
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "select RelativeName, Category, Lmt, Length, IsDir, OnServer, IsChanged,"
                + "IsShared, ClientPath, IsDeleted, IsRenamed, IsMoved, OriRelativeName from LocalMetadata where IsChanged=@isChanged";
            LocalMetadataTableCommand.Parameters.Add("@isChanged", true);
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            // The parameter makes the query match only rows where IsChanged is 1.
            SqlCeDataReader LocalMetadataReader = LocalMetadataTableCommand.ExecuteReader();

            List<DropBoxMetadataEntry> result = new List<DropBoxMetadataEntry>();

            while (LocalMetadataReader.Read())
            {
                DropBoxMetadataEntry entry = new DropBoxMetadataEntry(LocalMetadataReader["RelativeName"].ToString(),
                    LocalMetadataReader["RelativeName"].ToString(),
                    (long)LocalMetadataReader["Lmt"],
                    (long)LocalMetadataReader["Length"],
                    (bool)LocalMetadataReader["IsDir"],
                    (bool)LocalMetadataReader["IsShared"],
                    (bool)LocalMetadataReader["IsDeleted"],
                    (bool)LocalMetadataReader["OnServer"],
                    LocalMetadataReader["ClientPath"] as string,
                    (bool)LocalMetadataReader["IsRenamed"],
                    (bool)LocalMetadataReader["IsMoved"],
                    null);
                // OriRelativeName is needed here so the caller can tell the server the item's
                // earlier name.
                entry.OriRelativeName = LocalMetadataReader["OriRelativeName"] as string;
                result.Add(entry);
            }
            return result;
        }
        /// <summary>
        /// Maps a guid back to a relative name; ExecuteScalar gives the first matching row, and no
        /// match gives null.
        /// </summary>
        internal string GetRelativeNameWithGuid(string guid)
        {
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "select RelativeName from LocalMetadata where HashRepresentation=@guid";
            LocalMetadataTableCommand.Parameters.Add("@guid", guid);
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            object result = LocalMetadataTableCommand.ExecuteScalar();
            if (result == null)
            {
                return null;
            }
            return result.ToString();
        }
        /// <summary>
        /// Builds the candidate path and returns it when a row exists, else null. Example: destPath
        /// "/docs" and name "a.txt" combine as "/docs\a.txt" on Windows, and the Replace gives
        /// "/docs/a.txt".
        /// </summary>
        public string FileOrFolderExist(string name, string destPath)
        {
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "select RelativeName from LocalMetadata where RelativeName=@name";
            // Path.Combine inserts the platform separator, so backslashes are turned into the
            // forward slashes the table uses.
            LocalMetadataTableCommand.Parameters.Add("@name", Path.Combine(destPath, name).Replace('\\', '/'));
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            object result = LocalMetadataTableCommand.ExecuteScalar();
            if (result == null)
            {
                return null;
            }
            return result.ToString();
        }


        /// <summary>
        /// Looks up one folder row by exact name; a file row with that name is not returned, since
        /// IsDir must be true.
        /// </summary>
        public SyncFolder GetSyncFolder(string relativeName)
        {
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "select RelativeName, Lmt, IsShared, Category from LocalMetadata where IsDir = @isDir and RelativeName=@relativeName";
            LocalMetadataTableCommand.Parameters.Add("@isDir", true);
            LocalMetadataTableCommand.Parameters.Add("@relativeName", relativeName);
            LocalMetadataTableCommand.Connection = localMetadataConnection;

            SqlCeDataReader LocalMetadataReader = LocalMetadataTableCommand.ExecuteReader(CommandBehavior.Default);

            // Returns on the first row that converts; a row that throws is skipped, and no
            // convertible row gives null.
            while (LocalMetadataReader.Read())
            {
                try
                {
                    DropBoxSyncFolder folder = new DropBoxSyncFolder((string)LocalMetadataReader["RelativeName"],
                        storageProvider,
                        false,
                        (long)LocalMetadataReader["Lmt"],
                        (bool)LocalMetadataReader["IsShared"],
                        base.ParseCategories((string)LocalMetadataReader["Category"]));
                    return folder;
                }
                catch (Exception)
                {
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets OnServer only on rows not marked deleted, so a pending delete keeps the server
        /// state it had.
        /// </summary>
        public void SetOnServer(string relativeName, bool value)
        {
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "update LocalMetadata set OnServer=@onServer where RelativeName=@relativeName and IsDeleted=0";
            LocalMetadataTableCommand.Parameters.Add("@onServer", value);
            LocalMetadataTableCommand.Parameters.Add("@relativeName", relativeName);
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            LocalMetadataTableCommand.ExecuteNonQuery();

        }

        /// <summary>
        /// Collects every file and folder below a parent at any depth, not only direct children,
        /// split by IsDir. Example: parent "/docs" returns "/docs/a.txt" and "/docs/x/b.txt" alike.
        /// </summary>
        public void GetChildrenOf(string parentRelativeName, out List<SyncFile> fileList, out List<SyncFolder> folderList)
        {
            fileList = new List<SyncFile>();
            folderList = new List<SyncFolder>();

            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            // An empty parent gives the pattern "/%", prefix "/" and length 1, which matches every
            // row under the root.
            LocalMetadataTableCommand.CommandText = "select * from LocalMetadata where RelativeName like @relativeName and substring(RelativeName, 1, @length)=@prefix";
            LocalMetadataTableCommand.Parameters.Add("@relativeName", parentRelativeName + "/%");
            LocalMetadataTableCommand.Parameters.Add("@prefix", parentRelativeName + "/");
            LocalMetadataTableCommand.Parameters.Add("@length", parentRelativeName.Length + 1);
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader LocalMetadataReader = LocalMetadataTableCommand.ExecuteReader();
                while (LocalMetadataReader.Read())
                {
                    // File rows get their extension type from the base helper; folder rows go to
                    // the folder list.
                    if ((bool)LocalMetadataReader["IsDir"] == false)
                    {
                        DropBoxSyncFile newFile = new DropBoxSyncFile(
                        (long)LocalMetadataReader["Lmt"],
                        new DateTime((long)LocalMetadataReader["Lmt"]),
                        (string)LocalMetadataReader["RelativeName"],
                        storageProvider,
                        base.GetExtType((string)LocalMetadataReader["RelativeName"], string.Empty),
                        (long)LocalMetadataReader["Length"],
                        (bool)LocalMetadataReader["IsShared"],
                        base.ParseCategories((string)LocalMetadataReader["Category"]),
                        (bool)LocalMetadataReader["IsRenamed"],
                        (LocalMetadataReader["ClientPath"] as string)
                        );
                        fileList.Add(newFile);
                    }
                    else
                    {
                        DropBoxSyncFolder newFolder = new DropBoxSyncFolder(
                            (string)LocalMetadataReader["RelativeName"], storageProvider, false,
                            (long)LocalMetadataReader["Lmt"],
                            (bool)LocalMetadataReader["IsShared"],
                            base.ParseCategories((string)LocalMetadataReader["Category"]));
                        folderList.Add(newFolder);
                    }
                }
            }
            catch (Exception)
            {

            }
        }



        /// <summary>
        /// Case-insensitive substring search on file and folder names below a folder, at any depth,
        /// built on GetChildrenOf.
        /// </summary>
        public override void SearchFileAndFolderEntry(string searchString, SyncFolder parentFolder, out List<SyncFile> fileList, out List<SyncFolder> folderList)
        {
            DropBoxSyncFolder thisFolder = parentFolder as DropBoxSyncFolder;
            fileList = new List<SyncFile>();
            folderList = new List<SyncFolder>();

            // Both lists are already created, so callers get empty lists, not null, for an empty
            // search.
            if (string.IsNullOrEmpty(searchString))
            {
                return;
            }

            // A parent that is null or not a DropBoxSyncFolder searches from the root via an empty
            // name.
            if (thisFolder == null)
            {
                this.GetChildrenOf(string.Empty, out fileList, out folderList);
            }
            else
            {
                this.GetChildrenOf(thisFolder.FolderPath, out fileList, out folderList);
            }

            // Filters in place: after each Remove, i-- makes the loop check the item that moved
            // into the freed slot.
            for (int i = 0; i < fileList.Count; i++)
            {
                // OrdinalIgnoreCase matches "Rep" in "report.pdf"; an item whose name lacks the
                // text is dropped.
                if (fileList[i].FileName.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    fileList.Remove(fileList[i]);
                    i--;
                }
            }

            // Same in-place filter for folder names.
            for (int i = 0; i < folderList.Count; i++)
            {
                if (folderList[i].FolderName.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    folderList.Remove(folderList[i]);
                    i--;
                }
            }
        }

        /// <summary>
        /// Lists a folder's direct files and folders, optionally limited to one category, or with
        /// ignoreFolder every file row at any depth.
        /// </summary>
        public override void QueryFilesAndFolders(SyncFolder folder, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder)
        {
            // ignoreFolder lists files from every folder, with no depth filter.
            if (ignoreFolder)
            {
                folder = null;
            }
            files = new List<SyncFile>();
            folders = new List<SyncFolder>();

            // A null folder means the root "/".
            string folderParent;
            if (folder == null)
            {
                folderParent = "/";
            }
            else
            {
                folderParent = folder.FolderPath;
            }

            // Slash count of the parent; direct children have one more, and the root case checks
            // for exactly one.
            var depth = JoukuuUtility.CountChar(folderParent, '/');
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            if (ignoreFolder)
            {
                // Only rows with IsDir false reach the loop in this case, so no folder is listed.
                LocalMetadataTableCommand.CommandText = "select * from LocalMetadata where IsDir=@isDir";
            }
            else if (folderParent == "/")
            {
                LocalMetadataTableCommand.CommandText =
                    "select * from LocalMetadata where RelativeName like @relativeName" +
                    " and substring(RelativeName, 1, @length)=@prefix";
                // At the root the pattern is "/%" and the prefix "/" with a length of 1.
                LocalMetadataTableCommand.Parameters.Add("@relativeName", folderParent + "%");
                LocalMetadataTableCommand.Parameters.Add("@prefix", folderParent);
                LocalMetadataTableCommand.Parameters.Add("@length", folderParent.Length);
            }
            else
            {
                LocalMetadataTableCommand.CommandText =
                    "select * from LocalMetadata where RelativeName like @relativeName" +
                    " and substring(RelativeName, 1, @length)=@prefix";
                // Example: "/docs" gives "/docs/%", the prefix "/docs/" and a length of 6.
                LocalMetadataTableCommand.Parameters.Add("@relativeName", folderParent + "/%");
                LocalMetadataTableCommand.Parameters.Add("@prefix", folderParent + "/");
                LocalMetadataTableCommand.Parameters.Add("@length", folderParent.Length + 1);
            }
            // @isDir is false: with ignoreFolder only file rows are listed; a folder's listing
            // holds its folders too.
            LocalMetadataTableCommand.Parameters.Add("@isDir", false);
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            SqlCeDataReader LocalMetadataReader = LocalMetadataTableCommand.ExecuteReader(CommandBehavior.Default);
            while (LocalMetadataReader.Read())
            {
                // For the root only rows with a single slash, such as "/a.txt", are direct
                // children.
                if (folderParent == "/" && !ignoreFolder)
                {
                    if (JoukuuUtility.CountChar((string)LocalMetadataReader["RelativeName"], '/') != 1)
                    {
                        continue;
                    }
                }
                else if (!ignoreFolder && (folderParent == (string)LocalMetadataReader["RelativeName"] ||
                    JoukuuUtility.CountChar((string)LocalMetadataReader["RelativeName"], '/') != depth + 1))
                {
                    continue;
                }

                if ((bool)LocalMetadataReader["IsDir"])
                {
                    List<string> categories = base.ParseCategories((string)LocalMetadataReader["Category"]);
                    // A null category means no filter; otherwise the folder must carry the
                    // category id in its stored list.
                    if (category != null)
                    {
                        if (!categories.Contains(category.Id.ToString())) continue;
                    }
                    folders.Add(new DropBoxSyncFolder((string)LocalMetadataReader["RelativeName"], storageProvider, false,
                        (long)LocalMetadataReader["Lmt"],
                        (bool)LocalMetadataReader["IsShared"],
                        categories));
                }
                else
                {
                    string format = string.Empty; 
                    List<string> categories = base.ParseCategories((string)LocalMetadataReader["Category"]);
                    // Both arguments go by ref so the base helper can set the file's format and
                    // the category list used by the filter below.
                    base.GetExtTypeAndCategory((string)LocalMetadataReader["RelativeName"], ref format, ref categories);
                    // The filter runs after the helper, so a category the helper added can let a
                    // file through.
                    if (category != null)
                    {
                        if (!categories.Contains(category.Id.ToString()))
                            continue;
                    }
                    files.Add(new DropBoxSyncFile(
                        (long)LocalMetadataReader["Lmt"],
                        new DateTime((long)LocalMetadataReader["Lmt"]),
                        (string)LocalMetadataReader["RelativeName"],
                        storageProvider,
                        format,
                        (long)LocalMetadataReader["Length"],
                        (bool)LocalMetadataReader["IsShared"],
                        categories,
                        (bool)LocalMetadataReader["IsRenamed"],
                        (LocalMetadataReader["ClientPath"] != DBNull.Value) ? (string)LocalMetadataReader["ClientPath"] : string.Empty
                        ));
                }
            }
        }

        /// <summary>
        /// Sums the Length of every file row, including ones marked deleted; an empty table gives
        /// 0.
        /// </summary>
        public override long GetTotalStorageSize()
        {
            SqlCeCommand LocalMetadataTableCommand = new SqlCeCommand();
            LocalMetadataTableCommand.CommandText = "select Length from LocalMetadata where IsDir=@isDir";
            LocalMetadataTableCommand.Parameters.Add("@isDir", false);
            LocalMetadataTableCommand.Connection = localMetadataConnection;
            SqlCeDataReader LocalMetadataReader = LocalMetadataTableCommand.ExecuteReader();
            long result = 0;
            while (LocalMetadataReader.Read())
            {
                // Length is a non-null bigint column, so the cast to long holds for every row.
                result += (long)LocalMetadataReader["Length"];
            }
            return result;
        }
    }
}
