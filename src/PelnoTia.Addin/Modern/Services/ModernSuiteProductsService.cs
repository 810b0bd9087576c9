/*
 * Builds the list of the four suite products with their local install state, and can merge in rows
 * from the suite_product_registry table. GetProducts returns the fixed local list, with its action
 * and status texts set by Describe. GetProductsAsync starts from that list and fetches the
 * registry rows with the anon key. It copies the registry fields onto each product whose key
 * matches, then runs Describe again. It ends by writing whether the first product has an update
 * into ModernAppInfo.RegistryOffersUpdate, which is shared with other code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using PelnoTia.Addin.Modern.Localization;
using PelnoTia.Addin.Modern.Models;

namespace PelnoTia.Addin.Modern.Services
{
    /// <summary>The four suite products with their install state on this machine, merged with suite_product_registry.</summary>
    public class ModernSuiteProductsService
    {
        /// <summary>
        /// The select list for the registry query; the rows are deserialized straight into
        /// ModernSuiteProductItem.
        /// </summary>
        private const string RegistryColumns = "product_key,display_name,available_version,channel,installer_url,installer_file_name,is_coming_soon";
        /// <summary>
        /// One HttpClient shared by every call, with a 15-second timeout; a timed-out request
        /// throws out of GetProductsAsync.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public IReadOnlyList<ModernSuiteProductItem> GetProducts()
        {
            // The order matters, because GetProductsAsync reads products[0] as the library
            // product. The library is always marked installed with the running version, and the
            // store and CAD entries start as coming soon until the registry says otherwise.
            var products = new List<ModernSuiteProductItem>
            {
                new ModernSuiteProductItem { ProductKey = "revitblocks-families", DisplayName = "Biblioteca PRO", IsInstalled = true, InstalledVersion = ModernAppInfo.InstalledModernVersion },
                new ModernSuiteProductItem { ProductKey = "revitblocks-textures", DisplayName = "Texturas PRO", IsInstalled = IsTexturesProInstalled() },
                new ModernSuiteProductItem { ProductKey = "revitblocks-store", DisplayName = "Loja RevitBlocks", IsComingSoon = true },
                new ModernSuiteProductItem { ProductKey = "cadblocks-autocad", DisplayName = "CADBlocks para AutoCAD", IsComingSoon = true }
            };
            products.ForEach(Describe);
            return products;
        }

        public async Task<IReadOnlyList<ModernSuiteProductItem>> GetProductsAsync()
        {
            IReadOnlyList<ModernSuiteProductItem> products = GetProducts();
            string key = ModernProLibraryService.SupabaseAnonKey;
            // A REST query with no user token: the anon key is sent both as the apikey header and
            // as the bearer token.
            using (var request = new HttpRequestMessage(HttpMethod.Get, ModernProLibraryService.SupabaseUrl + "/rest/v1/suite_product_registry?select=" + RegistryColumns))
            {
                request.Headers.TryAddWithoutValidation("apikey", key);
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + key);
                using (HttpResponseMessage response = await Client.SendAsync(request).ConfigureAwait(false))
                {
                    // A failed status throws, so the caller gets no list at all, not even the
                    // local one.
                    response.EnsureSuccessStatusCode();
                    var rows = JsonSerializer.Deserialize<List<ModernSuiteProductItem>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    foreach (ModernSuiteProductItem product in products)
                    {
                        // Keys are matched ignoring case. Registry rows with unknown keys are
                        // ignored, and a product with no row keeps its local values. A null row
                        // list from the deserializer is handled by the ?. operator.
                        ModernSuiteProductItem row = rows?.FirstOrDefault(r => string.Equals(r?.ProductKey, product.ProductKey, StringComparison.OrdinalIgnoreCase));
                        if (row == null)
                        {
                            continue;
                        }

                        // A blank registry name keeps the local name. The other fields are copied
                        // as they are, even when null, so the registry can switch coming soon on
                        // or off.
                        product.DisplayName = string.IsNullOrWhiteSpace(row.DisplayName) ? product.DisplayName : row.DisplayName;
                        product.AvailableVersion = row.AvailableVersion;
                        product.Channel = row.Channel;
                        product.InstallerUrl = row.InstallerUrl;
                        product.InstallerFileName = row.InstallerFileName;
                        product.IsComingSoon = row.IsComingSoon;
                        // Runs again so the action and status texts follow the version, channel
                        // and installer fields that were just copied.
                        Describe(product);
                    }
                }
            }

            // products[0] is the revitblocks-families entry.
            ModernAppInfo.RegistryOffersUpdate = products[0].HasUpdateAvailable;
            return products;
        }

        /// <summary>Texturas PRO is installed when its Revit add-in manifest is in a Revit Addins folder.</summary>
        public static bool IsTexturesProInstalled()
        {
            // Installed means some file matching this manifest pattern exists anywhere below an
            // Autodesk Revit Addins folder.
            return HasAutodeskEntry(Path.Combine("Revit", "Addins"), "RevitBlocksPro.Textures*.addin");
        }

        private static bool HasAutodeskEntry(string folder, string pattern)
        {
            // The per-user roaming folder is checked first, then the all-users folder; the first
            // hit wins.
            foreach (Environment.SpecialFolder root in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData })
            {
                string path = Path.Combine(Environment.GetFolderPath(root), "Autodesk", folder);
                // AllDirectories also searches nested folders below Addins, so a manifest in any
                // subfolder counts.
                if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path, pattern, SearchOption.AllDirectories).Any())
                {
                    return true;
                }
            }

            return false;
        }

        private static void Describe(ModernSuiteProductItem product)
        {
            // An update takes priority over every other case. An installed product that is up to
            // date keeps whatever PrimaryActionText it already had.
            if (product.HasUpdateAvailable)
            {
                product.PrimaryActionText = ModernLocalization.SuiteProductDownloadUpdate;
            }
            else if (!product.IsInstalled)
            {
                // For a product that is not installed: a download action if an installer can be
                // fetched, a notice if the installer is registered but has no public link,
                // otherwise the coming-soon text.
                product.PrimaryActionText = product.CanDownloadInstaller
                    ? ModernLocalization.SuiteProductDownloadInstaller
                    : product.HasInstallerMetadata
                        ? ModernLocalization.SuiteProductInstallerRegisteredNoPublicUrl
                        : ModernLocalization.SuiteProductInstallerSoon;
            }

            // Without an available version, RegistryStatusText is left unchanged. With one, parts
            // are joined by bullets. For example, with an update and a channel set, the text is
            // the update notice • the formatted version • the formatted channel.
            if (product.HasAvailableVersion)
            {
                product.RegistryStatusText = (product.HasUpdateAvailable ? ModernLocalization.SuiteProductUpdateAvailable + " • " : "")
                    + ModernLocalization.FormatText(ModernLocalization.SuiteProductAvailableVersionFormat, product.AvailableVersion)
                    + (string.IsNullOrWhiteSpace(product.Channel) ? "" : " • " + ModernLocalization.FormatText(ModernLocalization.SuiteProductChannelFormat, product.Channel));
            }
        }
    }
}
