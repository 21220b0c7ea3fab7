/*
 * Holds a machine sign-in request body whose db, request_id and runtime are required strings that
 * must be present when read from JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core
{
    public sealed record HubWireSignInMachineBody
    {
        [JsonPropertyName("db")]
        public required string Db { get; init; }

        [JsonPropertyName("request_id")]
        public required string RequestId { get; init; }

        [JsonPropertyName("runtime")]
        public required string Runtime { get; init; }
    }
}
