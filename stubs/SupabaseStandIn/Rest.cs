// Stand-in for PostgREST (not the real service): select, filters, or, order, limit/Range, upsert,
// PATCH and DELETE over the in-memory tables, with row-level security as Store.Policies gives it.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SupabaseStandIn;

public static class Rest
{
    /// <summary>Seed values name the stand-in's own address (image and installer URLs) with this; reads give the request's host.</summary>
    private const string BaseUrlPlaceholder = "{base_url}";

    private static readonly HashSet<string> Reserved = new() { "select", "order", "limit", "on_conflict" };

    public static IResult Handle(Store store, string table, HttpRequest request, JsonNode body)
    {
        if (!store.Policies.TryGetValue(table, out var policy))
            return Error(404, "42P01", $"relation \"public.{table}\" does not exist");

        StandInUser user = null;
        var write = !HttpMethods.IsGet(request.Method);
        var access = write ? policy.Write : policy.Read;
        if (access == Access.None)
            return Error(403, "42501", $"permission denied for table {table}");
        if (access != Access.Anon && StandInServer.Caller(store, request, out user) is { } denied)
            return denied;
        if (access == Access.Admin && !store.IsAdmin(user))
            return Error(403, "42501", $"permission denied for table {table}");

        bool Visible(JsonObject row) => policy.Read != Access.Owner || user == null || Owns(policy, user, row);

        lock (store.Sync)
        {
            var rows = store.Table(table);
            var matching = rows.Where(Visible).Where(r => Matches(r, request.Query)).ToList();
            var representation = request.Headers["Prefer"].ToString().Contains("return=representation");

            if (HttpMethods.IsGet(request.Method))
                return Select(Page(Order(matching, request.Query["order"]), request), request.Query["select"], $"{request.Scheme}://{request.Host}");

            if (HttpMethods.IsPost(request.Method))
            {
                var inserted = new List<JsonObject>();
                var merge = request.Headers["Prefer"].ToString().Contains("resolution=merge-duplicates");
                var conflictColumns = request.Query["on_conflict"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in body is JsonArray array ? array.Select(n => n.AsObject()) : new[] { body?.AsObject() ?? new JsonObject() })
                {
                    var row = item.DeepClone().AsObject();
                    if (policy.Write == Access.Owner)
                    {
                        row[policy.OwnerColumn] ??= user.Id;
                        if ((string)row[policy.OwnerColumn] != user.Id)
                            return Error(403, "42501", $"new row violates row-level security policy for table \"{table}\"");
                    }

                    // Without on_conflict no column is compared, so a repeated id or an upsert
                    // adds another row, whereas PostgREST matches on the primary key.
                    var existing = conflictColumns.Length == 0 ? null : rows.FirstOrDefault(r => conflictColumns.All(c => Text(r[c]) == Text(row[c])));
                    if (existing != null && !merge)
                        return Error(409, "23505", "duplicate key value violates unique constraint");
                    if (existing != null)
                    {
                        foreach (var (key, value) in row)
                            if (key != "id")
                                existing[key] = value?.DeepClone();
                        inserted.Add(existing);
                        continue;
                    }

                    row["id"] ??= Guid.NewGuid().ToString();
                    row["created_at"] ??= DateTimeOffset.UtcNow.ToString("o");
                    rows.Add(row);
                    inserted.Add(row);
                }
                return representation ? Results.Json(new JsonArray(inserted.Select(r => (JsonNode)r.DeepClone()).ToArray()), statusCode: 201) : Results.StatusCode(201);
            }

            if (HttpMethods.IsPatch(request.Method))
            {
                foreach (var row in matching)
                    foreach (var (key, value) in body?.AsObject() ?? new JsonObject())
                        if (key != policy.OwnerColumn || policy.Write != Access.Owner)
                            row[key] = value?.DeepClone();
                return representation ? Results.Json(new JsonArray(matching.Select(r => (JsonNode)r.DeepClone()).ToArray())) : Results.NoContent();
            }

            if (HttpMethods.IsDelete(request.Method))
            {
                rows.RemoveAll(matching.Contains);
                return representation ? Results.Json(new JsonArray(matching.Select(r => (JsonNode)r.DeepClone()).ToArray())) : Results.NoContent();
            }
        }

        return Error(405, "PGRST105", "Method not allowed");
    }

    private static bool Owns(TablePolicy policy, StandInUser user, JsonObject row) =>
        (string)row[policy.OwnerColumn] == user.Id ||
        (policy.EmailColumn != null && string.Equals((string)row[policy.EmailColumn], user.Email, StringComparison.OrdinalIgnoreCase));

    private static bool Matches(JsonObject row, IQueryCollection query)
    {
        foreach (var (key, values) in query)
        {
            if (Reserved.Contains(key))
                continue;
            foreach (var value in values)
            {
                var ok = key == "or"
                    ? SplitTopLevel(value.Trim().TrimStart('(').TrimEnd(')')).Any(c => Condition(row, c))
                    : Test(row[key], value);
                if (!ok)
                    return false;
            }
        }
        return true;
    }

    /// <summary>One "column.op.value" condition of an or=(...) list.</summary>
    private static bool Condition(JsonObject row, string condition)
    {
        var dot = condition.IndexOf('.');
        return dot > 0 && Test(row[condition.Substring(0, dot)], condition.Substring(dot + 1));
    }

    /// <summary>Tests a cell against "op.value" (eq, is, like).</summary>
    private static bool Test(JsonNode cell, string filter)
    {
        var dot = filter.IndexOf('.');
        if (dot < 0)
            return false;
        var op = filter.Substring(0, dot);
        var value = filter.Substring(dot + 1);
        var text = Text(cell);
        switch (op)
        {
            case "eq": return text != null && text == value;
            case "is": return value == "null" ? text == null : text == value;
            case "like": return text != null && Like(value).IsMatch(text);
            // Only eq, is and like are known here; any other operator (neq, gt, in, ilike and so
            // on) fails the row and drops it, while PostgREST supports them.
            default: return false;
        }
    }

    /// <summary>
    /// Only * and % act as wildcards here, and _ matches itself; in the SQL LIKE that PostgREST
    /// runs, _ matches any single character.
    /// </summary>
    private static Regex Like(string pattern) =>
        new("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("%", ".*") + "$", RegexOptions.Singleline);

    private static List<string> SplitTopLevel(string list)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        var quoted = false;
        for (var i = 0; i < list.Length; i++)
        {
            var c = list[i];
            if (c == '"') quoted = !quoted;
            else if (!quoted && c == '(') depth++;
            else if (!quoted && c == ')') depth--;
            else if (!quoted && depth == 0 && c == ',')
            {
                parts.Add(list.Substring(start, i - start));
                start = i + 1;
            }
        }
        parts.Add(list.Substring(start));
        return parts.Where(p => p.Length > 0).ToList();
    }

    /// <summary>The cell as PostgREST compares it in a filter: strings as they are, booleans lower case, null as null.</summary>
    public static string Text(JsonNode cell) => cell switch
    {
        null => null,
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonValue v when v.TryGetValue<bool>(out var b) => b ? "true" : "false",
        _ => cell.ToJsonString()
    };

    private static IEnumerable<JsonObject> Order(List<JsonObject> rows, string order)
    {
        if (string.IsNullOrWhiteSpace(order))
            return rows;
        IOrderedEnumerable<JsonObject> sorted = null;
        foreach (var term in order.Split(','))
        {
            var parts = term.Split('.');
            var column = parts[0];
            // Only desc is read from a term, so nullsfirst and nullslast are ignored, while
            // PostgREST applies them.
            var descending = parts.Contains("desc");
            var comparer = Comparer<JsonNode>.Create((a, b) => CompareCells(a, b, descending));
            sorted = sorted == null ? rows.OrderBy(r => r[column], comparer) : sorted.ThenBy(r => r[column], comparer);
        }
        return sorted;
    }

    /// <summary>PostgREST's default null order: nulls last ascending, first descending.</summary>
    private static int CompareCells(JsonNode a, JsonNode b, bool descending)
    {
        if (a == null || b == null)
            return a == b ? 0 : (a == null) == descending ? -1 : 1;
        var result = a is JsonValue va && b is JsonValue vb && va.TryGetValue<double>(out var da) && vb.TryGetValue<double>(out var db)
            ? da.CompareTo(db)
            : string.CompareOrdinal(Text(a), Text(b));
        return descending ? -result : result;
    }

    private static IEnumerable<JsonObject> Page(IEnumerable<JsonObject> rows, HttpRequest request)
    {
        var range = request.Headers["Range"].ToString();
        // Only a closed "from-to" range is read, and no Content-Range header is sent back;
        // PostgREST also accepts an open range such as "10-" and reports Content-Range.
        var match = Regex.Match(range, @"^(\d+)-(\d+)$");
        if (match.Success)
        {
            var from = int.Parse(match.Groups[1].Value);
            rows = rows.Skip(from).Take(int.Parse(match.Groups[2].Value) - from + 1);
        }
        if (int.TryParse(request.Query["limit"], out var limit))
            rows = rows.Take(limit);
        return rows;
    }

    private static IResult Select(IEnumerable<JsonObject> rows, string select, string baseUrl)
    {
        var columns = string.IsNullOrWhiteSpace(select) || select == "*" ? null : select.Split(',').Select(c => c.Trim()).ToList();
        var result = new JsonArray();
        foreach (var row in rows)
        {
            if (columns == null)
            {
                result.Add(row.DeepClone());
                continue;
            }
            var picked = new JsonObject();
            foreach (var column in columns)
                picked[column] = row[column]?.DeepClone();
            result.Add(picked);
        }
        return Results.Content(result.ToJsonString().Replace(BaseUrlPlaceholder, baseUrl), "application/json");
    }

    public static IResult Error(int status, string code, string message) =>
        Results.Json(new JsonObject { ["code"] = code, ["message"] = message, ["details"] = null, ["hint"] = null }, statusCode: status);
}
