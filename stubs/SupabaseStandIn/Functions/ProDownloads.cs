// Stand-in for the Supabase edge function revitblocks-pro-generate-download (not the real service).
using System.Text.Json.Nodes;

namespace SupabaseStandIn;

public static class ProDownloads
{
    public const int DownloadsPerLink = 3;

    [EdgeFunction("revitblocks-pro-generate-download")]
    public static IResult Generate(CallContext ctx)
    {
        if (ctx.User == null)
            return Results.Json(new { message = "JWT expired" }, statusCode: 401);

        var fileId = (string)ctx.Body["file_id"];
        JsonObject file;
        lock (ctx.Store.Sync)
            file = ctx.Store.Table("revitblocks_pro_files").FirstOrDefault(r => (string)r["id"] == fileId);
        if (file == null)
            return Results.Json(new { error = "Arquivo não encontrado." }, statusCode: 404);

        var plan = ctx.Store.PlanOf(ctx.User);
        var entitled = (bool?)plan["has_addin_access"] == true || (bool?)plan["is_founder"] == true ||
                       ctx.Store.HasPackage(ctx.User, (string)file["reference_id"]);
        if (!entitled)
            return Results.Json(new { error = "Seu plano não inclui downloads da Biblioteca PRO." }, statusCode: 403);

        return LinkLimited(ctx, "pro:" + fileId, (string)file["s3_key"], (string)file["file_name"]);
    }

    /// <summary>
    /// One link per user and object, serving <see cref="DownloadsPerLink"/> downloads; past that the
    /// call is refused with LINK_LIMIT_REACHED until action "renew" issues a new link.
    /// </summary>
    public static IResult LinkLimited(CallContext ctx, string linkKey, string objectPath, string fileName)
    {
        var renew = (string)ctx.Body["action"] == "renew";
        if (!ctx.Store.UseDownloadLink(ctx.User.Id + "|" + linkKey, renew, DownloadsPerLink))
            return Results.Json(new { code = "LINK_LIMIT_REACHED", message = "Limite de downloads do link atingido." }, statusCode: 403);

        return Results.Json(new JsonObject
        {
            ["signed_url"] = ctx.Store.SignObjectUrl(ctx.Request, objectPath),
            ["file_name"] = fileName ?? Path.GetFileName(objectPath)
        });
    }
}
