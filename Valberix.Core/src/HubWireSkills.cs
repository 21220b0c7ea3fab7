/*
 * Lists skills for a db, each skill a map of raw JSON values, optionally scoped to one agent.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core
{
    public sealed record HubWireSkills
    {
        /// <summary>
        /// A null Agent is left out of the output JSON rather than written as null.
        /// </summary>
        [JsonPropertyName("agent")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Agent { get; init; }

        [JsonPropertyName("db")]
        public required string Db { get; init; }

        [JsonPropertyName("skills")]
        public required Dictionary<string, JsonElement>[] Skills { get; init; }
    }
}
