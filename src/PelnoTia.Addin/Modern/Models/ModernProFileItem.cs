using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelnoTia.Addin.Modern.Localization;

namespace PelnoTia.Addin.Modern.Models
{
    /// <summary>
    /// Only the preview carousel and UpdateCurationFields raise PropertyChanged. Other setters
    /// don't notify, so the window refreshes its list after changing them.
    /// </summary>
    public class ModernProFileItem : INotifyPropertyChanged
    {
        private int _previewImageIndex;

        public event PropertyChangedEventHandler PropertyChanged;

        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("reference_id")]
        public string ReferenceId { get; set; }

        [JsonPropertyName("is_active")]
        public bool IsActive { get; set; }

        [JsonPropertyName("s3_key")]
        public string S3Key { get; set; }

        [JsonPropertyName("image_url")]
        public string ImageUrl { get; set; }

        [JsonPropertyName("thumbnail_url")]
        public string ThumbnailUrl { get; set; }

        [JsonPropertyName("thumbnail_isometric_s3_key")]
        public string ThumbnailIsometricS3Key { get; set; }

        [JsonPropertyName("thumbnail_isometric_url")]
        public string ThumbnailIsometricUrl { get; set; }

        [JsonPropertyName("metadata")]
        public JsonElement? Metadata { get; set; }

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

        [JsonPropertyName("is_curated")]
        public bool IsCurated { get; set; }

        [JsonPropertyName("curated_label")]
        public string CuratedLabel { get; set; }

        [JsonPropertyName("family_count")]
        public int? FamilyCount { get; set; }

        [JsonPropertyName("revit_version")]
        public string RevitVersion { get; set; }

        [JsonPropertyName("is_new")]
        public bool IsNew { get; set; }

        [JsonPropertyName("created_at")]
        public string CreatedAt { get; set; }

        [JsonPropertyName("file_name")]
        public string FileName { get; set; }

        [JsonPropertyName("tags")]
        public string Tags { get; set; }

        // Local state the library window sets.
        public string LocalFilePath { get; set; }
        public bool IsDownloadedLocal { get; set; }
        public bool CanInsertLocal { get; set; }
        public bool IsDownloading { get; set; }
        public bool IsInserting { get; set; }
        public bool IsFavorite { get; set; }

        /// <summary>
        /// A downloaded file counts as part of My Library even when it isn't a favorite.
        /// </summary>
        public bool IsInMyLibrary => IsFavorite || IsDownloadedLocal;

        public string CategoryDisplay => ModernTaxonomyLocalization.FormatDisplayLabel(Category, "Sem categoria");
        public string SubcategoryDisplay => ModernTaxonomyLocalization.FormatDisplayLabel(Subcategory, "Sem subcategoria");
        public string PackageGroupDisplay => ModernTaxonomyLocalization.FormatDisplayLabel(PackageGroup, "Sem pacote");
        /// <summary>
        /// The fallback joins the three display labels, for example "Portas &gt; Sem subcategoria
        /// &gt; Sem pacote" when only Category is set.
        /// </summary>
        public string TaxonomyPathDisplay => ModernTaxonomyLocalization.FormatDisplayPath(
            TaxonomyPath,
            string.Join(" > ", new[] { CategoryDisplay, SubcategoryDisplay, PackageGroupDisplay }));

        public string FavoriteButtonText => IsFavorite ? "★ Favorito" : "☆ Favoritar";
        public string FavoriteTooltip => IsFavorite ? "Remover dos favoritos locais" : "Adicionar aos favoritos locais";
        public string DownloadButtonText => IsDownloading ? "Baixando..." : IsDownloadedLocal ? "Baixar novamente" : "Baixar";
        public string InsertButtonText => IsInserting ? "Inserindo..." : "Inserir";
        public bool CanDownloadButtonEnabled => !IsDownloading && !IsInserting;
        public bool CanInsertButtonEnabled => CanInsertLocal && !IsDownloading && !IsInserting;
        /// <summary>
        /// Needs both the downloaded flag and a non-blank path; either one alone shows "não
        /// baixado".
        /// </summary>
        public string LocalFilePathDisplay => IsDownloadedLocal && !string.IsNullOrWhiteSpace(LocalFilePath)
            ? "Arquivo local: " + LocalFilePath
            : "Arquivo local: não baixado";

        /// <summary>The main image (or its thumbnail) and the isometric view, when present.</summary>
        private List<string> PreviewImages => new[] { string.IsNullOrWhiteSpace(ImageUrl) ? ThumbnailUrl : ImageUrl, ThumbnailIsometricUrl }
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        /// <summary>
        /// Each of these rebuilds PreviewImages from the URLs on every read. A thumbnail and an
        /// isometric URL that differ only in case count as one image.
        /// </summary>
        public bool HasPreviewImage => PreviewImages.Count > 0;
        public bool HasMultiplePreviewImages => PreviewImages.Count > 1;
        /// <summary>
        /// The modulo keeps the index valid if the list shrinks after it was set: index 1 with a
        /// single image left shows image 0.
        /// </summary>
        public string CurrentPreviewImageUrl => HasPreviewImage ? PreviewImages[_previewImageIndex % PreviewImages.Count] : null;

        public void ShowNextPreviewImage() => MovePreviewImage(1);

        public void ShowPreviousPreviewImage() => MovePreviewImage(-1);

        public void ResetPreviewCarousel()
        {
            _previewImageIndex = 0;
            OnPropertyChanged(nameof(CurrentPreviewImageUrl));
        }

        /// <summary>
        /// Called after an admin save so bindings pick up the new taxonomy without reloading the
        /// item.
        /// </summary>
        public void UpdateCurationFields(string title, string category, string subcategory, string packageGroup, string taxonomyPath, string taxonomyTitle)
        {
            Title = title;
            Category = category;
            Subcategory = subcategory;
            PackageGroup = packageGroup;
            TaxonomyPath = taxonomyPath;
            TaxonomyTitle = taxonomyTitle;
            // An empty property name tells WPF that every property changed, so the derived
            // *Display labels refresh as well.
            OnPropertyChanged(string.Empty);
        }

        private void MovePreviewImage(int step)
        {
            var count = PreviewImages.Count;
            // With fewer than two images the index stays where it is and no change is raised.
            if (count < 2)
            {
                return;
            }

            // Adding count before the modulo keeps stepping back from 0 non-negative: (0 - 1 + 2)
            // % 2 = 1.
            _previewImageIndex = (_previewImageIndex + step + count) % count;
            OnPropertyChanged(nameof(CurrentPreviewImageUrl));
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
