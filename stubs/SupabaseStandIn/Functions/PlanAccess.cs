// Stand-in for the Supabase edge function revitblocks-plan-access (not the real service).
namespace SupabaseStandIn;

public static class PlanAccess
{
    [EdgeFunction("revitblocks-plan-access")]
    public static IResult Check(CallContext ctx) =>
        ctx.User == null ? Results.Json(new { message = "JWT expired" }, statusCode: 401) : Results.Json(ctx.Store.PlanOf(ctx.User));
}
