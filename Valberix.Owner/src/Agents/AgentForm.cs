/*
 * Holds the form inputs for an agent's identity and for a team's reporting lines, along with the
 * checks run on them before saving. AgentIdentityInput first normalizes its title and expertise
 * tags, then validates the normalized copy against a set of known accounts. TeamLinesInput checks
 * a flat list of lines as a single-manager hierarchy, optionally compares it with a previously
 * read team, and can flatten a valid team into depth-first display order. Both records override
 * equality so that their lists are compared through AgentPatterns helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

public sealed record AgentIdentityInput
{
    [JsonConstructor]
    public AgentIdentityInput(string? title = null, IReadOnlyList<string>? expertise = null, string? account = null)
    {
        Title = title;
        // A null expertise list becomes an empty array, so Normalized and IsValid can iterate it
        // without a null check.
        Expertise = expertise ?? Array.Empty<string>();
        Account = account;
    }

    /// <summary>
    /// JsonIgnoreCondition.Never makes Title serialize even when it is null, whatever the
    /// serializer's default ignore condition is.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? Title { get; init; }

    public IReadOnlyList<string> Expertise { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? Account { get; init; }

    [JsonIgnore]
    public AgentIdentityInput Normalized
    {
        get
        {
            var title = Title is null ? null : Vault.FoundationText.Trim(Title);
            // Tags are trimmed and lowercased before the ordinal set dedupes them, so the first
            // occurrence wins: [" Go ", "go", ""] becomes ["go"].
            var tags = new HashSet<string>(StringComparer.Ordinal);
            var expertise = new List<string>();
            foreach (var raw in Expertise)
            {
                var tag = Vault.FoundationText.TrimBlanks(raw).ToLowerInvariant();
                if (tag.Length > 0 && tags.Add(tag)) expertise.Add(tag);
            }
            // A title that is empty after trimming becomes null, but Account is never trimmed;
            // only an empty account becomes null.
            return new AgentIdentityInput(string.IsNullOrEmpty(title) ? null : title, expertise, string.IsNullOrEmpty(Account) ? null : Account);
        }
    }

    public bool IsValid(IReadOnlySet<string> accounts)
    {
        var normalized = Normalized;
        // && binds tighter than ||, so the length and newline checks apply only when the
        // normalized title is non-null.
        return (normalized.Title is null || normalized.Title.Length <= 60 && !normalized.Title.Contains('\n'))
            && normalized.Expertise.Count <= 8
            && normalized.Expertise.All(AgentPatterns.IsTag)
            && (normalized.Account is null || accounts.Contains(normalized.Account));
    }

    /// <summary>
    /// This compares the raw values, not the normalized ones, so inputs that differ only in spacing
    /// or tag case are unequal.
    /// </summary>
    public bool Equals(AgentIdentityInput? other) => other is not null && Title == other.Title && Account == other.Account && AgentPatterns.SequenceEquals(Expertise, other.Expertise);

    public override int GetHashCode() => HashCode.Combine(Title, Account, AgentPatterns.SequenceHash(Expertise));
}

public sealed record ReportingLinePosition(string Agent, string Role, string? ReportsTo = null)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? ReportsTo { get; init; } = ReportsTo;
}

public sealed record TeamLinesInput(IReadOnlyList<ReportingLinePosition> Lines)
{
    public static TeamLinesInput From(IReadOnlyList<Reads.TeamLine> lines) => new(lines.Select(line => new ReportingLinePosition(line.Agent, line.Role, line.ReportsTo)).ToList());

    [JsonIgnore]
    public bool IsValid => Problem(Lines) is null;

    public static string? Problem(IReadOnlyList<ReportingLinePosition> lines)
    {
        var count = lines.Count;
        // Rejects a team that is empty, has more than 1000 lines, repeats an agent under ordinal
        // comparison, or contains an invalid agent. Rejecting repeats also keeps the ToDictionary
        // call below from throwing on a duplicate key.
        if (count > 1000 || count == 0 || lines.Select(l => l.Agent).Distinct(StringComparer.Ordinal).Count() != lines.Count || lines.Any(l => !AgentPatterns.IsAgent(l.Agent))) return "The team contains an invalid or repeated agent.";
        var managers = lines.Where(l => l.Role == "manager").ToList();
        if (managers.Count != 1 || managers[0].ReportsTo is not null) return "The team must have one manager.";
        var manager = managers[0];
        var byAgent = lines.ToDictionary(l => l.Agent, StringComparer.Ordinal);
        foreach (var position in lines.Where(l => l.Agent != manager.Agent))
        {
            var scope = position.Role;
            var superior = position.ReportsTo;
            // The superior must exist in the team, must not be the agent itself, and must be the
            // manager or a lead, so a worker reporting to a worker fails here.
            if (scope is not ("lead" or "worker") || superior is null || superior == position.Agent || !byAgent.TryGetValue(superior, out var parent) || parent.Role is not ("manager" or "lead"))
            {
                return "Each agent must report to the manager or a lead.";
            }
            // Walks upward from the agent, recording every agent visited; for A→B→C→B, adding B a
            // second time fails and reports a loop.
            var proof = new HashSet<string>(StringComparer.Ordinal) { position.Agent };
            var current = position.ReportsTo;
            while (current is not null)
            {
                if (current == manager.Agent) break;
                if (!proof.Add(current) || !byAgent.TryGetValue(current, out var next)) return "Reporting lines cannot form a loop.";
                current = next.ReportsTo;
            }
            // A chain that ends at a null ReportsTo before reaching the manager leaves current
            // null, so it fails here.
            if (current != manager.Agent) return "Each reporting line must reach the manager.";
        }
        return null;
    }

    public string? Problem(Reads.TeamReading original, bool allowsLeads, Core.AgentBook? book = null)
    {
        var problem = Problem(Lines);
        if (problem is not null) return problem;
        var agents = Lines.Select(l => l.Agent).ToHashSet(StringComparer.Ordinal);
        var current = original.Lines.Select(l => l.Agent).ToHashSet(StringComparer.Ordinal);
        // The agent set and the manager must match the original reading exactly; any added,
        // removed or swapped agent asks for a refresh.
        if (!agents.SetEquals(current) || Lines.FirstOrDefault(l => l.Role == "manager")?.Agent != original.Manager?.Agent) return "Refresh the team before saving.";
        foreach (var proposed in Lines)
        {
            var old = original.LineOf(proposed.Agent);
            if (old is null) return "Refresh the team before saving.";
            if (old.Role == proposed.Role) continue;
            if (!allowsLeads) return "Update the hub to change agent roles.";
            // GetValueOrDefault yields 0 for agents missing from OpenTasks, so those agents may
            // change role; a null book falls back to AgentBook.Empty for the label.
            if (original.OpenTasks.GetValueOrDefault(proposed.Agent) > 0) return (book ?? Core.AgentBook.Empty).Label(proposed.Agent) + " has open tasks. Change its role when those tasks end.";
        }
        return null;
    }

    [JsonIgnore]
    public IReadOnlyList<(ReportingLinePosition Line, int Depth)> Tree
    {
        get
        {
            // An invalid team is returned in input order with every depth at 0, so callers still
            // get one entry per line.
            if (!IsValid || Lines.FirstOrDefault(l => l.Role == "manager") is not { } manager) return Lines.Select(line => (line, 0)).ToList();
            var byParent = new Dictionary<string, List<ReportingLinePosition>>(StringComparer.Ordinal);
            foreach (var line in Lines)
            {
                if (line.ReportsTo is { } parent)
                {
                    if (!byParent.TryGetValue(parent, out var children)) byParent[parent] = children = new List<ReportingLinePosition>();
                    children.Add(line);
                }
            }
            var ordered = new List<(ReportingLinePosition Line, int Depth)>(Lines.Count);
            var stack = new Stack<(ReportingLinePosition Line, int Depth)>();
            stack.Push((manager, 0));
            while (stack.Count > 0)
            {
                (ReportingLinePosition line, int depth) = stack.Pop();
                ordered.Add((line, depth));
                if (byParent.TryGetValue(line.Agent, out var children))
                {
                    // Children are pushed in reverse, so they pop in input order: M with [L1, L2]
                    // yields M, L1, then L1's reports, then L2.
                    for (var i = children.Count - 1; i >= 0; i--) stack.Push((children[i], depth + 1));
                }
            }
            return ordered;
        }
    }

    /// <summary>
    /// Only Lines takes part in equality and hashing.
    /// </summary>
    public bool Equals(TeamLinesInput? other) => other is not null && AgentPatterns.SequenceEquals(Lines, other.Lines);

    public override int GetHashCode() => AgentPatterns.SequenceHash(Lines);
}

public sealed record AgentIdentityReceipt(bool Ok, string? Error = null);
