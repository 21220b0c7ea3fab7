/*
 * Decides the mark and words that stand beside an owner need's answer. When there is no fleet
 * snapshot, or it does not offer the need_marks feature, the need gets a check saying whose hands
 * the answer is in. Otherwise the need's team state decides first. After that, a need that gives
 * with nothing chosen counts as given. Failing both, the linked task, read through TaskMark, picks
 * between failed, done, attention, working, paused and a plain check.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valberix.Core;

// About one need's answer: the mark that stands for the answer reaching you, and the same mark said
// once where an answer is read.
public sealed record AnswerMark(AnswerSymbol Symbol, string Words = null, string Agent = null, string Title = null, TaskSymbol? Row = null)
{
    public const string Feature = "need_marks";

    public AgentBadge Badge { get; init; }

    /// <summary>
    /// Hover is null when Words is empty. It is also null for a working mark that names an agent,
    /// since the agent and title are carried apart for that case.
    /// </summary>
    public string Hover =>
        string.IsNullOrEmpty(Words) || (Symbol == AnswerSymbol.Working && !string.IsNullOrEmpty(Agent)) ? null : Words;

    public static AnswerMark Of(OwnerNeed need, MobileSnapshot fleet, IReadOnlyList<MobileTaskHead> tasks, AgentBook names)
    {
        var fallback = new AnswerMark(AnswerSymbol.Check, names.Label(need.By) + " has your answer");
        if (fleet is null || !fleet.Offers(Feature))
            return fallback;

        switch (need.TeamState)
        {
            case "making":
                return new AnswerMark(AnswerSymbol.Working, "The hub makes the change");
            case "not_made":
                return new AnswerMark(AnswerSymbol.Failed, need.TeamReason ?? "");
            case "made":
                return new AnswerMark(AnswerSymbol.Check, "Changed");
        }

        if (need.Gives && need.Chosen == 0L)
            return new AnswerMark(AnswerSymbol.Check, "Given");

        // With no task id, or an id that matches no head in tasks, the answer falls back to the
        // same check as a fleet without the feature.
        if (need.Task is not long id)
            return fallback;
        var task = tasks.FirstOrDefault(t => t.Id == id);
        if (task is null)
            return fallback;

        var mark = TaskMark.Of(task, fleet.Holds, names, TaskLimit.Of(fleet, task) is not null, Activity.OutcomeUnknown(fleet, task));
        // A failed task prefers its own failed result text and uses the mark's words only when
        // that text is null.
        if (mark.Symbol == TaskSymbol.Failed)
            return new AnswerMark(AnswerSymbol.Failed, Activity.FailedResult(task) ?? mark.Words);
        if (mark.Symbol == TaskSymbol.Checked)
            return new AnswerMark(AnswerSymbol.Check, "Done");
        if (mark.Attention)
            return new AnswerMark(AnswerSymbol.Attention, mark.Words, Row: mark.Symbol);
        if (mark.InWork)
            return new AnswerMark(AnswerSymbol.Working, names.Label(task.Owner) + " · " + task.Title, task.Owner, task.Title);
        // A stopped pause hold on the task turns a mark that is neither done, failed, attention
        // nor in work into Paused.
        if (fleet.Holds.Any(h => h.Task == task.Id && h.Kind == "pause" && h.State == "stopped"))
            return new AnswerMark(AnswerSymbol.Paused, mark.Words, Row: mark.Symbol);
        return new AnswerMark(AnswerSymbol.Check, mark.Words);
    }

    public static readonly AnswerMark Plain = new AnswerMark(AnswerSymbol.Check);
}
