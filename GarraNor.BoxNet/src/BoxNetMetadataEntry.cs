/*
 * Holds one item's metadata, built either from the server side or from client state with its path
 * and change flags. Name, folder flag, id and shared flag are set once in a constructor through
 * private setters, while DirId stays writable afterwards. Equality and hashing use the id alone,
 * so two entries match whatever their names, timestamps or parents.
 */
#pragma warning disable 1591

namespace GarraNor
{
    public class BoxNetMetadataEntry : BaseProviderMetadataEntry
    {
		#region Fields
		
        private string name;
        private bool isDir;
        private string id;
        private string dirId;
        private bool isShared;
		
		#endregion
		#region Properties


        #region public string Name { get; }
        public string Name
        {
            get { return this.name; }
        }
        #endregion


        #region public bool IsDir { get; }
        public bool IsDir
        {
            get { return this.isDir; }
        }
        #endregion


        #region public string Id { get; }
        public string Id
        {
            get { return this.id; }
        }
        #endregion


        #region public string DirId { get; set; }
        /// <summary>
        /// This is the only member here that can change after construction, and Equals ignores it,
        /// so updating an entry's parent does not change which entries it matches.
        /// </summary>
        public string DirId
        {
            get { return dirId; }
            set { dirId = value; }
        }
        #endregion


        #region public bool IsShared { get; }
        public bool IsShared
        {
            get { return this.isShared; }
        }
        #endregion


		#endregion //Properties

        /// <summary>
        /// Sets Length but not IsDeleted, OnServer, ClientPath, IsMoved or IsRenamed, which keep
        /// whatever the base class starts them at.
        /// </summary>
        public BoxNetMetadataEntry(string name, long lmt, long length, bool isDir, string id, string dirId, bool isShared)
        {
            SetName(name);
            Lmt = lmt;
            Length = length;
            SetIsDir(isDir);
            SetId(id);

            DirId = dirId;

            SetIsShared(isShared);
        }

		/// <summary>
		/// From client .ctor , with clientPath
		/// </summary>
        public BoxNetMetadataEntry(string id, string dirId, long lmt, string fileName, bool isFolder, bool isShared, bool isDeleted, bool onServer, string clientPath, bool isRenamed, bool isMoved)
        {
            SetId(id);
            DirId = dirId;
            Lmt = lmt;
            SetName(fileName);
            SetIsDir(isFolder);
            SetIsShared(isShared);

            IsDeleted = isDeleted;
            OnServer = onServer;
            ClientPath = clientPath;
            IsMoved = isMoved;
            IsRenamed = isRenamed;
        }

        private void SetName(string newName)
        {
            name = newName;
        }

        private void SetIsDir(bool newIsDir)
        {
            isDir = newIsDir;
        }

        private void SetId(string newId)
        {
            id = newId;
        }

        private void SetIsShared(bool newIsShared)
        {
            isShared = newIsShared;
        }

        /// <summary>
        /// Two entries for the same item are equal, so a server entry finds the item's pending
        /// local change in a list.
        /// </summary>
        public override bool Equals(object obj)
        {
            BoxNetMetadataEntry other = obj as BoxNetMetadataEntry;
            // Objects that are not BoxNetMetadataEntry, and null, give false; two entries whose
            // ids are both null count as equal because string equality treats two nulls as equal.
            return other != null && other.id == id;
        }

        public override int GetHashCode()
        {
            // A null id hashes to 0, so all null-id entries, which Equals calls equal, also share
            // a hash.
            return id == null ? 0 : id.GetHashCode();
        }



    }
}

#pragma warning restore 1591
