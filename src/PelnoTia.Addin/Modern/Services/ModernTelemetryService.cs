/*
 * Sends anonymous usage events as JSON POSTs to a server function and records the outcome of each
 * attempt in a small local log file. Callers choose fire-and-forget TrackAsync or TrackBlocking,
 * which waits and reports success. Both paths go through SendWithResultAsync, which builds the
 * payload, attaches the optional fields that have values, and turns failures into log lines. Each
 * payload carries a per-process session id and an installation id kept on disk across runs.
 * Failures in sending or logging are swallowed and never reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelnoTia.Addin.Modern.Services
{
    internal static class ModernTelemetryService
    {
        private static string Endpoint => ModernProLibraryService.SupabaseUrl + "/functions/v1/addin-telemetry";
        private static string SupabaseAnonKey => ModernProLibraryService.SupabaseAnonKey;
        /// <summary>
        /// One shared client serves every event; the 3-second timeout bounds how long a send, and
        /// so TrackBlocking, can wait.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        private static readonly object DiagnosticLogLock = new object();
        /// <summary>
        /// SessionId changes with every process; InstallationId is read or created once, when the
        /// class is first used.
        /// </summary>
        private static readonly Guid SessionId = Guid.NewGuid();
        private static readonly Guid InstallationId = LoadOrCreateInstallationId();

        /// <summary>
        /// Returns a task that does not fault: exceptions are caught and logged inside
        /// SendSafelyAsync, and the "sent" line is not written.
        /// </summary>
        public static Task TrackAsync(
            string eventName,
            string accessToken = null,
            string contentId = null,
            string contentKind = null,
            string resultCountBucket = null,
            string operation = null,
            string errorCode = null)
        {
            return SendSafelyAsync(
                eventName,
                accessToken,
                contentId,
                contentKind,
                resultCountBucket,
                operation,
                errorCode);
        }

        /// <summary>
        /// Blocks the calling thread until the send finishes. This works because the awaits inside
        /// use ConfigureAwait(false) and do not need the caller's context. It writes an "attempt"
        /// line first and a "sent" line on success. It returns false on a non-success status or any
        /// exception, including a timeout.
        /// </summary>
        public static bool TrackBlocking(
            string eventName,
            string accessToken = null,
            string contentId = null,
            string contentKind = null,
            string resultCountBucket = null,
            string operation = null,
            string errorCode = null)
        {
            try
            {
                WriteDiagnostic(eventName, "attempt");
                return SendWithResultAsync(
                    eventName,
                    accessToken,
                    contentId,
                    contentKind,
                    resultCountBucket,
                    operation,
                    errorCode,
                    true).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                WriteDiagnostic(eventName, "exception:" + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Reduces an exact count to a coarse range: -3 and 0 give "0", 7 gives "1-10", 50 gives
        /// "11-50", 51 gives "51-200", and 201 gives "200+".
        /// </summary>
        public static string CountBucket(int count)
        {
            if (count <= 0) return "0";
            if (count <= 10) return "1-10";
            if (count <= 50) return "11-50";
            if (count <= 200) return "51-200";
            return "200+";
        }

        /// <summary>
        /// Exists so that TrackAsync never surfaces an exception; the boolean result is discarded.
        /// </summary>
        private static async Task SendSafelyAsync(
            string eventName,
            string accessToken,
            string contentId,
            string contentKind,
            string resultCountBucket,
            string operation,
            string errorCode)
        {
            try
            {
                await SendWithResultAsync(
                        eventName,
                        accessToken,
                        contentId,
                        contentKind,
                        resultCountBucket,
                        operation,
                        errorCode,
                        false)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                WriteDiagnostic(eventName, "exception:" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Returns false after logging the status code and a cleaned server error code when the
        /// response is not a success. Exceptions from the send propagate to the caller.
        /// </summary>
        private static async Task<bool> SendWithResultAsync(
            string eventName,
            string accessToken,
            string contentId,
            string contentKind,
            string resultCountBucket,
            string operation,
            string errorCode,
            bool logSuccess)
        {
            var payload = new Dictionary<string, object>
            {
                ["occurred_at"] = DateTime.UtcNow.ToString("O"),
                ["installation_id"] = InstallationId.ToString(),
                ["session_id"] = SessionId.ToString(),
                ["addin_key"] = "brisato",
                ["event_name"] = eventName,
                ["addin_version"] = ModernAppInfo.InstalledModernVersion,
                ["revit_version"] = RevitVersion
            };

            // Blank optional values are left out, so the JSON has no key for them rather than a
            // null or empty string.
            Add(payload, "content_id", contentId);
            Add(payload, "content_kind", contentKind);
            Add(payload, "result_count_bucket", resultCountBucket);
            Add(payload, "operation", operation);
            Add(payload, "error_code", errorCode);

            using (var request = new HttpRequestMessage(HttpMethod.Post, Endpoint))
            {
                request.Headers.TryAddWithoutValidation("apikey", SupabaseAnonKey);
                // Uses the user's access token as the bearer when one is given; otherwise it falls
                // back to the anonymous key.
                request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {(string.IsNullOrWhiteSpace(accessToken) ? SupabaseAnonKey : accessToken)}");
                request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

                using (var response = await Client.SendAsync(request).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // The body is read only on failure, to pull out an error code for the
                        // diagnostic line.
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        WriteDiagnostic(
                            eventName,
                            "http:" + ((int)response.StatusCode).ToString() + ":" + ExtractErrorCode(body));
                        return false;
                    }
                }
            }

            if (logSuccess)
            {
                WriteDiagnostic(eventName, "sent");
            }

            return true;
        }

        /// <summary>
        /// Reduces the "error" string of a JSON body to at most 80 letters, digits, underscores,
        /// hyphens and dots. For example, {"error":"Invalid token!"} gives "Invalidtoken". Empty
        /// bodies, non-JSON text, a non-object root, a missing or non-string error, and a result
        /// with nothing left all give "unknown".
        /// </summary>
        private static string ExtractErrorCode(string responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody)) return "unknown";
            try
            {
                using (var document = JsonDocument.Parse(responseBody))
                {
                    if (!document.RootElement.TryGetProperty("error", out var error)) return "unknown";
                    var raw = error.GetString();
                    if (string.IsNullOrWhiteSpace(raw)) return "unknown";
                    var builder = new StringBuilder(Math.Min(raw.Length, 80));
                    foreach (var ch in raw)
                    {
                        if (builder.Length >= 80) break;
                        if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '.') builder.Append(ch);
                    }
                    return builder.Length == 0 ? "unknown" : builder.ToString();
                }
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Appends one timestamped line to a log under the user's local application data folder.
        /// The lock serializes writes within this process only.
        /// </summary>
        private static void WriteDiagnostic(string eventName, string result)
        {
            try
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrisaToPro",
                    "Telemetry");
                var file = Path.Combine(folder, "telemetry.log");
                Directory.CreateDirectory(folder);

                lock (DiagnosticLogLock)
                {
                    // A log larger than 256 KiB (262144 bytes) is deleted before the append, so
                    // the file starts over rather than growing without bound.
                    if (File.Exists(file) && new FileInfo(file).Length > 256 * 1024)
                    {
                        File.Delete(file);
                    }

                    File.AppendAllText(file, DateTime.UtcNow.ToString("O") + " | " + eventName + " | " + result + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                // If the main log cannot be written, a line naming the exception type goes to the
                // temp folder instead. A failure there is ignored, so logging never throws.
                try
                {
                    var fallbackFolder = Path.Combine(Path.GetTempPath(), "BrisaToPro", "Telemetry");
                    var fallbackFile = Path.Combine(fallbackFolder, "telemetry.log");
                    Directory.CreateDirectory(fallbackFolder);
                    lock (DiagnosticLogLock)
                    {
                        File.AppendAllText(
                            fallbackFile,
                            DateTime.UtcNow.ToString("O") + " | " + eventName + " | diagnostic_fallback:" + ex.GetType().Name + Environment.NewLine);
                    }
                }
                catch
                {
                }
            }
        }

        private static void Add(IDictionary<string, object> payload, string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                payload[key] = value;
            }
        }

        /// <summary>
        /// Reuses the GUID stored in the file when it parses. Otherwise it writes a new one. On any
        /// I/O error it returns a fresh GUID that is not saved, so that run reports a one-off
        /// installation id.
        /// </summary>
        private static Guid LoadOrCreateInstallationId()
        {
            try
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrisaToPro",
                    "Telemetry");
                var file = Path.Combine(folder, "installation.id");

                if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file).Trim(), out var existing))
                {
                    return existing;
                }

                Directory.CreateDirectory(folder);
                var created = Guid.NewGuid();
                File.WriteAllText(file, created.ToString());
                return created;
            }
            catch
            {
                return Guid.NewGuid();
            }
        }

        /// <summary>
        /// A fixed value is sent as the host version in every payload.
        /// </summary>
        private static string RevitVersion
        {
            get
            {
                return "2027";
            }
        }
    }
}
