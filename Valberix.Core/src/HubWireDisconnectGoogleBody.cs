/*
 * Holds a JSON body of three required strings, account, db and request_id, each under its
 * snake_case key.
 */
using System.Text.Json.Serialization;
namespace Valberix.Core;
public sealed record HubWireDisconnectGoogleBody
{
    [JsonPropertyName("account")]
    public required string Account { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}
