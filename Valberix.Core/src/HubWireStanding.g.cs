using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireStanding
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("standing")]
    public required Dictionary<string, JsonElement>[] Standing { get; init; }
}
