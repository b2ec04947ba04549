using System;
using System.IO;
using SQLite;

namespace Lorvevo.Models.Database
{
    /// <summary>
    /// One file queued for upload or download, a row of the main database.
    /// </summary>
    public class FileToTransfer : BindableBase
    {
        private long _bytesLoaded;
        private long _size;

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public int TransferTaskId { get; set; }

        /// <summary>Id in the folder's sync database, -1 for a manual transfer.</summary>
        public int FileToSyncId { get; set; }

        public int FolderToSyncId { get; set; }

        [Indexed]
        public string User { get; set; }

        public string FileName { get; set; }

        public string Checksum { get; set; }

        public string LocalFolderPath { get; set; }

        /// <summary>Remote folder path, parts joined by "&lt;-|#|-&gt;".</summary>
        public string RemoteFolderPath { get; set; }

        public string RemoteAlbumName { get; set; }

        public string RemoteAlbumId { get; set; }

        public string RemoteFileId { get; set; }

        /// <summary>Path of the sync database of an automatic transfer.</summary>
        public string DatabasePath { get; set; }

        public DateTime CreatedDate { get; set; }

        /// <summary>A Constants.TransferFileStatus value.</summary>
        public int Status { get; set; }

        public string ErrorMessage { get; set; }

        public string UploadId { get; set; }

        public string DownloadThumbUrl { get; set; }

        public long Size
        {
            get => _size;
            set
            {
                if (SetProperty(ref _size, value))
                {
                    OnPropertyChanged(nameof(SizeAndProgress));
                }
            }
        }

        public long BytesLoaded
        {
            get => _bytesLoaded;
            set
            {
                if (SetProperty(ref _bytesLoaded, value))
                {
                    OnPropertyChanged(nameof(SizeAndProgress));
                }
            }
        }

        [Ignore]
        public string FullPath => Path.Combine(LocalFolderPath ?? "", FileName ?? "");

        [Ignore]
        public string SizeAndProgress => BytesLoaded > 0 && BytesLoaded < Size ? $"{FormatSize(BytesLoaded)} / {FormatSize(Size)}" : FormatSize(Size);

        /// <summary>Title of a section row in the transfers list (not a file).</summary>
        [Ignore]
        public string HeaderText { get; set; }

        [Ignore]
        public bool ExpandedError { get; set; }

        private static string FormatSize(long bytes)
        {
            if (bytes < 1024 * 1024)
            {
                return $"{Math.Ceiling(bytes / 1024d):0} KB";
            }
            return bytes < 1024L * 1024 * 1024 ? $"{bytes / 1024d / 1024d:0.0} MB" : $"{bytes / 1024d / 1024d / 1024d:0.00} GB";
        }
    }
}
