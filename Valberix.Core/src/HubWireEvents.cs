using System.Text.Json;
using System.Text.Json.Serialization;
namespace Valberix.Core;

/// <summary>
/// One page of a task's positioned event tail. `next` is written only when it is set,
/// and is absent once the tail is caught up.
/// </summary>
public sealed record HubWireEvents
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Unlike next, this key is always written and required on read, so an empty page must still
    /// carry it.
    /// </summary>
    [JsonPropertyName("events")]
    public required Dictionary<string, JsonElement>[] Events { get; init; }

    [JsonPropertyName("next")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Next { get; init; }

    [JsonPropertyName("task")]
    public required long Task { get; init; }
}
