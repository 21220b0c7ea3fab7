/*
 * Builds the wording for deleting an agent. Offered shows the action only when the agent_remove
 * feature is present and the role is known and is not manager. Question asks for confirmation
 * using the agent's label from the book. Line says what is lost with the agent's server and which
 * other agents on that server remain.
 */
using Valberix.Core;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Agents;

public static class AgentRemoval
{
    public const string Feature = "agent_remove";

    public static bool Offered(
        string? role, IReadOnlyList<string>? features)
        => features is not null && features.Contains(Feature)
            && role is not null && role is not "manager";

    public static string Question(
        string agent, AgentBook? book = null)
        => $"Delete {(book ?? AgentBook.Empty).Label(agent)}?";

    public static string? Line(
        string agent, ServerList? list, AgentBook? book = null)
    {
        var here = list?.ServerOf(agent);
        // An agent with no known server gets no extra line.
        if (here is null)
            return null;
        var gone = $"Its account and files on {here.Name} go too.";
        var stays = here.Agents.Where(other => other != agent).ToList();
        if (stays.Count == 0)
            return gone;
        var who = AgentWords(stays, book);
        return stays.Count == 1 ? $"{gone} {who} stays." : $"{gone} {who} stay.";
    }

    private static string AgentWords(
        IReadOnlyList<string> agents, AgentBook? book)
    {
        var labels = book ?? AgentBook.Empty;
        // Labels a, b and c read "a, b and c". The 0 case is never reached from Line, which
        // returns before this call when no agents stay.
        return agents.Count switch
        {
            0 => "No agent",
            1 => labels.Label(agents[0]),
            _ => $"{string.Join(", ", agents.Take(agents.Count - 1).Select(labels.Label))}" +
                $" and {labels.Label(agents[^1])}",
        };
    }
}
