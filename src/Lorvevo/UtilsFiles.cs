/*
 * Classifies files by their lower-cased extension against fixed lists and builds the upload rows
 * for a local folder tree. CreateTransfersForFolder walks the tree depth first and appends one
 * FileToTransfer for each matching file to the list the caller passes in. At each level the remote
 * folder path grows by one part, joined with UtilsDesktop.Separator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lorvevo.Models.Database;

namespace Lorvevo
{
    /// <summary>
    /// File kinds the app transfers, and the upload list of a local folder tree.
    /// </summary>
    public static partial class Utils
    {
        /// <summary>
        /// Entries are lower case with a leading dot, so they match Path.GetExtension output after
        /// ToLowerInvariant.
        /// </summary>
        public static readonly List<string> RawExtensions = new List<string>() { ".raw", ".raf", ".crw", ".cr2", ".cr3", ".k25", ".kdc",
        ".dcs", ".dcr", ".drf", ".mrw", ".nef", ".orf", ".dng", ".ptx", ".pef", ".arw", ".srf", ".sr2", ".x3f", ".erf", ".mes", ".mos",
        ".cap", ".iiq", ".r3d", ".fff", ".pxn", ".bay", ".rwl", ".rw2", ".3fr" };

        /// <summary>
        /// Private, so the only check against it is IsFileVideo.
        /// </summary>
        private static readonly List<string> VideoExtensions = new List<string>() { ".avi", ".mpg", ".mpeg", ".m4v", ".wmv", ".mov", ".mp4",
        ".3gp", ".mts", ".m2ts", ".flv" };

        /// <summary>
        /// Also holds the video and raw extensions, so this one list decides which files
        /// CreateTransfersForFolder uploads; for example "clip.MOV" lowers to ".mov" and matches.
        /// </summary>
        public static readonly List<String> ImageExtensions = new List<string>() { ".jpg", ".jpeg", ".png", ".gif", ".tiff", ".tif",
        ".pdf", ".psd", ".eps", ".ai", ".avi", ".mpg", ".mpeg", ".m4v", ".wmv", ".mov", ".mp4", ".raw", ".tif", ".raf", ".crw", ".cr2", ".k25",
        ".kdc", ".dcs", ".dcr", ".drf", ".mrw", ".nef", ".orf", ".dng", ".ptx", ".pef", ".arw", ".srf", ".sr2", ".x3f", ".erf", ".mes", ".mos",
        ".cap", ".iiq", ".r3d", ".fff", ".pxn", ".bay", ".rwl", ".rw2", ".3gp", ".mts", ".m2ts", ".flv", ".3fr", ".heic", ".cr3" };

        public static bool IsFileVideo(string path)
        {
            // A null or empty path returns false before GetExtension runs. A name with no
            // extension gives "", which no list holds; "a/b.MP4" gives ".mp4", which is true.
            return !string.IsNullOrEmpty(path) && VideoExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());
        }

        /// <summary>
        /// Adds an upload row for every image or video under the folder; the remote folder path is the path
        /// relative to the chosen folder (parts joined with "&lt;-|#|-&gt;"), the album is named after the file's folder.
        /// </summary>
        public static void CreateTransfersForFolder(DirectoryInfo di, string folderRelativePath, List<FileToTransfer> transfers)
        {
            // A missing folder adds nothing and throws nothing, and the recursion stops there.
            if (di.Exists)
            {
                // Only the files directly in this folder are read here; deeper levels come from
                // the recursive call below.
                foreach (var file in di.GetFiles().Where(x => ImageExtensions.Contains(x.Extension.ToLowerInvariant())))
                {
                    // The ids are -1 and the remote ids are null, the same values QueueAlbumFiles
                    // uses. RemoteAlbumName is the folder's own name, so two folders with the same
                    // name in different places give the same album name.
                    FileToTransfer transfer = new FileToTransfer()
                    {
                        FileToSyncId = -1,
                        FolderToSyncId = -1,
                        FileName = file.Name,
                        LocalFolderPath = di.FullName,
                        RemoteFolderPath = folderRelativePath,
                        RemoteAlbumName = di.Name,
                        RemoteAlbumId = null,
                        RemoteFileId = null,
                        DatabasePath = null,
                        CreatedDate = DateTime.UtcNow
                    };
                    transfers.Add(transfer);
                }
                // Sub-folders are handled after this folder's files, so a folder's rows come
                // before those of its children in the list.
                var subDirectories = di.GetDirectories();
                if (subDirectories != null && subDirectories.Count() > 0)
                {
                    foreach (var subdir in subDirectories)
                    {
                        // For example, if the caller passes "Trip", the sub-folder "Day1" gets
                        // "Trip<-|#|->Day1" and its own sub-folder "Raw" gets
                        // "Trip<-|#|->Day1<-|#|->Raw".
                        CreateTransfersForFolder(subdir, folderRelativePath + UtilsDesktop.Separator + subdir.Name, transfers);
                    }
                }
            }
        }
    }
}
