using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Valberix.Core;

namespace Valberix.Owner.Agents;

/// <summary>
/// One stored version: revision is its number, text its text, why the
/// optional reason, by the author, at the timestamp, task and
/// duty_case the optional context.
/// </summary>
public sealed record NoteVersion(
    int Revision,
    string? Text,
    string? Why = null,
    string? By = null,
    double? At = null,
    long? Task = null,
    long? DutyCase = null)
{
    /// <summary>One spelling for revision on every contract.</summary>
    [JsonIgnore]
    public int Id => Revision;
}

/// <summary>
/// GET /ui/notes/&lt;agent&gt;. Revision zero is an
/// absent note with empty versions and null text; a positive revision
/// has the current text and every known version, newest first.
/// </summary>
public sealed record AgentNotes(
    string Db,
    string Agent,
    int Revision,
    IReadOnlyList<NoteVersion> Versions,
    string? Text = null)
{
    public const string Feature = "agent_notes";

    [JsonIgnore]
    public string? NoteSaid
    {
        get
        {
            // Text that is only whitespace counts as no note.
            var t = (Text ?? "").Trim();
            return t.Length > 0 ? t : null;
        }
    }

    /// <summary>
    /// Same value as NoteSaid.
    /// </summary>
    [JsonIgnore]
    public string? Said => NoteSaid;

    /// <summary>Every version but the one whose revision is the current.</summary>
    [JsonIgnore]
    public IReadOnlyList<NoteVersion> NoteEarlier =>
        Versions.Where(v => v != null && v.Revision != Revision).ToList();

    /// <summary>
    /// Same list as NoteEarlier.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<NoteVersion> Earlier => NoteEarlier;

    /// <summary>
    /// Why, when the answer cannot be trusted, or null. The answer is
    /// of the given generation and of the asked agent, its revision is
    /// not negative, the list is bounded, every version has a revision
    /// of at least 1 and a finite timestamp, no two have one revision,
    /// the newest matches the current revision, and text is absent
    /// exactly at revision zero.
    /// </summary>
    public string? Problem(string database, string agent)
    {
        // Checks run in order and the first failure is the reason returned.
        if (Db != database) return "the notes are of another generation";
        if (Agent != agent) return "the notes are of another agent";
        if (Revision < 0) return "negative revision";
        // The size bound comes before the per-version scans, so an oversized list is refused
        // without walking it.
        if (Versions.Count > 4096)
        {
            return "more than 4096 versions";
        }
        // Nulls are refused here, before the checks below read members of each version.
        if (Versions.Any(v => v == null)) return "a note version is null";
        if (!Versions.All(v => v.Revision > 0 && (!v.At.HasValue || double.IsFinite(v.At.Value))))
        {
            return "a version has an invalid revision or timestamp";
        }
        if (Versions.Select(v => v.Revision).Distinct().Count() != Versions.Count)
        {
            return "two versions have one revision";
        }
        // Only the first version is held to the current revision; the order of the rest is not
        // checked. Revision 3 with [3, 1] passes, with [1, 3] fails. An empty list forces revision
        // zero.
        var newest = Versions.Count > 0 ? Versions[0].Revision : 0;
        if (newest != Revision) return "the newest version does not match the current revision";
        // Empty text at a positive revision passes here, and NoteSaid then gives null.
        if ((Revision == 0) != (Text == null)) return "revision zero must have null text and a positive revision must have text";
        return null;
    }

    public void Validate(string database, string agent)
    {
        var problem = Problem(database, agent);
        if (problem != null)
        {
            throw HubException.InvalidResponse("GET /ui/notes/" + agent, problem);
        }
    }
}
