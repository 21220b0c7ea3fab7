using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Wire shape for agent messages of a database.
/// </summary>
public sealed record HubWireAgentMessages
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Message fields stay as raw JSON elements, so no message schema is enforced here.
    /// </summary>
    [JsonPropertyName("messages")]
    public required Dictionary<string, JsonElement>[] Messages { get; init; }
}
