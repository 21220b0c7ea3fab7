/*
 * Maps one device entry to JSON fields; the four required fields are always written, while
 * CodeExpires, LastSeen, Since and ThisDevice are dropped from output when null.
 */
namespace Valberix.Core;

using System.Text.Json.Serialization;

/// <summary>One registered hardware binding.</summary>
public sealed record HubWireDevice
{
    [JsonPropertyName("address")]
    public required string Address { get; init; }

    /// <summary>
    /// CodeExpires, LastSeen and Since are doubles, like the From and To of a costs report.
    /// </summary>
    [JsonPropertyName("code_expires")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CodeExpires { get; init; }

    [JsonPropertyName("device")]
    public required string Device { get; init; }

    [JsonPropertyName("key")]
    public required bool Key { get; init; }

    [JsonPropertyName("label")]
    public required string Label { get; init; }

    [JsonPropertyName("last_seen")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? LastSeen { get; init; }

    [JsonPropertyName("since")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Since { get; init; }

    /// <summary>
    /// ThisDevice is nullable, so an absent value stays distinct from false.
    /// </summary>
    [JsonPropertyName("this_device")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ThisDevice { get; init; }
}
