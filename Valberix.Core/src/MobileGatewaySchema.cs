using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>The task an agent is on paper: the goal and the requirement sentences
/// the finished work is held to, plus the questions asked about them.</summary>
public sealed record OwnerNeed(
    [property: JsonPropertyName("project")] string Project,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("requirements")] string[]? Requirements = null,
    [property: JsonPropertyName("asked")] NeedAskedQuestion[]? Asked = null);

/// <summary>One question asked about a task's spec, with the agent that asked it.</summary>
public sealed record NeedAskedQuestion(
    string Agent,
    string Text);

/// <summary>A staged edit to one task's spec — its goal, its sentences, or both.</summary>
public sealed record NeedProposal(
    [property: JsonPropertyName("project")] string Project,
    [property: JsonPropertyName("requirements")] string[]? Requirements = null,
    [property: JsonPropertyName("text")] string? Text = null);

/// <summary>The outcome of one staged spec edit (NeedProposal): the whole spec as it
/// would stand, the file the proposal is written to, and its decision.</summary>
public sealed record NeedProposalSent(
    [property: JsonPropertyName("project")] string Project,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("requirements")] string[] Requirements,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("estimated_seconds")] int EstimatedSeconds,
    [property: JsonPropertyName("requires_refetch")] bool RequiresRefetch,
    [property: JsonPropertyName("decision")] string Decision);
