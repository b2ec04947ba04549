using System;
using SQLite;

namespace Lorvevo.Models.Database
{
    /// <summary>
    /// A folder inside a backed-up folder, a row of that folder's sync database.
    /// </summary>
    public class FolderToSync
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public string LocalPath { get; set; }

        public string Name { get; set; }

        public string User { get; set; }

        public FileToSyncStatus Status { get; set; }
    }

    /// <summary>
    /// A file inside a backed-up folder, a row of that folder's sync database.
    /// </summary>
    public class FileToSync
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public int FolderToSyncId { get; set; }

        public string FileName { get; set; }

        public string Checksum { get; set; }

        public long Size { get; set; }

        public DateTime LastModified { get; set; }

        public string RemoteFileId { get; set; }

        /// <summary>A FileToSyncStatus value.</summary>
        public int Status { get; set; }
    }
}
