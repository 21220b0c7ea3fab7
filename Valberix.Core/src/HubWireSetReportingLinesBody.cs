/*
 * Request body that sends reporting lines together with base_sha256, Db and request_id; all four
 * are required.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireSetReportingLinesBody
{
    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Written as a JSON array, one element per item, in array order.
    /// </summary>
    [JsonPropertyName("lines")]
    public required HubWireSetReportingLinesBodyLinesItem[] Lines { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}
