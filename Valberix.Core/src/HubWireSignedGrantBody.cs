/*
 * Holds a signed grant body: a statement with its signature plus db and request_id, all required
 * strings, shaped like the signed answer body without its choice.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core
{
    public sealed record HubWireSignedGrantBody
    {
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
