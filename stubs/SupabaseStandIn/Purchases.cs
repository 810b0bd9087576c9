// Stand-in for the Supabase backend (not the real service): store purchases, granted only by tests.
using System.Text.Json.Nodes;

namespace SupabaseStandIn;

public sealed partial class Store
{
    /// <summary>Test-only: records a store purchase (a store_purchases row) of a variant by a user.</summary>
    public void GrantPurchase(string email, string productId, string variantId, string title)
    {
        var user = UserByEmail(email) ?? throw new ArgumentException("Unknown user " + email);
        lock (Sync)
            Table("store_purchases").Add(new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["user_id"] = user.Id, ["customer_email"] = user.Email,
                ["product_id"] = productId, ["variant_id"] = variantId, ["title"] = title,
                ["price_text"] = "R$ 49,90", ["image_url"] = null, ["version_number"] = 1
            });
    }
}
