/*
 * Carries three required salt strings, written as login, password and totp, with no checks on
 * their contents.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireSecretSalts
{
    [JsonPropertyName("login")]
    public required string Login { get; init; }

    [JsonPropertyName("password")]
    public required string Password { get; init; }

    [JsonPropertyName("totp")]
    public required string Totp { get; init; }
}
