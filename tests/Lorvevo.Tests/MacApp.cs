using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Models.Rest;
using Lorvevo.Mac;
using Lorvevo.Services;
using Xunit;

namespace Lorvevo.Tests
{
    /// <summary>
    /// The Mac program, run in this process on the Apple stand-in against the service stand-in: its home folder
    /// (settings, database, Documents, Downloads) is a temp folder, its server address a setting, and its app
    /// delegate is launched as NSApplication.Main launches it. Tests drive its screens as a user would.
    /// </summary>
    public sealed class MacApp : IAsyncLifetime
    {
        public const string Name = "Mac program";
        public const string Password = "secret-1";

        private readonly string _home = Directory.CreateTempSubdirectory("lorvevo-mac").FullName;
        private string _oldHome, _oldDataHome;

        public ServerFixture Server { get; } = new ServerFixture();

        public string Home => _home;

        public async Task InitializeAsync()
        {
            await Server.InitializeAsync();
            _oldHome = Environment.GetEnvironmentVariable("HOME");
            _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("HOME", _home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("TMPDIR", _home);
            new SettingsService().Set("server_url", Server.Url);
            new AppDelegate().DidFinishLaunching(null);
        }

        public async Task DisposeAsync()
        {
            OnMainThread(() => AppDelegate.Logout());
            Environment.SetEnvironmentVariable("HOME", _oldHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            Environment.SetEnvironmentVariable("TMPDIR", null);
            await Server.DisposeAsync();
        }

        /// <summary>A new account on the server; its e-mail.</summary>
        public async Task<string> NewUser()
        {
            var email = $"u{Guid.NewGuid():N}"[..20] + "@example.com";
            var rv = await Server.NewClient(out _).RegisterUser(email, Password, false, "en", CancellationToken.None);
            Assert.Equal(System.Net.HttpStatusCode.Created, rv.StatusCode);
            return email;
        }

        /// <summary>A REST client logged in as the user, to put things in the space or see what reached it.</summary>
        public async Task<LorvevoRestClient> ClientOf(string email)
        {
            var client = Server.NewClient(out _);
            Assert.True((await client.Login(email, Password, null, CancellationToken.None)).Result);
            return client;
        }

        /// <summary>Logged out, onboarding not yet seen, the settings window open on the login screen.</summary>
        public async Task<LoginViewController> Start()
        {
            OnMainThread(() => AppDelegate.Logout());
            AppDelegate.AppSettings.Set("onboarding_shown", "");
            Choose();
            AppDelegate.OpenSettingsWindow();
            SettingsWindowController.SetViewController("LoginVC");
            return (LoginViewController)Screen;
        }

        /// <summary>Logs the user in through the login screen.</summary>
        public async Task LogIn(string email)
        {
            var login = await Start();
            Type(Outlet<NSView>(login, "txtUsername"), email);
            Type(Outlet<NSView>(login, "txtPassword"), Password);
            Click(login, "btnLogin");
            await Until(() => AppDelegate.TransfersService != null && !(Screen is LoginViewController));
        }

        /// <summary>The user (a new one when none is given) logged in, on the main tabs.</summary>
        public async Task<MainTabViewController> LoggedIn(string email = null)
        {
            await LogIn(email ?? await NewUser());
            SettingsWindowController.SetViewController("MainTabVC");
            return (MainTabViewController)Screen;
        }

        /// <summary>Names of the files of the album at this path of the user's space ("Trips/Rome"); none when it is not there.</summary>
        public static async Task<string[]> FilesAt(LorvevoRestClient client, string path)
        {
            var ct = CancellationToken.None;
            var names = path.Split('/');
            var folderId = "";
            foreach (var name in names[..^1])
            {
                folderId = (await client.GetFolders(folderId, FoldersSorting.Label, SortDirection.Asc, ct)).Result?.List.FirstOrDefault(f => f.Label == name)?.FolderId;
                if (folderId == null)
                {
                    return new string[0];
                }
            }
            var album = (await client.GetLastAlbums(-1, folderId, null, FoldersSorting.Label, SortDirection.Asc, ct)).Result?.List.FirstOrDefault(a => a.Label == names[^1]);
            return album == null ? new string[0] : (await client.GetAlbumFiles(album.Albumid, ct)).Result.List.Select(f => f.FileName).ToArray();
        }

        /// <summary>Image files with distinct contents in a new folder of the home folder; their paths.</summary>
        public string[] Photos(string folder, params string[] names)
        {
            var dir = Directory.CreateDirectory(Path.Combine(_home, folder)).FullName;
            return names.Select((n, i) =>
            {
                File.WriteAllBytes(Path.Combine(dir, n), Enumerable.Repeat((byte)(i + folder.Length), 1000 + i).ToArray());
                return Path.Combine(dir, n);
            }).ToArray();
        }

        /// <summary>The album or folder button of the picker with this label, once it is shown.</summary>
        public static async Task<AlbumFolderButton> Item(NSViewController picker, string label)
        {
            AlbumFolderButton Find() => Outlet<NSCollectionView>(picker, "colViewAlbumsFolders").VisibleItems.SelectMany(i => i.View.Subviews)
                .OfType<AlbumFolderButton>().FirstOrDefault(b => (b.AlbumColumn?.Label ?? b.FolderColumn?.Label) == label);
            await Until(() => Find() != null);
            return Find();
        }

        public static void Press(NSView view, int clicks = 1) => OnMainThread(() =>
            view.MouseDown(NSEvent.MouseEvent(NSEventType.LeftMouseDown, CGPoint.Empty, 0, 0, 0, null, 0, clicks, 1)));

        /// <summary>Creates a folder or an album through the picker's add button and its input pop-up.</summary>
        public static async Task Create(NSViewController picker, string addLabel, string name)
        {
            Press(await Item(picker, addLabel));
            var popup = picker.View.Subviews.OfType<InputPopupView>().Single();
            Type(Outlet<NSView>(popup, "_itbName"), name);
            Click(popup, "_btnYes");
            await Until(() => popup.Superview == null);
        }

        /// <summary>The page the main tabs show.</summary>
        public static NSViewController Page(MainTabViewController tabs) => Outlet<NSViewController>(tabs, "_currentVC");

        public static NSViewController Screen => SettingsWindowController.CurrentViewcontroller;

        /// <summary>An outlet, or another control the owner keeps.</summary>
        public static T Outlet<T>(object owner, string name)
        {
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            return (T)(owner.GetType().GetProperty(name, any)?.GetValue(owner) ?? owner.GetType().GetField(name, any).GetValue(owner));
        }

        public static string Text(object owner, string name) => Outlet<NSTextField>(owner, name).StringValue;

        /// <summary>Clicks a button on the main thread, as AppKit does, one at a time with the program's own main-thread work.</summary>
        public static void Click(object owner, string name) => OnMainThread(() => Outlet<NSButton>(owner, name).PerformClick(null));

        public static void OnMainThread(Action action) => NSApplication.SharedApplication.InvokeOnMainThread(action);

        /// <summary>Types into a text field, or into the field of an input box, as the field editor does.</summary>
        public static void Type(NSView field, string text)
        {
            var editor = field as NSTextField ?? field.Subviews.OfType<NSTextField>().Last(f => f.Editable);
            editor.StringValue = text;
            editor.DidChange(null);
        }

        /// <summary>The paths the open panel answers with.</summary>
        public static void Choose(params string[] paths) => Environment.SetEnvironmentVariable("NSOPENPANEL_PATHS", string.Join(Path.PathSeparator, paths));

        public static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

        public static async Task Until(Func<Task<bool>> condition)
        {
            for (var end = DateTime.UtcNow.AddSeconds(30); !await condition(); await Task.Delay(50))
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
            }
        }
    }

    [CollectionDefinition(MacApp.Name, DisableParallelization = true)]
    public class MacCollection : ICollectionFixture<MacApp>
    {
    }
}
