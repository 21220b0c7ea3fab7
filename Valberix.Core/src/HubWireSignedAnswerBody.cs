/*
 * Holds a signed answer body that pairs a statement and its signature with a numeric choice, a db
 * and a request_id; all five are required.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core
{
    public sealed record HubWireSignedAnswerBody
    {
        /// <summary>
        /// Choice is a 64-bit integer, so under default serializer options its JSON value must be a
        /// number, not a quoted string.
        /// </summary>
        [JsonPropertyName("choice")]
        public required long Choice { get; init; }

        [JsonPropertyName("db")]
        public required string Db { get; init; }

        [JsonPropertyName("request_id")]
        public required string RequestId { get; init; }

        [JsonPropertyName("signature")]
        public required string Signature { get; init; }

        [JsonPropertyName("statement")]
        public required string Statement { get; init; }
    }
}
