using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Envelope returned by <c>GET /v1/agents/chatapp/kpis</c> and
/// <c>GET /v1/agents/launcher/kpis</c> (App §39.5.1.3, LauncherApp §10).
/// </summary>
public sealed record HubWireKpis
{
    /// <summary>Agent name; elided from the wire when unset.</summary>
    [JsonPropertyName("agent")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Agent { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Rows hold raw JsonElement values, so KPI fields of any JSON type pass through without a
    /// fixed schema.
    /// </summary>
    [JsonPropertyName("kpis")]
    public required Dictionary<string, JsonElement>[] Kpis { get; init; }
}
