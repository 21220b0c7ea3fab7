using System.Text.Json;
using System.Text.Json.Serialization;
namespace Valberix.Core;

/// <summary>
/// A read-only projection over one task's failure record: the driver faults, the refusals,
/// and, when present, the stalls. The clean case is empty arrays.
/// </summary>
public sealed record HubWireDiagnostics
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("faults")]
    public required Dictionary<string, JsonElement>[] Faults { get; init; }

    [JsonPropertyName("refusals")]
    public required Dictionary<string, JsonElement>[] Refusals { get; init; }

    /// <summary>
    /// Unlike faults and refusals, stalls may be null, and then the key is left out of the written
    /// JSON rather than sent as null.
    /// </summary>
    [JsonPropertyName("stalls")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, JsonElement>[]? Stalls { get; init; }
}
