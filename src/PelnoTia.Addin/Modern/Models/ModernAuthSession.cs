/*
 * Maps the snake_case JSON keys of a sign-in response onto properties through JsonPropertyName,
 * with a nested user object; ExpiresIn and ExpiresAt keep the raw numbers the JSON holds.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelnoTia.Addin.Modern.Models
{
    public class ModernAuthSession
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; }

        [JsonPropertyName("token_type")]
        public string TokenType { get; set; }

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonPropertyName("expires_at")]
        public long ExpiresAt { get; set; }

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonPropertyName("user")]
        public ModernAuthUser User { get; set; }
    }
}
