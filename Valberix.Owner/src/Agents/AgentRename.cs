/*
 * Validates a proposed agent name and finds the rename job for an agent on its server. Problem
 * returns an error message, or null when the name is acceptable.
 */
using System.Text.Json.Serialization;
using Valberix.Core;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Agents;

public static class AgentRename
{
    public const string Feature = "agent_rename";

    public static string? Problem(
        string name, string agent, IEnumerable<string> existing)
    {
        // Keeping the current name is never a problem, even if it fails the pattern.
        if (name == agent)
            return null;
        if (!AgentPatterns.IsPlacementAgent(name)
            || name == "owner" || name == "hub")
            return "Use a name of 2 to 31 characters: a-z, 0-9 and -, starting with a letter.";
        return existing.Contains(name, StringComparer.Ordinal)
            ? "An agent with this name exists." : null;
    }

    public static ServerJob? Job(string agent, ServerList? list)
    {
        var job = list?.ServerOf(agent)?.Job;
        // A rename job is returned while open or after it fails. A job of another kind, or for
        // another agent, gives null.
        return job is { Kind: "rename", Agent: var jobAgent }
            && jobAgent == agent && (job.IsOpen || job.State == "failed")
            ? job : null;
    }
}
