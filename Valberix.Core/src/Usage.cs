namespace Valberix.Core;

/// <summary>A rate-limit budget row.</summary>
/// <param name="Label">What the budget is for.</param>
/// <param name="Percent">Budget used, 0-100.</param>
/// <param name="Resets">When that budget refills, or "" when nothing is known.</param>
public sealed record UsageRow(
    string Label,
    int Percent,
    UsageLevel Level,
    string Resets)
{
    /// <summary>The words form of the percent, from <see cref="Valberix.Core.ShareWords"/>.</summary>
    public string ShareWords => Valberix.Core.ShareWords.Of(Percent);

    /// <summary>What the hovering user is shown.</summary>
    public string Hover { get; init; } = "";
}

/// <summary>
/// What the provider panel shows.
/// </summary>
public sealed record AgentPanel
{
    public bool Listed { get; init; }
    public string NotListedWords { get; init; } = "";
    public MarkLook Mark { get; init; }
    public bool ShowsDot { get; init; }
    public string Label { get; init; } = "";
    public string Role { get; init; } = "";
    /// <summary>
    /// Defaults to an Unknown status rather than null, so a panel built without one still has a
    /// status to show.
    /// </summary>
    public AgentStatus Status { get; init; } = new AgentStatus(AgentState.Unknown, null, false);

    public string Warning { get; init; } = "";
    /// <summary>The live limit note.</summary>
    public string LimitWords { get; init; } = "";
    /// <summary>
    /// Set separately from Usage and false by default, so rows can be present yet hidden.
    /// </summary>
    public bool ShowsUsage { get; init; }
    /// <summary>The heading shown above the usage rows.</summary>
    public string UsageHeading => "Usage";
    public ValueList<UsageRow> Usage { get; init; } = ValueList<UsageRow>.Empty;

    public string Provider { get; init; } = "";
    public string Runtime { get; init; } = "";
    /// <summary>The machine that is answering.</summary>
    public string Machine { get; init; } = "";
}
