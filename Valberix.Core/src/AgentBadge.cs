using System;

namespace Valberix.Core;

// What a row shows beside an agent's name: its label and its mark. A shared badge, so the console
// and the display show the same agent the same way.
public sealed record AgentBadge(string Label, MarkLook Mark)
{
    public static AgentBadge Of(StoreState s, string agent, DateTimeOffset now)
    {
        var state = s.StatusOf(agent, now).State;
        var away = state is AgentState.Unknown or AgentState.Offline;
        // Only two looks: Unknown or Offline show as offline, every other state, setup and limit
        // included, as working.
        return new AgentBadge(s.Names.Label(agent), MarkLook.Of(s.MarkOf(agent), away ? AgentState.Offline : AgentState.Working, false));
    }
}
