// Stand-in for the Supabase backend (not the real service): plan, founder and admin role per user.
// Every user is on the free plan; only a test's own in-process call to Grant changes that.
using System.Text.Json.Nodes;

namespace SupabaseStandIn;

public sealed partial class Store
{
    private readonly Dictionary<string, JsonObject> _grants = new();

    /// <summary>The plan-access fields of a user: the free plan, with whatever a test granted on top.</summary>
    public JsonObject PlanOf(StandInUser user)
    {
        var plan = new JsonObject
        {
            ["success"] = true,
            ["authenticated"] = true,
            ["user_id"] = user.Id,
            ["user_email"] = user.Email,
            ["plan_code"] = "free",
            ["plan_label"] = "Grátis",
            ["status"] = "active",
            ["is_active"] = true,
            ["is_founder"] = false,
            ["has_pro_access"] = false,
            ["has_addin_access"] = false,
            ["has_curadoria_access"] = false,
            ["is_admin"] = false,
            ["admin_role"] = null,
            ["current_period_start"] = null,
            ["current_period_end"] = null
        };
        lock (Sync)
            if (_grants.TryGetValue(user.Id, out var granted))
                foreach (var (key, value) in granted)
                    plan[key] = value?.DeepClone();
        return plan;
    }

    public bool IsAdmin(StandInUser user) => user != null && (bool?)PlanOf(user)["is_admin"] == true;

    /// <summary>Test-only: grants plan fields (plan_code, is_founder, has_addin_access, is_admin, ...) to a user.</summary>
    public void Grant(string email, JsonObject fields)
    {
        var user = UserByEmail(email) ?? throw new ArgumentException("Unknown user " + email);
        lock (Sync)
        {
            if (!_grants.TryGetValue(user.Id, out var granted))
                _grants[user.Id] = granted = new JsonObject();
            foreach (var (key, value) in fields)
                granted[key] = value?.DeepClone();
        }
    }
}

public sealed partial class Store
{
    private readonly Dictionary<string, int> _linkUses = new();

    /// <summary>Counts one use of a download link; renew starts a new link. False once the link is spent.</summary>
    public bool UseDownloadLink(string linkKey, bool renew, int usesPerLink)
    {
        lock (Sync)
        {
            var used = renew ? 0 : _linkUses.GetValueOrDefault(linkKey);
            if (used >= usesPerLink)
                return false;
            _linkUses[linkKey] = used + 1;
            return true;
        }
    }

    public bool HasPackage(StandInUser user, string referenceId)
    {
        lock (Sync)
            return referenceId != null && Table("revitblocks_pro_access").Any(r => (string)r["user_id"] == user.Id && (string)r["reference_id"] == referenceId);
    }

    /// <summary>Test-only: gives a user a legacy package (a revitblocks_pro_access row).</summary>
    public void GrantPackage(string email, string referenceId)
    {
        var user = UserByEmail(email) ?? throw new ArgumentException("Unknown user " + email);
        lock (Sync)
            Table("revitblocks_pro_access").Add(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["user_id"] = user.Id, ["reference_id"] = referenceId });
    }
}
