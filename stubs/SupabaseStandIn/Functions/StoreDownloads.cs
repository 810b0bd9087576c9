// Stand-in for the Supabase edge function store-generate-download (not the real service).
using System.Text.Json.Nodes;

namespace SupabaseStandIn;

public static class StoreDownloads
{
    /// <summary>A signed link to a bought store variant's file ({variant_id, action}), with the PRO link limit.</summary>
    [EdgeFunction("store-generate-download")]
    public static IResult Generate(CallContext ctx)
    {
        if (ctx.User == null)
            return Results.Json(new { message = "JWT expired" }, statusCode: 401);

        var variantId = (string)ctx.Body["variant_id"];
        JsonObject file;
        bool bought;
        lock (ctx.Store.Sync)
        {
            bought = ctx.Store.Table("store_purchases").Any(r => (string)r["variant_id"] == variantId &&
                ((string)r["user_id"] == ctx.User.Id || string.Equals((string)r["customer_email"], ctx.User.Email, StringComparison.OrdinalIgnoreCase)));
            file = ctx.Store.Table("store_variant_files").FirstOrDefault(r => (string)r["variant_id"] == variantId);
        }
        if (!bought)
            return Results.Json(new { error = "Produto não comprado." }, statusCode: 403);
        if (file == null)
            return Results.Json(new { error = "Arquivo do produto não encontrado." }, statusCode: 404);

        return ProDownloads.LinkLimited(ctx, "store:" + variantId, (string)file["s3_key"], (string)file["file_name"]);
    }
}
