/*
 * Records for asking an agent runtime change and for the tiers, turns, boundaries and models
 * reported back. Explicit JsonPropertyName attributes pin the wire names whatever naming policy
 * the serializer uses.
 */
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

public sealed record AgentRuntimeAsk(
    string? Agent,
    string? Mind,
    string? Skills,
    string? Cap,
    string? Compute,
    string? Model,
    string? ModelMode,
    string? Base,
    string? Tier,
    string? Turn,
    string? Boundary,
    string? BoundaryPath,
    bool Commit);

/// <summary>
/// Models has no JsonPropertyName, so its wire name comes from the serializer's naming policy. With
/// the snake-case context, that name is "models".
/// </summary>
public sealed record RuntimeModels(
    [property: JsonPropertyName("tiers")] string[]? Tiers,
    [property: JsonPropertyName("turns")] string[]? Turns,
    [property: JsonPropertyName("boundaries")] string[]? Boundaries,
    ReportedModel[]? Models);

public sealed record RuntimeSwitch(string Ask, string Summary, string Settled);
/// <summary>
/// Served is the only nullable field. Every other member must be present when read through a
/// context that respects nullable annotations.
/// </summary>
public sealed record ReportedModel(
    [property: JsonPropertyName("tool")] string Tool,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("asked")] string Asked,
    [property: JsonPropertyName("served")] string? Served,
    [property: JsonPropertyName("by")] string By);
