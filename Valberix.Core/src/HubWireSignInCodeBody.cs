/*
 * Holds a sign-in-by-code request body with three required JSON strings: code, db and request_id;
 * deserializing JSON that lacks any of them throws.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core
{
    public sealed record HubWireSignInCodeBody
    {
        [JsonPropertyName("code")]
        public required string Code { get; init; }

        [JsonPropertyName("db")]
        public required string Db { get; init; }

        [JsonPropertyName("request_id")]
        public required string RequestId { get; init; }
    }
}
