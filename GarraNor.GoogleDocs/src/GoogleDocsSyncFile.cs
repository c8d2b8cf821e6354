/*
 * Represents a file entry that pairs the common file data held by the SyncFile base with two
 * string identifiers, ResourceId and ParentId. Both are set once in the constructor and only this
 * class can change them afterwards.
 */
using System;
using System.Collections.Generic;

namespace GarraNor
{
    public class GoogleDocsSyncFile : SyncFile
    {
        private string resourceId;

        private string parentId;

        /// <summary>
        /// The long lmt is turned into new DateTime(lmt), so it is read as a tick count; a negative
        /// value or one above DateTime.MaxValue.Ticks makes construction throw.
        /// </summary>
        public GoogleDocsSyncFile(string resourceId, string parentId, long lmt, string filePath, StorageProvider provider, string type, long length, bool isShared, List<string> categories, bool isChanged, string guidFolder)
            : base(new DateTime(lmt), filePath, provider, type, length, isShared, categories, isChanged, guidFolder)
        {
            ResourceId = resourceId;
            ParentId = parentId;
        }

        public string ResourceId
        {
            get { return resourceId; }

            // The private setter keeps outside code from changing the identifier after
            // construction.
            private set
            {
                resourceId = value;
            }
        }

        public string ParentId
        {
            get { return parentId; }

            private set
            {
                parentId = value;
            }
        }
    }
}
