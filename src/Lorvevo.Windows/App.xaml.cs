/*
 * The WPF program. It creates the settings store, analytics, the local database and the REST
 * client, puts up the tray icon (bound to NotifyIconViewModel), starts the transfer and backup
 * services once a user is logged in, shows the force-update window when the version check asks for
 * it, and turns file or folder paths given on the command line (the Explorer menu) into a manual
 * upload. One program runs per user: a later start hands its paths to the running one and exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using H.NotifyIcon;
using Lorvevo.Database;
using Lorvevo.Desktop.Messages;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Services;
using Lorvevo.Windows.Services;

namespace Lorvevo.Windows
{
    public partial class App : Application
    {
        public const string ShortcutName = "Lorvevo Transfer";

        private static readonly string InstanceName = "LorvevoTransfer." + Environment.UserName;
        private static Mutex _instanceMutex;
        private static UserPreferences _currentUserPrefs;
        private TaskbarIcon _notifyIcon;
        private Task<List<TransferTask>> _interruptedDownloads;

        public static App Instance { get; private set; }

        public static SettingsService AppSettings { get; private set; }

        public static AnalyticsService Analytics { get; private set; }

        public static LorvevoCommonDatabase Database { get; private set; }

        public static LorvevoRestClient RestClient { get; private set; }

        public static TransfersService TransfersService { get; private set; }

        public static BackupService BackupService { get; private set; }

        public App()
        {
            // Created before the XAML resources, whose tray view model reads the settings.
            Instance = this;
            AppSettings = new SettingsService();
            Utils.Settings = AppSettings;
            Analytics = new AnalyticsService();
            Database = new LorvevoCommonDatabase();
            RestClient = new LorvevoRestClient(AppSettings);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            _instanceMutex = new Mutex(true, InstanceName, out var firstInstance);
            if (!firstInstance)
            {
                SendToRunningInstance(e.Args);
                Shutdown();
                return;
            }
            base.OnStartup(e);
            _notifyIcon = (TaskbarIcon)FindResource("NotifyIcon");
            _notifyIcon.ForceCreate(false);

            if (!string.IsNullOrEmpty(AppSettings.Get("session_id", "")))
            {
                OnLoggedIn().SafeFireAndForget();
            }
            CheckVersion().SafeFireAndForget();
            ListenForPaths().SafeFireAndForget();
            OpenManualMode(e.Args);
        }

        /// <summary>
        /// Opens the manual upload on the files and folders among the given paths, if any.
        /// </summary>
        private static void OpenManualMode(string[] paths)
        {
            var requests = paths.Where(p => File.Exists(p) || Directory.Exists(p))
                .Select(p => new ExplorerUploadRequests { Path = p, IsFolder = Directory.Exists(p) }).ToList();
            if (requests.Count > 0)
            {
                var window = SettingsWindow.Instance;
                window.Closed += (s, a) => SettingsWindow.ClearInstance();
                window.OpenManualMode(requests);
                window.Show();
                window.Activate();
            }
        }

        /// <summary>
        /// Hands the paths of a later start to the running program, one a line.
        /// </summary>
        private static void SendToRunningInstance(string[] paths)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
                pipe.Connect(5000);
                using var writer = new StreamWriter(pipe);
                writer.Write(string.Join("\n", paths));
            }
            catch (Exception e)
            {
                Analytics.LogException("App.SendToRunningInstance", e);
            }
        }

        /// <summary>
        /// Receives the paths of each later start and opens the manual upload on them, as a start
        /// with paths does.
        /// </summary>
        private static async Task ListenForPaths()
        {
            while (true)
            {
                using var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                OpenManualMode((await new StreamReader(pipe).ReadToEndAsync()).Split('\n'));
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _notifyIcon?.Dispose();
            StopServices();
            base.OnExit(e);
        }

        private static void StopServices()
        {
            BackupService?.Stop();
            TransfersService?.Stop();
            BackupService = null;
            TransfersService = null;
        }

        /// <summary>
        /// Starts the services of the user who just logged in (or was still logged in at start-up).
        /// </summary>
        public async Task OnLoggedIn()
        {
            try
            {
                _currentUserPrefs = null;
                StopServices();
                _interruptedDownloads = UtilsDesktop.GetInterruptedDownloads(Database, AppSettings.Get("user_email", ""));
                TransfersService = new TransfersService(AppSettings, RestClient, Database);
                BackupService = new BackupService(AppSettings, Database, new FileSystemChangesDetectorWin());
                TransfersService.Start();
                await StartBackup();
            }
            catch (Exception e)
            {
                Analytics.LogException("App.OnLoggedIn", e);
            }
        }

        /// <summary>
        /// Lists again the remote files of the download tasks whose listing was cut short (the program
        /// stopped meanwhile), once after start-up; the files they had queued are queued anew.
        /// </summary>
        public async Task ResumeDownloadTasks()
        {
            try
            {
                var interrupted = _interruptedDownloads;
                _interruptedDownloads = null;
                if (interrupted == null || TransfersService == null)
                {
                    return;
                }
                await UtilsDesktop.ResumeDownloadTasks(await interrupted, AppSettings, RestClient, Database, TransfersService);
            }
            catch (Exception e)
            {
                Analytics.LogException("App.ResumeDownloadTasks", e);
            }
        }

        /// <summary>
        /// The preferences of the logged-in user, read once and then shared: callers change this
        /// instance and save it with SaveCurrentUserPrefs. Null when nobody is logged in.
        /// </summary>
        public static async Task<UserPreferences> GetCurrentUserPrefs()
        {
            var userEmail = AppSettings.Get("user_email", "");
            if (string.IsNullOrEmpty(userEmail) || string.IsNullOrEmpty(AppSettings.Get("session_id", "")))
            {
                return null;
            }
            if (_currentUserPrefs == null || _currentUserPrefs.UserEmail != userEmail)
            {
                _currentUserPrefs = await Database.GetUserPreferences(userEmail);
            }
            return _currentUserPrefs;
        }

        public static async Task SaveCurrentUserPrefs()
        {
            if (_currentUserPrefs != null)
            {
                await Database.SaveUserPreferences(_currentUserPrefs);
            }
        }

        public static Task Logout()
        {
            StopServices();
            _currentUserPrefs = null;
            AppSettings.Set("session_id", "");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Puts a shortcut to this program in the user's Startup folder, so it starts with Windows.
        /// </summary>
        public static void CreateShortcut()
        {
            var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic shortcut = ((dynamic)shell).CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), ShortcutName + ".lnk"));
            shortcut.TargetPath = Environment.ProcessPath;
            shortcut.WorkingDirectory = AppContext.BaseDirectory;
            shortcut.Save();
        }

        public static void LogMessage(string message)
        {
            System.Diagnostics.Debug.WriteLine(message);
        }

        /// <summary>
        /// Opens a web address, a file or a folder with the program Windows associates with it.
        /// </summary>
        public static void OpenInShell(string target)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
        }

        /// <summary>
        /// The PAUSED setting changed: the tray menu and the transfer service read it again.
        /// </summary>
        public static void TransfersPausedChanged()
        {
            WeakReferenceMessenger.Default.Send(new UpdateContextMenuMessage());
        }

        /// <summary>
        /// The user switched the automatic backup on or off (already saved): the backup starts again
        /// from the saved preferences, or stays stopped when it is off.
        /// </summary>
        public static void SyncModeChanged()
        {
            StartBackup().SafeFireAndForget();
        }

        /// <summary>
        /// The backup folders were saved: the backup starts over on the new list.
        /// </summary>
        public static void RestartBackupWorker()
        {
            StartBackup().SafeFireAndForget();
        }

        /// <summary>
        /// (Re)starts the backup away from the UI thread: its first scan reads every backed-up file.
        /// </summary>
        private static Task StartBackup()
        {
            var backupService = BackupService;
            return backupService == null ? Task.CompletedTask : Task.Run(() => backupService.Start());
        }

        /// <summary>
        /// Reads the published version file; a minimum build above this one shows the force-update
        /// window, which only lets the user install the new version.
        /// </summary>
        private async Task CheckVersion()
        {
            try
            {
                var response = await RestClient.GetLatestVersionXml(CancellationToken.None, "AppVersion.xml");
                if (response.StatusCode == HttpStatusCode.OK && response.Result != null && Utils.ProcessVersionXml(response.Result))
                {
                    new ForceUpdateWindow().Show();
                }
            }
            catch (Exception e)
            {
                Analytics.LogException("App.CheckVersion", e);
            }
        }
    }
}
