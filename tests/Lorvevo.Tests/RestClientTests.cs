/*
 * Checks two client behaviours against the test server shared through the collection fixture.
 * First, a second registration of an address that differs only in letter case is refused with a
 * conflict and error 81. Second, a published version file drives the update check. Each test
 * builds its own client and settings through the fixture, so only the server and its data folder
 * are shared between tests.
 */
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Lorvevo.Services;
using Xunit;

namespace Lorvevo.Tests
{
    /// <summary>
    /// Error and version-file rules of LorvevoRestClient against the service stand-in.
    /// </summary>
    [Collection(ServerFixture.Name)]
    public class RestClientTests
    {
        /// <summary>
        /// Handed in by xUnit for the collection; its DataFolder is the same for every class in the
        /// collection, so files written there are visible to all of them.
        /// </summary>
        private readonly ServerFixture _server;
        private readonly CancellationToken _ct = CancellationToken.None;

        public RestClientTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task RegisteringATakenEmailAgainFailsWithError81()
        {
            var client = _server.NewClient(out _);
            await client.RegisterUser("bob@example.com", "one", false, "en", _ct);

            // Same address in a different case, with a new password and language; the asserts
            // expect it to count as already taken.
            var again = await client.RegisterUser("BOB@example.com", "two", false, "de", _ct);

            Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
            Assert.Equal(81, again.ErrorCode);
            // The display text for this failure must be the server's own message, not a generic
            // fallback.
            Assert.Equal(again.ErrorMessage, again.GetResponseErrorMessage());
            // The rejected second password must not log in, so the first registration stays in
            // force.
            Assert.False((await client.Login("bob@example.com", "two", null, _ct)).Result);
        }

        [Fact]
        public async Task PublishedVersionFileSetsVersionAvailableAndTellsWhenAnUpdateIsForced()
        {
            Directory.CreateDirectory(Path.Combine(_server.DataFolder, "downloads"));
            // Two Build entries and a minimum: the asserts expect the higher build, 57, to become
            // VersionAvailable, and MinimumBuild 40 to decide whether an update is forced.
            File.WriteAllText(Path.Combine(_server.DataFolder, "downloads", "AppVersion.xml"), "<AppVersion><Build>41</Build><Build>57</Build><MinimumBuild>40</MinimumBuild></AppVersion>");
            var client = _server.NewClient(out var settings);
            // ProcessVersionXml writes through the static Utils.Settings, which is why it is
            // pointed at this client's store before the check.
            Utils.Settings = settings;

            var xml = await client.GetLatestVersionXml(_ct, "AppVersion.xml");
            var missing = await client.GetLatestVersionXml(_ct, "MacAppVersion.xml");

            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            // A running build of 39 is below the minimum of 40, so the update is forced.
            Assert.True(Utils.ProcessVersionXml(xml.Result, 39));
            Assert.Equal(57, settings.Get<int>("VersionAvailable"));
            // A running build of 40 equals the minimum, so no update is forced; the minimum is
            // inclusive.
            Assert.False(Utils.ProcessVersionXml(xml.Result, 40));
        }
    }
}
