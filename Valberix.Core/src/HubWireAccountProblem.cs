using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Structured account failure reported for an agent.
/// </summary>
public sealed record HubWireAccountProblem
{
    /// <summary>
    /// Both members are required, so deserializing an object that lacks either field throws.
    /// </summary>
    [JsonPropertyName("code")]
    public required string Code { get; init; }

    [JsonPropertyName("error")]
    public required string Error { get; init; }
}
