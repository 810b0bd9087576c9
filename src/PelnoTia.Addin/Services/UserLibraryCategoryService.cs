/*
 * Reads and adds one user's library categories through Supabase's REST interface to the
 * user_library_categories table. Each method gets a new HttpClient from CreateClient, which
 * carries the anon key and the caller's access token, and disposes it after its one request. A
 * non-success status is thrown as a plain Exception with the raw response body appended. A
 * successful read is parsed with DataContractJsonSerializer into UserLibraryCategory objects.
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
    public class UserLibraryCategoryService
    {
        private static string BaseUrl => PelnoTia.Addin.Modern.Services.ModernProLibraryService.SupabaseUrl;
        private static string AnonKey => PelnoTia.Addin.Modern.Services.ModernProLibraryService.SupabaseAnonKey;

        public async Task<List<UserLibraryCategory>> GetCategoriesAsync(string userId, string accessToken)
        {
            // The query selects only user_id and name, sorts by name ascending, and uses eq. to
            // keep rows whose user_id equals the id; escaping keeps an id containing & or spaces
            // from breaking the query string.
            var url = BaseUrl + "/rest/v1/user_library_categories?select=user_id,name&order=name.asc&user_id=eq." +
                Uri.EscapeDataString(userId);

            using (var client = CreateClient(accessToken))
            {
                var response = await client.GetAsync(url);
                // The body is read before the status check so that an error response's text can go
                // into the exception message.
                var raw = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception("Erro ao consultar categorias.\n\n" + raw);

                var ser = new DataContractJsonSerializer(typeof(List<UserLibraryCategory>));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(raw)))
                {
                    // A JSON null body makes ReadObject return null, which becomes an empty list.
                    return (ser.ReadObject(ms) as List<UserLibraryCategory>) ?? new List<UserLibraryCategory>();
                }
            }
        }

        public async Task CreateCategoryAsync(string userId, string accessToken, string name)
        {
            var ser = new DataContractJsonSerializer(typeof(UserLibraryCategory));
            string json;
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, new UserLibraryCategory { UserId = userId, Name = name });
                json = Encoding.UTF8.GetString(ms.ToArray());
            }

            using (var client = CreateClient(accessToken))
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                var response = await client.PostAsync(BaseUrl + "/rest/v1/user_library_categories", content);
                var raw = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception("Erro ao criar categoria.\n\n" + raw);
            }
        }

        private HttpClient CreateClient(string accessToken)
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("apikey", AnonKey);
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            return client;
        }
    }
}
