using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PelnoTia.Addin.Modern.Models;

namespace PelnoTia.Addin.Modern.Services
{
    /// <summary>Admin curation of revitblocks_pro_files (PATCH; the backend lets only admins write).</summary>
    public class ModernProAdminCurationService
    {
        /// <summary>
        /// Each field is trimmed, and blank becomes null, which is serialized as JSON null for that
        /// column. Returns the first updated row, or null when the reply is an empty array (no row
        /// matched).
        /// </summary>
        public async Task<ModernProAdminCurationResult> UpdateAsync(
            ModernProFileItem file,
            string accessToken,
            string title,
            string category,
            string subcategory,
            string packageGroup,
            string taxonomyPath,
            string taxonomyTitle)
        {
            var json = await PatchAsync(file, accessToken, new Dictionary<string, object>
            {
                ["title"] = Clean(title),
                ["category"] = Clean(category),
                ["subcategory"] = Clean(subcategory),
                ["package_group"] = Clean(packageGroup),
                ["taxonomy_path"] = Clean(taxonomyPath),
                ["taxonomy_title"] = Clean(taxonomyTitle)
            });
            // "return=representation" makes the reply a JSON array of the updated rows.
            return JsonSerializer.Deserialize<List<ModernProAdminCurationResult>>(json)?.FirstOrDefault();
        }

        /// <summary>
        /// Hiding sets is_active to false instead of deleting the row; the reply body is ignored.
        /// </summary>
        public async Task HideAsync(ModernProFileItem file, string accessToken)
        {
            await PatchAsync(file, accessToken, new Dictionary<string, object> { ["is_active"] = false });
        }

        private static async Task<string> PatchAsync(ModernProFileItem file, string accessToken, Dictionary<string, object> fields)
        {
            // A blank token is rejected before any request is sent.
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new UnauthorizedAccessException("Sessão expirada. Faça login novamente.");
            }

            // The escaped id goes into an eq. filter, so the PATCH targets only the row with that
            // id.
            var url = $"{ModernProLibraryService.SupabaseUrl}/rest/v1/revitblocks_pro_files?id=eq.{Uri.EscapeDataString(file.Id)}";
            // A fresh client per call with a 15 s limit; a timeout surfaces as a cancellation
            // exception, not one of the messages below.
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
            using (var request = new HttpRequestMessage(HttpMethod.Patch, url))
            {
                request.Headers.Add("apikey", ModernProLibraryService.SupabaseAnonKey);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                request.Headers.Add("Prefer", "return=representation");
                request.Content = new StringContent(JsonSerializer.Serialize(fields), Encoding.UTF8, "application/json");

                using (var response = await client.SendAsync(request))
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // 401 and 403 share one message because the reply does not tell a missing
                    // curator role from an expired session.
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        throw new UnauthorizedAccessException("Sua conta não tem permissão de curadoria ou a sessão expirou.");
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception("Falha ao atualizar o arquivo (HTTP " + (int)response.StatusCode + ").");
                    }

                    return json;
                }
            }
        }

        /// <summary>
        /// Blank becomes null, anything else is trimmed: "  Portas " becomes "Portas".
        /// </summary>
        private static string Clean(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
