/*
 * Adds nothing to the base folder; every constructor argument passes straight to the base
 * constructor in the same order.
 */
using System;
using System.Collections.Generic;

namespace GarraNor
{
    public class DropBoxSyncFolder : SyncFolder 
    {
		public DropBoxSyncFolder(string folderPath, StorageProvider provider, Boolean hasSubFolder, Int64 lmt, bool isShared, List<string> categories)
            : base(folderPath, provider, hasSubFolder, lmt, isShared, categories)
        {
        }
    }
}
