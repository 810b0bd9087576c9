// Stand-in for Supabase Auth (not the real service): password and refresh-token grants.
using System.Text.Json.Nodes;

namespace SupabaseStandIn;

public static class Auth
{
    private const int MaxFailedAttempts = 5;

    public static IResult Token(Store store, string grantType, JsonObject body)
    {
        if (grantType == "refresh_token")
        {
            var owner = store.SpendRefreshToken((string)body["refresh_token"]);
            return owner == null
                ? Error(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found")
                : Results.Json(store.IssueSession(owner));
        }

        if (grantType != "password")
            return Error(400, "unsupported_grant_type", "Unsupported grant type");

        var email = ((string)body["email"] ?? "").Trim();
        var password = (string)body["password"] ?? "";
        var user = store.UserByEmail(email);
        if (user == null || user.Password != password)
        {
            // This stub answers 429 once RecordFailedSignIn's count for one email exceeds five;
            // Supabase Auth instead limits sign-in requests per IP address.
            return store.RecordFailedSignIn(email) > MaxFailedAttempts
                ? Error(429, "rate_limited", "Request rate limit reached")
                : Error(400, "invalid_credentials", "Invalid login credentials");
        }

        if (!user.EmailConfirmed)
            return Error(400, "email_not_confirmed", "Email not confirmed");

        store.ClearFailedSignIns(email);
        return Results.Json(store.IssueSession(user));
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new JsonObject { ["code"] = status, ["error_code"] = code, ["msg"] = message }, statusCode: status);
}
