/*
 * Starts the backend server once for the whole test assembly, through a module initializer, and
 * exposes its Store and base Url to every test class. It first points XDG_DATA_HOME and
 * LOCALAPPDATA at a fresh temp folder and sets the Supabase key and URL variables the add-in
 * reads. SignInAsync does a password sign-in over HTTP, and it works only for the users listed in
 * Passwords.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using SupabaseStandIn;

namespace PelnoTia.Addin.Tests;

/// <summary>Starts the backend stand-in in-process before any test and points the add-in at it.</summary>
public static class TestBackend
{
    public const string Ana = "ana@revitblocks.test";
    public const string Bruno = "bruno@revitblocks.test";
    public const string Carla = "carla@revitblocks.test";
    /// <summary>
    /// SignInAsync works only for these three emails; any other email throws KeyNotFoundException
    /// at the lookup.
    /// </summary>
    public static readonly Dictionary<string, string> Passwords = new()
    {
        [Ana] = "Senha#Ana1", [Bruno] = "Senha#Bruno2", [Carla] = "Senha#Carla3"
    };

    public static Store Store { get; private set; }
    public static string Url { get; private set; }

    /// <summary>
    /// A module initializer runs before any other code in the test assembly, so every test finds
    /// the server running and the variables set.
    /// </summary>
    [ModuleInitializer]
    internal static void Start()
    {
        var home = Directory.CreateTempSubdirectory("pelnotia-tests-").FullName;
        // Both variables are set because .NET resolves the local application data folder from
        // XDG_DATA_HOME on Unix and from LOCALAPPDATA on Windows.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", home);
        Environment.SetEnvironmentVariable("REVITBLOCKS_SUPABASE_ANON_KEY", "test-anon-key");
        (_, Store, Url) = StandInServer.StartAsync().GetAwaiter().GetResult();
        // Set only after the start, because the URL is known only once the server is running.
        Environment.SetEnvironmentVariable("REVITBLOCKS_SUPABASE_URL", Url);
    }

    /// <summary>Signs a seeded user in straight against the stand-in; returns (user id, access token).</summary>
    public static async Task<(string UserId, string Token)> SignInAsync(string email)
    {
        using var client = new HttpClient();
        // Requests carry the store's anon key in the apikey header.
        client.DefaultRequestHeaders.Add("apikey", Store.AnonKey);
        var response = await client.PostAsJsonAsync(Url + "/auth/v1/token?grant_type=password", new { email, password = Passwords[email] });
        var session = JsonNode.Parse(await response.Content.ReadAsStringAsync());
        return ((string)session["user"]["id"], (string)session["access_token"]);
    }
}
