/*
 * Holds a settle-outcome request body: db, finding and request_id are required strings, while note
 * is optional.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core
{
    public sealed record HubWireSettleOutcomeBody
    {
        [JsonPropertyName("db")]
        public required string Db { get; init; }

        [JsonPropertyName("finding")]
        public required string Finding { get; init; }

        /// <summary>
        /// When Note is null, the "note" key is left out of the serialized JSON rather than written
        /// as null.
        /// </summary>
        [JsonPropertyName("note")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Note { get; init; }

        [JsonPropertyName("request_id")]
        public required string RequestId { get; init; }
    }
}
