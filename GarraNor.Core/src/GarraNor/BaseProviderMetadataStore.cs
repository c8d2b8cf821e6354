/*
 * Base class for a provider's metadata store. The constructor makes sure the store file and its
 * folder exist, opens one SqlCeConnection in localMetadataConnection, and then calls the
 * subclass's initializeTable, so table setup always runs on an open connection. Subclasses
 * implement the abstract queries over that table. The protected helpers split stored category
 * strings and derive a file's type and built-in category from its extension. CloseStoreConnection
 * ends use of the connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Reflection;

namespace GarraNor
{
    /// <summary>
    /// Lmt, Length and the sync flags of one stored item.
    /// </summary>
    public class BaseProviderMetadataEntry
    {
        public long Lmt { get; set; }
        public long Length { get; set; }
        public bool IsDeleted { get; set; }
        public bool OnServer { get; set; }
        public string ClientPath { get; set; }
        public bool IsRenamed { get; set; }
        public bool IsMoved { get; set; }
    }

    /// <summary>
    /// One SQL Server Compact store file per account, opened at the path given (created with its
    /// folder when missing), holding the provider's table.
    /// </summary>
    public abstract class BaseProviderMetadataStore<T> where T : BaseProviderMetadataEntry
    {
        protected SqlCeConnection localMetadataConnection;
        /// <summary>
        /// Starts empty for every store and is kept for subclasses.
        /// </summary>
        protected List<T> oldMetadataList = new List<T>();

        protected BaseProviderMetadataStore(string storeName)
        {
            // The same connection string is used both to create the file and to open it.
            string connstring = string.Format("Data Source={0};Persist Security Info=False;", storeName);
            string folder = Path.GetDirectoryName(storeName);
            // GetDirectoryName gives an empty string for a bare name such as "store.sdf", so no
            // folder is created and the file is resolved against the current directory.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            // An existing file is opened with its data; only a missing one is created empty.
            if (File.Exists(storeName) == false)
            {
                new SqlCeEngine(connstring).CreateDatabase();
            }
            localMetadataConnection = new SqlCeConnection();
            localMetadataConnection.ConnectionString = connstring;
            localMetadataConnection.Open();
            // This is a virtual call from the base constructor, so the subclass's override runs
            // before the subclass constructor body has set its own fields.
            initializeTable();
        }

        protected abstract void initializeTable();
        public abstract void LoadOldMetadataList();
        public abstract List<T> GetDeletedEntry(List<T> newMetadataList);
        public abstract List<T> GetChangedMetadataEntry();
        public abstract string GetCategory(string primaryKey);
        public abstract void SetCategory(string primaryKey, int categoryId);
        public abstract void DeleteCategory(string primaryKey, int categoryId);
        public abstract void SetGuid(string guidFolder, string id);
        public abstract void RemoveGuid(string id);
        public abstract T TryGetRowWithGuid(string guid);
        public abstract List<SyncFolder> GetAllSyncFolders();
        public abstract void ResetFlags(string id);
        public abstract string GetFileSyncGuid(string id);
        public abstract List<SyncFile> GetAllSyncFiles();
        public abstract List<SyncFolder> GetLayerSyncFolders(string dirId);
        public abstract void SearchFileAndFolderEntry(string searchString, SyncFolder parentFolder, out List<SyncFile> fileList, out List<SyncFolder> folderList);
        public abstract void QueryFilesAndFolders(SyncFolder folder, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders, bool ignoreFolder);
        public abstract long GetTotalStorageSize();

        public void CloseStoreConnection()
        {
            // The state check makes a second call harmless.
            if (localMetadataConnection.State != ConnectionState.Closed)
                localMetadataConnection.Close();
        }

        /// <summary>
        /// Categories are stored as ids joined by ',' (or '#').
        /// </summary>
        protected List<string> ParseCategories(string categories)
        {
            // Example: "3, -1#,  " gives ["3", "-1"]. Empty and blank parts are dropped,
            // duplicates are kept, and null gives an empty list.
            List<string> ret = new List<string>();
            if (categories != null)
                foreach (string part in categories.Split(',', '#'))
                    if (part.Trim().Length > 0) ret.Add(part.Trim());
            return ret;
        }

        /// <summary>
        /// The file name's extension without its dot, else the type given.
        /// </summary>
        protected string GetExtType(string fileName, string type)
        {
            // A null name is treated as empty. "report.PDF" gives "PDF" with its case kept, while
            // "README" or "a." has no extension and gives the type passed in.
            string ext = Path.GetExtension(fileName ?? "");
            return string.IsNullOrEmpty(ext) ? type : ext.Substring(1);
        }

        /// <summary>
        /// Sets the type from the file name and adds the built-in category that FileTypes gives
        /// its extension.
        /// </summary>
        protected void GetExtTypeAndCategory(string fileName, ref string type, ref List<string> categories)
        {
            type = GetExtType(fileName, type);
            // The comparison below is ordinal and case-sensitive, so the extension is lowered
            // first: "PDF" becomes ".pdf". A null type with no extension gives just ".".
            string ext = "." + (type ?? "").ToLowerInvariant();
            foreach (PropertyInfo property in typeof(FileTypes).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                // Every public static property of FileTypes must hold a FileType, otherwise this
                // cast throws.
                FileType fileType = (FileType)property.GetValue(null);
                if (fileType.fileExtension == ext)
                {
                    // The id is the category's integer as text, so a Category value such as Image
                    // becomes "-2".
                    string id = ((int)fileType.category).ToString();
                    // A null list is replaced by a new one, which the caller receives through ref.
                    // The Contains check keeps a repeat call from adding the id twice.
                    if (categories == null) categories = new List<string>();
                    if (!categories.Contains(id)) categories.Add(id);
                    break;
                }
            }
        }
    }
}
