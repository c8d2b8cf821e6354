/*
 * Adds a numeric id to the base sync file. The id is set once in the constructor, and every other
 * argument goes to the base constructor unchanged.
 */
using System.Collections.Generic;
using System;

namespace GarraNor
{
    public class DropBoxSyncFile : SyncFile
    {
        private Int64 storedId;

        public DropBoxSyncFile(long id, DateTime lmt, string filePath, StorageProvider provider, string type, long length, bool isShared, List<string> categories, bool isChanged, string guidFolder)
            : base(lmt, filePath, provider, type, length, isShared, categories, isChanged, guidFolder)
        {
            SetId(id);
        }

        public Int64 Id
        {
            get { return storedId; }
        }

        /// <summary>
        /// Private, so the id cannot change after construction.
        /// </summary>
        void SetId(long value)
        {
            storedId = value;
        }
    }
}
