using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Valberix.Core;

namespace Valberix.Owner.Agents;

/// <summary>
/// GET /ui/profiles: the roster with each profile's current file. The envelope
/// names the hub generation (Db) and the repository commit (Revision).
/// </summary>
public sealed partial record ProfileList(string Db, string Revision, IReadOnlyList<AgentProfile> Profiles)
{
    /// <summary>
    /// Anchored with \A and \z and lowercase hex only, so a trailing newline or an uppercase digit
    /// fails.
    /// </summary>
    [GeneratedRegex("\\A[a-f0-9]{40}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex RevisionShape();
    [GeneratedRegex("\\A[a-f0-9]{64}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex ShaShape();

    /// <summary>
    /// Null entries are skipped, and with no match the result is null.
    /// </summary>
    public AgentProfile? Of(string agent) =>
        Profiles.FirstOrDefault(p => p is not null && p.Agent == agent);

    /// <summary>The fail-closed shape checks of the response. <see cref="Validate"/> throws it.</summary>
    public string? Problem(string database)
    {
        // A list from another hub generation is refused before any shape check runs.
        if (Db != database)
            return "the profiles are of another generation";
        if (Profiles.Count > 1000)
            return "more than 1000 profiles";
        // Runs before the section and agent checks, because both dereference every entry.
        if (Profiles.Any(p => p is null))
            return "a profile entry is null";
        if (Profiles.Any(p => p.Sections.Any(s => s is null)))
            return "a profile section is null";
        if (Profiles.Select(p => p.Agent).Distinct(StringComparer.Ordinal).Count() != Profiles.Count)
            return "two profiles have one agent";
        if (!RevisionShape().IsMatch(Revision))
            return "the revision is not a commit";
        // The cap counts UTF-8 bytes, not chars: 32 * 1024 = 32768 bytes, so 16384 two-byte
        // characters already reach it.
        if (!Profiles.All(p =>
                ShaShape().IsMatch(p.Sha256) && Encoding.UTF8.GetByteCount(p.Text) <= 32 * 1024))
            return "a profile has an invalid SHA-256 or exceeds 32 KiB";
        return null;
    }

    /// <summary>Fail closed on every response shape.</summary>
    public void Validate(string database)
    {
        var problem = Problem(database);
        if (problem is not null)
            throw HubException.InvalidResponse("GET /ui/profiles", problem);
    }

    public const string Feature = "profiles";
}
