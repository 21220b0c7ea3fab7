using System.Collections.Generic;
using System.Linq;

namespace Valberix.Core;

// The spoken words and colour-and-shape marks for an agent, kept apart from any widget so a console
// tab and a menu row say the same.
public sealed record AgentStatus(AgentState State, string AttentionWords = null, bool Old = false)
{
    // What the state reads as, in plain English.
    //
    // A reading that has gone unanswered does not claim to be now: "Last reading" in place of what it says.
    public string Words => Old
        ? "Last reading"
        : State switch
        {
            AgentState.Unknown => "Last reading",
            AgentState.Setup => "In setup",
            AgentState.Offline => "Not answering",
            AgentState.Limited => "Usage limit",
            AgentState.Attention => AttentionWords ?? "",
            AgentState.Working => "Working",
            _ => "Online",
        };

    public StateTone DotTone => State switch
    {
        AgentState.Working or AgentState.Online => StateTone.Online,
        AgentState.Offline or AgentState.Limited or AgentState.Attention => StateTone.Warning,
        _ => StateTone.Muted,
    };

    /// <summary>
    /// An old reading keeps its dot colour but greys its words.
    /// </summary>
    public StateTone WordTone => Old ? StateTone.Muted : DotTone;

    /// <summary>
    /// A working agent shows a dot only under reduced motion; an online one never shows one, and
    /// every other state always does.
    /// </summary>
    public bool HasDot(bool reduceMotion) => State switch
    {
        AgentState.Working => reduceMotion,
        AgentState.Online => false,
        _ => true,
    };

    public bool IsRing => State is AgentState.Unknown or AgentState.Setup or AgentState.Offline;

    // A spinner left running gets read as "working" whether or not something real is happening.
    public AgentState MarkState => Old && State == AgentState.Working ? AgentState.Online : State;

    public static AgentStatus Of(MobileAgent agent, MobileSnapshot snapshot, bool fresh, bool thinking = false)
    {
        // Any reading not fresh becomes old: its words read "Last reading" and a working mark
        // shows as online.
        var status = Read(agent, snapshot, thinking);
        return fresh ? status : status with { Old = true };
    }

    private static AgentStatus Read(MobileAgent agent, MobileSnapshot snapshot, bool thinking)
    {
        // Order decides: an inactive agent reads as setup even when its helper is silent, and a
        // silent helper hides any usage limit.
        if (agent.Active == false)
            return new AgentStatus(AgentState.Setup);
        if (!agent.HelperIsRecent(snapshot.Time))
            return new AgentStatus(AgentState.Offline);
        if (agent.Limit is not null)
            return new AgentStatus(AgentState.Limited);

        var names = AgentBook.Of(snapshot);
        // Marks are built with no limit and no unknown outcome, since the agent's own limit was
        // settled above.
        List<TaskMark> marks = snapshot.Tasks
            .Where(t => t.Owner == agent.Name)
            .Select(t => TaskMark.Of(t, snapshot.Holds, names, false, false))
            .ToList();

        // Working outranks attention, so one busy task hides another that wants the reader; the
        // first attention task in snapshot order gives the words.
        if (thinking || marks.Any(m => m.InWork))
            return new AgentStatus(AgentState.Working);

        var attention = marks.FirstOrDefault(m => m.Attention);
        if (attention is not null)
            return new AgentStatus(AgentState.Attention, attention.Words);

        return new AgentStatus(AgentState.Online);
    }
}
