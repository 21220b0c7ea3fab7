
namespace Valberix.Owner.Servers;

/// <summary>
/// Everything the servers page needs to draw the warnings on one server: what is wrong, the
/// fixes that can be offered, and what can be done about it.
/// </summary>
public sealed record HealthBlock(
    IReadOnlyList<HealthWarning> Warnings,
    string Title,
    string Detail,
    IReadOnlyList<string> Fixes,
    IReadOnlyList<HealthWarningAction> Acts)
{
    /// <summary>The first of the warnings.</summary>
    public HealthWarning First => Warnings[0];
    /// <summary>
    /// Reads the first warning, so like First it throws when Warnings is empty; every block needs
    /// at least one warning.
    /// </summary>
    public string Agent => First.Agent;

    /// <summary>Which computers an update would put right, or none.</summary>
    public IReadOnlyList<string> Updates
        => Acts.Count > 0 && Acts[0] is HealthWarningAction.UpdateFleet u ? u.Agents : [];
}
