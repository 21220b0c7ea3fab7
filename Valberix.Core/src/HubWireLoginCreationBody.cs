/*
 * Carries four login-time fields as a JSON body; since every property is required,
 * System.Text.Json deserialization throws when any of the four keys is absent.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Login-time creation flags (<c>vault_create</c>, <c>base_sha256</c>).
/// </summary>
public sealed record HubWireLoginCreationBody
{
    /// <summary>
    /// The value is held as given; this record does not check its length or format.
    /// </summary>
    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("vault_create")]
    public required bool VaultCreate { get; init; }
}
