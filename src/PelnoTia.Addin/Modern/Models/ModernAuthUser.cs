/*
 * Holds the id and email read from the nested user object of a sign-in response.
 */
using System.Text.Json.Serialization;

namespace PelnoTia.Addin.Modern.Models
{
    public class ModernAuthUser
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("email")]
        public string Email { get; set; }
    }
}
