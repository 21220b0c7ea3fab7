using System.Text.Json.Serialization;
namespace Valberix.Core;

/// <summary>
/// The request that closes the driver's window on a standing thread, with an optional reason.
/// </summary>
public sealed record HubWireEndStandingBody
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    /// <summary>
    /// Why is optional; when it is null the key is left out of the written JSON entirely.
    /// </summary>
    [JsonPropertyName("why")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Why { get; init; }
}
