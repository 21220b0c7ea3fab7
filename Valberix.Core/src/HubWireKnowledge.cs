using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// One knowledge-index row from the §39.5.1 Hub wire. <see cref="Source"/> is optional on
/// some DBs and elided from the wire when unset.
/// </summary>
public sealed record HubWireKnowledge
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("path")]
    public required string Path { get; init; }

    /// <summary>
    /// Only null is skipped when writing, and an empty string is still sent. Reading a body without
    /// this field leaves it null.
    /// </summary>
    [JsonPropertyName("source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Source { get; init; }

    [JsonPropertyName("text")]
    public required string Text { get; init; }

    [JsonPropertyName("title")]
    public required string Title { get; init; }
}
