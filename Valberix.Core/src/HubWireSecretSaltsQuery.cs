/*
 * Builds a salts query from a required Db string and an optional login.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireSecretSaltsQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// A null Login leaves the login key out of the written JSON instead of sending null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("login")]
    public string? Login { get; init; }
}
