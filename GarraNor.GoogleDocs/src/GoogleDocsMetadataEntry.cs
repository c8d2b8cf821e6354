namespace GarraNor
{
    /// <summary>
    /// One stored Google Docs item: a row of the store, an item of the server's listing, or a
    /// local change waiting to be sent.
    /// </summary>
    public class GoogleDocsMetadataEntry : BaseProviderMetadataEntry
    {
        /// <summary>
        /// An item as the server lists it.
        /// </summary>
        public GoogleDocsMetadataEntry(string resourceId, string parentId, long lmt, string fileName, long length, string type, bool isShared)
        {
            ResourceId = resourceId;
            ParentId = parentId;
            Lmt = lmt;
            FileName = fileName;
            Length = length;
            Type = type;
            IsShared = isShared;
        }

        public GoogleDocsMetadataEntry(string resourceId, string parentId, long lmt, string fileName, long length, bool isFolder, bool isShared, bool isChanged, bool onServer, string clientPath, bool isMoved, bool isRenamed)
            : this(resourceId, parentId, lmt, fileName, length, null, isShared)
        {
            IsFolder = isFolder;
            IsChanged = isChanged;
            OnServer = onServer;
            ClientPath = clientPath;
            IsMoved = isMoved;
            IsRenamed = isRenamed;
        }

        public string ResourceId { get; private set; }
        public string ParentId { get; set; }
        public string FileName { get; private set; }
        public string Type { get; private set; }
        public bool IsFolder { get; private set; }
        public bool IsShared { get; private set; }
        public bool IsChanged { get; private set; }

        /// <summary>
        /// Two entries for the same item are equal, so a server entry finds the item's pending
        /// local change in a list.
        /// </summary>
        public override bool Equals(object obj)
        {
            GoogleDocsMetadataEntry other = obj as GoogleDocsMetadataEntry;
            return other != null && other.ResourceId == ResourceId;
        }

        public override int GetHashCode()
        {
            return ResourceId == null ? 0 : ResourceId.GetHashCode();
        }
    }
}
