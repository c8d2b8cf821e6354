using System;

namespace GarraNor
{
    /// <summary>
    /// One entry as the sync engine sees it. Every member except OriRelativeName is set only by the
    /// constructor, so an entry is fixed once built.
    /// </summary>
    public class DropBoxMetadataEntry : BaseProviderMetadataEntry
    {
        #region Properties

        /// <summary>
        /// Never set by the constructor, so it stays null unless a caller assigns it, and is kept
        /// apart from RelativeName.
        /// </summary>
        public String OriRelativeName
        {
            get { return this.an; }
            set { this.an = value; }
        }

        public String Id
        {
            get { return this.ao; }
            private set { this.ao = value; }
        }

        public String RelativeName
        {
            get { return this.ap; }
            private set { this.ap = value; }
        }

        public Boolean IsFolder
        {
            get { return this.aq; }
            private set { this.aq = value; }
        }

        public Boolean IsShared
        {
            get { return this.ar; }
            private set { this.ar = value; }
        }

        public String Hash
        {
            get { return this.at; }
            private set { this.at = value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Arguments are stored as given, with no null or range checks; Lmt, Length, IsDeleted,
        /// OnServer, ClientPath, IsRenamed and IsMoved go to base-class members.
        /// </summary>
        public DropBoxMetadataEntry(String id, String relativeName,
                                         Int64 lmt, Int64 length, Boolean isFolder, Boolean isShared,
                                         Boolean isDeleted, Boolean onServer, String clientPath,
                                         Boolean isRenamed = false, Boolean isMoved = false, String hash = null)
        {
            this.Id = id;
            this.RelativeName = relativeName;
            this.Lmt = lmt;
            this.Length = length;
            this.IsFolder = isFolder;
            this.IsShared = isShared;
            this.IsDeleted = isDeleted;
            this.OnServer = onServer;
            this.ClientPath = clientPath;
            this.IsRenamed = isRenamed;
            this.IsMoved = isMoved;
            this.Hash = hash;
        }

        #endregion

        #region Fields

        private String an;

        private String ao;

        private String ap;

        private Boolean aq;

        private Boolean ar;

        private String at;

        #endregion
    }
}
