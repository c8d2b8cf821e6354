/*
 * Records a file's size and last-write time in a hidden sidecar file, named after a guid folder
 * and placed beside it, and reads that record back. The text is "length;ticks", written by
 * UpdateMetadata or SetMetadata and parsed by GetMetadata, so a caller can compare current values
 * with the stored ones.
 */
using System;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.IO;

namespace GarraNor
{
    using JoukuuUtility;

    public class ClientFileMetadataManager
    {
        public ClientFileMetadataManager()
        {
        }

        public static void UpdateMetadata(string guidFolder, string updatedFilePath)
        {
            string path = JoukuuUtility.Combine(Path.GetDirectoryName(updatedFilePath), guidFolder + ".metadata");
            FileInfo fileInfo = new FileInfo(updatedFilePath);
            using (System.IO.Stream stream = new FileStream(path, FileMode.OpenOrCreate))
            {
                // OpenOrCreate keeps old content, so truncating first stops a shorter new record
                // leaving old trailing characters.
                stream.SetLength(0);
                using (TextWriter sw = new StreamWriter(stream))
                {
                    sw.Write(fileInfo.Length + ";" + fileInfo.LastWriteTime.Ticks);
                }
            }
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        }
        public static void RemoveMetadata()
        {
        }
                
        public static void GetMetadata(String file, out long oldLength, out long oldLmt)
        {
            string content = System.IO.File.ReadAllText(file);
            // E.g. content "1024;5000" gives oldLength 1024 and oldLmt 5000; text without a ';'
            // throws when index 1 is read.
            oldLength = Int64.Parse(content.Split(';')[0]);
            oldLmt = Int64.Parse(content.Split(';')[1]);
        }

        public static void SetMetadata(string absolutePath, string guidFolder)
        {
            FileInfo fileInfo = new FileInfo(absolutePath);

            string ret = Path.Combine(Path.GetDirectoryName(absolutePath), guidFolder + ".metadata");
            File.WriteAllText(ret, fileInfo.Length + ";" + fileInfo.LastWriteTime.Ticks);
            File.SetAttributes(ret, FileAttributes.Hidden);
        }
    }
}
