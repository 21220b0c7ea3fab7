using System.Collections.Generic;
using System.Linq;

namespace Valberix.Setup.FirstRun;

/// <summary>The steps of the first run, first to last, and the step each page belongs to.</summary>
public static class FirstRunSteps
{
    /// <summary>The steps of the first run, first to last.</summary>
    public static readonly IReadOnlyList<FirstRunStep> InFlow =
    [
        FirstRunStep.Manager, FirstRunStep.AiProvider, FirstRunStep.Servers,
        FirstRunStep.Network, FirstRunStep.Vps, FirstRunStep.Build,
    ];

    /// <summary>
    /// This is the label shown as progress. Build has no page in Of, so no page maps to it, and the
    /// default arm also labels any unmatched value.
    /// </summary>
    public static string Name(this FirstRunStep step) => step switch
    {
        FirstRunStep.Manager => "Manager",
        FirstRunStep.AiProvider => "AI provider",
        FirstRunStep.Servers => "Servers",
        FirstRunStep.Network => "Network",
        FirstRunStep.Vps => "VPS",
        _ => "Build",
    };

    /// <summary>
    /// This builds a new list on each read, in InFlow order, so index i names InFlow[i].
    /// </summary>
    public static IReadOnlyList<string> Names => InFlow.Select(Name).ToList();

    /// <summary>Where a page belongs in the first run, or nothing when it is not a step of it at all.</summary>
    public static FirstRunStep? Of(string page, bool named) => page switch
    {
        "name" => FirstRunStep.Manager,
        "aiProvider" => named ? FirstRunStep.AiProvider : null,
        "servers" => named ? FirstRunStep.Servers : null,
        "network" or "key" => named ? FirstRunStep.Network : null,
        "machine" or "vps" or "cloud" or "token" => named ? FirstRunStep.Vps : null,
        _ => null,
    };
}

/// <summary>The names of the steps and the index of the current one.</summary>
public sealed record SetupProgress(IReadOnlyList<string> Names, int Current);
