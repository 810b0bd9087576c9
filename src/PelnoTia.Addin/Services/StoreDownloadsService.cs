/*
 * Lists the user's store purchases and downloads them. GetPurchasedProductsAsync reads the
 * store_purchases rows that match either the user id or the purchase email and maps them to
 * StorePurchasedFileItem. The download methods reuse ProDownloadService.RequestLinkAsync with the
 * store-generate-download function keyed by variant_id. They then call
 * ProDownloadService.SaveAsync to write into the library folder under the name the link gives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using PelnoTia.Addin.Models;

namespace PelnoTia.Addin.Services
{
    public class StoreDownloadsService
    {
        private static string BaseUrl => PelnoTia.Addin.Modern.Services.ModernProLibraryService.SupabaseUrl;
        private static string AnonKey => PelnoTia.Addin.Modern.Services.ModernProLibraryService.SupabaseAnonKey;

        private const string Function = "store-generate-download";

        public async Task<List<StorePurchasedFileItem>> GetPurchasedProductsAsync(string userId, string email, string accessToken)
        {
            var url = BaseUrl + "/rest/v1/store_purchases?select=product_id,variant_id,title,price_text,image_url,version_number" +
                "&or=(user_id.eq." + Uri.EscapeDataString(userId ?? "") + ",customer_email.eq." + Uri.EscapeDataString(email ?? "") + ")";

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("apikey", AnonKey);
                client.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                var response = await client.GetAsync(url);
                var raw = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception("Erro ao consultar produtos comprados.\n\n" + raw);

                List<PurchaseDto> rows;
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(raw)))
                {
                    // A JSON null body deserializes to null, which the loop below treats as an
                    // empty list.
                    rows = new DataContractJsonSerializer(typeof(List<PurchaseDto>)).ReadObject(ms) as List<PurchaseDto>;
                }

                var result = new List<StorePurchasedFileItem>();
                foreach (var r in rows ?? new List<PurchaseDto>())
                {
                    // Each row becomes one item; a missing version_number becomes 0.
                    result.Add(new StorePurchasedFileItem
                    {
                        ProductId = r.product_id,
                        VariantId = r.variant_id,
                        Title = r.title,
                        PriceText = r.price_text,
                        ImageUrl = r.image_url,
                        VersionNumber = r.version_number ?? 0
                    });
                }
                return result;
            }
        }

        public async Task<string> DownloadPurchasedProductAsync(StorePurchasedFileItem item, string userId, string accessToken, Action<int> progress, CancellationToken cancellationToken = default)
        {
            var link = await ProDownloadService.RequestLinkAsync(Function, "variant_id", item.VariantId, "download", accessToken);
            // The local name depends on the link, so the path can only be built after the link
            // request returns.
            return await ProDownloadService.SaveAsync(link, BuildLocalPath(item, link), progress, cancellationToken);
        }

        public Task<DownloadRequestResponse> RenewPurchasedProductTokenAsync(StorePurchasedFileItem item, string userId, string accessToken)
        {
            return ProDownloadService.RequestLinkAsync(Function, "variant_id", item.VariantId, "renew", accessToken);
        }

        public async Task<string> RenewAndDownloadPurchasedProductAsync(StorePurchasedFileItem item, string userId, string accessToken, Action<int> progress, CancellationToken cancellationToken = default)
        {
            var link = await RenewPurchasedProductTokenAsync(item, userId, accessToken);
            return await ProDownloadService.SaveAsync(link, BuildLocalPath(item, link), progress, cancellationToken);
        }

        public bool IsLimitReached(string message)
        {
            // Uses the same LINK_LIMIT_REACHED check as the PRO downloads.
            return new ProDownloadService().IsDownloadLimitExceeded(message);
        }

        // The product's file, under the name the link gives, in the library folder.
        private static string BuildLocalPath(StorePurchasedFileItem item, DownloadRequestResponse link)
        {
            // The name comes from file_name, else filename, else the variant id plus ".zip".
            // Example: no name for variant "v42" gives "v42.zip", and "Pack: Cozinha.zip" becomes
            // "Pack_ Cozinha.zip".
            var fileName = link.file_name ?? link.filename ?? item.VariantId + ".zip";
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(invalidChar.ToString(), "_");

            return Path.Combine(PluginSettingsStore.GetLibraryPathOrDefault(), fileName);
        }

        /// <summary>
        /// The DataMember names match the columns selected in GetPurchasedProductsAsync.
        /// </summary>
        [DataContract]
        private class PurchaseDto
        {
            [DataMember(Name = "product_id")] public string product_id { get; set; }
            [DataMember(Name = "variant_id")] public string variant_id { get; set; }
            [DataMember(Name = "title")] public string title { get; set; }
            [DataMember(Name = "price_text")] public string price_text { get; set; }
            [DataMember(Name = "image_url")] public string image_url { get; set; }
            [DataMember(Name = "version_number")] public int? version_number { get; set; }
        }
    }
}
