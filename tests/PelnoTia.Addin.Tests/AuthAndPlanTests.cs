/*
 * Runs the add-in's auth and plan services against the shared test backend. The tests cover
 * password sign-in, saving and restoring a session, refused sign-ins, refreshing an expired
 * session, and plan access in both the modern result and the older snake_case shape. Grants made
 * here change the shared Store and nothing in this file removes them, so only the Dora account
 * carries granted plan fields.
 */
using System.Text.Json.Nodes;
using PelnoTia.Addin.Modern.Localization;
using PelnoTia.Addin.Modern.Services;
using PelnoTia.Addin.Services;
using Xunit;

namespace PelnoTia.Addin.Tests;

public class AuthAndPlanTests
{
    private const string Dora = "dora@revitblocks.test";
    private const string DoraPassword = "Senha#Dora4";

    [Fact]
    public async Task SignInReadsTheUserAndKeepsTheSavedSessionUntilLogout()
    {
        var auth = new ModernAuthService();
        var session = await auth.SignInAsync(TestBackend.Ana, TestBackend.Passwords[TestBackend.Ana]);
        Assert.Equal(TestBackend.Ana, (await auth.GetCurrentUserAsync(session.AccessToken)).Email);
        Assert.False(auth.IsExpired(session));

        // Save and Load run on separate ModernSessionStore instances, so the session has to be
        // read back by an instance other than the one that wrote it.
        new ModernSessionStore().Save(session, TestBackend.Ana);
        var restored = auth.FromStoredSession(new ModernSessionStore().Load());
        Assert.Equal((session.AccessToken, session.RefreshToken, TestBackend.Ana), (restored.AccessToken, restored.RefreshToken, restored.User.Email));
        Assert.Equal(session.AccessToken, auth.GetSavedSession().AccessToken);

        auth.Logout();
        Assert.Null(new ModernSessionStore().Load());
        Assert.Null(auth.GetSavedSession());
    }

    [Fact]
    public async Task RefusedSignInsCarryTheirErrorCodes()
    {
        var auth = new ModernAuthService();
        Assert.Equal("invalid_credentials", (await Assert.ThrowsAsync<ModernAuthException>(() => auth.SignInAsync(TestBackend.Bruno, "errada"))).ErrorCode);
        Assert.Equal("email_not_confirmed", (await Assert.ThrowsAsync<ModernAuthException>(() => auth.SignInAsync(TestBackend.Carla, TestBackend.Passwords[TestBackend.Carla]))).ErrorCode);
    }

    [Fact]
    public async Task ExpiredSessionIsRefreshedOnceWithItsRefreshToken()
    {
        var auth = new ModernAuthService();
        var session = await auth.SignInAsync(Dora, DoraPassword);
        // The two expiries are independent. The Store change makes the server reject the token,
        // while the past ExpiresAt makes IsExpired report the session as expired on the client.
        TestBackend.Store.ExpireAccessToken(session.AccessToken);
        session.ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds();
        Assert.True(auth.IsExpired(session));
        await Assert.ThrowsAsync<ModernAuthException>(() => auth.GetCurrentUserAsync(session.AccessToken));

        var refreshed = await auth.RefreshSessionAsync(session.RefreshToken);
        Assert.Equal(Dora, (await auth.GetCurrentUserAsync(refreshed.AccessToken)).Email);
        Assert.Equal(refreshed.RefreshToken, auth.GetSavedSession().RefreshToken);
        // The first refresh spent the old refresh token, so using it a second time has to be
        // refused.
        await Assert.ThrowsAsync<ModernAuthException>(() => auth.RefreshSessionAsync(session.RefreshToken));
    }

    [Fact]
    public async Task NewUserIsOnTheFreePlanInBothShapes()
    {
        // Bruno gets no grant anywhere in this file, so both services must report the free plan.
        var (_, token) = await TestBackend.SignInAsync(TestBackend.Bruno);
        var modern = await new ModernPlanAccessService().CheckPlanAccessAsync(token);
        Assert.True(modern.Success);
        Assert.Equal(ModernLocalization.PlanFree, modern.CommercialPlanStatusText);

        var plan = await new PlanAccessService().CheckPlanAccessAsync(token);
        Assert.Equal(("free", true, TestBackend.Bruno), (plan.plan_code, plan.is_active, plan.user_email));
        Assert.False(plan.has_pro_access || plan.has_addin_access || plan.has_curadoria_access || plan.is_founder);
    }

    [Fact]
    public async Task GrantedProThenFounderPlanReadsAsSuch()
    {
        var token = (await new ModernAuthService().SignInAsync(Dora, DoraPassword)).AccessToken;
        // Store.Grant merges new fields into a user's earlier grants. The is_founder grant below
        // therefore keeps these pro fields, which the final assertion needs.
        TestBackend.Store.Grant(Dora, new JsonObject { ["plan_code"] = "pro_monthly", ["plan_label"] = "PRO Mensal", ["has_pro_access"] = true, ["has_addin_access"] = true });
        var modern = await new ModernPlanAccessService().CheckPlanAccessAsync(token);
        Assert.Equal(ModernLocalization.FormatText(ModernLocalization.PlanActiveFormat, ModernLocalization.PlanProMonthly), modern.CommercialPlanStatusText);

        TestBackend.Store.Grant(Dora, new JsonObject { ["is_founder"] = true });
        Assert.Equal(ModernLocalization.PlanFounderActive, (await new ModernPlanAccessService().CheckPlanAccessAsync(token)).CommercialPlanStatusText);
        var plan = await new PlanAccessService().CheckPlanAccessAsync(token);
        Assert.True(plan.is_founder && plan.has_pro_access && plan.has_addin_access && plan.is_active);
    }

    [Fact]
    public async Task BadTokenGivesTheExpiredSessionAnswer()
    {
        var modern = await new ModernPlanAccessService().CheckPlanAccessAsync("token-invalido");
        Assert.False(modern.Success);
        Assert.Contains("JWT expired", modern.Error);
        Assert.Contains("JWT expired", (await Assert.ThrowsAsync<Exception>(() => new PlanAccessService().CheckPlanAccessAsync("token-invalido"))).Message);
    }
}
