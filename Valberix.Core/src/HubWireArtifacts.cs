/*
 * Artifacts for one task: each is a free-form JSON object with string keys and values kept as
 * unparsed JsonElement.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireArtifacts
{
    [JsonPropertyName("artifacts")]
    public required Dictionary<string, JsonElement>[] Artifacts { get; init; }
    [JsonPropertyName("db")]
    public required string Db { get; init; }
    [JsonPropertyName("task")]
    public required long Task { get; init; }
}
