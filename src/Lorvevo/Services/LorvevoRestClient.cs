using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Lorvevo.Models;
using Lorvevo.Models.Auth;
using Lorvevo.Models.Rest;

namespace Lorvevo.Services
{
    /// <summary>
    /// Client of the Lorvevo web service (JSON over HTTP under GetBaseURL("api")). The service address comes from
    /// Utils.GetServerUrl; the session id that Login stores in the settings goes with every call. No call throws:
    /// a failure comes back as a result with the HTTP status (0 when the service was not reached).
    /// </summary>
    public class LorvevoRestClient
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(100);

        private readonly SettingsService _settings;
        // File transfers may take long; the other calls are cut after CallTimeout.
        private readonly HttpClient _httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public LorvevoRestClient(SettingsService settings)
        {
            _settings = settings;
        }

        /// <summary>Base address of a part of the service: "private" (web gallery), "account" (account site), "api".</summary>
        public string GetBaseURL(string kind) => Utils.GetServerUrl(_settings) + kind + "/";

        /// <summary>Logs in; on success stores session_id, user_email and space_name and Result is true (401 on bad credentials). reserved: not used by this service (callers pass null).</summary>
        public Task<ResponseResultGeneric<bool>> Login(string username, string password, string reserved, CancellationToken ct)
        {
            return Send(HttpMethod.Post, "v1/sessions", new { email = username, password }, ct, async (content, token) =>
            {
                var login = await content.ReadFromJsonAsync<LoginResponse>(JsonOptions, token);
                _settings.Set("session_id", login.SessionId);
                _settings.Set("user_email", username);
                _settings.Set("space_name", login.SpaceName);
                return true;
            });
        }

        /// <summary>Creates an account (201 with its space name and web address; ErrorCode 81 when the e-mail is taken). language: en, es, fr, de or it.</summary>
        public Task<ResponseResultGeneric<RegisterResponse>> RegisterUser(string email, string password, bool subscribeNewsletter, string language, CancellationToken ct)
        {
            return Send<RegisterResponse>(HttpMethod.Post, "v1/users", new { email, password, newsletter = subscribeNewsletter, language }, ct);
        }

        /// <summary>Name and avatar of the logged-in user.</summary>
        public Task<ResponseResultGeneric<UserInfo>> GetUserInfo(CancellationToken ct) => Send<UserInfo>(HttpMethod.Get, "v1/me", null, ct);

        /// <summary>Plan of the logged-in user (DiskSpace in MB).</summary>
        public Task<ResponseResultGeneric<SubscriptionResponse>> GetSubscription(CancellationToken ct) => Send<SubscriptionResponse>(HttpMethod.Get, "v1/subscription", null, ct);

        /// <summary>Bytes stored in the user's space.</summary>
        public Task<ResponseResultGeneric<StorageResponse>> GetStorage(CancellationToken ct) => Send<StorageResponse>(HttpMethod.Get, "v1/storage", null, ct);

        /// <summary>Sub-folders of a folder ("" or null = the space's root).</summary>
        public Task<ResponseResultGeneric<FoldersResponse>> GetFolders(string parentFolderId, FoldersSorting sorting, SortDirection direction, CancellationToken ct)
        {
            return Send<FoldersResponse>(HttpMethod.Get, $"v1/folders?parentId={Uri.EscapeDataString(parentFolderId ?? "")}&sort={Lower(sorting)}&direction={Lower(direction)}", null, ct);
        }

        /// <summary>Albums of a folder ("" = root), at most limit of them (-1 = all). reserved: not used by this service (callers pass null).</summary>
        public Task<ResponseResultGeneric<AlbumsResponse>> GetLastAlbums(int limit, string folderId, string reserved, FoldersSorting sorting, SortDirection direction, CancellationToken ct)
        {
            return Send<AlbumsResponse>(HttpMethod.Get, $"v1/albums?folderId={Uri.EscapeDataString(folderId ?? "")}&limit={limit}&sort={Lower(sorting)}&direction={Lower(direction)}", null, ct);
        }

        /// <summary>Creates an album in a folder (null = root); 201 with the album.</summary>
        public Task<ResponseResultGeneric<AlbumDetail>> CreateAlbum(string name, string parentFolderId, CancellationToken ct)
        {
            return Send<AlbumDetail>(HttpMethod.Post, "v1/albums", new { name, folderId = parentFolderId }, ct);
        }

        /// <summary>Creates a folder in a folder (null = root); 201 with the folder.</summary>
        public Task<ResponseResultGeneric<FolderDetail>> CreateFolder(string name, string parentFolderId, CancellationToken ct)
        {
            return Send<FolderDetail>(HttpMethod.Post, "v1/folders", new { name, parentId = parentFolderId }, ct);
        }

        /// <summary>Text of a version file the service publishes (e.g. "AppVersion.xml"), for Utils.ProcessVersionXml.</summary>
        public Task<ResponseResultGeneric<string>> GetLatestVersionXml(CancellationToken ct, string fileName)
        {
            return Send(HttpMethod.Get, Utils.GetServerUrl(_settings) + "downloads/" + Uri.EscapeDataString(fileName), null, ct, (content, token) => content.ReadAsStringAsync(token));
        }

        /// <summary>Files stored in an album (404 when the album does not exist).</summary>
        public Task<ResponseResultGeneric<FilesResponse>> GetAlbumFiles(string albumId, CancellationToken ct)
        {
            return Send<FilesResponse>(HttpMethod.Get, $"v1/albums/{Uri.EscapeDataString(albumId)}/files", null, ct);
        }

        /// <summary>Uploads a local file into an album with its md5 checksum (201 with the stored file; 400 when the checksum does not match); progress goes from 0 to 1.</summary>
        public async Task<ResponseResultGeneric<FileDetail>> UploadFile(string albumId, string localPath, string checksum, IProgress<double> progress, CancellationToken ct)
        {
            try
            {
                using (var file = File.OpenRead(localPath))
                {
                    var path = $"v1/albums/{Uri.EscapeDataString(albumId)}/files?name={Uri.EscapeDataString(Path.GetFileName(localPath))}&checksum={checksum}";
                    return await Send(HttpMethod.Post, path, new ProgressContent(file, progress), ct, (content, token) => content.ReadFromJsonAsync<FileDetail>(JsonOptions, token), false);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new ResponseResultGeneric<FileDetail> { ErrorMessage = ex.Message };
            }
        }

        /// <summary>Downloads a stored file to a local path (the file appears only once complete); progress goes from 0 to 1.</summary>
        public Task<ResponseResultGeneric<bool>> DownloadFile(string fileId, string localPath, IProgress<double> progress, CancellationToken ct)
        {
            return Send(HttpMethod.Get, $"v1/files/{Uri.EscapeDataString(fileId)}", null, ct, async (content, token) =>
            {
                var partPath = localPath + ".part";
                using (var source = await content.ReadAsStreamAsync(token))
                using (var target = File.Create(partPath))
                {
                    await CopyWithProgress(source, target, content.Headers.ContentLength ?? -1, progress, token);
                }
                File.Move(partPath, localPath, true);
                return true;
            }, false);
        }

        private static string Lower(Enum value) => value.ToString().ToLowerInvariant();

        private Task<ResponseResultGeneric<T>> Send<T>(HttpMethod method, string path, object body, CancellationToken ct)
        {
            return Send(method, path, body, ct, (content, token) => content.ReadFromJsonAsync<T>(JsonOptions, token));
        }

        // path is relative to the API base unless absolute; body is sent as JSON unless it is HttpContent.
        private async Task<ResponseResultGeneric<T>> Send<T>(HttpMethod method, string path, object body, CancellationToken ct, Func<HttpContent, CancellationToken, Task<T>> readResult, bool timed = true)
        {
            var result = new ResponseResultGeneric<T>();
            try
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                using (var request = new HttpRequestMessage(method, new Uri(new Uri(GetBaseURL("api")), path)))
                {
                    if (timed)
                    {
                        timeout.CancelAfter(CallTimeout);
                    }
                    request.Headers.TryAddWithoutValidation("sessionid", _settings.Get<string>("session_id") ?? "");
                    request.Content = body == null ? null : body as HttpContent ?? JsonContent.Create(body, options: JsonOptions);
                    using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                    {
                        result.StatusCode = response.StatusCode;
                        if (response.IsSuccessStatusCode)
                        {
                            result.Result = await readResult(response.Content, timeout.Token);
                        }
                        else if (response.Content.Headers.ContentType?.MediaType == "application/json")
                        {
                            var error = await response.Content.ReadFromJsonAsync<ServiceError>(JsonOptions, timeout.Token);
                            result.ErrorCode = error.ErrorCode;
                            result.ErrorMessage = error.Message;
                            result.ShowToUser = error.ErrorCode != 0;
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is JsonException || ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is UriFormatException)
            {
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        private static async Task CopyWithProgress(Stream source, Stream target, long length, IProgress<double> progress, CancellationToken ct)
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                if (length > 0)
                {
                    progress?.Report((double)done / length);
                }
            }
            progress?.Report(1);
        }

        private class ServiceError
        {
            public int ErrorCode { get; set; }

            public string Message { get; set; }
        }

        // Request body streamed from a file, reporting how much of it was sent.
        private class ProgressContent : HttpContent
        {
            private readonly Stream _source;
            private readonly IProgress<double> _progress;

            public ProgressContent(Stream source, IProgress<double> progress)
            {
                _source = source;
                _progress = progress;
            }

            protected override Task SerializeToStreamAsync(Stream stream, TransportContext context) => SerializeToStreamAsync(stream, context, CancellationToken.None);

            protected override Task SerializeToStreamAsync(Stream stream, TransportContext context, CancellationToken ct) => CopyWithProgress(_source, stream, _source.Length, _progress, ct);

            protected override bool TryComputeLength(out long length)
            {
                length = _source.Length;
                return true;
            }
        }
    }
}
