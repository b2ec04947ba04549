/*
 * Keeps the state of the folders and files found under one backed-up folder, in a SQLite file that
 * PathForFolder places inside that folder. Each method opens the connection through DatabaseBase,
 * which creates the two tables on first use, and runs one query. There is no gate here. Callers
 * close each instance when done, as TransfersViewModel.RemoveFile does in a finally.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Lorvevo.Models.Database;

namespace Lorvevo.Database
{
    /// <summary>
    /// The sync database of one backed-up folder: <c>&lt;folder&gt;/.lorvevo/lorvevo_transfer/syncDB.db3</c>,
    /// holding the state of each folder and file found in it.
    /// </summary>
    public class SyncDatabase : DatabaseBase
    {
        public SyncDatabase(string sqlitePath)
            : base(sqlitePath, typeof(FolderToSync), typeof(FileToSync))
        {
        }

        public static string PathForFolder(string folder) => System.IO.Path.Combine(folder, ".lorvevo", "lorvevo_transfer", "syncDB.db3");

        public async Task<FolderToSync> GetFolderToSyncFromPath(string localPath, string folderName, string userEmail)
        {
            var db = await Open();
            // A folder matches only when path, name and user all match. If none does, the result
            // is null.
            return await db.Table<FolderToSync>().Where(x => x.LocalPath == localPath && x.Name == folderName && x.User == userEmail).FirstOrDefaultAsync();
        }

        public async Task<List<FolderToSync>> GetFoldersToSync(string userEmail)
        {
            var db = await Open();
            return await db.Table<FolderToSync>().Where(x => x.User == userEmail).ToListAsync();
        }

        public async Task<int> SaveFolderToSync(FolderToSync folder)
        {
            var db = await Open();
            // Id 0 means a new row. The int is the count of rows written, not the id.
            return folder.Id == 0 ? await db.InsertAsync(folder) : await db.UpdateAsync(folder);
        }

        public async Task<FileToSync> GetFileToSync(int fileToSyncId)
        {
            var db = await Open();
            // This looks up by primary key and returns null when no row has that id.
            return await db.FindAsync<FileToSync>(fileToSyncId);
        }

        public async Task<List<FileToSync>> GetFilesToSync(int folderToSyncId)
        {
            var db = await Open();
            // The files are those of one folder row, with no user filter.
            return await db.Table<FileToSync>().Where(x => x.FolderToSyncId == folderToSyncId).ToListAsync();
        }

        public async Task<int> AddFileToSync(FileToSync file)
        {
            var db = await Open();
            return await db.InsertAsync(file);
        }

        public async Task<int> UpdateFileToSync(FileToSync file)
        {
            var db = await Open();
            return await db.UpdateAsync(file);
        }
    }
}
