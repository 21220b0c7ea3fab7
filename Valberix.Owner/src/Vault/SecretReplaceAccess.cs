/*
 * Merges a secret's current per-agent grants with chosen and proposed grants. Rows builds the
 * table and records in Raised the chosen grants that a current Read overrode. Own recovers the
 * chosen grants from rows, and Changes diffs rows against current grants into moves, where null
 * means removal. Higher resolves every merge, and Read outranks everything.
 */
using Valberix.Core;

namespace Valberix.Owner.Vault;

public static class SecretReplaceAccess
{
    /// <summary>
    /// Read wins from either side. Otherwise the first non-null wins, so Higher(null, Read) is Read
    /// and Higher(X, null) is X.
    /// </summary>
    internal static SecretGrant? Higher(SecretGrant? one, SecretGrant? other) =>
        one == SecretGrant.Read || other == SecretGrant.Read ? SecretGrant.Read : one ?? other;

    private static SecretGrant? Held(IReadOnlyDictionary<string, string>? now, string agent) =>
        now is not null && now.TryGetValue(agent, out var grant) ? SecretGrants.Of(grant) : null;

    private static SecretGrant? At(IReadOnlyDictionary<string, SecretGrant> rows, string agent) =>
        rows.TryGetValue(agent, out var grant) ? grant : null;

    private static void Put(Dictionary<string, SecretGrant> rows, string agent, SecretGrant? grant)
    {
        if (grant is { } granted) rows[agent] = granted;
        else rows.Remove(agent);
    }

    public static (Dictionary<string, SecretGrant> Set, HashSet<string> Touched, Dictionary<string, SecretGrant> Raised) Rows(
        IReadOnlyDictionary<string, string>? now,
        IReadOnlyList<string> holders,
        IReadOnlyDictionary<string, SecretGrant> set,
        IReadOnlySet<string> touched,
        IReadOnlySet<string> proposed)
    {
        var rows = new Dictionary<string, SecretGrant>(set, StringComparer.Ordinal);
        var raised = new Dictionary<string, SecretGrant>(StringComparer.Ordinal);
        // Only touched agents that still have a chosen grant count as own.
        var own = touched.Where(set.ContainsKey).ToHashSet(StringComparer.Ordinal);
        foreach (var agent in holders)
        {
            var held = Held(now, agent);
            Put(rows, agent, own.Contains(agent) || proposed.Contains(agent) ? Higher(At(set, agent), held) : held);
            // A difference arises only when the chosen grant is not Read and the current one is,
            // so Raised keeps the lower choice that the row hides.
            if (own.Contains(agent) && At(set, agent) is { } lifted && At(rows, agent) != lifted) raised[agent] = lifted;
        }
        return (rows, own, raised);
    }

    public static Dictionary<string, SecretGrant> Own(
        IReadOnlyDictionary<string, SecretGrant> rows,
        IReadOnlyList<string> holders,
        IReadOnlySet<string> touched,
        IReadOnlyDictionary<string, SecretGrant> raised,
        IReadOnlyDictionary<string, SecretGrant> proposal,
        IReadOnlySet<string> proposed)
    {
        var set = new Dictionary<string, SecretGrant>(rows, StringComparer.Ordinal);
        foreach (var agent in holders)
        {
            // An untouched holder falls back to the proposal if proposed, and otherwise loses its
            // row.
            if (!touched.Contains(agent)) { Put(set, agent, proposed.Contains(agent) ? At(proposal, agent) : null); continue; }
            if (At(raised, agent) is { } top) set[agent] = top;
        }
        return set;
    }

    public static IReadOnlyList<(string Agent, SecretGrant? Grant)> Changes(
        IReadOnlyDictionary<string, string>? now,
        IReadOnlyList<string> holders,
        IReadOnlyDictionary<string, SecretGrant> rows,
        IReadOnlySet<string> set,
        IReadOnlySet<string> proposed,
        IReadOnlyDictionary<string, SecretGrant> raised)
    {
        var moves = new List<(string, SecretGrant?)>();
        foreach (var agent in holders)
        {
            var held = Held(now, agent);
            // An own choice that no current Read overrode is applied as it is, so a missing row
            // becomes a null move.
            if (set.Contains(agent) && !raised.ContainsKey(agent))
            { if (At(rows, agent) != held) moves.Add((agent, At(rows, agent))); continue; }
            if (!set.Contains(agent) && !proposed.Contains(agent)) continue;
            // A current Read is never lowered on this path: with held Read, want is Read and no
            // move is added.
            var want = Higher(At(raised, agent) ?? At(rows, agent), held);
            if (want != held) moves.Add((agent, want));
        }
        return moves;
    }
}
