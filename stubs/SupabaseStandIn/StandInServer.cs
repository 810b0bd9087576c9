// Stand-in for the Supabase backend (not the real service): sign-in, PostgREST subset, RPC,
// edge functions and signed storage URLs over the seed files in seed/, held in memory.
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace SupabaseStandIn;

[AttributeUsage(AttributeTargets.Method)]
public sealed class EdgeFunctionAttribute(string name) : Attribute { public string Name { get; } = name; }

[AttributeUsage(AttributeTargets.Method)]
public sealed class RpcAttribute(string name) : Attribute { public string Name { get; } = name; }

/// <summary>One call to an edge function or RPC: the caller (null when anonymous) and its JSON body.</summary>
public sealed record CallContext(Store Store, StandInUser User, JsonObject Body, HttpRequest Request);

public static class StandInServer
{
    public static WebApplication Create(string[] args, Store store = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        var app = builder.Build();
        store ??= Store.Load(Path.Combine(AppContext.BaseDirectory, "seed"));
        Map(app, store);
        return app;
    }

    /// <summary>Starts the stand-in in-process on a free loopback port (tests); returns its base URL.</summary>
    public static async Task<(WebApplication App, Store Store, string Url)> StartAsync()
    {
        var store = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed"));
        var app = Create(new[] { "--urls", "http://127.0.0.1:0" }, store);
        await app.StartAsync();
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        return (app, store, url);
    }

    private static void Map(WebApplication app, Store store)
    {
        var functions = FindHandlers<EdgeFunctionAttribute>(a => a.Name);
        var rpcs = FindHandlers<RpcAttribute>(a => a.Name);

        app.Use(async (context, next) =>
        {
            if (!context.Request.Path.StartsWithSegments("/storage") && context.Request.Headers["apikey"] != store.AnonKey)
            {
                await Results.Json(new { message = "Invalid API key" }, statusCode: 401).ExecuteAsync(context);
                return;
            }
            await next();
        });

        app.MapPost("/auth/v1/token", async (HttpRequest request, string grant_type) =>
            Auth.Token(store, grant_type, await ReadBody(request)));
        app.MapGet("/auth/v1/user", (HttpRequest request) =>
            Caller(store, request, out var user) is { } denied ? denied : Results.Json(new { id = user.Id, email = user.Email }));

        // Only POST is mapped for RPC, while PostgREST also accepts GET with the arguments in the
        // query string.
        app.MapPost("/rest/v1/rpc/{name}", async (HttpRequest request, string name) =>
            await Dispatch(rpcs, name, store, request));
        app.Map("/rest/v1/{table}", async (HttpRequest request, string table) =>
            Rest.Handle(store, table, request, await ReadBodyNode(request)));
        app.MapPost("/functions/v1/{name}", async (HttpRequest request, string name) =>
            await Dispatch(functions, name, store, request));
        app.MapGet("/storage/v1/object/sign/{**path}", (string path, string token) =>
            store.ReadSignedObject(path, token) is { } bytes
                ? Results.File(bytes, "application/octet-stream", Path.GetFileName(path))
                : Results.Json(new { statusCode = "400", error = "InvalidJWT", message = "invalid signature" }, statusCode: 400));
        app.MapGet("/storage/v1/object/public/{**path}", (string path) =>
            store.ReadPublicObject(path) is { } bytes
                ? Results.File(bytes, "application/octet-stream", Path.GetFileName(path))
                : Results.Json(new { statusCode = "404", error = "not_found", message = "Object not found" }, statusCode: 404));
    }

    /// <summary>Resolves the bearer token; returns a 401 result when it is missing, unknown or expired.</summary>
    public static IResult Caller(Store store, HttpRequest request, out StandInUser user)
    {
        var header = request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : "";
        user = store.UserForToken(token);
        return user == null ? Results.Json(new { message = "JWT expired" }, statusCode: 401) : null;
    }

    private static async Task<IResult> Dispatch(Dictionary<string, MethodInfo> handlers, string name, Store store, HttpRequest request)
    {
        if (!handlers.TryGetValue(name, out var method))
            return Results.Json(new { message = "Function not found: " + name }, statusCode: 404);
        if (Caller(store, request, out var user) is { } denied && !IsAnonKey(store, request))
            return denied;
        var result = method.Invoke(null, new object[] { new CallContext(store, user, await ReadBody(request), request) });
        return result is Task<IResult> task ? await task : (IResult)result;
    }

    private static bool IsAnonKey(Store store, HttpRequest request) =>
        request.Headers.Authorization.ToString() is var h && (h == "" || h == "Bearer " + store.AnonKey);

    private static Dictionary<string, MethodInfo> FindHandlers<TAttribute>(Func<TAttribute, string> name) where TAttribute : Attribute =>
        typeof(StandInServer).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            .Where(m => m.GetCustomAttribute<TAttribute>() != null)
            .ToDictionary(m => name(m.GetCustomAttribute<TAttribute>()));

    private static async Task<JsonNode> ReadBodyNode(HttpRequest request)
    {
        var text = await new StreamReader(request.Body).ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    private static async Task<JsonObject> ReadBody(HttpRequest request) =>
        await ReadBodyNode(request) as JsonObject ?? new JsonObject();
}
