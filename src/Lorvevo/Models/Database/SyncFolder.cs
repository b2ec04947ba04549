using SQLite;

namespace Lorvevo.Models.Database
{
    /// <summary>
    /// A local folder under automatic backup. AlbumType 1 is the default folder, 2 a folder the user added.
    /// </summary>
    public class SyncFolder : BindableBase
    {
        private bool _syncOn;
        private string _statusImageSource;

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public string User { get; set; }

        public string Name { get; set; }

        public int AlbumType { get; set; }

        /// <summary>Remote folder path, parts joined by "&lt;-|#|-&gt;".</summary>
        public string Destination { get; set; }

        /// <summary>Local path of the folder.</summary>
        public string LocalId { get; set; }

        public int Count { get; set; }

        public bool SyncOn
        {
            get => _syncOn;
            set => SetProperty(ref _syncOn, value);
        }

        public bool WasOnBeforeMissing { get; set; }

        public bool SourceNotFound { get; set; }

        [Ignore]
        public bool NewlyAdded { get; set; }

        [Ignore]
        public bool ChangedDestination { get; set; }

        [Ignore]
        public string StatusImageSource
        {
            get => _statusImageSource;
            set => SetProperty(ref _statusImageSource, value);
        }
    }
}
