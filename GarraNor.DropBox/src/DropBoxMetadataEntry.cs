/*
 * Holds one metadata record for an entry, adding an id, a relative name, folder and shared flags
 * and a hash to the base provider entry. Their setters are private, so the constructor is the only
 * place these values are set, together with the inherited ones. Only OriRelativeName can be
 * changed afterwards.
 */
using System;

namespace GarraNor
{
    public class DropBoxMetadataEntry : BaseProviderMetadataEntry
    {
        #region Properties

        /// <summary>
        /// Unlike the other properties, this one is publicly settable and is not filled by the
        /// constructor, so it stays null until a caller assigns it.
        /// </summary>
        public String OriRelativeName
        {
            get { return this.oriRelativeName; }
            set { this.oriRelativeName = value; }
        }

        public String Id
        {
            get { return this.id; }
            private set { this.id = value; }
        }

        public String RelativeName
        {
            get { return this.relativeName; }
            private set { this.relativeName = value; }
        }

        public Boolean IsFolder
        {
            get { return this.isFolder; }
            private set { this.isFolder = value; }
        }

        public Boolean IsShared
        {
            get { return this.isShared; }
            private set { this.isShared = value; }
        }

        public String Hash
        {
            get { return this.hash; }
            private set { this.hash = value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The renamed and moved flags default to false, and the hash defaults to null, when
        /// callers omit them.
        /// </summary>
        public DropBoxMetadataEntry(String id, String relativeName,
                                         Int64 lmt, Int64 length, Boolean isFolder, Boolean isShared,
                                         Boolean isDeleted, Boolean onServer, String clientPath,
                                         Boolean isRenamed = false, Boolean isMoved = false, String hash = null)
        {
            this.Id = id;
            this.RelativeName = relativeName;
            // These values go into inherited members alongside this class's own values.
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

        private String oriRelativeName;

        private String id;

        private String relativeName;

        private Boolean isFolder;

        private Boolean isShared;

        /// <summary>
        /// Remains null when no hash was passed to the constructor.
        /// </summary>
        private String hash;

        #endregion
    }
}
