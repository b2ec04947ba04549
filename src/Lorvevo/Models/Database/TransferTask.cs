using System;
using SQLite;

namespace Lorvevo.Models.Database
{
    /// <summary>
    /// One transfer task (a manual upload, a download, a download of the whole space or the automatic task of a sync folder).
    /// </summary>
    public class TransferTask
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public string User { get; set; }

        /// <summary>Name of the sync folder for an automatic task.</summary>
        public string Name { get; set; }

        public TransferType TransferType { get; set; }

        public bool Auto { get; set; }

        /// <summary>Id of the SyncFolder of an automatic task, -1 otherwise.</summary>
        public int SyncFolderId { get; set; }

        /// <summary>Label shown in the queue.</summary>
        public string TaskName { get; set; }

        public string RemoteFolderId { get; set; }

        public string RemoteAlbumId { get; set; }

        /// <summary>Local folder a download goes to.</summary>
        public string DestinationPath { get; set; }

        /// <summary>A TransferTaskStatus value.</summary>
        public int Status { get; set; }

        /// <summary>True once every file of the task has been queued.</summary>
        public bool AnalysisFinished { get; set; }

        public DateTime CreatedDate { get; set; }
    }
}
