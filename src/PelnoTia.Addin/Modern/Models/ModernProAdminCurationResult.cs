using System.Text.Json.Serialization;

namespace PelnoTia.Addin.Modern.Models
{
    /// <summary>
    /// The fields returned after a curation save; the library window copies them onto the item
    /// through UpdateCurationFields.
    /// </summary>
    public class ModernProAdminCurationResult
    {
        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("category")]
        public string Category { get; set; }

        [JsonPropertyName("subcategory")]
        public string Subcategory { get; set; }

        [JsonPropertyName("package_group")]
        public string PackageGroup { get; set; }

        [JsonPropertyName("taxonomy_path")]
        public string TaxonomyPath { get; set; }

        [JsonPropertyName("taxonomy_title")]
        public string TaxonomyTitle { get; set; }
    }
}
