// Stand-in for the Supabase edge functions revitblocks-texturas-generate-download and addin-telemetry (not the real service).
namespace SupabaseStandIn;

public static class Suite
{
    public const string TexturesInstallerPath = "installers/RevitBlocksPro-Texturas-Setup-1.2.0.exe";

    /// <summary>Events posted to addin-telemetry, kept in this in-memory table (not served over REST).</summary>
    public const string TelemetryTable = "addin_telemetry_events";

    [EdgeFunction("revitblocks-texturas-generate-download")]
    public static IResult TexturesInstaller(CallContext ctx) =>
        ctx.User == null
            ? Results.Json(new { message = "JWT expired" }, statusCode: 401)
            : Results.Json(new { success = true, url = ctx.Store.SignObjectUrl(ctx.Request, TexturesInstallerPath) });

    [EdgeFunction("addin-telemetry")]
    public static IResult Telemetry(CallContext ctx)
    {
        if (string.IsNullOrWhiteSpace((string)ctx.Body["event_name"]))
            return Results.Json(new { error = "event_name_required" }, statusCode: 400);
        lock (ctx.Store.Sync)
            ctx.Store.Table(TelemetryTable).Add(ctx.Body);
        return Results.Json(new { });
    }
}
