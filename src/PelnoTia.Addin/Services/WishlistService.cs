/*
 * Keeps the user's store wishlist in the user_store_wishlist table through the Supabase REST
 * endpoint. GetWishlistVariantIdsAsync reads only the variant ids for one user. AddAsync upserts
 * one product row keyed on user_id and variant_id, and RemoveAsync deletes by that same pair.
 * Every call builds its own HttpClient with the anon key and the caller's bearer token. A
 * non-success response becomes an Exception that carries the response body.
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
    public class WishlistService
    {
        /// <summary>
        /// The endpoint and key are read from ModernProLibraryService on each access, so nothing is
        /// cached here.
        /// </summary>
        private static string BaseUrl => PelnoTia.Addin.Modern.Services.ModernProLibraryService.SupabaseUrl;
        private static string AnonKey => PelnoTia.Addin.Modern.Services.ModernProLibraryService.SupabaseAnonKey;

        public async Task<List<string>> GetWishlistVariantIdsAsync(string userId, string accessToken)
        {
            // Only variant_id is selected, so the other WishlistDto members stay null after
            // deserialization.
            var pathAndQuery = "/rest/v1/user_store_wishlist?select=variant_id&user_id=eq." +
                Uri.EscapeDataString(userId);

            var rows = await GetAsync<List<WishlistDto>>(pathAndQuery, accessToken);
            var result = new List<string>();

            // A null list gives an empty result. A row without a variant_id adds a null entry,
            // because the loop does not filter.
            if (rows != null)
            {
                foreach (var r in rows)
                {
                    result.Add(r.variant_id);
                }
            }

            return result;
        }

        /// <summary>
        /// Unlike the library upsert, product_id here takes product.Id and the price text is
        /// stored. Every member is written, null ones included, because WishlistDto never sets
        /// EmitDefaultValue=false.
        /// </summary>
        public async Task AddAsync(string userId, string accessToken, StoreProductItem product)
        {
            var dto = new WishlistDto
            {
                user_id = userId,
                product_id = product.Id,
                variant_id = product.VariantId,
                title = product.Title,
                description = product.Description,
                image_url = product.ImageUrl,
                price_text = product.PriceText
            };

            var json = Serialize(dto);

            using (var client = CreateClient(accessToken))
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                // EVITA DUPLICIDADE: se já existir a combinação, o registro é atualizado (não dá erro 409)
                client.DefaultRequestHeaders.Add("Prefer", "resolution=merge-duplicates");

                // O segredo: Informar explicitamente quais campos compõem a chave única no banco
                var url = BaseUrl + "/rest/v1/user_store_wishlist?on_conflict=user_id,variant_id";

                var response = await client.PostAsync(url, content);
                var raw = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception("Erro ao salvar wishlist.\n\n" + raw);
            }
        }

        /// <summary>
        /// Deletes every wishlist row for the user and variant. Success is judged only by the
        /// status code, whether or not a row matched.
        /// </summary>
        public async Task RemoveAsync(string userId, string accessToken, string variantId)
        {
            var url = BaseUrl +
                "/rest/v1/user_store_wishlist?user_id=eq." +
                Uri.EscapeDataString(userId) +
                "&variant_id=eq." +
                Uri.EscapeDataString(variantId);

            using (var client = CreateClient(accessToken))
            {
                var response = await client.DeleteAsync(url);
                var raw = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception("Erro ao remover wishlist.\n\n" + raw);
            }
        }

        /// <summary>
        /// Unlike UserLibraryService.CreateClient, this version neither clears headers first nor
        /// sets an Accept header. The caller disposes the client.
        /// </summary>
        private HttpClient CreateClient(string accessToken)
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("apikey", AnonKey);
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            return client;
        }

        /// <summary>
        /// Used only for reads. On failure the exception message is the raw response body alone,
        /// with no prefix.
        /// </summary>
        private async Task<T> GetAsync<T>(string pathAndQuery, string accessToken) where T : class
        {
            using (var client = CreateClient(accessToken))
            {
                var response = await client.GetAsync(BaseUrl + pathAndQuery);
                var raw = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception(raw);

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
        /// JSON keys follow the DataMember names. The bytes are decoded as UTF-8 to build the
        /// request body.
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
        /// Row shape for both the read and the insert. It has no id member, so the table's row id
        /// is never read or sent here.
        /// </summary>
        [DataContract]
        private class WishlistDto
        {
            [DataMember(Name = "user_id")] public string user_id { get; set; }
            [DataMember(Name = "product_id")] public string product_id { get; set; }
            [DataMember(Name = "variant_id")] public string variant_id { get; set; }
            [DataMember(Name = "title")] public string title { get; set; }
            [DataMember(Name = "description")] public string description { get; set; }
            [DataMember(Name = "image_url")] public string image_url { get; set; }
            [DataMember(Name = "price_text")] public string price_text { get; set; }
        }
    }
}
