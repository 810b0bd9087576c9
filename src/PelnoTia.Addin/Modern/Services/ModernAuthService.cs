using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using PelnoTia.Addin.Modern.Models;

namespace PelnoTia.Addin.Modern.Services
{
    /// <summary>Sign-in against the backend's auth endpoints; serves both panels (MainPanel and ModernMainPanel).</summary>
    public class ModernAuthService
    {
        /// <summary>
        /// One client is shared by every instance and every call.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        private readonly ModernSessionStore _sessionStore = new ModernSessionStore();

        /// <summary>
        /// Saves under the email the server returns, falling back to the typed one when the reply
        /// has no user. On a failed sign-in SendAsync throws first, so nothing is saved.
        /// </summary>
        public async Task<ModernAuthSession> SignInAsync(string email, string password)
        {
            var session = await SendAsync<ModernAuthSession>(HttpMethod.Post, "/auth/v1/token?grant_type=password", null, new { email, password });
            _sessionStore.Save(session, session.User?.Email ?? email);
            return session;
        }

        public async Task<ModernAuthSession> RefreshSessionAsync(string refreshToken)
        {
            var session = await SendAsync<ModernAuthSession>(HttpMethod.Post, "/auth/v1/token?grant_type=refresh_token", null, new { refresh_token = refreshToken });
            // Unlike sign-in there is no typed email to fall back on, so Save receives null when
            // the reply carries no user.
            _sessionStore.Save(session, session.User?.Email);
            return session;
        }

        public Task<ModernAuthUser> GetCurrentUserAsync(string accessToken)
        {
            return SendAsync<ModernAuthUser>(HttpMethod.Get, "/auth/v1/user", accessToken, null);
        }

        /// <summary>
        /// Null, or a stored entry with a blank access token, gives null. The token type is fixed
        /// to "bearer" and the user holds only the stored email.
        /// </summary>
        public ModernAuthSession FromStoredSession(ModernStoredSession stored)
        {
            if (stored == null || string.IsNullOrWhiteSpace(stored.AccessToken))
                return null;

            return new ModernAuthSession
            {
                AccessToken = stored.AccessToken,
                RefreshToken = stored.RefreshToken,
                ExpiresAt = stored.ExpiresAt,
                ExpiresIn = stored.ExpiresIn,
                TokenType = "bearer",
                User = new ModernAuthUser { Email = stored.UserEmail }
            };
        }

        public ModernAuthSession GetSavedSession()
        {
            return FromStoredSession(_sessionStore.Load());
        }

        /// <summary>
        /// ExpiresAt is Unix seconds; a session ending in this very second already counts as
        /// expired.
        /// </summary>
        public bool IsExpired(ModernAuthSession session)
        {
            return session.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public void Logout()
        {
            _sessionStore.Clear();
        }

        /// <summary>
        /// apikey goes on every call; Authorization only when a non-blank token is given, as the
        /// token endpoints are called without one.
        /// </summary>
        private static async Task<T> SendAsync<T>(HttpMethod method, string path, string accessToken, object body)
        {
            using (var request = new HttpRequestMessage(method, ModernProLibraryService.SupabaseUrl + path))
            {
                request.Headers.Add("apikey", ModernProLibraryService.SupabaseAnonKey);
                if (!string.IsNullOrWhiteSpace(accessToken))
                    request.Headers.Add("Authorization", "Bearer " + accessToken);
                if (body != null)
                    request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

                using (var response = await Client.SendAsync(request))
                {
                    var raw = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        AuthError error = null;
                        try { error = JsonSerializer.Deserialize<AuthError>(raw); } catch (JsonException) { }
                        // The code is the body's error_code, else "http_" plus the status, e.g. a
                        // 400 with a non-JSON body gives "http_400". The message is msg, then
                        // message, then the raw body.
                        throw new ModernAuthException(error?.ErrorCode ?? "http_" + (int)response.StatusCode, error?.Msg ?? error?.Message ?? raw);
                    }

                    // Default options match property names case-sensitively, so the models' names
                    // must match the JSON exactly.
                    return JsonSerializer.Deserialize<T>(raw);
                }
            }
        }

        private class AuthError
        {
            [JsonPropertyName("error_code")]
            public string ErrorCode { get; set; }

            [JsonPropertyName("msg")]
            public string Msg { get; set; }

            [JsonPropertyName("message")]
            public string Message { get; set; }
        }
    }

    /// <summary>
    /// ErrorCode holds the backend's error_code or a synthesized "http_&lt;status&gt;".
    /// </summary>
    public class ModernAuthException : Exception
    {
        public ModernAuthException(string errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; }
    }
}
