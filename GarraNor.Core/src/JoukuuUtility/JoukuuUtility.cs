/*
 * Static helpers shared by the engines. They cover local file-system steps (create, delete, hidden
 * test, unique naming), stream and byte conversions, filename cleanup, a MIME lookup by extension,
 * and a password-grant token request. Apart from the read-only lookup tables, the only shared
 * state is BoxTokenUri. It is a public, writable static field, so assigning it changes the address
 * every later GetNewBNToken call posts to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace JoukuuUtility
{
    /// <summary>
    /// File, stream and sign-in helpers shared by the engines.
    /// </summary>
    public static class JoukuuUtility
    {
        /// <summary>
        /// Box.net's sign-in service: a form post of the account and password that answers
        /// {"access_token": "..."}; a refused sign-in throws a WebException.
        /// </summary>
        public static string BoxTokenUri = "https://api.box.com/oauth2/token";

        /// <summary>
        /// Keys ignore case, so "photo.JPG" matches ".jpg".
        /// </summary>
        private static readonly Dictionary<string, string> mimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".txt", "text/plain" }, { ".csv", "text/csv" }, { ".htm", "text/html" }, { ".html", "text/html" },
            { ".rtf", "application/rtf" }, { ".pdf", "application/pdf" }, { ".zip", "application/zip" },
            { ".doc", "application/msword" }, { ".xls", "application/vnd.ms-excel" }, { ".ppt", "application/vnd.ms-powerpoint" },
            { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
            { ".odt", "application/vnd.oasis.opendocument.text" }, { ".ods", "application/vnd.oasis.opendocument.spreadsheet" },
            { ".odp", "application/vnd.oasis.opendocument.presentation" },
            { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" }, { ".gif", "image/gif" }, { ".bmp", "image/bmp" }
        };

        public static string Combine(string path1, string path2)
        {
            // As with Path.Combine, an absolute second path replaces the first.
            return Path.Combine(path1, path2);
        }

        public static void CreateLocalFolder(string path, bool hidden)
        {
            DirectoryInfo info = Directory.CreateDirectory(path);
            // Hidden is added with OR, so the folder's other attributes are kept.
            if (hidden) info.Attributes |= FileAttributes.Hidden;
        }

        public static void DeleteDirectory(string path)
        {
            // Attributes are reset on every file in the tree, including read-only ones, so the
            // recursive delete is not refused. Folder attributes are left as they are.
            foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(path, true);
        }

        /// <summary>
        /// Linux keeps no Hidden attribute but for a leading dot, so the program's own files that
        /// it marks hidden (the ".metadata" records and the upload copies) count as hidden by
        /// their extension.
        /// </summary>
        public static bool IsHidden(string path)
        {
            // The path must exist, since GetAttributes throws otherwise.
            FileAttributes attributes = File.GetAttributes(path);
            // The extension test applies only to files, so a folder named "x.metadata" does not
            // count as hidden.
            return (attributes & FileAttributes.Hidden) != 0
                || ((attributes & FileAttributes.Directory) == 0 && hiddenExtensions.Contains(Path.GetExtension(path)));
        }

        private static readonly HashSet<string> hiddenExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".metadata", ".FSAECopy", ".temp" };

        public static void CopyStream(Stream source, Stream destination)
        {
            // Copying starts from the source's current position and leaves both streams at their
            // end, unlike GetByte(Stream), which rewinds first.
            source.CopyTo(destination);
        }

        public static string GetNewBNToken(string accountName, string password)
        {
            using (WebClient client = new WebClient())
            {
                System.Collections.Specialized.NameValueCollection form = new System.Collections.Specialized.NameValueCollection();
                form.Add("grant_type", "password");
                form.Add("username", accountName);
                form.Add("password", password);
                // UploadValues sends the form as a url-encoded POST, and the reply bytes are read
                // as UTF-8.
                string answer = Encoding.UTF8.GetString(client.UploadValues(BoxTokenUri, form));
                // Takes the first "access_token" string value. With no match, Groups[1].Value is
                // "", so an answer without a token returns an empty string rather than throwing.
                return Regex.Match(answer, "\"access_token\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
            }
        }

        public static byte[] GetByte(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        public static byte[] GetByte(Stream stream)
        {
            // Rewinding needs a seekable stream, and the stream is left at its end.
            stream.Position = 0;
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        /// <summary>
        /// Drops the characters that Windows refuses in a file name.
        /// </summary>
        public static string RemoveIllegalChar(string name)
        {
            // Removes the nine characters \ / : * ? " < > |, so "a:b?.txt" gives "ab.txt". Control
            // characters are kept.
            return Regex.Replace(name, "[\\\\/:*?\"<>|]", "");
        }

        public static string GetMimeType(string filePath)
        {
            string mime;
            // The extension includes its dot. A null path, no extension or an unknown extension
            // all give "application/octet-stream".
            return mimeTypes.TryGetValue(Path.GetExtension(filePath) ?? "", out mime) ? mime : "application/octet-stream";
        }

        /// <summary>
        /// Returns the path as it is when nothing stands there, else "name (2).ext", "name (3).ext"...
        /// </summary>
        public static string GetUniqueFileName(string path)
        {
            string folder = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            string candidate = path;
            // Both files and folders block a name. Example: if "/d/a.txt" and "/d/a (2).txt"
            // exist, the result is "/d/a (3).txt". "/d/x" with no extension gives "/d/x (2)".
            for (int i = 2; File.Exists(candidate) || Directory.Exists(candidate); i++)
                candidate = Path.Combine(folder, name + " (" + i + ")" + ext);
            return candidate;
        }

        public static int CountChar(string text, char c)
        {
            int count = 0;
            // A null text counts as zero.
            if (text != null)
                foreach (char each in text)
                    if (each == c) count++;
            return count;
        }
    }
}
