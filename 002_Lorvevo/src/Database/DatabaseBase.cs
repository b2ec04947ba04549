using System;
using System.IO;
using System.Threading.Tasks;
using SQLite;

namespace Lorvevo.Database
{
    /// <summary>
    /// A SQLite file whose tables are created on first use.
    /// </summary>
    public abstract class DatabaseBase
    {
        private readonly SQLiteAsyncConnection _connection;
        private readonly Type[] _tables;
        private Task _created;

        protected DatabaseBase(string path, params Type[] tables)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            _connection = new SQLiteAsyncConnection(path);
            _tables = tables;
        }

        protected async Task<SQLiteAsyncConnection> Open()
        {
            await (_created ??= _connection.CreateTablesAsync(CreateFlags.None, _tables));
            return _connection;
        }

        public Task Close()
        {
            return _connection.CloseAsync();
        }
    }
}
