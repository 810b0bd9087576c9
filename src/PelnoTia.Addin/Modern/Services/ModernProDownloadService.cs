/*
 * Downloads library files through a Supabase backend. An edge-function POST trades a file id and
 * bearer token for a signed URL, and the file behind that URL is then streamed into a fixed folder
 * under local application data. Paid and free downloads follow the same path and differ only in
 * which function is called. LastFreeQuotaLabel is shared state that the quota RPC and every
 * signed-URL response carrying quota data rewrite. Bytes go to a ".download" sibling first and are
 * moved over the final path only once the stream ends.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using PelnoTia.Addin.Modern.Models;
using PelnoTia.Addin.Modern.Localization;

namespace PelnoTia.Addin.Modern.Services {
    public class ModernProDownloadService {
        private const string FunctionName = "revitblocks-pro-generate-download";
        private const string FreeFunctionName = "revitblocks-modern-free-generate-download";
        public const string FreeDailyLimitReachedCode = "FREE_DAILY_LIMIT_REACHED";
        private const string FreeQuotaRpcName = "get_my_revitblocks_free_download_quota";
        /// <summary>
        /// Property names come from the JsonPropertyName attributes, and case-insensitive matching
        /// also accepts keys that differ only in letter case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// The checks run before any network call. A blank token raises UnauthorizedAccessException
        /// rather than a plain Exception, so callers can tell session expiry apart from other
        /// failures. The output path is built after the URL is known so the URL can serve as a last
        /// source for the file extension.
        /// </summary>
        public async Task<ModernDownloadResult> DownloadAsync(
            ModernProFileItem file,
            string accessToken,
            Action<int> progressChanged = null,
            CancellationToken cancellationToken = default) {
            if(file == null) throw new Exception(ModernLocalization.LibraryFileMissingDownloadId);
            if(string.IsNullOrWhiteSpace(file.Id)) throw new Exception(ModernLocalization.LibraryFileMissingDownloadId);
            if(string.IsNullOrWhiteSpace(accessToken)) throw new UnauthorizedAccessException(ModernLocalization.LibrarySessionExpired);

            var signedUrl = await RequestSignedUrlAsync(file, accessToken, FunctionName, cancellationToken);
            if(string.IsNullOrWhiteSpace(signedUrl)) throw new Exception(ModernLocalization.LibraryDownloadFailed);

            var outputPath = BuildTempOutputPath(file, signedUrl);
            var bytesWritten = await DownloadBinaryAsync(signedUrl, outputPath, progressChanged, cancellationToken);

            return new ModernDownloadResult {
                FilePath = outputPath,
                BytesWritten = bytesWritten
            };
        }

        /// <summary>
        /// This matches DownloadAsync except for the function called. A 403 carrying the
        /// daily-limit code surfaces here as ModernDownloadQuotaException, with LastFreeQuotaLabel
        /// already switched to the limit-reached text.
        /// </summary>
        public async Task<ModernDownloadResult> FreeDownloadAsync(
            ModernProFileItem file,
            string accessToken,
            Action<int> progressChanged = null,
            CancellationToken cancellationToken = default) {
            if(file == null) throw new Exception(ModernLocalization.LibraryFileMissingDownloadId);
            if(string.IsNullOrWhiteSpace(file.Id)) throw new Exception(ModernLocalization.LibraryFileMissingDownloadId);
            if(string.IsNullOrWhiteSpace(accessToken)) throw new UnauthorizedAccessException(ModernLocalization.LibrarySessionExpired);

            var signedUrl = await RequestSignedUrlAsync(file, accessToken, FreeFunctionName, cancellationToken);
            if(string.IsNullOrWhiteSpace(signedUrl)) throw new Exception(ModernLocalization.LibraryDownloadFailed);

            var outputPath = BuildTempOutputPath(file, signedUrl);
            var bytesWritten = await DownloadBinaryAsync(signedUrl, outputPath, progressChanged, cancellationToken);

            return new ModernDownloadResult {
                FilePath = outputPath,
                BytesWritten = bytesWritten
            };
        }

        /// <summary>
        /// This is null until GetFreeQuotaLabelAsync runs or a signed-URL request returns quota
        /// data or a daily-limit rejection.
        /// </summary>
        public string LastFreeQuotaLabel { get; private set; }

        /// <summary>
        /// The RPC takes no arguments, so an empty JSON object is posted. A 401 is checked before
        /// other failures. A body that does not parse still yields a label, the "--/5" placeholder,
        /// instead of an error.
        /// </summary>
        public async Task<string> GetFreeQuotaLabelAsync(string accessToken, CancellationToken cancellationToken = default) {
            if(string.IsNullOrWhiteSpace(accessToken)) throw new UnauthorizedAccessException(ModernLocalization.LibrarySessionExpired);

            var endpoint = ModernProLibraryService.SupabaseUrl.TrimEnd('/') + "/rest/v1/rpc/" + FreeQuotaRpcName;
            using(var client = CreateClient(accessToken))
            using(var content = new StringContent("{}", Encoding.UTF8, "application/json"))
            using(var response = await client.PostAsync(endpoint, content, cancellationToken)) {
                var raw = await response.Content.ReadAsStringAsync(cancellationToken);
                if(response.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException(ModernLocalization.LibrarySessionExpired);
                if(!response.IsSuccessStatusCode) throw new Exception(ModernLocalization.LibraryDownloadFailed);

                var quota = TryDeserialize<FreeQuotaResponse>(raw);
                LastFreeQuotaLabel = FormatFreeQuotaLabel(quota);
                return LastFreeQuotaLabel;
            }
        }

        /// <summary>
        /// No URL is passed, so the extension comes only from Title or S3Key and otherwise defaults
        /// to ".zip". When a real download took its extension from the signed URL, the two paths
        /// can differ. For example, Title "Door" with an extension-less S3Key and a URL ending in
        /// ".rfa" is saved as Door.rfa, while this returns Door.zip.
        /// </summary>
        public string GetExpectedLocalFilePath(ModernProFileItem file) {
            if(file == null) return null;
            return BuildTempOutputPath(file, null);
        }

        public bool LocalFileExists(ModernProFileItem file) {
            var path = GetExpectedLocalFilePath(file);
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        }

        /// <summary>
        /// The request body is {"file_id": id, "action": "download"}. The response body is read and
        /// parsed before the status is examined so that error responses can supply their own code
        /// and message.
        /// </summary>
        private async Task<string> RequestSignedUrlAsync(ModernProFileItem file, string accessToken, string functionName, CancellationToken cancellationToken) {
            var endpoint = ModernProLibraryService.SupabaseUrl.TrimEnd('/') + "/functions/v1/" + functionName;
            var requestJson = JsonSerializer.Serialize(new DownloadRequest {
                FileId = file.Id,
                Action = "download"
            });

            using(var client = CreateClient(accessToken))
            using(var content = new StringContent(requestJson, Encoding.UTF8, "application/json"))
            using(var response = await client.PostAsync(endpoint, content, cancellationToken)) {
                var raw = await response.Content.ReadAsStringAsync(cancellationToken);
                var payload = TryDeserialize<DownloadResponse>(raw);

                // On 403 the code is taken from "code", else "reason". The message is taken from
                // "message", else "error", else a fixed Portuguese text.
                if(response.StatusCode == System.Net.HttpStatusCode.Forbidden) {
                    var code = payload != null && !string.IsNullOrWhiteSpace(payload.Code)
                        ? payload.Code
                        : (payload != null && !string.IsNullOrWhiteSpace(payload.Reason) ? payload.Reason : null);
                    var message = payload != null && !string.IsNullOrWhiteSpace(payload.Message)
                        ? payload.Message
                        : (payload != null && !string.IsNullOrWhiteSpace(payload.Error) ? payload.Error : "Acesso negado para este download.");

                    // Reaching this line means payload is non-null, since code could only come
                    // from it. When payload.Quota is null, FormatFreeQuotaLabel returns the "--/5"
                    // placeholder, and forceLimitReached has no effect.
                    if(string.Equals(code, FreeDailyLimitReachedCode, StringComparison.OrdinalIgnoreCase)) {
                        LastFreeQuotaLabel = FormatFreeQuotaLabel(payload.Quota, forceLimitReached: true);
                        throw new ModernDownloadQuotaException(code, message);
                    }

                    throw new Exception(message);
                }

                if(response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException(ModernLocalization.LibrarySessionExpired);

                // Here "error" is preferred over "message", the reverse of the 403 branch.
                if(!response.IsSuccessStatusCode) {
                    if(payload != null && !string.IsNullOrWhiteSpace(payload.Error)) throw new Exception(payload.Error);
                    if(payload != null && !string.IsNullOrWhiteSpace(payload.Message)) throw new Exception(payload.Message);
                    throw new Exception("Falha ao solicitar download PRO Modern.");
                }

                if(payload == null)
                    throw new Exception(ModernLocalization.LibraryDownloadFailed);

                // The label changes only when quota data is present, so a response without it
                // keeps the previous label.
                if(payload.Quota != null) LastFreeQuotaLabel = FormatFreeQuotaLabel(payload.Quota);

                // Three field names are accepted for the URL, tried in this order. A success
                // response with none of them still fails.
                if(!string.IsNullOrWhiteSpace(payload.SignedUrl)) return payload.SignedUrl;
                if(!string.IsNullOrWhiteSpace(payload.DownloadUrl)) return payload.DownloadUrl;
                if(!string.IsNullOrWhiteSpace(payload.Url)) return payload.Url;

                throw new Exception(ModernLocalization.LibraryDownloadFailed);
            }
        }

        /// <summary>
        /// The signed URL is fetched by a plain client with no apikey or bearer header and no
        /// 30-second timeout. ResponseHeadersRead lets the body stream in chunks instead of being
        /// buffered whole.
        /// </summary>
        private async Task<long> DownloadBinaryAsync(
            string url,
            string outputPath,
            Action<int> progressChanged,
            CancellationToken cancellationToken) {
            var tempPath = outputPath + ".download";
            var backupPath = outputPath + ".bak";
            // This is captured before anything is written, so the catch block knows whether a file
            // at outputPath predates this download.
            var finalExistedBefore = File.Exists(outputPath);
            var finalCompleted = false;

            try {
                using(var client = new HttpClient())
                using(var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)) {
                    response.EnsureSuccessStatusCode();

                    // The folder is created only after the server has answered with a success
                    // status.
                    var directory = Path.GetDirectoryName(outputPath);
                    if(!Directory.Exists(directory)) Directory.CreateDirectory(directory);

                    // Leftover temp or backup files from an interrupted earlier run are cleared so
                    // they cannot collide with this one.
                    DeleteIfExists(tempPath);
                    DeleteIfExists(backupPath);

                    var totalBytes = response.Content.Headers.ContentLength;
                    var totalRead = 0L;

                    using(var input = await response.Content.ReadAsStreamAsync(cancellationToken))
                    using(var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        var buffer = new byte[81920];
                        int read;
                        while((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0) {
                            await output.WriteAsync(buffer, 0, read, cancellationToken);
                            totalRead += read;
                            // Without a positive Content-Length, no intermediate progress is
                            // reported, only the final 100. For example, 40960 bytes read of
                            // 163840 gives (40960*100)/163840 = 25.
                            if(totalBytes.HasValue && totalBytes.Value > 0) {
                                var percent = (int)((totalRead * 100L) / totalBytes.Value);
                                progressChanged?.Invoke(percent);
                            }
                        }
                    }

                    // The final file is touched only after the temp file has been fully written
                    // and closed.
                    if(!File.Exists(tempPath))
                        throw new Exception("Falha ao salvar o arquivo baixado.");

                    MoveCompletedDownload(tempPath, outputPath, backupPath);
                    finalCompleted = true;
                    progressChanged?.Invoke(100);
                    return totalRead;
                }
            } catch {
                DeleteIfExists(tempPath);
                if(!finalExistedBefore && !finalCompleted) DeleteIfExists(outputPath);
                throw;
            } finally {
                DeleteIfExists(backupPath);
            }
        }

        /// <summary>
        /// The path depends only on the resolved file name, so downloading the same item again
        /// targets the same file and replaces it.
        /// </summary>
        private static string BuildTempOutputPath(ModernProFileItem file, string signedUrl) {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var root = Path.Combine(localAppData, "RevitBlocksPro", "ModernTemp", "Downloads");
            var fileName = ResolveFileName(file, signedUrl);
            return Path.Combine(root, fileName);
        }

        /// <summary>
        /// The base name is the trimmed Title, else the file-name part of S3Key, else
        /// "arquivo-pro-modern". The extension is taken from the base name, then S3Key, then the
        /// URL path, then ".zip". For example, Title "Porta 90" with S3Key "lib/p90.rfa" gives
        /// "Porta 90.rfa".
        /// </summary>
        private static string ResolveFileName(ModernProFileItem file, string signedUrl) {
            var baseName = !string.IsNullOrWhiteSpace(file.Title)
                ? file.Title.Trim()
                : Path.GetFileName(file.S3Key);

            if(string.IsNullOrWhiteSpace(baseName)) baseName = "arquivo-pro-modern";

            var ext = Path.GetExtension(baseName);
            if(string.IsNullOrWhiteSpace(ext) && !string.IsNullOrWhiteSpace(file.S3Key))
                ext = Path.GetExtension(file.S3Key);

            if(string.IsNullOrWhiteSpace(ext)) {
                // A URL that Uri cannot parse is ignored by the empty catch, so resolution falls
                // through to ".zip".
                try {
                    if(!string.IsNullOrWhiteSpace(signedUrl)) {
                        var uri = new Uri(signedUrl);
                        ext = Path.GetExtension(Path.GetFileName(uri.AbsolutePath));
                    }
                } catch {
                }
            }

            if(string.IsNullOrWhiteSpace(ext)) ext = ".zip";

            // Only the base name is sanitized. The extension is appended as found.
            return SanitizeFileName(Path.GetFileNameWithoutExtension(baseName)) + ext;
        }

        /// <summary>
        /// Each character that is invalid in a file name becomes an underscore, so "A/B:C" becomes
        /// "A_B_C". Blank input gets the default name.
        /// </summary>
        private static string SanitizeFileName(string value) {
            if(string.IsNullOrWhiteSpace(value)) return "arquivo-pro-modern";
            foreach(var invalid in Path.GetInvalidFileNameChars())
                value = value.Replace(invalid.ToString(), "_");
            return value;
        }

        /// <summary>
        /// File.Replace swaps in the new content and keeps the old file at backupPath, which is
        /// deleted straight away. File.Move covers the case where no file exists yet.
        /// </summary>
        private static void MoveCompletedDownload(string tempPath, string outputPath, string backupPath) {
            if(File.Exists(outputPath)) {
                File.Replace(tempPath, outputPath, backupPath, true);
                DeleteIfExists(backupPath);
                return;
            }

            File.Move(tempPath, outputPath);
        }

        private static void DeleteIfExists(string path) {
            if(!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                File.Delete(path);
        }

        /// <summary>
        /// Each call builds and disposes its own client. The anon key goes in the apikey header and
        /// the user's token as Bearer, which the Supabase REST and function endpoints expect.
        /// </summary>
        private static HttpClient CreateClient(string accessToken) {
            var client = new HttpClient {
                Timeout = TimeSpan.FromSeconds(30)
            };

            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Add("apikey", ModernProLibraryService.SupabaseAnonKey);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        /// <summary>
        /// Any exception, including one from an empty or non-JSON body, becomes null, and callers
        /// treat null as a missing payload.
        /// </summary>
        private static T TryDeserialize<T>(string json) where T : class {
            try {
                return JsonSerializer.Deserialize<T>(json, JsonOptions);
            } catch {
                return null;
            }
        }


        /// <summary>
        /// Used is clamped to at least 0 and limit to at least 1. With used 5 and limit 5, the
        /// limit-reached format gets "5/5". With used 2 and limit 5, the free-downloads format gets
        /// "2/5". Remaining is never read.
        /// </summary>
        private static string FormatFreeQuotaLabel(FreeQuotaResponse quota, bool forceLimitReached = false) {
            if(quota == null || !quota.Limit.HasValue || !quota.Used.HasValue)
                return ModernLocalization.FormatText(ModernLocalization.LibraryFreeDownloadsFormat, "--/5");

            var used = Math.Max(0, quota.Used.Value);
            var limit = Math.Max(1, quota.Limit.Value);
            if(forceLimitReached || used >= limit)
                return ModernLocalization.FormatText(ModernLocalization.LibraryDailyLimitReachedFormat, used + "/" + limit);

            return ModernLocalization.FormatText(ModernLocalization.LibraryFreeDownloadsFormat, used + "/" + limit);
        }

        /// <summary>
        /// This serializes to the snake_case body the download function receives.
        /// </summary>
        private class DownloadRequest {
            [JsonPropertyName("file_id")]
            public string FileId { get; set; }

            [JsonPropertyName("action")]
            public string Action { get; set; }
        }

        /// <summary>
        /// Alternate field names for both the URL and the error text let RequestSignedUrlAsync
        /// accept differing response shapes.
        /// </summary>
        private class DownloadResponse {
            [JsonPropertyName("signed_url")]
            public string SignedUrl { get; set; }

            [JsonPropertyName("download_url")]
            public string DownloadUrl { get; set; }

            [JsonPropertyName("url")]
            public string Url { get; set; }

            [JsonPropertyName("error")]
            public string Error { get; set; }

            [JsonPropertyName("message")]
            public string Message { get; set; }

            [JsonPropertyName("code")]
            public string Code { get; set; }

            [JsonPropertyName("reason")]
            public string Reason { get; set; }

            [JsonPropertyName("quota")]
            public FreeQuotaResponse Quota { get; set; }
        }

        /// <summary>
        /// The values are nullable so that absent fields can be told apart from zero, and absence
        /// produces the placeholder label.
        /// </summary>
        private class FreeQuotaResponse {
            [JsonPropertyName("limit")]
            public int? Limit { get; set; }

            [JsonPropertyName("used")]
            public int? Used { get; set; }

            [JsonPropertyName("remaining")]
            public int? Remaining { get; set; }
        }
    }

    /// <summary>
    /// The exception carries the server's code so callers can compare it with
    /// FreeDailyLimitReachedCode and handle it apart from other download failures.
    /// </summary>
    public class ModernDownloadQuotaException : Exception {
        public ModernDownloadQuotaException(string code, string message) : base(message) {
            Code = code;
        }

        public string Code { get; }
    }
}
