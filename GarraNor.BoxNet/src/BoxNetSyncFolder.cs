/*
 * Describes one folder in a BoxNet storage tree, passing its name, provider, time and sharing data
 * to SyncFolder and adding Id and DirId strings that stay publicly settable.
 */
using System.Collections.Generic;

namespace GarraNor
{
    public class BoxNetSyncFolder : SyncFolder
    {
        #region public

        /// <summary>
        /// initialize
        /// </summary>
        public BoxNetSyncFolder(string id, string dirId, string folderName, StorageProvider provider, long lmt, bool isShared, List<string> categories)
            : base(folderName, provider, null, lmt, isShared, categories)
        {
            // The base receives null as its third argument and lmt as the raw long, unconverted.
            Id = id;
            DirId = dirId;
        }
        /// <summary>
        /// Id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// DirId
        /// </summary>
        public string DirId { get; set; }

        #endregion public
    }
}
