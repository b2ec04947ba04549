using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Lorvevo.Models.Rest;
using Lorvevo.Services;
using Xunit;

namespace Lorvevo.Tests
{
    /// <summary>
    /// The calls of the log-in, registration, album picker, account and transfer screens, through LorvevoRestClient
    /// against the service stand-in.
    /// </summary>
    [Collection(ServerFixture.Name)]
    public class RestClientTests
    {
        private readonly ServerFixture _server;
        private readonly CancellationToken _ct = CancellationToken.None;

        public RestClientTests(ServerFixture server)
        {
            _server = server;
        }

        // Registers a new account and logs it in; returns the logged-in client.
        private async Task<LorvevoRestClient> NewUser()
        {
            var client = _server.NewClient(out _);
            var email = $"user{Guid.NewGuid():N}@example.com";
            Assert.Equal(HttpStatusCode.Created, (await client.RegisterUser(email, "secret", false, "en", _ct)).StatusCode);
            Assert.True((await client.Login(email, "secret", null, _ct)).Result);
            return client;
        }

        [Fact]
        public async Task RegisteredUserLogsInWithTheRightPasswordOnly()
        {
            var client = _server.NewClient(out var settings);

            var registered = await client.RegisterUser("ann.lee@example.com", "right", true, "fr", _ct);
            var wrong = await client.Login("ann.lee@example.com", "wrong", null, _ct);

            Assert.Equal(HttpStatusCode.Created, registered.StatusCode);
            Assert.Equal("annlee", registered.Result.SpaceName);
            Assert.StartsWith(_server.Url, registered.Result.PrivateURL);
            Assert.False(wrong.Result);
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
            Assert.Null(settings.Get<string>("session_id"));

            var right = await client.Login("ann.lee@example.com", "right", null, _ct);

            Assert.True(right.Result);
            Assert.False(string.IsNullOrEmpty(settings.Get<string>("session_id")));
            Assert.Equal("ann.lee@example.com", settings.Get<string>("user_email"));
            Assert.Equal("annlee", settings.Get<string>("space_name"));
            Assert.Equal(HttpStatusCode.OK, (await client.GetUserInfo(_ct)).StatusCode);
        }

        [Fact]
        public async Task RegisteringATakenEmailAgainFailsWithError81()
        {
            var client = _server.NewClient(out _);
            await client.RegisterUser("bob@example.com", "one", false, "en", _ct);

            var again = await client.RegisterUser("BOB@example.com", "two", false, "de", _ct);

            Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
            Assert.Equal(81, again.ErrorCode);
            Assert.Equal(again.ErrorMessage, again.GetResponseErrorMessage());
            Assert.False((await client.Login("bob@example.com", "two", null, _ct)).Result);
        }

        [Fact]
        public async Task FolderAndAnAlbumInItAreListedWhereTheyWereCreated()
        {
            var client = await NewUser();

            var folder = await client.CreateFolder("Holidays", null, _ct);
            var album = await client.CreateAlbum("Rome", folder.Result.FolderId, _ct);
            var missing = await client.CreateAlbum("Nowhere", "no-such-folder", _ct);

            Assert.Equal(HttpStatusCode.Created, folder.StatusCode);
            Assert.Equal(HttpStatusCode.Created, album.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            var rootFolders = await client.GetFolders("", FoldersSorting.Label, SortDirection.Asc, _ct);
            Assert.Equal(new[] { "Holidays" }, rootFolders.Result.List.Select(f => f.Label));
            var albums = await client.GetLastAlbums(-1, folder.Result.FolderId, null, FoldersSorting.Label, SortDirection.Asc, _ct);
            Assert.Equal(album.Result.Albumid, Assert.Single(albums.Result.List).Albumid);
            Assert.Empty((await client.GetLastAlbums(-1, "", null, FoldersSorting.Label, SortDirection.Asc, _ct)).Result.List);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _server.NewClient(out _).GetFolders("", FoldersSorting.Label, SortDirection.Asc, _ct)).StatusCode);
        }

        [Fact]
        public async Task StorageGrowsByWhatIsUploadedAndTheFileComesBackWhole()
        {
            var client = await NewUser();
            var album = (await client.CreateAlbum("Photos", null, _ct)).Result;
            var localPath = Path.Combine(_server.DataFolder, Guid.NewGuid() + ".jpg");
            File.WriteAllBytes(localPath, Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray());
            string checksum;
            using (var stream = File.OpenRead(localPath))
            {
                checksum = Utils.GetMd5Checksum(stream);
            }
            double lastProgress = 0;

            var before = (await client.GetStorage(_ct)).Result.TotalSpaceUsed;
            var badChecksum = await client.UploadFile(album.Albumid, localPath, new string('0', 32), null, _ct);
            var uploaded = await client.UploadFile(album.Albumid, localPath, checksum, new Progress(p => lastProgress = p), _ct);
            var after = (await client.GetStorage(_ct)).Result.TotalSpaceUsed;

            Assert.Equal(HttpStatusCode.BadRequest, badChecksum.StatusCode);
            Assert.Equal(HttpStatusCode.Created, uploaded.StatusCode);
            Assert.Equal(1, lastProgress);
            Assert.Equal(before + 300000, after);
            var listed = Assert.Single((await client.GetAlbumFiles(album.Albumid, _ct)).Result.List);
            Assert.Equal(checksum, listed.Checksum);
            var downloadPath = localPath + ".copy";
            Assert.True((await client.DownloadFile(listed.FileId, downloadPath, null, _ct)).Result);
            Assert.Equal(File.ReadAllBytes(localPath), File.ReadAllBytes(downloadPath));
        }

        [Fact]
        public async Task PublishedVersionFileSetsVersionAvailableAndTellsWhenAnUpdateIsForced()
        {
            Directory.CreateDirectory(Path.Combine(_server.DataFolder, "downloads"));
            File.WriteAllText(Path.Combine(_server.DataFolder, "downloads", "AppVersion.xml"), "<AppVersion><Build>41</Build><Build>57</Build><MinimumBuild>40</MinimumBuild></AppVersion>");
            var client = _server.NewClient(out var settings);
            Utils.Settings = settings;

            var xml = await client.GetLastestVersionXml(_ct, "AppVersion.xml");
            var missing = await client.GetLastestVersionXml(_ct, "MacAppVersion.xml");

            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.True(Utils.ProcessVersionXml(xml.Result, 39));
            Assert.Equal(57, settings.Get<int>("VersionAvailable"));
            Assert.False(Utils.ProcessVersionXml(xml.Result, 40));
        }

        // Reports synchronously, unlike Progress<T>, so the last value is known when the call returns.
        private class Progress : IProgress<double>
        {
            private readonly Action<double> _report;

            public Progress(Action<double> report)
            {
                _report = report;
            }

            public void Report(double value) => _report(value);
        }
    }
}
