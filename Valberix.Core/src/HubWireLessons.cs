using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Envelope returned by <c>GET /v1/agents/chatapp/lessons</c> and
/// <c>GET /v1/agents/launcher/lessons</c> (App §39.5.1.4, Launcher §10).
/// When <see cref="Agent"/> is set (Hub cross-agent view) each lesson row
/// carries <c>owner_pubkey_hex</c> so a caller can distinguish <c>me</c>
/// from <c>peer</c>.
/// </summary>
public sealed record HubWireLessons
{
    /// <summary>
    /// Required here, unlike Agent on HubWireKpis, so a response without "agent" fails to
    /// deserialize.
    /// </summary>
    [JsonPropertyName("agent")]
    public required string Agent { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("lessons")]
    public required Dictionary<string, JsonElement>[] Lessons { get; init; }

    /// <summary>
    /// Read as its own count, and nothing here ties it to Lessons.Length.
    /// </summary>
    [JsonPropertyName("total")]
    public required long Total { get; init; }
}
