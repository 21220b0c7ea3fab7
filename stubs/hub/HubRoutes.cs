// Stands in for the hub's route table (the HTTP server on the owner's machine that runs the agents):
// one handler per method and route pattern, with the request as the hub reads it and the answer it gives.
using System.Collections.Specialized;
using System.Text.Json.Nodes;

namespace Valberix.Stubs.Hub;

/// <summary>Handlers by method and pattern ("ui/mobile/chat/{agent}": a {name} part takes one path part).</summary>
public sealed class HubRoutes
{
    private readonly List<(string Method, string[] Parts, Func<HubRequest, Task<object?>> Handler, bool Open, bool Locked)> routes = new();

    /// <summary>A read; <paramref name="open"/> routes take no device key (health, enrollment, the claim).</summary>
    public void Get(string pattern, Func<HubRequest, object?> handler, bool open = false) =>
        Add("GET", pattern, r => Task.FromResult(handler(r)), open, true);

    /// <summary>A write: the fleet's token moves after each 200, so live readers wake.</summary>
    public void Post(string pattern, Func<HubRequest, object?> handler, bool open = false) =>
        Add("POST", pattern, r => Task.FromResult(handler(r)), open, true);

    /// <summary>A handler that waits (the live routes): it runs outside the fleet's lock and takes it itself.</summary>
    public void GetAsync(string pattern, Func<HubRequest, Task<object?>> handler, bool open = false) =>
        Add("GET", pattern, handler, open, false);

    private void Add(string method, string pattern, Func<HubRequest, Task<object?>> handler, bool open, bool locked) =>
        routes.Add((method, pattern.Trim('/').Split('/'), handler, open, locked));

    internal (Func<HubRequest, Task<object?>> Handler, bool Open, bool Locked, Dictionary<string, string> Params)? Find(string method, string path)
    {
        var parts = path.Trim('/').Split('/');
        foreach (var route in routes)
        {
            if (route.Method != method || route.Parts.Length != parts.Length) continue;
            var found = new Dictionary<string, string>();
            var fits = true;
            for (var i = 0; i < parts.Length && fits; i++)
            {
                if (route.Parts[i].StartsWith('{')) found[route.Parts[i].Trim('{', '}')] = Uri.UnescapeDataString(parts[i]);
                else fits = route.Parts[i] == parts[i];
            }
            if (fits) return (route.Handler, route.Open, route.Locked, found);
        }
        return null;
    }
}

/// <summary>One request as a handler sees it.</summary>
public sealed class HubRequest
{
    public required HubStandIn Hub { get; init; }
    public required string Method { get; init; }
    public required string Path { get; init; }
    public required IReadOnlyDictionary<string, string> Params { get; init; }
    public required NameValueCollection Query { get; init; }
    public required NameValueCollection Headers { get; init; }
    /// <summary>The body's bytes as sent (an upload), and the body read as a JSON object where it is one.</summary>
    public required byte[] Bytes { get; init; }
    public JsonObject? Body { get; init; }
    /// <summary>The Bearer key, and the device that holds it (null on open routes without one).</summary>
    public string? Key { get; init; }
    public JsonObject? Device { get; init; }

    /// <summary>The fleet held in memory; handlers change it under the stand-in's lock.</summary>
    public JsonObject Fleet => Hub.Fleet;
    public string? RequestId => Body?["request_id"]?.GetValue<string>() ?? Headers["X-Fleet-Request-Id"];
    public string? Client => Headers["X-Fleet-Client"];
    public string Param(string name) => Params[name];
    public long Id(string name = "id") => long.TryParse(Params[name], out var id) ? id : -1;
    public string? Text(string name) => Body?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}

/// <summary>An answer other than a plain JSON 200: a refusal, or bytes with their own headers.</summary>
public sealed class HubReply
{
    public int Status { get; init; } = 200;
    public JsonNode? Json { get; init; }
    public byte[]? Bytes { get; init; }
    public string ContentType { get; init; } = "application/json";
    public Dictionary<string, string> Headers { get; init; } = new();

    /// <summary>A refusal as the hub words one: {error, auth, code}.</summary>
    public static HubReply Refuse(int status, string error, string? auth = null, string? code = null)
    {
        var json = new JsonObject { ["error"] = error };
        if (auth is not null) json["auth"] = auth;
        if (code is not null) json["code"] = code;
        return new HubReply { Status = status, Json = json };
    }

    /// <summary>A refusal in the hub's own words as plain text (the claim's answer is read as words).</summary>
    public static HubReply Words(int status, string words) =>
        new() { Status = status, Bytes = System.Text.Encoding.UTF8.GetBytes(words), ContentType = "text/plain; charset=utf-8" };

    public static HubReply Raw(byte[] bytes, string contentType, params (string Name, string Value)[] headers) =>
        new() { Bytes = bytes, ContentType = contentType, Headers = headers.ToDictionary(h => h.Name, h => h.Value) };
}
