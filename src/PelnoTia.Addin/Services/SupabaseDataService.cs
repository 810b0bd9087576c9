/*
 * Reads user and PRO catalog rows from Supabase REST tables. Each public method builds a query and
 * hands it to GetAsync. GetAsync sends it with the anon key and the user's token and parses the
 * JSON reply into the requested type. GetUserProfile returns only the first matching profile, or
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

using PelnoTia.Addin.Models;

namespace PelnoTia.Addin.Services
{
    public class SupabaseDataService
    {
        private static string BaseUrl => PelnoTia.Addin.Modern.Services.ModernProLibraryService.SupabaseUrl;
        private static string AnonKey => PelnoTia.Addin.Modern.Services.ModernProLibraryService.SupabaseAnonKey;

        /// <summary>
        /// Both file queries select these same columns, so ProFileItem is filled the same way from
        /// either one.
        /// </summary>
        private const string ProFileColumns = "id,title,description,reference_id,s3_key,image_url,category,subcategory,package_group,taxonomy_path,is_curated,curated_label,revit_version,is_new";

        public async Task<AppUserProfile> GetUserProfile(string email, string accessToken)
        {
            var rows = await GetAsync<List<AppUserProfile>>(
                "/rest/v1/profiles?select=id,email,full_name,subscription_status&email=eq." + Uri.EscapeDataString(email), accessToken);
            // No match gives null; with several matches the first row returned is used, since no
            // order is requested.
            return rows != null && rows.Count > 0 ? rows[0] : null;
        }

        public Task<List<ProAccessItem>> GetUserAccess(string userId, string accessToken)
        {
            return GetAsync<List<ProAccessItem>>(
                "/rest/v1/revitblocks_pro_access?select=id,user_id,reference_id&user_id=eq." + Uri.EscapeDataString(userId), accessToken);
        }

        public Task<List<ProFileItem>> GetFilesByReference(string referenceId, string accessToken)
        {
            return GetAsync<List<ProFileItem>>(
                "/rest/v1/revitblocks_pro_files?select=" + ProFileColumns + "&is_active=eq.true&reference_id=eq." + Uri.EscapeDataString(referenceId) + "&order=sort_order.asc", accessToken);
        }

        public Task<List<ProFileItem>> GetActiveProCatalogFilesAsync(string accessToken)
        {
            return GetAsync<List<ProFileItem>>(
                "/rest/v1/revitblocks_pro_files?select=" + ProFileColumns + "&is_active=eq.true&catalog_status=eq.active&order=sort_order.asc", accessToken);
        }

        private async Task<T> GetAsync<T>(string pathAndQuery, string accessToken) where T : class
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("apikey", AnonKey);
                client.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                var response = await client.GetAsync(BaseUrl + pathAndQuery);
                var raw = await response.Content.ReadAsStringAsync();

                // Every query shares this message, catalog reads included; the raw body is
                // appended to it.
                if (!response.IsSuccessStatusCode)
                    throw new Exception("Erro ao consultar dados do usuário.\n\n" + raw);

                var ser = new DataContractJsonSerializer(typeof(T));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(raw)))
                {
                    // as T gives null for a JSON null body instead of throwing.
                    return ser.ReadObject(ms) as T;
                }
            }
        }
    }
}
