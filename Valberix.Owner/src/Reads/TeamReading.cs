using System.Text.Json;
using System.Text.Json.Serialization;
using Valberix.Owner.Agents;

namespace Valberix.Owner.Reads;

/// <summary>The team as the readout gives it: its lines, open counts, accounts, machines and default models.</summary>
public sealed partial record TeamReading(
    string Db,
    string Revision,
    string Sha256,
    IReadOnlyList<TeamLine> Lines,
    IReadOnlyDictionary<string, long> OpenTasks,
    JsonElement? Accounts = null,
    [property: JsonConverter(typeof(LenientMachinesConverter))]
    IReadOnlyDictionary<string, TeamMachine>? Machines = null,
    [property: JsonConverter(typeof(LenientDefaultModelsConverter))]
    IReadOnlyDictionary<string, ModelDefault>? DefaultModels = null)
{
    /// <summary>The line of an agent, or none when the team has no line for it.</summary>
    public TeamLine? LineOf(string agent) => Lines.FirstOrDefault(l => l.Agent == agent);

    /// <summary>The first line whose role is manager, or none.</summary>
    public TeamLine? Manager => Lines.FirstOrDefault(static l => l.Role == "manager");

    /// <summary>The model account an agent's line names, read out of the team's own accounts section.</summary>
    public ModelAccount? ModelAccountOf(string agent)
    {
        var id = LineOf(agent)?.AccountId;
        // The result is null when the agent has no line, the line has no account id, or the
        // accounts section is not an object.
        return id is not null && Accounts is { ValueKind: JsonValueKind.Object } accounts
            && accounts.TryGetProperty(id, out var account)
                ? ModelAccount.Of(id, account)
                : null;
    }

    /// <summary>The accounts the team lists, or none when the readout does not name any.</summary>
    public IReadOnlyDictionary<string, TeamAccount> TeamAccounts()
    {
        var result = new Dictionary<string, TeamAccount>(StringComparer.Ordinal);
        // If the section is absent or is not an object, this returns an empty map rather than
        // null.
        if (Accounts is not { ValueKind: JsonValueKind.Object } accounts)
        {
            return result;
        }
        foreach (var property in accounts.EnumerateObject())
        {
            if (TeamAccount.Read(property.Value) is { } account)
            {
                // Accounts that TeamAccount.Read rejects are skipped. If a JSON name appears
                // twice, the later one wins.
                result[property.Name] = account;
            }
        }
        return result;
    }

    /// <summary>Which of the team's accounts one id names, or none when the team names neither that id nor the section at all.</summary>
    public TeamAccount? AccountOf(string id)
    {
        return Accounts is { ValueKind: JsonValueKind.Object } accounts
            && accounts.TryGetProperty(id, out var account)
                ? TeamAccount.Read(account)
                : null;
    }

    /// <summary>Which default model a runtime takes for an agent that names none.</summary>
    public ModelDefault? DefaultModelOf(string runtime) =>
        DefaultModels is not null && DefaultModels.TryGetValue(runtime, out var model) ? model : null;

    /// <summary>Why a team does not hold to the contract it was read against, or none when it does.</summary>
    internal string? Problem(string database) =>
        Db != database
            ? "the team is of another generation"
            : !RevisionShape().IsMatch(Revision)
                ? "the revision is not a commit"
                : !ShaShape().IsMatch(Sha256)
                    ? "the SHA-256 is not one"
                    : LinesProblem(Lines) is { } problem
                        ? problem
                        : Accounts is { } acc && acc.ValueKind is not JsonValueKind.Object and not JsonValueKind.Null
                            ? "the accounts are not an object"
                            : Accounts is { ValueKind: JsonValueKind.Object } obj && !obj.EnumerateObject().All(static p => AgentPatterns.IsEntryId(p.Name))
                                ? "an account id is of no valid shape"
                                : OpenTasks.Values.Any(static v => v < 0)
                                    ? "an open count is negative"
                                    : !OpenTasks.Keys.All(a => Lines.Any(l => l.Agent == a))
                                        ? "an open count is of an agent with no line"
                                        : null;

    /// <summary>The org rules over the team's own rows.</summary>
    public static string? LinesProblem(IReadOnlyList<TeamLine> lines)
    {
        // A team must have between 1 and 1000 agents.
        if (lines.Count > 1000 || lines.Count == 0
            || lines.Select(l => l.Agent).Distinct(StringComparer.Ordinal).Count() != lines.Count
            || !lines.All(static l => AgentShape().IsMatch(l.Agent)))
        {
            return "The team contains an invalid or repeated agent.";
        }
        var managers = lines.Where(static l => l.Role == "manager").ToList();
        // Exactly one manager is allowed, and it must report to no one.
        if (managers.Count != 1 || managers[0].ReportsTo is not null)
        {
            return "The team must have one manager.";
        }
        var manager = managers[0];
        var rows = lines.ToDictionary(static l => l.Agent, StringComparer.Ordinal);
        foreach (var line in lines.Where(l => l.Agent != manager.Agent))
        {
            // Only the manager or a lead may have agents reporting to it. Workers cannot, and no
            // agent may report to itself.
            if (line.Role is not ("lead" or "worker") || line.ReportsTo is not { } parent
                || parent == line.Agent || !rows.TryGetValue(parent, out var leader)
                || leader.Role is not ("manager" or "lead"))
            {
                return "Each agent must report to the manager or a lead.";
            }
            // The walk starts with the agent itself marked as seen, so a chain that leads back to
            // it is reported as a loop.
            var visited = new HashSet<string>(StringComparer.Ordinal) { line.Agent };
            string? step = parent;
            while (step is not null && step != manager.Agent)
            {
                // Each step must add a new agent, so the walk takes at most as many steps as there
                // are lines. A parent name that has no row ends the walk here too.
                if (!visited.Add(step) || !rows.TryGetValue(step, out var next))
                {
                    return "Reporting lines cannot form a loop.";
                }
                step = next.ReportsTo;
            }
            if (step != manager.Agent)
            {
                return "Each reporting line must reach the manager.";
            }
        }
        return null;
    }

    /// <summary>
    /// The revision must be exactly 40 lowercase hex characters.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\A[a-f0-9]{40}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex RevisionShape();

    /// <summary>
    /// The SHA-256 must be exactly 64 lowercase hex characters.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\A[a-f0-9]{64}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ShaShape();

    /// <summary>
    /// An agent name is 1 to 64 characters and starts with a lowercase letter. Using \A and \z
    /// means a trailing newline does not match.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\A[a-z][a-z0-9_-]{0,63}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex AgentShape();
}
