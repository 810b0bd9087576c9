namespace PelnoTia.Addin.Models
{
    /// <summary>
    /// Plain object: changing Quantity or Product notifies no bound view.
    /// </summary>
    public class StoreCartItem
    {
        public StoreProductItem Product { get; set; }
        public int Quantity { get; set; }
    }
}
