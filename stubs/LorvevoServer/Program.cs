// Stand-in for the Lorvevo web service, which cannot be had here: an ASP.NET Core minimal API bound to 127.0.0.1
// serving the routes LorvevoRestClient calls. Accounts with their passwords and sessions, a folder/album tree
// per space, files stored with their md5 checksum, the storage used (summed from the stored files) and a subscription
// per account persist in the data folder (Store.cs); version files and installers are served from <data>/downloads.
// Start: dotnet run --project stubs/LorvevoServer -- --port 5080 --data <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace LorvevoServer
{
    public static class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var store = new Store(builder.Configuration["data"] ?? throw new ArgumentException("--data <folder> is required"));
            builder.WebHost.UseUrls("http://127.0.0.1:" + (builder.Configuration["port"] ?? throw new ArgumentException("--port <port> is required")));
            // Photos and videos of any size are accepted, not only Kestrel's default 30 MB request body.
            builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
            var app = builder.Build();
            var api = app.MapGroup("/api/v1");

            api.MapPost("/users", (RegisterRequest body, HttpRequest request) => store.Write(s =>
            {
                if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrEmpty(body.Password))
                {
                    return Error(400, 0, "An e-mail address and a password are required.");
                }
                if (s.Accounts.Any(a => a.Email.Equals(body.Email, StringComparison.OrdinalIgnoreCase)))
                {
                    return Error(409, 81, "This e-mail address is already used by an account.");
                }
                var baseName = new string(body.Email.Split('@')[0].Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                var space = baseName;
                for (var i = 2; space.Length == 0 || s.Accounts.Any(a => a.SpaceName == space); i++)
                {
                    space = baseName + i;
                }
                s.Accounts.Add(new Account
                {
                    Email = body.Email, Password = body.Password,
                    SpaceName = space, Newsletter = body.Newsletter, Language = body.Language, DiskSpace = 5120, StorageType = "Limited"
                });
                return Results.Json(new { spaceName = space, privateURL = $"{request.Scheme}://{request.Host}/private/users/{space}/" }, statusCode: 201);
            }));

            api.MapPost("/sessions", (LoginRequest body) => store.Write(s =>
            {
                var account = s.Accounts.FirstOrDefault(a => a.Email.Equals(body.Email ?? "", StringComparison.OrdinalIgnoreCase));
                if (account == null || account.Password != body.Password)
                {
                    return Results.StatusCode(401);
                }
                var sessionId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
                s.Sessions[sessionId] = account.Email;
                return Results.Ok(new { sessionId, spaceName = account.SpaceName });
            }));

            api.MapGet("/me", (HttpRequest request) => store.Read(s => Caller(request, s) is Account a
                ? Results.Ok(new { firstName = a.FirstName, lastName = a.LastName })
                : Results.StatusCode(401)));

            api.MapGet("/subscription", (HttpRequest request) => store.Read(s => Caller(request, s) is Account a
                ? Results.Ok(new { diskSpace = a.DiskSpace, storageType = a.StorageType })
                : Results.StatusCode(401)));

            api.MapGet("/storage", (HttpRequest request) => store.Read(s => Caller(request, s) is Account a
                ? Results.Ok(new { totalSpaceUsed = s.Files.Where(f => f.SpaceName == a.SpaceName).Sum(f => store.FileSize(f.Id)) })
                : Results.StatusCode(401)));

            api.MapGet("/folders", (HttpRequest request) => store.Read(s =>
            {
                if (!(Caller(request, s) is Account a))
                {
                    return Results.StatusCode(401);
                }
                var parentId = Id(request.Query["parentId"]);
                if (FolderMissing(s, a, parentId))
                {
                    return Results.StatusCode(404);
                }
                var folders = s.Folders.Where(f => f.SpaceName == a.SpaceName && f.ParentId == parentId);
                return Results.Ok(new { list = Sort(folders, f => f.Label, request).Select(FolderJson).ToList() });
            }));

            api.MapPost("/folders", (NameRequest body, HttpRequest request) => store.Write(s =>
            {
                if (!(Caller(request, s) is Account a))
                {
                    return Results.StatusCode(401);
                }
                var parentId = Id(body.ParentId);
                if (FolderMissing(s, a, parentId))
                {
                    return Results.StatusCode(404);
                }
                if (string.IsNullOrWhiteSpace(body.Name))
                {
                    return Error(400, 0, "A name is required.");
                }
                var folder = new Folder { Id = NewId(), SpaceName = a.SpaceName, ParentId = parentId, Label = body.Name };
                s.Folders.Add(folder);
                return Results.Json(FolderJson(folder), statusCode: 201);
            }));

            api.MapGet("/albums", (HttpRequest request) => store.Read(s =>
            {
                if (!(Caller(request, s) is Account a))
                {
                    return Results.StatusCode(401);
                }
                var folderId = Id(request.Query["folderId"]);
                if (FolderMissing(s, a, folderId))
                {
                    return Results.StatusCode(404);
                }
                var albums = Sort(s.Albums.Where(x => x.SpaceName == a.SpaceName && x.FolderId == folderId), x => x.Label, request);
                var limit = int.TryParse(request.Query["limit"], out var n) && n >= 0 ? n : int.MaxValue;
                return Results.Ok(new { list = albums.Take(limit).Select(x => AlbumJson(x, s, request)).ToList() });
            }));

            api.MapPost("/albums", (NameRequest body, HttpRequest request) => store.Write(s =>
            {
                if (!(Caller(request, s) is Account a))
                {
                    return Results.StatusCode(401);
                }
                var folderId = Id(body.FolderId);
                if (FolderMissing(s, a, folderId))
                {
                    return Results.StatusCode(404);
                }
                if (string.IsNullOrWhiteSpace(body.Name))
                {
                    return Error(400, 0, "A name is required.");
                }
                var album = new Album { Id = NewId(), SpaceName = a.SpaceName, FolderId = folderId, Label = body.Name, Created = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
                s.Albums.Add(album);
                return Results.Json(AlbumJson(album, s, request), statusCode: 201);
            }));

            api.MapGet("/albums/{id}/files", (string id, HttpRequest request) => store.Read(s =>
            {
                if (!(Caller(request, s) is Account a))
                {
                    return Results.StatusCode(401);
                }
                if (!s.Albums.Any(x => x.Id == id && x.SpaceName == a.SpaceName))
                {
                    return Results.StatusCode(404);
                }
                return Results.Ok(new { list = s.Files.Where(f => f.AlbumId == id).Select(f => FileJson(f, store)).ToList() });
            }));

            api.MapPost("/albums/{id}/files", async (string id, HttpRequest request) =>
            {
                var account = store.Read(s => Caller(request, s));
                if (account == null)
                {
                    return Results.StatusCode(401);
                }
                if (!store.Read(s => s.Albums.Any(x => x.Id == id && x.SpaceName == account.SpaceName)))
                {
                    return Results.StatusCode(404);
                }
                var file = new StoredFile { Id = NewId(), SpaceName = account.SpaceName, AlbumId = id, Name = Path.GetFileName(request.Query["name"].ToString()) };
                using (var target = File.Create(store.FilePath(file.Id)))
                {
                    await request.Body.CopyToAsync(target);
                    target.Position = 0;
                    file.Checksum = Convert.ToHexStringLower(await MD5.HashDataAsync(target));
                }
                if (!file.Checksum.Equals(request.Query["checksum"], StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(store.FilePath(file.Id));
                    return Error(400, 0, "The file received does not match its checksum.");
                }
                store.Write(s =>
                {
                    s.Files.Add(file);
                    return file;
                });
                return Results.Json(FileJson(file, store), statusCode: 201);
            });

            api.MapGet("/files/{id}", (string id, HttpRequest request) => store.Read(s =>
            {
                if (!(Caller(request, s) is Account a))
                {
                    return Results.StatusCode(401);
                }
                var file = s.Files.FirstOrDefault(f => f.Id == id && f.SpaceName == a.SpaceName);
                return file == null ? Results.StatusCode(404) : Results.File(store.FilePath(id), "application/octet-stream", file.Name);
            }));

            app.MapGet("/downloads/{name}", (string name) =>
                Path.GetFileName(name) == name && File.Exists(store.DownloadPath(name))
                    ? Results.File(store.DownloadPath(name), "application/octet-stream", name)
                    : Results.StatusCode(404));

            return app;
        }

        // The account of the session given in the "sessionid" header (or query, for links such as album covers).
        private static Account Caller(HttpRequest request, State s)
        {
            var sessionId = request.Headers["sessionid"].ToString();
            if (sessionId.Length == 0)
            {
                sessionId = request.Query["sessionid"].ToString();
            }
            return s.Sessions.TryGetValue(sessionId, out var email) ? s.Accounts.FirstOrDefault(a => a.Email == email) : null;
        }

        private static string NewId() => Guid.NewGuid().ToString("N");

        // "" and null both name the space's root.
        private static string Id(string id) => string.IsNullOrEmpty(id) ? null : id;

        private static bool FolderMissing(State s, Account account, string id) => id != null && !s.Folders.Any(f => f.Id == id && f.SpaceName == account.SpaceName);

        private static IEnumerable<T> Sort<T>(IEnumerable<T> items, Func<T, string> label, HttpRequest request)
        {
            return request.Query["direction"] == "desc" ? items.OrderByDescending(label, StringComparer.OrdinalIgnoreCase) : items.OrderBy(label, StringComparer.OrdinalIgnoreCase);
        }

        private static IResult Error(int status, int errorCode, string message) => Results.Json(new { errorCode, message }, statusCode: status);

        private static object FolderJson(Folder folder) => new { folderId = folder.Id, label = folder.Label };

        // The cover is the album's first file, reached with the caller's own session.
        private static object AlbumJson(Album album, State s, HttpRequest request)
        {
            var first = s.Files.FirstOrDefault(f => f.AlbumId == album.Id);
            var cover = first == null ? null : new { medium = $"{request.Scheme}://{request.Host}/api/v1/files/{first.Id}?sessionid={request.Headers["sessionid"]}" };
            return new { albumid = album.Id, label = album.Label, publicationDate = album.Created, covers = cover };
        }

        private static object FileJson(StoredFile file, Store store) => new { fileId = file.Id, fileName = file.Name, size = store.FileSize(file.Id), checksum = file.Checksum };
    }

    public class RegisterRequest
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public bool Newsletter { get; set; }
        public string Language { get; set; }
    }

    public class LoginRequest
    {
        public string Email { get; set; }
        public string Password { get; set; }
    }

    public class NameRequest
    {
        public string Name { get; set; }
        public string ParentId { get; set; }
        public string FolderId { get; set; }
    }
}
