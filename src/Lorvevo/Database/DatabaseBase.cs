using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SQLite;

namespace Lorvevo.Database
{
    /// <summary>
    /// A SQLite file whose tables are created on first use. The instances of one file share sqlite-net's
    /// pooled connection, so it is closed when the last of them is.
    /// </summary>
    public abstract class DatabaseBase
    {
        private static readonly Dictionary<string, int> OpenInstances = new Dictionary<string, int>();
        private readonly string _path;
        private readonly SQLiteAsyncConnection _connection;
        private readonly Type[] _tables;
        private Task _created;

        protected DatabaseBase(string path, params Type[] tables)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            _path = path;
            _connection = new SQLiteAsyncConnection(path);
            _tables = tables;
            lock (OpenInstances)
            {
                OpenInstances[path] = OpenInstances.GetValueOrDefault(path) + 1;
            }
        }

        protected async Task<SQLiteAsyncConnection> Open()
        {
            await (_created ??= _connection.CreateTablesAsync(CreateFlags.None, _tables));
            return _connection;
        }

        public Task Close()
        {
            lock (OpenInstances)
            {
                if (--OpenInstances[_path] > 0)
                {
                    return Task.CompletedTask;
                }
                OpenInstances.Remove(_path);
                // Closed before a new instance of the file can take the pooled connection.
                _connection.CloseAsync().Wait();
            }
            return Task.CompletedTask;
        }
    }
}
