// Stand-in for the Supabase backend (not the real service): the in-memory data behind it.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SupabaseStandIn;

/// <summary>
/// Keeps users, REST tables with per-table read and write rules, storage objects and issued tokens
/// in memory, filled from a folder's JSON seed files; sessions and signed URLs are random hex
/// strings held in maps guarded by one lock.
/// </summary>
public sealed class StandInUser
{
    public string Id { get; init; }
    public string Email { get; init; }
    public string Password { get; init; }
    public bool EmailConfirmed { get; init; }
}

public enum Access { None, Anon, Signed, Owner, Admin }

/// <summary>Who may read and write a REST table, as row-level security would: owner rows are those whose
/// <see cref="OwnerColumn"/> is the caller's id (or whose <see cref="EmailColumn"/> is the caller's e-mail).</summary>
public sealed record TablePolicy(Access Read, Access Write, string OwnerColumn = "user_id", string EmailColumn = null);

public sealed partial class Store
{
    private readonly object _lock = new();
    private readonly Dictionary<string, (string UserId, DateTimeOffset ExpiresAt)> _accessTokens = new();
    private readonly Dictionary<string, string> _refreshTokens = new();
    private readonly Dictionary<string, (string Path, DateTimeOffset ExpiresAt)> _signedTokens = new();
    private readonly ConcurrentDictionary<string, int> _failedSignIns = new(StringComparer.OrdinalIgnoreCase);

    public string AnonKey { get; } = Environment.GetEnvironmentVariable("REVITBLOCKS_SUPABASE_ANON_KEY") ?? "YOUR_SUPABASE_ANON_KEY";
    public List<StandInUser> Users { get; } = new();
    public Dictionary<string, List<JsonObject>> Tables { get; } = new();
    public Dictionary<string, byte[]> Objects { get; } = new();
    /// <summary>Buckets whose objects anyone may read at /storage/v1/object/public/&lt;bucket&gt;/&lt;path&gt;.</summary>
    public HashSet<string> PublicBuckets { get; } = new();
    public Dictionary<string, TablePolicy> Policies { get; } = new()
    {
        ["revitblocks_pro_files"] = new(Access.Signed, Access.Admin),
        ["profiles"] = new(Access.Owner, Access.None, "id", "email"),
        ["revitblocks_pro_access"] = new(Access.Owner, Access.None),
        ["user_library_items"] = new(Access.Owner, Access.Owner),
        ["user_store_wishlist"] = new(Access.Owner, Access.Owner),
        ["user_library_categories"] = new(Access.Owner, Access.Owner),
        ["store_purchases"] = new(Access.Owner, Access.None, "user_id", "customer_email"),
        ["suite_product_registry"] = new(Access.Anon, Access.Admin),
    };
    public TimeSpan AccessTokenLifetime { get; } = TimeSpan.FromHours(1);

    /// <summary>Reads every seed file (*.json) of a folder: users, tables, public buckets and storage objects.</summary>
    public static Store Load(string seedDirectory)
    {
        var store = new Store();
        foreach (var file in Directory.GetFiles(seedDirectory, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            var seed = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            foreach (var u in seed["users"]?.AsArray() ?? new JsonArray())
                store.Users.Add(new StandInUser
                {
                    Id = (string)u["id"],
                    Email = (string)u["email"],
                    Password = (string)u["password"],
                    EmailConfirmed = (bool?)u["email_confirmed"] ?? true
                });
            foreach (var (name, rows) in seed["tables"]?.AsObject() ?? new JsonObject())
                store.Table(name).AddRange(rows!.AsArray().Select(r => r!.DeepClone().AsObject()));
            foreach (var bucket in seed["public_buckets"]?.AsArray() ?? new JsonArray())
                store.PublicBuckets.Add((string)bucket);
            foreach (var o in seed["objects"]?.AsArray() ?? new JsonArray())
                store.Objects[(string)o["path"]] = o["zip"] is JsonObject entries ? Zip(entries)
                    : o["base64"] != null ? Convert.FromBase64String((string)o["base64"])
                    : Encoding.UTF8.GetBytes((string)o["text"] ?? "");
        }
        // Seed files merge: a user id or e-mail in two files would make one user act as (and share the grants of) another.
        if (store.Users.GroupBy(u => u.Id).Concat(store.Users.GroupBy(u => u.Email.ToLowerInvariant())).FirstOrDefault(g => g.Count() > 1) is { } twice)
            throw new InvalidDataException("Seed user given twice: " + twice.Key);
        return store;
    }

    private static byte[] Zip(JsonObject entries)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write((string)text);
            }
        return buffer.ToArray();
    }

    public List<JsonObject> Table(string name)
    {
        lock (_lock)
        {
            if (!Tables.TryGetValue(name, out var rows))
                Tables[name] = rows = new List<JsonObject>();
            return rows;
        }
    }

    public object Sync => _lock;

    public StandInUser UserByEmail(string email) =>
        Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));

    public StandInUser UserForToken(string token)
    {
        lock (_lock)
            return token != null && _accessTokens.TryGetValue(token, out var t) && t.ExpiresAt > DateTimeOffset.UtcNow
                ? Users.FirstOrDefault(u => u.Id == t.UserId)
                : null;
    }

    /// <summary>Test-only: makes a user's issued access token expire now.</summary>
    public void ExpireAccessToken(string token)
    {
        lock (_lock)
            if (_accessTokens.TryGetValue(token, out var t))
                _accessTokens[token] = (t.UserId, DateTimeOffset.UtcNow.AddSeconds(-1));
    }

    public int RecordFailedSignIn(string email) => _failedSignIns.AddOrUpdate(email ?? "", 1, (_, n) => n + 1);
    public void ClearFailedSignIns(string email) => _failedSignIns.TryRemove(email ?? "", out _);

    public JsonObject IssueSession(StandInUser user)
    {
        var expiresAt = DateTimeOffset.UtcNow.Add(AccessTokenLifetime);
        // Access tokens here are random hex strings looked up in a map, unlike Supabase, which
        // issues signed JWTs that carry the user's claims.
        var access = NewToken();
        var refresh = NewToken();
        lock (_lock)
        {
            _accessTokens[access] = (user.Id, expiresAt);
            _refreshTokens[refresh] = user.Id;
        }
        return new JsonObject
        {
            ["access_token"] = access,
            ["token_type"] = "bearer",
            ["expires_in"] = (int)AccessTokenLifetime.TotalSeconds,
            ["expires_at"] = expiresAt.ToUnixTimeSeconds(),
            ["refresh_token"] = refresh,
            ["user"] = new JsonObject { ["id"] = user.Id, ["email"] = user.Email }
        };
    }

    /// <summary>Spends a refresh token; returns its user, or null when unknown or already spent.</summary>
    public StandInUser SpendRefreshToken(string refreshToken)
    {
        lock (_lock)
        {
            if (refreshToken == null || !_refreshTokens.Remove(refreshToken, out var userId))
                return null;
            return Users.FirstOrDefault(u => u.Id == userId);
        }
    }

    /// <summary>Issues a one-hour signed URL path for a storage object.</summary>
    public string SignObjectUrl(HttpRequest request, string path)
    {
        var token = NewToken();
        lock (_lock)
            _signedTokens[token] = (path, DateTimeOffset.UtcNow.AddHours(1));
        return $"{request.Scheme}://{request.Host}/storage/v1/object/sign/{path}?token={token}";
    }

    public byte[] ReadSignedObject(string path, string token)
    {
        lock (_lock)
            return token != null && _signedTokens.TryGetValue(token, out var t) && t.Path == path
                   && t.ExpiresAt > DateTimeOffset.UtcNow && Objects.TryGetValue(path, out var bytes)
                ? bytes
                : null;
    }

    public byte[] ReadPublicObject(string path) =>
        PublicBuckets.Contains(path.Split('/')[0]) && Objects.TryGetValue(path, out var bytes) ? bytes : null;

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}
