/*
 * Drives the Mac program's account screens the way a user would, through the shared program
 * fixture: each test makes a fresh server account, types into outlets, clicks buttons on the main
 * thread, then polls for the outcome. The outcomes are read from screen labels, stored app
 * settings, the database and files written under the temporary home folder. Asynchronous results
 * are awaited with Until, which re-checks every 50 ms and fails after 30 seconds. Synchronous
 * results are asserted right after the click.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using Lorvevo.Core.Resources;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac;
using Xunit;
using static Lorvevo.Tests.MacApp;

namespace Lorvevo.Tests
{
    /// <summary>
    /// The Mac program's login, registration, first-run and account screens, driven through its storyboard.
    /// </summary>
    [Collection(Name)]
    public class MacAccountTests
    {
        /// <summary>
        /// The single program instance that every test in the collection shares; the collection
        /// turns off parallel runs, so tests never touch the app's static state at the same time.
        /// </summary>
        private readonly MacApp _app;

        public MacAccountTests(MacApp app)
        {
            _app = app;
        }

        [Fact]
        public async Task LogIn_WrongPasswordShowsTheMessage_RightOneShowsOnboarding()
        {
            var email = await _app.NewUser();
            var login = await _app.Start();
            Type(Outlet<NSView>(login, "txtUsername"), email);
            Type(Outlet<NSView>(login, "txtPassword"), "wrong");
            Click(login, "btnLogin");
            // Login answers asynchronously, so the test waits for any error text before comparing
            // it with the expected message.
            await Until(() => Text(login, "lblError") != "");
            Assert.Equal(DesktopStrings.login_wrong_user_pass, Text(login, "lblError"));

            Type(Outlet<NSView>(login, "txtPassword"), Password);
            Click(login, "btnLogin");
            // Both conditions are needed: the onboarding screen can appear before the transfers
            // service has been created.
            await Until(() => Screen is OnBoardingViewController && AppDelegate.TransfersService != null);
            Assert.Equal(email, AppDelegate.AppSettings.Get<string>("user_email"));
        }

        [Fact]
        public async Task Register_InvalidEmailIsRefused_ValidOneCreatesTheAccount()
        {
            await _app.Start();
            Click(Screen, "btnSignIn");
            var register = (RegisterViewController)Screen;
            Type(Outlet<NSView>(register, "txtEmail"), "not-an-address");
            Type(Outlet<NSView>(register, "txtPassword"), Password);
            Type(Outlet<NSView>(register, "txtConfirmPassword"), Password);
            Click(register, "checkBoxTerms");
            Click(register, "btnRegister");
            // Asserted without waiting, because the test expects the address check to run
            // synchronously on the click, before any request is sent.
            Assert.Equal(Errors.error_82, Text(register, "lblError"));

            // Only the address is retyped; the password, its confirmation and the ticked terms box
            // are kept from the refused attempt.
            Type(Outlet<NSView>(register, "txtEmail"), "new.user@example.com");
            Click(register, "btnRegister");
            await Until(() => Screen is AccountCreatedViewController);
            Assert.Equal("new.user@example.com", Text(Screen, "lblEmail"));
            // The expected space name is the address's local part without its dot, so "new.user"
            // becomes "newuser".
            Assert.Equal("newuser", Text(Screen, "lblSpace"));
        }
   
        [Fact]
        public async Task Onboarding_ThenTheModeChoice_OpensTheManualTransfersTab()
        {
            await _app.LogIn(await _app.NewUser());
            var onboarding = Screen;
            // Three Next clicks go past every onboarding page; only then does the test expect the
            // stored flag and the mode chooser.
            for (var i = 0; i < 3; i++)
            {
                Click(onboarding, "btnNext");
            }
            Assert.Equal("true", AppDelegate.AppSettings.Get<string>("onboarding_shown"));
            var chooser = Assert.IsType<ModeChooserViewController>(Screen);
            Click(chooser, "btnHelpAuto");
            Assert.Equal(DesktopStrings.help_auto_title, Text(Screen, "lblTitle"));
            Click(Screen, "btnClose");
            // The help screen replaces the chooser, and closing it must bring back the same
            // controller instance, not a new one.
            Assert.Same(chooser, Screen);

            Click(chooser, "btnManual");
            var tabs = Assert.IsType<MainTabViewController>(Screen);
            Assert.True(Outlet<Mac.CustomViews.TabButton>(tabs, "btnManualMode").Selected);
            Assert.IsType<ManualModeViewController>(Page(tabs));
        }

        [Fact]
        public async Task MainTabs_ShowTheSpace_OpenItOnTheWeb_AndSwitchPages()
        {
            var email = await _app.NewUser();
            var tabs = await _app.LoggedIn(email);
            Assert.IsType<BackupPreferencesViewController>(Page(tabs));
            // NewUser builds local parts from "u" plus 19 hex digits with no dot, so the space
            // name is expected to equal the local part unchanged.
            Assert.Equal(email.Split('@')[0], tabs.Spacename);

            Click(tabs, "btnSpacename");
            // The web address is not opened in a browser; it is appended to nsworkspace.log in the
            // temporary home, which the test reads back.
            Assert.Contains($"private/users/{tabs.Spacename}/folders?sessionid=", File.ReadAllText(Path.Combine(_app.Home, "nsworkspace.log")));
            Click(tabs, "btnAccount");
            Assert.IsType<AccountViewController>(Page(tabs));
        }

        [Fact]
        public async Task Settings_Save_KeepsTheDownloadFolder_LaunchAtLogin_AndBadgesOff()
        {
            var email = await _app.NewUser();
            var tabs = await _app.LoggedIn(email);
            Click(tabs, "btnSettings");
            var settings = Page(tabs);
            // The settings page fills its labels asynchronously; clicking before that could let
            // the load overwrite the edit.
            await Until(() => Text(settings, "lblDefaultDownload") != "");
            var downloads = Directory.CreateDirectory(Path.Combine(_app.Home, "Pictures")).FullName;
            // Choose must come before the edit click, since the open panel answers with the paths
            // held in NSOPENPANEL_PATHS when it is shown.
            Choose(downloads);
            Click(settings, "btnEditDefaultDownload");
            Click(settings, "cbStartup");
            Click(settings, "cbStatusIcons");
            Click(settings, "btnSave");

            var agent = Path.Combine(_app.Home, "Library", "LaunchAgents", "digitalphoto.lorvevo.mac.plist");
            // Saving is asynchronous, so the test polls until both the launch agent file and the
            // suite's BADGES_OFF key exist before it checks the database.
            await Until(() => File.Exists(agent) && new NSUserDefaults("S88763S2KV.digitalphoto.lorvevo.mac", NSUserDefaultsType.SuiteName).BoolForKey("BADGES_OFF"));
            Assert.Equal(downloads, (await AppDelegate.Database.GetUserPreferences(email)).DefaultDownload);

            // An edit not yet saved is asked about on leaving the page, also while the folder picker shows over it.
            await Until(() => !((BaseViewController)settings).IsBusy);
            // Toggling startup again leaves an edit that has not been saved; the wait above is
            // needed because a busy page ignores clicks.
            Click(settings, "cbStartup");
            Click(settings, "btnEditDefaultUpload");
            await Until(() => Page(tabs) is AlbumSelectionViewController);
            Click(tabs, "btnManualMode");
            // The confirm pop-up is a subview of the current screen; answering No is expected to
            // drop the edit and let the tab switch go ahead.
            Click(Screen.View.Subviews.OfType<Mac.CustomViews.ConfirmPopupView>().Single(), "_btnNo");
            Assert.IsType<ManualModeViewController>(Page(tabs));
        }

        [Fact]
        public async Task Account_ShowsUsage_FindsAnUpdate_DownloadsAll_AndLogsOut()
        {
            var email = await _app.NewUser();
            var client = await _app.ClientOf(email);
            var album = (await client.CreateAlbum("Holidays", null, CancellationToken.None)).Result;
            var photo = Path.Combine(_app.Home, "beach.jpg");
            // 2048 zero bytes give a size that the download check at the end can match exactly.
            File.WriteAllBytes(photo, new byte[2048]);
            await client.UploadFile(album.Albumid, photo, Utils.GetMd5Checksum(File.OpenRead(photo)), null, CancellationToken.None);
            Directory.CreateDirectory(Path.Combine(_app.Server.DataFolder, "downloads"));
            // The server's version file is expected to make the account page show its update
            // button.
            File.WriteAllText(Path.Combine(_app.Server.DataFolder, "downloads", "MacAppVersion.xml"), "<AppVersion><Build>7</Build></AppVersion>");

            var tabs = await _app.LoggedIn(email);
            Click(tabs, "btnAccount");
            var account = Page(tabs);
            await Until(() => Text(account, "lblUsage") != "" && !Outlet<NSView>(account, "btnUpdate").Hidden && !((BaseViewController)account).IsBusy);
            // 2048 bytes show as 0 gigabytes in the usage line.
            Assert.Equal($"{DesktopStrings.account_you_used} 0{DesktopStrings.account_gigabytes} {DesktopStrings.account_of} 5{DesktopStrings.account_gigabytes}", Text(account, "lblUsage"));

            Click(account, "btnDownloadAll");
            // Download all is expected to nest files under the space name and then the album
            // label.
            var downloaded = Path.Combine(_app.Home, "Downloads", tabs.Spacename, "Holidays", "beach.jpg");
            await Until(() => File.Exists(downloaded) && new FileInfo(downloaded).Length == 2048);

            Click(account, "btnLogout");
            Assert.IsType<LoginViewController>(Screen);
            // Logout is synchronous: it clears the session to an empty string and discards the
            // transfers service before the click returns.
            Assert.Equal("", AppDelegate.AppSettings.Get<string>("session_id"));
            Assert.Null(AppDelegate.TransfersService);
        }

        [Fact]
        public async Task ForceUpdate_AMinimumBuildAboveTheAppsShowsTheWindowAtStart_WhoseButtonDownloadsTheInstaller()
        {
            var downloads = Directory.CreateDirectory(Path.Combine(_app.Server.DataFolder, "downloads")).FullName;
            // According to the test name, this minimum build is above the app's own build, which
            // forces the update window at start.
            File.WriteAllText(Path.Combine(downloads, "MacAppVersion.xml"), "<AppVersion><MinimumBuild>2</MinimumBuild></AppVersion>");
            // A GUID's 16 bytes give installer contents that could not come from any other file.
            var installer = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(Path.Combine(downloads, "LorvevoTransfer.Mac.pkg"), installer);
            // Logging out first and relaunching the delegate repeats a program start, the step at
            // which the minimum build is checked.
            OnMainThread(() => AppDelegate.Logout());

            new AppDelegate().DidFinishLaunching(null);
            await Until(() => NSApplication.SharedApplication.KeyWindow is Mac.Windows.ForceUpdateWindow);
            var update = Outlet<Mac.CustomViews.BackgroundButton>(NSApplication.SharedApplication.KeyWindow, "_btnUpdate");
            OnMainThread(() => update.PerformClick(null));
            await Until(() => !update.IsLoading);

            // The fixture points TMPDIR at the temporary home, so Single fails if the download
            // left no .pkg there or more than one.
            Assert.Equal(installer, File.ReadAllBytes(Directory.GetFiles(Path.GetTempPath(), "*.pkg", SearchOption.AllDirectories).Single()));
        }
    }
}
