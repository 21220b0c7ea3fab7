/*
 * Pairs a db name with a settings map that keeps each value as a raw JsonElement, so any JSON
 * value type fits under a key.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core
{
    public sealed record HubWireSettings
    {
        [JsonPropertyName("db")]
        public required string Db { get; init; }

        [JsonPropertyName("settings")]
        public required Dictionary<string, JsonElement> Settings { get; init; }
    }
}
