/*
 * Shared data types passed between engines, stores and the front end. They cover provider
 * identity, enums for categories, operations and notification status, and the records a run
 * reports: SyncError, Notification and UploadedSignal. SyncFile and SyncFolder present stored
 * items. Every type here except PendingDownload is filled once through its constructor and exposes
 * private setters. SyncFile and SyncFolder recompute their names and parent paths from the stored
 * path on each read, normalising separators to '/'.
 */
using System;
using System.Collections.Generic;

namespace GarraNor
{
    /// <summary>
    /// The built-in categories. User categories take ids from 0 up (CategoryManager), so the
    /// built-in ids lie below 0 and never meet them.
    /// </summary>
    public enum Category
    {
        /// <summary>
        /// Stored as category id text, these become "-1" through "-5".
        /// </summary>
        Document = -1,
        Image = -2,
        Music = -3,
        Video = -4,
        Other = -5
    }

    /// <summary>
    /// SyncError carries one of these to name the step that failed.
    /// </summary>
    public enum Operation
    {
        None, Upload, Download, Update, Delete, DeleteLocal, Move, Rename, ConnectServer,
        LocalUpdate, RemoteUpdate, RemoteRename, RemoteMove, RemoteDelete
    }

    public enum NotificationStatus
    {
        Update
    }

    /// <summary>
    /// A cloud provider, and with an account name one account of it.
    /// </summary>
    public class StorageProvider
    {
        /// <summary>
        /// These three instances have a null AccountName and stand for the provider alone. An
        /// account is a new instance with the same Name. The class does not override Equals, so
        /// compare Name rather than the instances.
        /// </summary>
        public static StorageProvider Google { get; } = new StorageProvider("Google", null);
        public static StorageProvider DropBox { get; } = new StorageProvider("DropBox", null);
        public static StorageProvider BoxNet { get; } = new StorageProvider("BoxNet", null);

        public StorageProvider(string name, string accountName)
        {
            Name = name;
            AccountName = accountName;
        }

        public string Name { get; private set; }
        public string AccountName { get; private set; }
    }

    /// <summary>
    /// Raised with a null uploadedSignal when a whole run ends, with one for each item carried.
    /// </summary>
    public delegate void SyncCompletedHandler(object sender, List<SyncError> errors, List<object> notifications, UploadedSignal uploadedSignal);

    public class SyncError
    {
        /// <summary>
        /// Leaves Path null for errors that are not tied to one item.
        /// </summary>
        public SyncError(string message, StorageProvider provider, Operation operation)
            : this(message, provider, operation, null)
        {
        }

        public SyncError(string message, StorageProvider provider, Operation operation, string path)
        {
            Message = message;
            Provider = provider;
            Operation = operation;
            Path = path;
        }

        public string Message { get; private set; }
        public StorageProvider Provider { get; private set; }
        public Operation Operation { get; private set; }
        public string Path { get; private set; }
    }

    public class UploadedSignal
    {
        /// <summary>
        /// Leaves NewId null.
        /// </summary>
        public UploadedSignal(string id, bool result)
            : this(id, result, null)
        {
        }

        public UploadedSignal(string id, bool result, string newId)
        {
            Id = id;
            Result = result;
            NewId = newId;
        }

        public string Id { get; private set; }
        public bool Result { get; private set; }
        public string NewId { get; private set; }
    }

    public class Notification
    {
        public Notification(string relativeName, StorageProvider provider, DateTime time, NotificationStatus status)
        {
            RelativeName = relativeName;
            Provider = provider;
            Time = time;
            Status = status;
        }

        public string RelativeName { get; private set; }
        public StorageProvider Provider { get; private set; }
        public DateTime Time { get; private set; }
        public NotificationStatus Status { get; private set; }
    }

    public class ShareUser
    {
        public enum RoleValue { reader, writer, owner }

        /// <summary>
        /// The @ prefix lets the keyword default be used as a member name.
        /// </summary>
        public enum ScopeType { user, group, domain, @default }

        public ShareUser(string email, RoleValue role, ScopeType scope)
        {
            Email = email;
            Role = role;
            Scope = scope;
        }

        public string Email { get; private set; }
        public RoleValue Role { get; private set; }
        public ScopeType Scope { get; private set; }
    }

    /// <summary>
    /// The only type here with public setters, so its values can change after creation.
    /// </summary>
    public class PendingDownload
    {
        public string DownloadedPath { get; set; }
        public bool IsFolder { get; set; }
        public string SourceKey { get; set; }
    }

    public class SyncFile
    {
        /// <summary>
        /// The categories list is stored by reference, so later changes made by the caller show
        /// through Categories. guidFolder becomes ParentGuid.
        /// </summary>
        public SyncFile(DateTime lmt, string filePath, StorageProvider provider, string type, long length, bool isShared, List<string> categories, bool isChanged, string guidFolder)
        {
            Lmt = lmt;
            FilePath = filePath;
            Provider = provider;
            Type = type;
            Length = length;
            IsShared = isShared;
            Categories = categories;
            IsChanged = isChanged;
            ParentGuid = guidFolder;
        }

        public DateTime Lmt { get; private set; }
        public string FilePath { get; private set; }
        /// <summary>
        /// Backslashes are turned into '/' first, so "\a\b.txt" gives "b.txt" on any platform.
        /// </summary>
        public string FileName { get { return System.IO.Path.GetFileName(FilePath.Replace('\\', '/')); } }
        public string ParentFolderPath { get { return SyncFolder.ParentOf(FilePath); } }
        public StorageProvider Provider { get; private set; }
        public string Type { get; private set; }
        public long Length { get; private set; }
        public bool IsShared { get; private set; }
        public List<string> Categories { get; private set; }
        public bool IsChanged { get; private set; }
        public string ParentGuid { get; private set; }
    }

    public class SyncFolder
    {
        public SyncFolder(string folderPath, StorageProvider provider, bool? hasSubFolder, long lmt, bool isShared, List<string> categories)
        {
            FolderPath = folderPath;
            Provider = provider;
            HasSubFolder = hasSubFolder;
            Lmt = lmt;
            IsShared = isShared;
            Categories = categories;
        }

        public string FolderPath { get; private set; }
        /// <summary>
        /// Trailing slashes are trimmed first, so "/a/b/" gives "b", while "/" gives an empty name.
        /// </summary>
        public string FolderName { get { return System.IO.Path.GetFileName(FolderPath.Replace('\\', '/').TrimEnd('/')); } }
        public string ParentFolderPath { get { return ParentOf(FolderPath); } }
        public StorageProvider Provider { get; private set; }
        /// <summary>
        /// Null means it is not known whether the folder has subfolders.
        /// </summary>
        public bool? HasSubFolder { get; private set; }
        /// <summary>
        /// Unlike SyncFile.Lmt, this is a raw long and not a DateTime.
        /// </summary>
        public long Lmt { get; private set; }
        public bool IsShared { get; private set; }
        public List<string> Categories { get; private set; }

        /// <summary>
        /// The parent of a '/'-path: "/a/b" gives "/a", "/a" gives "/".
        /// </summary>
        internal static string ParentOf(string path)
        {
            // More traces: "a" has no slash (i = -1) and gives "/", "/" trims to "" and gives "/",
            // and "a/b" (i = 1) gives "a".
            string p = path.Replace('\\', '/').TrimEnd('/');
            int i = p.LastIndexOf('/');
            return i <= 0 ? "/" : p.Substring(0, i);
        }
    }
}
