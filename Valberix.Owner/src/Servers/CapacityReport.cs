/*
 * Holds one database generation's capacity snapshot of accounts and agents, and checks whether it
 * may be accepted. Problem walks the accounts first, collecting their groups, then walks the
 * agents and checks each route's group against that collection. Validate turns the first problem
 * found into a HubException for the capacity request. ReportedEmail separately filters a raw email
 * value down to a plausible address or null.
 */
using System.Text;

namespace Valberix.Owner.Servers;

using Valberix.Core;

public sealed record CapacityReport(string Db, double Time, double StaleAfter,
    IReadOnlyList<CapacityAccount> Accounts, IReadOnlyList<CapacityAgent> Agents)
{
    public const string AccountEmailFeature = "account_email";

    /// <summary>
    /// Returns the first account whose group matches, or null for a null group or no match; once
    /// Problem passes, groups are unique, so at most one account matches.
    /// </summary>
    public CapacityAccount? Account(string group) =>
        group == null ? null : Accounts.FirstOrDefault(a => a.Group == group);

    /// <summary>The reason this report cannot be accepted, or null when it can. Account groups
    /// must be unique, each agent is named once, an agent repeats no route, and every route's
    /// group must be one of the report's accounts.</summary>
    public string? Problem(string database)
    {
        // The checks run in order and return the first failure, so a report can have several
        // faults but only the earliest is reported.
        if (Db != database) return "the capacity report is of another generation";
        if (!double.IsFinite(Time)) return "time is not finite";
        // A StaleAfter of 0 or a negative value is rejected, as is NaN or infinity.
        if (!double.IsFinite(StaleAfter) || StaleAfter <= 0) return "stale_after is not positive and finite";
        if (Accounts.Count > 1000 || Agents.Count > 1000) return "more than 1000 accounts or agents";
        // Ordinal comparison makes groups case-sensitive, so "A" and "a" count as distinct groups.
        var groups = new HashSet<string>(StringComparer.Ordinal);
        foreach (var account in Accounts)
        {
            // Null entries are rejected before any member is read, so later checks such as the
            // group length can dereference safely.
            if (account is null) return "an account entry is null";
            if (account.Labels.Any(label => label is null)) return "an account label is null";
            if (account.Routes.Any(route => route is null)) return "an account route is null";
            if (account.Windows.Any(window => window is null)) return "an account window is null";
            if (account.Samples.Any(sample => sample is null)) return "an account sample is null";
            if (account.Group.Length == 0 || account.State.Length == 0) return "an account lacks a group or state";
            if (!groups.Add(account.Group)) return "two accounts share one group";
            if (account.Windows.Count > 24 || !account.Windows.All(w => w.IsValid))
                return "an account has invalid windows";
            if (!FiniteOrNull(account.Until) || !FiniteOrNull(account.RetryAt) ||
                !FiniteOrNull(account.ReadAt)) return "an account timestamp is not finite";
            if (!account.Routes.All(r => IsRouteName(r.Route))) return "an account names an unknown route";
            // An account that is not identified must leave Provider null.
            if (!account.IsIdentified && account.Provider != null)
                return "an unknown account group names a provider";
        }
        // The account loop must finish first, because each agent route's group is looked up in the
        // set it filled.
        var agents = new HashSet<string>(StringComparer.Ordinal);
        foreach (var agent in Agents)
        {
            if (agent is null) return "an agent entry is null";
            if (agent.Routes.Any(route => route is null)) return "an agent route is null";
            // These lists may themselves be null; "== true" treats a null list as having no null
            // entries.
            if (agent.Projects?.Any(project => project is null) == true) return "an agent project is null";
            if (agent.Expertise?.Any(entry => entry is null) == true) return "an agent expertise entry is null";
            if (agent.WhyNot?.Any(why => why is null) == true) return "an agent why_not entry is null";
            if (!agents.Add(agent.Agent)) return "two entries name one agent";
            // A missing workload or open count is treated as 0 and passes.
            if ((agent.Workload?.Open ?? 0) < 0) return "an agent has a negative open workload";
            if (!FiniteOrNull(agent.Hold?.Until) || !FiniteOrNull(agent.Hold?.RetryAt))
                return "an agent hold timestamp is not finite";
            // A fresh set is made for each agent, so different agents may use the same route name.
            var routes = new HashSet<string>(StringComparer.Ordinal);
            foreach (var route in agent.Routes)
            {
                if (!IsRouteName(route.Route)) return "an agent has an unknown route";
                if (!routes.Add(route.Route)) return "an agent repeats one route";
                if (!FiniteOrNull(route.ReadAt) || !FiniteOrNull(route.Until) ||
                    !FiniteOrNull(route.RetryAt) || !FiniteOrNull(route.AccountEmailReadAt))
                    return "a route timestamp is not finite";
                // A route with a null group is allowed.
                if (route.Group != null && !groups.Contains(route.Group))
                    return "a route names an account group not in the report";
            }
        }
        return null;
    }

    public void Validate(string database)
    {
        var problem = Problem(database);
        if (problem != null)
            throw HubException.InvalidResponse("GET /ui/capacity", problem);
    }

    /// <summary>The reported email, or null when it is empty, longer than 254 characters, holds
    /// whitespace or control characters, or does not have exactly one '@' with text on both
    /// sides.</summary>
    public static string? ReportedEmail(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        var count = 0;
        // Runes are counted rather than UTF-16 chars, so a surrogate pair counts once toward the
        // 254 limit.
        foreach (var r in value.EnumerateRunes())
        {
            count++;
            if (count > 254 || Rune.IsWhiteSpace(r) || Rune.IsControl(r)) return null;
        }
        var at = value.IndexOf('@');
        // "a@b" passes, "@b" fails (at is 0), "a@" fails (the @ is last), and "a@b@c" fails (a
        // second @ is found).
        if (at <= 0 || at == value.Length - 1 || value.IndexOf('@', at + 1) >= 0) return null;
        return value;
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "Primary" is rejected.
    /// </summary>
    private static bool IsRouteName(string route) => route is "primary" or "screen";
    /// <summary>
    /// A missing timestamp counts as valid; only NaN and infinities fail.
    /// </summary>
    private static bool FiniteOrNull(double? value) => value is null || double.IsFinite(value.Value);
}

/// <summary>A route, named by agent and route.</summary>
public sealed record CapacityRouteRef(string Agent, string Route);
