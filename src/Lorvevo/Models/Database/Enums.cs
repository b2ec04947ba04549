namespace Lorvevo.Models.Database
{
    /// <summary>
    /// Kind of a transfer task; stored as an int in TransferTask.TransferType and TransferGroup.TransferType.
    /// </summary>
    public enum TransferType
    {
        Upload = 0,
        Download = 1,
        DownloadAll = 2,
        Sending = 3
    }

    /// <summary>
    /// State of a transfer task; stored as an int in TransferTask.Status and TransferGroup.Status.
    /// </summary>
    public enum TransferTaskStatus
    {
        Waiting = 0,
        InProgress = 1,
        Paused = 2,
        Finished = 3,
        HasError = 4
    }

    /// <summary>
    /// Sync state of a file or folder in a folder's sync database.
    /// </summary>
    public enum FileToSyncStatus
    {
        Transfer = 0,
        Ok = 1,
        Error = 2,
        Excluded = 3,
        Missing = 4,
        Symlink = 5,
        NotOnServer = 6,
        Downloaded = 7,
        NotToSyncAnymore = 8
    }

    public static class Constants
    {
        /// <summary>
        /// State of one file to transfer; stored as an int in FileToTransfer.Status.
        /// </summary>
        public enum TransferFileStatus
        {
            Waiting = 0,
            InProgress = 1,
            Error = 3,
            AlreadyExist = 4,
            Transferred = 5
        }
    }
}
