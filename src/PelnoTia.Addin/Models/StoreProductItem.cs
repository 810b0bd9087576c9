namespace PelnoTia.Addin.Models
{
    /// <summary>
    /// No change notification. A view bound to IsFavorite or IsInLibrary keeps its old value when
    /// these are reassigned.
    /// </summary>
    public class StoreProductItem
    {
        public string Id { get; set; }
        public string VariantId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public string PriceText { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsInLibrary { get; set; }
    }
}
