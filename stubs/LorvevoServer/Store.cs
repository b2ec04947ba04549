// Part of the stand-in for the Lorvevo web service (see Program.cs): its data, kept in the data folder as
// state.json (accounts, sessions, folders, albums, file records) and files/<id> (the stored file contents).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LorvevoServer
{
    public class Account
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string SpaceName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool Newsletter { get; set; }
        public string Language { get; set; }
        public long DiskSpace { get; set; }
        public string StorageType { get; set; }
    }

    public class Folder
    {
        public string Id { get; set; }
        public string SpaceName { get; set; }
        public string ParentId { get; set; }
        public string Label { get; set; }
    }

    public class Album
    {
        public string Id { get; set; }
        public string SpaceName { get; set; }
        public string FolderId { get; set; }
        public string Label { get; set; }
        public long Created { get; set; }
    }

    public class StoredFile
    {
        public string Id { get; set; }
        public string SpaceName { get; set; }
        public string AlbumId { get; set; }
        public string Name { get; set; }
        public string Checksum { get; set; }
    }

    public class State
    {
        public List<Account> Accounts { get; set; } = new List<Account>();
        public Dictionary<string, string> Sessions { get; set; } = new Dictionary<string, string>();
        public List<Folder> Folders { get; set; } = new List<Folder>();
        public List<Album> Albums { get; set; } = new List<Album>();
        public List<StoredFile> Files { get; set; } = new List<StoredFile>();
    }

    public class Store
    {
        private readonly string _folder;
        private readonly State _state;

        public Store(string folder)
        {
            _folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Path.Combine(_folder, "files"));
            _state = File.Exists(StatePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) : new State();
        }

        private string StatePath => Path.Combine(_folder, "state.json");

        public string FilePath(string id) => Path.Combine(_folder, "files", id);

        public string DownloadPath(string name) => Path.Combine(_folder, "downloads", name);

        public long FileSize(string id) => new FileInfo(FilePath(id)).Length;

        public T Read<T>(Func<State, T> read)
        {
            lock (_state)
            {
                return read(_state);
            }
        }

        public T Write<T>(Func<State, T> write)
        {
            lock (_state)
            {
                var result = write(_state);
                File.WriteAllText(StatePath + ".new", JsonSerializer.Serialize(_state));
                File.Move(StatePath + ".new", StatePath, true);
                return result;
            }
        }
    }
}
