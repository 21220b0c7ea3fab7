namespace Valberix.Owner.Vault;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One level of a secret's access (the card's "Used by" and "Read by" rows) with the agents that
/// hold it. Only holders with a recorded level appear. The word is "Uses it" or "Reads it".
/// </summary>
public sealed record KeyAccessLine(SecretGrant Level, IReadOnlyList<string> Agents)
{
    /// <summary>How many agents one card shows before "+ N more".</summary>
    public const int Faces = 8;

    public IReadOnlyList<string> Shown => Agents.Take(Faces).ToList();

    /// <summary>
    /// With 11 agents, Shown takes the first 8 and Rest the other 3.
    /// </summary>
    public IReadOnlyList<string> Rest => Agents.Skip(Faces).ToList();

    public string Word => Level == SecretGrant.Read ? "Reads it" : "Uses it";

    /// <summary>The holders in their given order, each once, grouped by level: <paramref name="login"/> counts any recorded grant as Use.</summary>
    public static IReadOnlyList<KeyAccessLine> Of(
        IReadOnlyDictionary<string, SecretGrant> access,
        IReadOnlyList<string> holders,
        bool login)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Where(seen.Add) keeps each ordinal name's first appearance, so duplicates collapse while
        // order holds.
        var agents = holders.Where(seen.Add).ToList();
        // Use precedes Read; holders absent from access and empty levels are dropped, leaving zero
        // to two lines.
        return ((IEnumerable<SecretGrant>)[SecretGrant.Use, SecretGrant.Read])
            .Select(level => new KeyAccessLine(
                level,
                [.. agents
                    .Where(a => access.TryGetValue(a, out var got)
                        && (login ? SecretGrant.Use : got) == level)]))
            .Where(line => line.Agents.Count > 0)
            .ToList();
    }
}
