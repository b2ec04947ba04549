using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Database;
using Lorvevo.Desktop.Messages;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Models.Rest;
using Lorvevo.Services;

namespace Lorvevo
{
    /// <summary>
    /// Helpers shared by the desktop front ends: local names for downloads and the queueing of download tasks.
    /// </summary>
    public static class UtilsDesktop
    {
        /// <summary>Joins the parts of a remote folder path.</summary>
        internal const string Separator = "<-|#|->";

        /// <summary>
        /// The path itself when nothing exists there yet, else the first free "path (n)".
        /// </summary>
        public static string GetUniqueFolderPath(string path)
        {
            var uniquePath = path;
            for (var i = 1; Directory.Exists(uniquePath) || File.Exists(uniquePath); i++)
            {
                uniquePath = $"{path} ({i})";
            }
            return uniquePath;
        }

        public static string ReplaceInvalidFileNameChars(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// The path itself when the list does not hold it yet, else the first free "path (n)"; the name returned
        /// is added to the list, so a later call with the same path gets another one.
        /// </summary>
        public static string GetUniqueName(List<string> usedNames, string path)
        {
            return GetUniqueName(usedNames, path, "");
        }

        // The numbered names put " (n)" before the extension.
        private static string GetUniqueName(List<string> usedNames, string name, string extension)
        {
            var uniqueName = name + extension;
            for (var i = 1; usedNames.Contains(uniqueName, StringComparer.OrdinalIgnoreCase); i++)
            {
                uniqueName = $"{name} ({i}){extension}";
            }
            usedNames.Add(uniqueName);
            return uniqueName;
        }

        /// <summary>
        /// Queues as files of the download task every file of a remote folder tree (null folder id: the whole space),
        /// each album into a folder of its name under destinationPath, each sub-folder likewise; the task's analysis
        /// is finished when the top call's listing ends (one that fails is listed again at the next login). Returns the
        /// number of files queued. remoteFolderPath and depth are the recursion's own (callers pass null and 0).
        /// </summary>
        public static async Task<int> CreateTaskToDownloadAllFilesFromFolder(CancellationToken ct, SettingsService appSettings, LorvevoRestClient restClient,
            LorvevoCommonDatabase database, TransfersService transfersService, string remoteFolderId, int transferTaskId, string destinationPath, string userEmail,
            Action updateQueueCallback = null, string remoteFolderPath = null, int depth = 0)
        {
            var count = 0;
            var usedNames = new List<string>();
            var albums = await restClient.GetLastAlbums(-1, remoteFolderId ?? "", null, FoldersSorting.Label, SortDirection.Asc, ct);
            foreach (var album in GetResult(albums).List)
            {
                var albumPath = GetUniqueName(usedNames, Path.Combine(destinationPath, ReplaceInvalidFileNameChars(album.Label)));
                count += await QueueAlbumFiles(ct, restClient, database, album, transferTaskId, albumPath, userEmail, remoteFolderPath);
                updateQueueCallback?.Invoke();
            }
            var folders = await restClient.GetFolders(remoteFolderId ?? "", FoldersSorting.Label, SortDirection.Asc, ct);
            foreach (var folder in GetResult(folders).List)
            {
                var folderPath = GetUniqueName(usedNames, Path.Combine(destinationPath, ReplaceInvalidFileNameChars(folder.Label)));
                count += await CreateTaskToDownloadAllFilesFromFolder(ct, appSettings, restClient, database, transfersService, folder.FolderId, transferTaskId,
                    folderPath, userEmail, updateQueueCallback, remoteFolderPath + Separator + folder.Label, depth + 1);
            }
            if (depth == 0)
            {
                await FinishAnalysis(database, transferTaskId, userEmail);
                updateQueueCallback?.Invoke();
            }
            return count;
        }

        /// <summary>
        /// Queues every file of a remote album as files of the download task, into destinationPath, and finishes
        /// the task's analysis once the listing ends. Returns the number of files queued.
        /// </summary>
        public static async Task<int> CreateTaskToDownloadAlbumFiles(CancellationToken ct, LorvevoRestClient restClient, LorvevoCommonDatabase database,
            TransfersService transfersService, string albumId, int transferTaskId, string destinationPath, string userEmail)
        {
            var count = await QueueAlbumFiles(ct, restClient, database, new AlbumDetail { Albumid = albumId }, transferTaskId, destinationPath, userEmail, null);
            await FinishAnalysis(database, transferTaskId, userEmail);
            return count;
        }

        /// <summary>
        /// The user's download tasks whose listing of the remote files did not end (the program stopped or the listing failed);
        /// read at login, before anything can start a new listing.
        /// </summary>
        public static async Task<List<TransferTask>> GetInterruptedDownloads(LorvevoCommonDatabase database, string userEmail)
        {
            var tasks = await database.GetTransferTasks(userEmail);
            return tasks.Where(x => !x.AnalysisFinished && (x.TransferType == TransferType.Download || x.TransferType == TransferType.DownloadAll)).ToList();
        }

        /// <summary>
        /// Lists again the remote files of interrupted download tasks; the files they had queued are queued anew.
        /// </summary>
        public static async Task ResumeDownloadTasks(List<TransferTask> tasks, SettingsService appSettings, LorvevoRestClient restClient,
            LorvevoCommonDatabase database, TransfersService transfersService)
        {
            foreach (var task in tasks)
            {
                await database.RemoveFilesToTransferForTask(task.Id, task.User);
                if (!string.IsNullOrEmpty(task.RemoteAlbumId))
                {
                    await CreateTaskToDownloadAlbumFiles(CancellationToken.None, restClient, database, transfersService,
                        task.RemoteAlbumId, task.Id, task.DestinationPath, task.User);
                }
                else
                {
                    await CreateTaskToDownloadAllFilesFromFolder(CancellationToken.None, appSettings, restClient, database, transfersService,
                        task.RemoteFolderId, task.Id, task.DestinationPath, task.User);
                }
                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
            }
        }

        private static async Task<int> QueueAlbumFiles(CancellationToken ct, LorvevoRestClient restClient, LorvevoCommonDatabase database, AlbumDetail album,
            int transferTaskId, string destinationPath, string userEmail, string remoteFolderPath)
        {
            var files = GetResult(await restClient.GetAlbumFiles(album.Albumid, ct)).List;
            var usedNames = new List<string>();
            foreach (var file in files)
            {
                var fileName = ReplaceInvalidFileNameChars(file.FileName);
                await database.AddFileToTransfer(new FileToTransfer
                {
                    TransferTaskId = transferTaskId,
                    FileToSyncId = -1,
                    FolderToSyncId = -1,
                    User = userEmail,
                    FileName = GetUniqueName(usedNames, Path.GetFileNameWithoutExtension(fileName), Path.GetExtension(fileName)),
                    Checksum = file.Checksum,
                    Size = file.Size,
                    LocalFolderPath = destinationPath,
                    RemoteFolderPath = remoteFolderPath,
                    RemoteAlbumName = album.Label,
                    RemoteAlbumId = album.Albumid,
                    RemoteFileId = file.FileId,
                    CreatedDate = DateTime.UtcNow
                });
            }
            return files.Count;
        }

        /// <summary>
        /// Marks every file of the task as queued, so that the transfer engine may close the task once they are done.
        /// </summary>
        internal static async Task FinishAnalysis(LorvevoCommonDatabase database, int transferTaskId, string userEmail)
        {
            var task = await database.GetTransferTask(transferTaskId, userEmail);
            if (task != null && !task.AnalysisFinished)
            {
                task.AnalysisFinished = true;
                await database.UpdateTransferTask(task);
            }
        }

        /// <summary>
        /// The answer's result; a failed call throws with the message to show.
        /// </summary>
        internal static T GetResult<T>(ResponseResultGeneric<T> response)
        {
            if (response.Result == null)
            {
                throw new InvalidOperationException(response.GetResponseErrorMessage());
            }
            return response.Result;
        }

        /// <summary>
        /// Sets a folder's status in its sync database from its files and direct sub-folders (an error anywhere
        /// wins, then a file still to transfer, else Ok), then does the same for its parent folders.
        /// </summary>
        public static async Task UpdateFolderToSyncStatus(SyncDatabase db, int folderToSyncId, string userEmail)
        {
            var folders = await db.GetFoldersToSync(userEmail);
            var folder = folders.FirstOrDefault(x => x.Id == folderToSyncId);
            while (folder != null)
            {
                var statuses = (await db.GetFilesToSync(folder.Id)).Select(x => (FileToSyncStatus)x.Status)
                    .Concat(folders.Where(x => Path.GetDirectoryName(x.LocalPath) == folder.LocalPath).Select(x => x.Status)).ToList();
                folder.Status = statuses.Contains(FileToSyncStatus.Error) ? FileToSyncStatus.Error
                    : statuses.Any(x => x == FileToSyncStatus.Transfer || x == FileToSyncStatus.Missing || x == FileToSyncStatus.Symlink) ? FileToSyncStatus.Transfer
                    : FileToSyncStatus.Ok;
                await db.SaveFolderToSync(folder);
                var parentPath = Path.GetDirectoryName(folder.LocalPath);
                folder = folders.FirstOrDefault(x => x.LocalPath == parentPath);
            }
        }
    }
}
