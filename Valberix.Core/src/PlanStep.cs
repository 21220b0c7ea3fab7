namespace Valberix.Core;

/// <summary>
/// One step the plan names, with the status it was last declared with
/// translated into the state the page shows it in.
/// </summary>
public sealed record PlanStep(string Content, PlanState State)
{
    /// <summary>
    /// Builds one line of the plan from a status: "completed" is Done,
    /// "in_progress" is Running, anything else is ToDo.
    /// </summary>
    public static PlanStep Of(PlanEntry entry) => new(entry.Content, entry.Status switch
    {
        "completed" => PlanState.Done,
        "in_progress" => PlanState.Running,
        _ => PlanState.ToDo
    });
}
