using SQLite;

namespace Lorvevo.Models.Database
{
    /// <summary>
    /// Settings of one user, a row of the main database.
    /// </summary>
    public class UserPreferences
    {
        [PrimaryKey]
        public string UserEmail { get; set; }

        /// <summary>Remote folder path, parts joined by "&lt;-|#|-&gt;".</summary>
        public string DefaultDestination { get; set; }

        /// <summary>Local folder downloads go to.</summary>
        public string DefaultDownload { get; set; }

        public bool ShowIconStatus { get; set; }

        public bool LaunchStartup { get; set; }

        public bool SyncModeOn { get; set; }

        public bool RemovedLorvevoFolder { get; set; }

        public void SetSyncModeOn(bool on)
        {
            SyncModeOn = on;
        }
    }

    /// <summary>
    /// The user last logged in on this machine and the program's location (single row).
    /// </summary>
    public class CurrentUser
    {
        [PrimaryKey]
        public int Id { get; set; }

        public string UserEmail { get; set; }

        public string ExeLocation { get; set; }
    }
}
