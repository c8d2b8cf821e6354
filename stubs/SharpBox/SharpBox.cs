// Stand-in for the SharpBox library (AppLimit.CloudComputing.SharpBox) and DropBox's server, for
// the members the project calls. The account's files live in a local folder (DropBoxServer.Start);
// a sign-in with a wrong password, or a token the server did not issue, is refused. Paths are
// "/"-rooted, as "/Docs/a.txt".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace AppLimit.CloudComputing.SharpBox
{
    public interface ICloudStorageAccessToken
    {
    }

    public interface ICloudFileSystemEntry
    {
        string Name { get; }
        DateTime Modified { get; }
        long Length { get; }
        string GetPropertyValue(string key);
    }

    public interface ICloudDirectoryEntry : ICloudFileSystemEntry, IEnumerable<ICloudFileSystemEntry>
    {
    }

    /// <summary>
    /// The server: one account in one folder, with the tokens it issued kept beside it.
    /// </summary>
    public static class DropBoxServer
    {
        internal static string Root, Account, Password;

        public static void Start(string root, string account, string password)
        {
            Root = Path.GetFullPath(root);
            Directory.CreateDirectory(Root);
            Account = account;
            Password = password;
        }

        internal static string TokenFile
        {
            get { return Path.Combine(Path.GetDirectoryName(Root), "." + Path.GetFileName(Root) + ".tokens"); }
        }

        internal static string Issue()
        {
            string token = Guid.NewGuid().ToString("N");
            File.AppendAllLines(TokenFile, new[] { token });
            return token;
        }

        internal static bool Knows(string token)
        {
            return token != null && File.Exists(TokenFile) && File.ReadAllLines(TokenFile).Contains(token);
        }

        internal static string Full(string path)
        {
            string relative = (path ?? "/").Replace('\\', '/').Trim('/');
            string full = Path.GetFullPath(Path.Combine(Root, relative));
            if (full != Root && !full.StartsWith(Root + "/")) throw new UnauthorizedAccessException("Outside the account: " + path);
            return full;
        }
    }

    internal class AccessToken : ICloudStorageAccessToken
    {
        public string Value;
    }

    internal class Entry : ICloudDirectoryEntry
    {
        private readonly string full;

        public Entry(string full)
        {
            this.full = full;
        }

        public string Path
        {
            get { return full == DropBoxServer.Root ? "/" : full.Substring(DropBoxServer.Root.Length); }
        }

        public string Name { get { return System.IO.Path.GetFileName(full); } }

        public DateTime Modified
        {
            get { return Directory.Exists(full) ? Directory.GetLastWriteTime(full) : File.GetLastWriteTime(full); }
        }

        public long Length
        {
            get { return File.Exists(full) ? new FileInfo(full).Length : 0; }
        }

        public string GetPropertyValue(string key)
        {
            return key == "path" ? Path : null;
        }

        public IEnumerator<ICloudFileSystemEntry> GetEnumerator()
        {
            return Directory.GetFileSystemEntries(full).OrderBy(p => p, StringComparer.Ordinal).Select(p => (ICloudFileSystemEntry)(Directory.Exists(p) ? new Entry(p) : new FileEntry(p))).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A file: an entry that is not a directory.
    /// </summary>
    internal class FileEntry : ICloudFileSystemEntry
    {
        private readonly Entry entry;

        public FileEntry(string full)
        {
            entry = new Entry(full);
        }

        public string Name { get { return entry.Name; } }
        public DateTime Modified { get { return entry.Modified; } }
        public long Length { get { return entry.Length; } }
        public string GetPropertyValue(string key) { return entry.GetPropertyValue(key); }
    }

    public class CloudStorage
    {
        private bool opened;

        public ICloudStorageAccessToken Open(StorageProvider.DropBox.DropBoxConfiguration configuration, StorageProvider.DropBox.DropBoxCredentials credentials)
        {
            // Here the configuration and the consumer key and secret are ignored, and the name and
            // password are checked against DropBoxServer's account, whereas SharpBox uses them to
            // sign in with DropBox over the network.
            if (DropBoxServer.Root == null || credentials.UserName != DropBoxServer.Account || credentials.Password != DropBoxServer.Password)
                throw new UnauthorizedAccessException("The account or password is wrong.");
            opened = true;
            return new AccessToken { Value = DropBoxServer.Issue() };
        }

        public ICloudStorageAccessToken Open(StorageProvider.DropBox.DropBoxConfiguration configuration, ICloudStorageAccessToken token)
        {
            AccessToken access = token as AccessToken;
            if (DropBoxServer.Root == null || access == null || !DropBoxServer.Knows(access.Value))
                throw new UnauthorizedAccessException("The token is not valid.");
            opened = true;
            return token;
        }

        public Stream SerializeSecurityToken(ICloudStorageAccessToken token)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(((AccessToken)token).Value));
        }

        public ICloudStorageAccessToken DeserializeSecurityToken(Stream stream)
        {
            return new AccessToken { Value = new StreamReader(stream).ReadToEnd().Trim() };
        }

        public ICloudDirectoryEntry GetRoot()
        {
            return GetFolder("/");
        }

        public ICloudDirectoryEntry GetFolder(string path)
        {
            string full = Full(path);
            return Directory.Exists(full) ? new Entry(full) : null;
        }

        public ICloudFileSystemEntry GetFile(string path, ICloudDirectoryEntry startFolder)
        {
            string full = Full(Within(startFolder, path));
            return File.Exists(full) ? new FileEntry(full) : null;
        }

        public ICloudDirectoryEntry CreateFolder(string path)
        {
            return new Entry(Directory.CreateDirectory(Full(path)).FullName);
        }

        public ICloudFileSystemEntry UploadFile(string localFile, ICloudDirectoryEntry targetFolder)
        {
            return UploadFile(localFile, ((Entry)targetFolder).Path);
        }

        public ICloudFileSystemEntry UploadFile(string localFile, string targetFolderPath)
        {
            string target = Path.Combine(Full(targetFolderPath), Path.GetFileName(localFile));
            File.Copy(localFile, target, true);
            return new FileEntry(target);
        }

        public void DownloadFile(string cloudPath, string localTargetDir)
        {
            File.Copy(Full(cloudPath), Path.Combine(localTargetDir, Path.GetFileName(cloudPath)), true);
        }

        public void DownloadFile(string name, ICloudDirectoryEntry parent, Stream target)
        {
            using (FileStream source = File.OpenRead(Full(Within(parent, name))))
                source.CopyTo(target);
        }

        public bool DeleteFileSystemEntry(string path)
        {
            string full = Full(path);
            if (Directory.Exists(full) && full != DropBoxServer.Root) Directory.Delete(full, true);
            else if (File.Exists(full)) File.Delete(full);
            else return false;
            return true;
        }

        public bool RenameFileSystemEntry(string path, string newName)
        {
            string full = Full(path);
            return Relocate(full, Path.Combine(Path.GetDirectoryName(full), newName));
        }

        public bool MoveFileSystemEntry(string path, string newParentPath)
        {
            string full = Full(path);
            return Relocate(full, Path.Combine(Full(newParentPath), Path.GetFileName(full)));
        }

        private static bool Relocate(string from, string to)
        {
            if (from == DropBoxServer.Root || File.Exists(to) || Directory.Exists(to)) return false;
            if (Directory.Exists(from)) Directory.Move(from, to);
            else if (File.Exists(from)) File.Move(from, to);
            else return false;
            return true;
        }

        private static string Within(ICloudDirectoryEntry folder, string path)
        {
            return folder == null ? path : ((Entry)folder).Path.TrimEnd('/') + "/" + path.TrimStart('/');
        }

        private string Full(string path)
        {
            if (!opened) throw new InvalidOperationException("The storage is not open.");
            return DropBoxServer.Full(path);
        }
    }
}

namespace AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox
{
    public class DropBoxCredentials
    {
        public string ConsumerKey { get; set; }
        public string ConsumerSecret { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class DropBoxConfiguration
    {
        public static DropBoxConfiguration GetStandardConfiguration()
        {
            return new DropBoxConfiguration();
        }
    }
}

namespace AppLimit.CloudComputing.SharpBox.Common.Net.Web
{
    /// <summary>
    /// The proxy every request of the library goes through.
    /// </summary>
    public class WebRequestManager
    {
        public static WebRequestManager Instance { get; } = new WebRequestManager();

        public string ProxyHost { get; private set; }
        public int ProxyPort { get; private set; }
        public ICredentials ProxyCredentials { get; private set; }

        /// <summary>
        /// The settings are only recorded and nothing here sends a request, whereas SharpBox routes
        /// its web requests through the proxy set here.
        /// </summary>
        public void SetProxySettings(string host, int port, ICredentials credentials)
        {
            ProxyHost = host;
            ProxyPort = port;
            ProxyCredentials = credentials;
        }
    }
}
