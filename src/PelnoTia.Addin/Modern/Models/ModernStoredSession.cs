/*
 * The stored form of a sign-in session: the tokens, both expiry numbers and the user's email as a
 * top-level field, under the same JSON keys as the sign-in response.
 */
using System.Text.Json.Serialization;

namespace PelnoTia.Addin.Modern.Models
{
    public class ModernStoredSession
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; }

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonPropertyName("expires_at")]
        public long ExpiresAt { get; set; }

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonPropertyName("user_email")]
        public string UserEmail { get; set; }
    }
}
