namespace Valberix.Core;

using System.Text.Json.Serialization;

/// <summary>The registered devices and their limit, as wire fields.</summary>
public sealed record HubWireDevices
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Required, so a reply with no devices field fails to deserialize.
    /// </summary>
    [JsonPropertyName("devices")]
    public required HubWireDevice[] Devices { get; init; }

    [JsonPropertyName("limit")]
    public required long Limit { get; init; }
}
