/*
 * Describes an agent as exchanged in JSON: name, role and runtime are required, and every other
 * member is optional and omitted from output when null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// JSON shape for an agent.
/// </summary>
public sealed record HubWireAgent
{
    /// <summary>
    /// Read and written through HubWireAccountProblemOptionalConverter; a null value is skipped
    /// when writing, so no account_problem key appears.
    /// </summary>
    [JsonPropertyName("account_problem")]
    [JsonConverter(typeof(HubWireAccountProblemOptionalConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HubWireAccountProblem? AccountProblem { get; init; }

    /// <summary>
    /// Nullable, so a missing state is omitted from the JSON rather than written as false.
    /// </summary>
    [JsonPropertyName("active")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Active { get; init; }

    /// <summary>
    /// Uses its own optional converter, and like account_problem, it is left out of the output when
    /// null.
    /// </summary>
    [JsonPropertyName("model_account")]
    [JsonConverter(typeof(HubWireModelAccountOptionalConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HubWireModelAccount? ModelAccount { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("reports_to")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReportsTo { get; init; }

    [JsonPropertyName("role")]
    public required string Role { get; init; }

    [JsonPropertyName("runtime")]
    public required string Runtime { get; init; }

    [JsonPropertyName("spelling")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Spelling { get; init; }
}
