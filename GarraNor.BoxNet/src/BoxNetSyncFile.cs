/*
 * Describes one file in a BoxNet storage tree: SyncFile receives the shared file metadata, and
 * this class adds Id and DirId strings that only the constructor sets.
 */
using System;
using System.Collections.Generic;
using JoukuuUtility;

namespace GarraNor
{
    public class BoxNetSyncFile : SyncFile
    {
        #region public

        /// <summary>
        /// initialize
        /// </summary>
        public BoxNetSyncFile(string id, string dirId, long lmt, string filePath, StorageProvider provider, string type, long length, bool isShared, List<string> categories, bool isChanged, string guidFolder)
            : base(new DateTime(lmt), filePath, provider, type, length, isShared, categories, isChanged, guidFolder)
        {
            // The lmt value reaches the base as new DateTime(lmt), so it counts 100-nanosecond
            // ticks; 0 gives DateTime.MinValue.
            Id = id;
            DirId = dirId;
        }
        /// <summary>
        /// Id
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// DirId
        /// </summary>
        public string DirId { get; private set; }

        #endregion public
    }
}
