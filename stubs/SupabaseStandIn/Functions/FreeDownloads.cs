// Stand-in for the Supabase edge function revitblocks-modern-free-generate-download and the RPC
// get_my_revitblocks_free_download_quota (not the real service): 5 free downloads per user and day.
using System.Text.Json.Nodes;

namespace SupabaseStandIn;

public static class FreeDownloads
{
    public const int DailyLimit = 5;

    [EdgeFunction("revitblocks-modern-free-generate-download")]
    public static IResult Generate(CallContext ctx)
    {
        if (ctx.User == null)
            return Results.Json(new { message = "JWT expired" }, statusCode: 401);

        var fileId = (string)ctx.Body["file_id"];
        lock (ctx.Store.Sync)
        {
            var file = ctx.Store.Table("revitblocks_pro_files").FirstOrDefault(r => (string)r["id"] == fileId);
            if (file == null)
                return Results.Json(new { error = "Arquivo não encontrado." }, statusCode: 404);

            var used = UsedToday(ctx);
            if (used >= DailyLimit)
                return Results.Json(new JsonObject
                {
                    ["code"] = "FREE_DAILY_LIMIT_REACHED",
                    ["message"] = "Limite diário de downloads grátis atingido.",
                    ["quota"] = Quota(used)
                }, statusCode: 403);

            ctx.Store.Table("revitblocks_free_downloads").Add(new JsonObject { ["user_id"] = ctx.User.Id, ["day"] = Today, ["file_id"] = fileId });
            return Results.Json(new JsonObject
            {
                ["signed_url"] = ctx.Store.SignObjectUrl(ctx.Request, (string)file["s3_key"]),
                ["quota"] = Quota(used + 1)
            });
        }
    }

    [Rpc("get_my_revitblocks_free_download_quota")]
    public static IResult MyQuota(CallContext ctx)
    {
        if (ctx.User == null)
            return Results.Json(new { message = "JWT expired" }, statusCode: 401);
        lock (ctx.Store.Sync)
            return Results.Json(Quota(UsedToday(ctx)));
    }

    private static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd");

    private static int UsedToday(CallContext ctx) =>
        ctx.Store.Table("revitblocks_free_downloads").Count(r => (string)r["user_id"] == ctx.User.Id && (string)r["day"] == Today);

    private static JsonObject Quota(int used) =>
        new() { ["limit"] = DailyLimit, ["used"] = used, ["remaining"] = DailyLimit - used };
}
