/*
 * The application delegate named by the main storyboard. On launch it creates the settings store,
 * analytics, the local database and the REST client, puts the status item in the menu bar, starts
 * the transfer and backup services when a session is saved (else opens the login screen), and
 * shows the force-update window when the published version file asks for it. The static members
 * are what every screen reaches: the services, the user's cached preferences, the settings and
 * transfers windows, pause/resume, sync mode, logout and launch at login.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using CommunityToolkit.Mvvm.Messaging;
using CoreGraphics;
using Foundation;
using Lorvevo.Database;
using Lorvevo.Desktop.Messages;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.Services;
using Lorvevo.Mac.Windows;
using Lorvevo.Models.Database;
using Lorvevo.Services;

namespace Lorvevo.Mac
{
	[Register("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		/// <summary>
		/// Bundle id of the Finder Sync extension, restarted when its badge setting changes.
		/// </summary>
		const string FinderExtensionId = "digitalphoto.lorvevo.mac.FinderSync";

		static Task<UserPreferences> _userPrefs;
		static string _userPrefsEmail;
		static SettingsWindowController _settingsWindowController;
		static TransfersWindowController _transfersWindowController;
		static NSMenu _statusMenu;
		static NSTextField _lblPauseResume;
		static Task<List<TransferTask>> _interruptedDownloads;

		public static AppDelegate Instance { get; private set; }

		public static AnalyticsService Analytics { get; private set; }

		public static SettingsService AppSettings { get; private set; }

		public static LorvevoCommonDatabase Database { get; private set; }

		public static LorvevoRestClient RestClient { get; private set; }

		/// <summary>
		/// Null until the user is logged in and the services are started.
		/// </summary>
		public static TransfersService TransfersService { get; private set; }

		public static BackupService BackupService { get; private set; }

		public static NSStatusItem StatusItem { get; private set; }

		public AppDelegate()
		{
			Instance = this;
		}

		public override void DidFinishLaunching(NSNotification notification)
		{
			AppSettings = new SettingsService();
			Utils.Settings = AppSettings;
			Analytics = new AnalyticsService();
			Database = new LorvevoCommonDatabase();
			RestClient = new LorvevoRestClient(AppSettings);

			CreateStatusItem();

			if (string.IsNullOrEmpty(AppSettings.Get<string>("session_id")) || string.IsNullOrEmpty(AppSettings.Get<string>("user_email")))
				OpenSettingsWindow();
			else
				StartBackupServices().SafeFireAndForget();

			CheckForceUpdate().SafeFireAndForget();
		}

		public override void WillTerminate(NSNotification notification)
		{
			StopBackupServices();
		}

		#region Services

		/// <summary>
		/// Starts the transfer queue and the automatic backup of the logged-in user; called at launch
		/// with a saved session and after each login.
		/// </summary>
		public static async Task StartBackupServices()
		{
			if (TransfersService != null)
				return;

			// Read once here, so that the screens awaiting them later get them at once.
			await GetCurrentUserPrefs();
			_interruptedDownloads = UtilsDesktop.GetInterruptedDownloads(Database, AppSettings.Get("user_email", ""));
			TransfersService = new TransfersService(AppSettings, RestClient, Database);
			TransfersService.Start();
			// Each backed-up folder keeps its own sync database under .lorvevo, whose changes
			// must not start a new scan.
			BackupService = new BackupService(AppSettings, Database, new FileSystemChangesDetectorMac("/.lorvevo/"));
			await BackupService.Start();
		}

		static void StopBackupServices()
		{
			TransfersService?.Stop();
			TransfersService = null;
			BackupService?.Stop();
			BackupService = null;
		}

		/// <summary>
		/// The backup starts again from the saved sync mode: it runs when on and stays stopped when off.
		/// </summary>
		public static void SyncModeChanged()
		{
			BackupService?.Start().SafeFireAndForget();
		}

		/// <summary>
		/// Rescans the backed-up folders after they were saved.
		/// </summary>
		public static void RestartBackupWorker()
		{
			BackupService?.Start().SafeFireAndForget();
		}

		/// <summary>
		/// The PAUSED setting changed: the status menu shows the other choice and the queue reads it again.
		/// </summary>
		public static void TransfersPausedChanged()
		{
			UpdatePauseResumeRow();
			WeakReferenceMessenger.Default.Send(new UpdateContextMenuMessage());
		}

		/// <summary>
		/// Lists again the files of the download tasks whose listing was cut short (the app quit
		/// while a folder or the whole space was being read), once after login.
		/// </summary>
		public async Task ResumeDownloadTasks()
		{
			try
			{
				var interrupted = _interruptedDownloads;
				_interruptedDownloads = null;
				if (interrupted == null || TransfersService == null)
					return;
				await UtilsDesktop.ResumeDownloadTasks(await interrupted, AppSettings, RestClient, Database, TransfersService);
			}
			catch (Exception ex)
			{
				Analytics.LogException("AppDelegate.ResumeDownloadTasks", ex);
			}
		}

		async Task CheckForceUpdate()
		{
			try
			{
				var response = await RestClient.GetLatestVersionXml(CancellationToken.None, "MacAppVersion.xml");
				VersionTrackingMac.Track();
				int.TryParse(VersionTrackingMac.CurrentBuild, out var build);
				if (response.Result != null && Utils.ProcessVersionXml(response.Result, build))
				{
					var screen = NSScreen.MainScreen.Frame;
					var window = new ForceUpdateWindow(new CGRect((screen.Width - 500) / 2, (screen.Height - 250) / 2, 500, 250), NSWindowStyle.Titled, NSBackingStore.Buffered, false);
					NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;
					window.MakeKeyAndOrderFront(this);
					NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
				}
			}
			catch (Exception ex)
			{
				Analytics.LogException("AppDelegate.CheckForceUpdate", ex);
			}
		}

		#endregion

		#region User

		/// <summary>
		/// One cached instance per logged-in user (screens change it, then save it); null when
		/// nobody is logged in.
		/// </summary>
		public static Task<UserPreferences> GetCurrentUserPrefs()
		{
			var email = AppSettings.Get<string>("user_email");
			if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(AppSettings.Get<string>("session_id")))
				return Task.FromResult<UserPreferences>(null);
			if (_userPrefs == null || _userPrefsEmail != email)
			{
				_userPrefsEmail = email;
				_userPrefs = Database.GetUserPreferences(email);
			}
			return _userPrefs;
		}

		public static async Task SaveCurrentUserPrefs()
		{
			var prefs = await GetCurrentUserPrefs();
			if (prefs != null)
				await Database.SaveUserPreferences(prefs);
		}

		/// <summary>
		/// Launch at login through a user launch agent that opens this program.
		/// </summary>
		public static async Task UpdateAppStartup()
		{
			var prefs = await GetCurrentUserPrefs();
			var agents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "LaunchAgents");
			var plist = Path.Combine(agents, "digitalphoto.lorvevo.mac.plist");
			if (!prefs.LaunchStartup)
			{
				File.Delete(plist);
				return;
			}
			Directory.CreateDirectory(agents);
			await File.WriteAllTextAsync(plist, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\">\n<dict>\n"
				+ "\t<key>Label</key>\n\t<string>digitalphoto.lorvevo.mac</string>\n"
				+ $"\t<key>ProgramArguments</key>\n\t<array>\n\t\t<string>{Environment.ProcessPath}</string>\n\t</array>\n"
				+ "\t<key>RunAtLoad</key>\n\t<true/>\n</dict>\n</plist>\n");
		}

		/// <summary>
		/// Forgets the session and stops the user's services; the caller shows the login screen.
		/// </summary>
		public static Task Logout()
		{
			AppSettings.Set("session_id", string.Empty);
			_userPrefs = null;
			_transfersWindowController?.Close();
			StopBackupServices();
			return Task.CompletedTask;
		}

		public CultureInfo GetCurrentCultureInfo()
		{
			return CultureInfo.CurrentUICulture;
		}

		public void OpenMySpace()
		{
			var sessionId = AppSettings.Get("session_id", "");
			var spaceName = AppSettings.Get("space_name", "");
			NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(RestClient.GetBaseURL("private") + "users/" + spaceName + "/folders?sessionid=" + sessionId));
		}

		/// <summary>
		/// The Finder extension reads its shared settings again when it is switched off and on.
		/// </summary>
		public async Task RestartFinderExtension()
		{
			try
			{
				foreach (var election in new[] { "ignore", "use" })
				{
					using var process = Process.Start("pluginkit", $"-e {election} -i {FinderExtensionId}");
					await process.WaitForExitAsync();
				}
			}
			catch (Exception ex)
			{
				Analytics.LogException("AppDelegate.RestartFinderExtension", ex);
			}
		}

		#endregion

		#region Windows

		public static void OpenSettingsWindow()
		{
			if (_settingsWindowController == null)
			{
				_settingsWindowController = (SettingsWindowController)NSStoryboard.FromName("Main", null).InstantiateControllerWithIdentifier("SettingsWindowController");
				_settingsWindowController.WindowWillClose += (sender, e) => _settingsWindowController = null;
			}
			_settingsWindowController.ShowWindow(Instance);
		}

		public static void CloseSettingsWindow()
		{
			_settingsWindowController?.Close();
		}

		/// <summary>
		/// Shows the transfers window under the status item; before login it opens the login screen.
		/// </summary>
		public static void OpenTransfersWindow()
		{
			if (TransfersService == null)
			{
				OpenSettingsWindow();
				return;
			}
			if (_transfersWindowController == null)
			{
				_transfersWindowController = new TransfersWindowController();
				_transfersWindowController.ContentViewController = new TransfersViewController();
				_transfersWindowController.WindowWillClose += (sender, e) => _transfersWindowController = null;
			}
			_transfersWindowController.ShowWindow(Instance);
		}

		#endregion

		#region Status item

		void CreateStatusItem()
		{
			StatusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(NSStatusItemLength.Variable);
			StatusItem.Button.Image = NSImage.ImageNamed("status_icon");

			_statusMenu = new NSMenu();
			AddMenuRow(DesktopStrings.desktop_settings_title, OpenSettingsWindow);
			AddMenuRow(DesktopStrings.manual_transfers_upload, Upload);
			AddMenuRow(DesktopStrings.manual_transfers_download, Download);
			AddMenuRow(DesktopStrings.menu_my_space, OpenMySpace);
			AddMenuRow(DesktopStrings.transfer_window_title, OpenTransfersWindow);
			_lblPauseResume = AddMenuRow(string.Empty, PauseResume);
			AddMenuRow(DesktopStrings.menu_quit, () => NSApplication.SharedApplication.Terminate(this));
			UpdatePauseResumeRow();
			StatusItem.Menu = _statusMenu;
		}

		/// <summary>
		/// A row of the status menu: a CustomMenuView holding its title, which closes the menu and
		/// runs the action when clicked.
		/// </summary>
		NSTextField AddMenuRow(string title, Action action)
		{
			var row = new CustomMenuView(new CGRect(0, 0, 200, 24), () =>
			{
				_statusMenu.CancelTracking();
				action();
			});
			var label = new NSTextField(new CGRect(16, 3, 176, 18))
			{
				StringValue = title,
				Editable = false,
				Selectable = false,
				Bordered = false,
				DrawsBackground = false
			};
			row.AddSubview(label);
			_statusMenu.AddItem(new NSMenuItem(title) { View = row });
			return label;
		}

		static void UpdatePauseResumeRow()
		{
			if (_lblPauseResume != null)
				_lblPauseResume.StringValue = AppSettings.Get("PAUSED", false) ? DesktopStrings.menu_resume_transfers : DesktopStrings.menu_pause_transfers;
		}

		void PauseResume()
		{
			AppSettings.Set("PAUSED", !AppSettings.Get("PAUSED", false));
			TransfersPausedChanged();
		}

		/// <summary>
		/// Picks files and asks for their destination album, as the upload screen does.
		/// </summary>
		void Upload()
		{
			if (!OpenLoggedInSettingsWindow())
				return;
			var openPanel = new NSOpenPanel
			{
				CanChooseFiles = true,
				CanChooseDirectories = false,
				AllowsMultipleSelection = true
			};
			if (openPanel.RunModal() == (int)NSModalResponse.OK)
			{
				var paths = new List<string>();
				foreach (var url in openPanel.Urls)
					paths.Add(url.Path);
				((ManualUploadViewController)LoadedController("ManualUploadVC")).ChooseDestination(paths);
			}
		}

		/// <summary>
		/// Asks for the albums and folders to download, as the manual transfers screen does.
		/// </summary>
		void Download()
		{
			if (OpenLoggedInSettingsWindow())
				((ManualModeViewController)LoadedController("ManualModeVC")).RequestDownload();
		}

		/// <summary>
		/// Opens the settings window; false when it shows the login screen.
		/// </summary>
		static bool OpenLoggedInSettingsWindow()
		{
			OpenSettingsWindow();
			return TransfersService != null;
		}

		/// <summary>
		/// A screen controller of the main storyboard with its view loaded, driving the settings
		/// window without being shown itself.
		/// </summary>
		static NSViewController LoadedController(string identifier)
		{
			var vc = (NSViewController)_settingsWindowController.Storyboard.InstantiateControllerWithIdentifier(identifier);
			_ = vc.View;
			return vc;
		}

		#endregion
	}
}
