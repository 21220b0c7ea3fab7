/*
 * Wraps one required db string, serialized under the key db.
 */
using System.Text.Json.Serialization;
namespace Valberix.Core;
public sealed record HubWireDownloadQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}
