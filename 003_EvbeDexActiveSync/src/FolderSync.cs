/*
 * Serializable data holders for a synced folder and for a change to one, where FolderChange pairs
 * one folder with its change type.
 */
using System;

namespace EvbeDex.ActiveSync
{
    [Serializable]
    public class ActiveSyncFolder
    {
        public string ServerId;
        public string ParentId;
        public string DisplayName;
        public string Path;
        public FolderType Type;
        public string SyncKey;
    }

    [Serializable]
    public class FolderChange
    {
        public ActiveSyncFolder Folder;
        public FolderChangeType Type;
    }
}
