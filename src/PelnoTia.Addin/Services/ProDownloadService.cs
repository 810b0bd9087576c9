/*
 * Downloads PRO library files in two steps: an edge function returns a signed link, and SaveAsync
 * streams that link into the library folder. The download and renew methods differ only in the
 * action they send, download or renew. RequestLinkAsync and SaveAsync are internal and are also
 * used by StoreDownloadsService with its own function and id field. The backend address and key
 * are read from ModernProLibraryService on every call.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using PelnoTia.Addin.Models;

namespace PelnoTia.Addin.Services
{
    public class ProDownloadService
    {
        private static string BaseUrl => PelnoTia.Addin.Modern.Services.ModernProLibraryService.SupabaseUrl;
        private static string AnonKey => PelnoTia.Addin.Modern.Services.ModernProLibraryService.SupabaseAnonKey;

        public async Task<string> DownloadFileAsync(ProFileItem file, string accessToken, Action<int> progress, CancellationToken cancellationToken = default)
        {
            // The link comes first; no local file is created until a link is returned.
            var link = await RequestLinkAsync("revitblocks-pro-generate-download", "file_id", file.id, "download", accessToken);
            return await SaveAsync(link, BuildLocalPath(file), progress, cancellationToken);
        }

        public Task<DownloadRequestResponse> RenewLinkAsync(ProFileItem file, string accessToken)
        {
            return RequestLinkAsync("revitblocks-pro-generate-download", "file_id", file.id, "renew", accessToken);
        }

        public async Task<string> RenewLinkAndDownloadFileAsync(ProFileItem file, string accessToken, Action<int> progress, CancellationToken cancellationToken = default)
        {
            var link = await RenewLinkAsync(file, accessToken);
            return await SaveAsync(link, BuildLocalPath(file), progress, cancellationToken);
        }

        /// <summary>
        /// Spots the quota error by a code inside the text, such as an exception message from
        /// RequestLinkAsync, which carries the raw error body. The match is a case-insensitive
        /// substring.
        /// </summary>
        public bool IsDownloadLimitExceeded(string message)
        {
            return !string.IsNullOrWhiteSpace(message) && message.IndexOf("LINK_LIMIT_REACHED", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // The path MainPanel.BuildExpectedLocalPath looks for: the title (else "arquivo") made file-name safe,
        // with its extension, else the s3_key's, else ".zip", in the library folder.
        private static string BuildLocalPath(ProFileItem file)
        {
            // Example: title "Sofa Chester" with s3_key "familias/sofa.rfa" gives "Sofa
            // Chester.rfa" in the library folder. With no s3_key it gives "Sofa Chester.zip".
            // Characters not allowed in file names become '_'.
            var title = !string.IsNullOrWhiteSpace(file.title) ? file.title.Trim() : "arquivo";
            var extension = Path.GetExtension(title);
            if (string.IsNullOrWhiteSpace(extension) && !string.IsNullOrWhiteSpace(file.s3_key))
                extension = Path.GetExtension(file.s3_key);
            if (string.IsNullOrWhiteSpace(extension))
                extension = ".zip";

            var fileName = Path.GetFileNameWithoutExtension(title);
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(invalidChar.ToString(), "_");

            return Path.Combine(PluginSettingsStore.GetLibraryPathOrDefault(), fileName + extension);
        }

        /// <summary>Asks an edge function for a signed link ({idName: id, action}); the error body is in the message.</summary>
        internal static async Task<DownloadRequestResponse> RequestLinkAsync(string function, string idName, string id, string action, string accessToken)
        {
            // Example body: {"file_id":"abc","action":"download"}.
            var json = "{\"" + idName + "\":\"" + id + "\",\"action\":\"" + action + "\"}";

            using (var client = new HttpClient())
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                // Every request carries the project anon key as apikey and the user's access token
                // as the bearer.
                client.DefaultRequestHeaders.Add("apikey", AnonKey);
                client.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                var response = await client.PostAsync(BaseUrl + "/functions/v1/" + function, content);
                var raw = await response.Content.ReadAsStringAsync();

                // The raw body goes into the message so that IsDownloadLimitExceeded can find
                // LINK_LIMIT_REACHED in it.
                if (!response.IsSuccessStatusCode)
                    throw new Exception("Erro ao gerar link de download.\n\n" + raw);

                var ser = new DataContractJsonSerializer(typeof(DownloadRequestResponse));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(raw)))
                {
                    return (DownloadRequestResponse)ser.ReadObject(ms);
                }
            }
        }

        /// <summary>Downloads a signed link to a file, reporting percent done.</summary>
        internal static async Task<string> SaveAsync(DownloadRequestResponse link, string localPath, Action<int> progress, CancellationToken cancellationToken)
        {
            // The first non-null of the three link fields is used. With none, it throws with the
            // server's message, or its error text if there is no message.
            var url = link.signed_url ?? link.download_url ?? link.url;
            if (string.IsNullOrWhiteSpace(url))
                throw new Exception("Link de download não retornado.\n\n" + (link.message ?? link.error));

            Directory.CreateDirectory(Path.GetDirectoryName(localPath));

            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // and progress can be reported while bytes come in.
            using (var client = new HttpClient())
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                if (!response.IsSuccessStatusCode)
                    throw new Exception("Falha ao baixar o arquivo.\n\n" + await response.Content.ReadAsStringAsync());

                // Without a Content-Length header, total is 0 and no progress is reported at all.
                var total = response.Content.Headers.ContentLength ?? 0;
                var buffer = new byte[81920];
                long done = 0;
                int read;

                try
                {
                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var target = File.Create(localPath))
                    {
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                        {
                            await target.WriteAsync(buffer, 0, read, cancellationToken);
                            done += read;
                            // Example: total 2,000,000 bytes and 500,000 done gives 25. The
                            // product is computed in long, so large files do not overflow.
                            if (total > 0)
                                progress?.Invoke((int)(done * 100 / total));
                        }
                    }
                }
                catch
                {
                    // File.Delete does nothing for a path that does not exist, so a failure before
                    // File.Create still reaches the rethrow.
                    File.Delete(localPath); // a cancelled or broken download must not pass for a local file
                    throw;
                }
            }

            return localPath;
        }
    }
}
