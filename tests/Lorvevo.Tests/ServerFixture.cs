using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Lorvevo.Services;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Lorvevo.Tests
{
    /// <summary>
    /// Starts the Lorvevo service stand-in (stubs/LorvevoServer) once, on a free loopback port with a fresh data folder.
    /// Test classes join it with [Collection(ServerFixture.Name)] and take it in their constructor.
    /// </summary>
    public sealed class ServerFixture : IAsyncLifetime
    {
        public const string Name = "Lorvevo service";

        private WebApplication _app;

        public string Url { get; private set; }

        private readonly string _root = Directory.CreateTempSubdirectory("lorvevo-server").FullName;

        public string DataFolder => Path.Combine(_root, "data");

        public async Task InitializeAsync()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _app = LorvevoServer.Program.Build(new[] { "--port", port.ToString(), "--data", DataFolder, "--Logging:LogLevel:Default", "Warning" });
            await _app.StartAsync();
            Url = $"http://127.0.0.1:{port}/";
        }

        public async Task DisposeAsync()
        {
            await _app.DisposeAsync();
            Directory.Delete(_root, true);
        }

        /// <summary>A client with settings of its own (a new folder) pointing at the server.</summary>
        public LorvevoRestClient NewClient(out SettingsService settings)
        {
            settings = new SettingsService(Path.Combine(_root, "settings-" + Guid.NewGuid().ToString("N")));
            settings.Set("server_url", Url);
            return new LorvevoRestClient(settings);
        }
    }

    [CollectionDefinition(ServerFixture.Name)]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
