/*
 * Reads and writes the user's rows in the user_library_items table through the Supabase REST
 * endpoint, using PostgREST filters such as id=eq.<value>. Each public method builds its own
 * HttpClient through CreateClient, sends one request, and throws an Exception holding the response
 * body when the status is not a success. Reads go through GetAsync, Deserialize and ConvertList to
 * become UserLibraryItem models. Full-row writes go through UserLibraryItemDto and Serialize as
 * upserts keyed on user_id and variant_id. Single-column updates send hand-built JSON in PATCH
 * requests filtered by row id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

using PelnoTia.Addin.Models;

namespace PelnoTia.Addin.Services
{
    public class UserLibraryService
    {
        /// <summary>
        /// The URL and key are read from ModernProLibraryService on every access, so this class
        /// keeps no state of its own.
        /// </summary>
        private static string BaseUrl => PelnoTia.Addin.Modern.Services.ModernProLibraryService.SupabaseUrl;
        private static string AnonKey => PelnoTia.Addin.Modern.Services.ModernProLibraryService.SupabaseAnonKey;

        public async Task<List<UserLibraryItem>> GetItemsAsync(string userId, string accessToken)
        {
            // The select list names every column that UserLibraryItemDto maps. The user id is
            // escaped so that characters such as & or = cannot break the filter.
            var pathAndQuery = "/rest/v1/user_library_items?select=id,user_id,product_id,variant_id,title,description,image_url,source_type,source_reference_id,is_favorite,is_in_library,user_category,last_used_at&user_id=eq." +
                Uri.EscapeDataString(userId);

            // ContinueWith hands the deserialized rows to ConvertList, so a null body becomes an
            // empty list rather than null.
            return await GetAsync<List<UserLibraryItemDto>>(pathAndQuery, accessToken)
                .ContinueWith(t => ConvertList(t.Result));
        }

        public async Task UpdateItemLastUsedAsync(string libraryItemId, DateTime lastUsedAt, string accessToken)
        {
            // The time is converted to UTC and formatted to milliseconds with a literal Z, so the
            // stored text does not depend on the machine's time zone.
            var stamp = lastUsedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            var json = "{\"last_used_at\":\"" + stamp + "\"}";
            var url = BaseUrl + "/rest/v1/user_library_items?id=eq." + Uri.EscapeDataString(libraryItemId);

            using (var client = CreateClient(accessToken))
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                // return=minimal asks the server not to echo the updated row, so the body read
                // below matters only for the error message.
                client.DefaultRequestHeaders.Add("Prefer", "return=minimal");

                // The PATCH is built as an HttpRequestMessage with the id filter in the URL, so
                // only the row with that id is changed.
                var request = new HttpRequestMessage(new HttpMethod("PATCH"), url);
                request.Content = content;

                var response = await client.SendAsync(request);
                var raw = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception("Erro ao atualizar uso recente.\n\n" + raw);
            }
        }

        /// <summary>
        /// Turns stored timestamp text into a DateTime. Null, blank or unparseable text gives
        /// DateTime.MinValue, which compares earlier than any real time. TryParse uses the current
        /// culture, and text ending in Z comes back converted to local time.
        /// </summary>
        private DateTime ParseDateTime(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return DateTime.MinValue;

            DateTime parsed;
            if (DateTime.TryParse(value, out parsed))
                return parsed;

            return DateTime.MinValue;
        }

        public async Task UpsertItemAsync(string userId, string accessToken, StoreProductItem product, bool isFavorite, bool isInLibrary)
        {
            // Loads the whole library first, only to find an existing row with the same VariantId
            // and keep its user_category. For example, an item already filed under "Kitchen" keeps
            // that category, while a new item, or one with a blank category, gets "Sem categoria".
            // The read and the write are two separate requests.
            var existing = (await GetItemsAsync(userId, accessToken)).Find(i => i.VariantId == product.VariantId);
            // product_id and source_reference_id both take the VariantId. id and last_used_at stay
            // null and are left out of the JSON, so an upsert over an existing row keeps that
            // row's id and last-used time.
            var dto = new UserLibraryItemDto
            {
                user_id = userId,
                product_id = product.VariantId,
                variant_id = product.VariantId,
                title = product.Title,
                description = product.Description,
                image_url = product.ImageUrl,
                source_type = "store",
                source_reference_id = product.VariantId,
                is_favorite = isFavorite,
                user_category = !string.IsNullOrWhiteSpace(existing?.UserCategory) ? existing.UserCategory : "Sem categoria",
                is_in_library = isInLibrary
            };

            var json = Serialize(dto);

            using (var client = CreateClient(accessToken))
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                // Together with on_conflict=user_id,variant_id, merge-duplicates makes the POST
                // update the existing row for that pair instead of failing. This relies on the
                // table treating those two columns as a unique key.
                client.DefaultRequestHeaders.Add("Prefer", "resolution=merge-duplicates");

                var url = BaseUrl + "/rest/v1/user_library_items?on_conflict=user_id,variant_id";

                var response = await client.PostAsync(url, content);
                var raw = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception("Erro ao salvar biblioteca do usuario.\n\n" + raw);
            }
        }

        /// <summary>
        /// Writes a UserLibraryItem as given, with no prior read. Unlike UpsertItemAsync, it keeps
        /// the item's own ProductId, SourceType and reference id. A null UserCategory is sent as
        /// JSON null, so on conflict it replaces the stored category.
        /// </summary>
        public async Task UpsertGenericItemAsync(string userId, string accessToken, UserLibraryItem item)
        {
            var dto = new UserLibraryItemDto
            {
                user_id = userId,
                product_id = item.ProductId,
                variant_id = item.VariantId,
                title = item.Title,
                description = item.Description,
                image_url = item.ImageUrl,
                source_type = item.SourceType,
                source_reference_id = item.SourceReferenceId,
                is_favorite = item.IsFavorite,
                user_category = item.UserCategory,
                is_in_library = item.IsInLibrary
            };

            var json = Serialize(dto);

            using (var client = CreateClient(accessToken))
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                client.DefaultRequestHeaders.Add("Prefer", "resolution=merge-duplicates");

                // Uses the same conflict target as UpsertItemAsync, so both methods update the
                // same row when the user and variant match.
                var url = BaseUrl + "/rest/v1/user_library_items?on_conflict=user_id,variant_id";

                var response = await client.PostAsync(url, content);
                var raw = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception("Erro ao salvar item genérico na biblioteca.\n\n" + raw);
            }
        }

        public async Task DeleteItemAsync(string userId, string accessToken, string variantId)
        {
            // Deletes by user and variant rather than by row id, so it removes every row for that
            // pair. Both values are escaped before they go into the filter.
            var url = BaseUrl +
                "/rest/v1/user_library_items?user_id=eq." +
                Uri.EscapeDataString(userId) +
                "&variant_id=eq." +
                Uri.EscapeDataString(variantId);

            using (var client = CreateClient(accessToken))
            {
                var response = await client.DeleteAsync(url);
                var raw = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception("Erro ao remover item da biblioteca.\n\n" + raw);
            }
        }

        /// <summary>
        /// Returns a new client for each call, which the caller disposes. Headers are cleared
        /// first, then the anon key, the bearer token and an Accept of application/json are set.
        /// Prefer headers that callers add later affect only that one client.
        /// </summary>
        private HttpClient CreateClient(string accessToken)
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Add("apikey", AnonKey);
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            client.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        /// <summary>
        /// The shared read path. It sends a GET to BaseUrl plus the given path and query, throws
        /// with the raw body on a non-success status, and otherwise deserializes the body as T.
        /// </summary>
        private async Task<T> GetAsync<T>(string pathAndQuery, string accessToken) where T : class
        {
            using (var client = CreateClient(accessToken))
            {
                var response = await client.GetAsync(BaseUrl + pathAndQuery);
                var raw = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception("Erro ao consultar biblioteca do usuario.\n\n" + raw);

                return Deserialize<T>(raw);
            }
        }

        /// <summary>
        /// Parses UTF-8 JSON with DataContractJsonSerializer. Malformed JSON throws, and a JSON
        /// null body yields null.
        /// </summary>
        private T Deserialize<T>(string json) where T : class
        {
            var ser = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return ser.ReadObject(ms) as T;
            }
        }

        /// <summary>
        /// Writes the value into memory with DataContractJsonSerializer, so JSON keys follow the
        /// DataMember names, then decodes the bytes as UTF-8.
        /// </summary>
        private string Serialize<T>(T value)
        {
            var ser = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Copies each DTO row field by field into a UserLibraryItem, passing last_used_at through
        /// ParseDateTime. A null list gives an empty result.
        /// </summary>
        private List<UserLibraryItem> ConvertList(List<UserLibraryItemDto> rows)
        {
            var result = new List<UserLibraryItem>();

            if (rows == null)
                return result;

            foreach (var r in rows)
            {
                result.Add(new UserLibraryItem
                {
                    Id = r.id,
                    UserId = r.user_id,
                    ProductId = r.product_id,
                    VariantId = r.variant_id,
                    Title = r.title,
                    SourceType = r.source_type,
                    IsFavorite = r.is_favorite,
                    IsInLibrary = r.is_in_library,
                    Description = r.description,
                    ImageUrl = r.image_url,
                    SourceReferenceId = r.source_reference_id,
                    UserCategory = r.user_category,
                    LastUsedAt = ParseDateTime(r.last_used_at)
                });
            }

            return result;
        }

        public async Task UpdateItemCategoryAsync(string libraryItemId, string category, string accessToken)
        {
            // The JSON is built by hand. Backslashes are escaped before quotes, so the backslashes
            // added for quotes are not doubled: ab"c becomes ab\"c, and a\b becomes a\\b. A null
            // category throws before any request is sent.
            var json = "{\"user_category\":\"" + category.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
            var url = BaseUrl + "/rest/v1/user_library_items?id=eq." + Uri.EscapeDataString(libraryItemId);

            using (var client = CreateClient(accessToken))
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                client.DefaultRequestHeaders.Add("Prefer", "return=minimal");

                var request = new HttpRequestMessage(new HttpMethod("PATCH"), url);
                request.Content = content;

                var response = await client.SendAsync(request);
                var raw = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception("Erro ao atualizar categoria em lote.\n\n" + raw);
            }
        }

        public async Task UpdateItemFavoriteAsync(string libraryItemId, bool isFavorite, string accessToken)
        {
            // is_favorite is written as a bare JSON true or false, so no escaping is needed.
            var json = "{\"is_favorite\":" + (isFavorite ? "true" : "false") + "}";
            var url = BaseUrl + "/rest/v1/user_library_items?id=eq." + Uri.EscapeDataString(libraryItemId);

            using (var client = CreateClient(accessToken))
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                client.DefaultRequestHeaders.Add("Prefer", "return=minimal");

                var request = new HttpRequestMessage(new HttpMethod("PATCH"), url);
                request.Content = content;

                var response = await client.SendAsync(request);
                var raw = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception("Erro ao atualizar favorito em lote.\n\n" + raw);
            }
        }

        /// <summary>
        /// Row shape shared by reads and upserts. id and last_used_at have EmitDefaultValue=false,
        /// so they are left out of written JSON when null. Every other member is always written,
        /// null included. last_used_at is kept as text and parsed later by ParseDateTime.
        /// </summary>
        [DataContract]
        private class UserLibraryItemDto
        {
            [DataMember(Name = "id", EmitDefaultValue = false)] public string id { get; set; }
            [DataMember(Name = "user_id")] public string user_id { get; set; }
            [DataMember(Name = "product_id")] public string product_id { get; set; }
            [DataMember(Name = "variant_id")] public string variant_id { get; set; }
            [DataMember(Name = "title")] public string title { get; set; }
            [DataMember(Name = "source_type")] public string source_type { get; set; }
            [DataMember(Name = "is_favorite")] public bool is_favorite { get; set; }
            [DataMember(Name = "is_in_library")] public bool is_in_library { get; set; }
            [DataMember(Name = "description")] public string description { get; set; }
            [DataMember(Name = "image_url")] public string image_url { get; set; }
            [DataMember(Name = "source_reference_id")] public string source_reference_id { get; set; }
            [DataMember(Name = "user_category")] public string user_category { get; set; }
            [DataMember(Name = "last_used_at", EmitDefaultValue = false)] public string last_used_at { get; set; }
        }
    }
}
