/*
 * Represents a folder entry that adds ResourceId and ParentId strings to the folder data held by
 * the SyncFolder base.
 */
using System;
using System.Collections.Generic;

namespace GarraNor
{
    public class GoogleDocsSyncFolder : SyncFolder
    {
        private String resourceId;

        private String parentId;

        /// <summary>
        /// Unlike the file constructor, lmt goes to the base as a raw long, and the base's third
        /// argument is always passed as null.
        /// </summary>
        public GoogleDocsSyncFolder(string resourceId, String parentId, String folderName, StorageProvider provider, long lmt, bool isShared, List<String> categories)
            : base(folderName, provider, null, lmt, isShared, categories)
        {
            this.ResourceId = resourceId;
            this.ParentId = parentId;
        }

        public string ResourceId
        {
            get
            {
                return this.resourceId;
            }

            // The public setter lets outside code change the identifiers after construction,
            // unlike the file class.
            set
            {
                this.resourceId = value;
            }
        }

        public string ParentId
        {
            get
            {
                return this.parentId;
            }

            set
            {
                this.parentId = value;
            }
        }
    }
}
