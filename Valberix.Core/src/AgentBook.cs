using System;
using System.Collections.Generic;
using System.Linq;

namespace Valberix.Core;

/// The peer catalogue's display half: which names are agents and what each one
/// is, built once per catalogue and handed in.
public sealed class AgentBook
{
    readonly Dictionary<string, string> roles; // each agent's role words, keyed by its name
    readonly IReadOnlyDictionary<string, string> spellings;

    /// One catalogue's worth. Roles have their whitespace collapsed, and blank
    /// roles read as absent. Spellings is a name-to-spelling table, or nothing.
    public AgentBook(IEnumerable<(string Name, string? Role)> agents,
                     IReadOnlyDictionary<string, string>? spellings = null)
    {
        roles = new();
        foreach (var (name, role) in agents)
        {
            // Split on null breaks at any whitespace, so "  lead \t designer " becomes "lead
            // designer". A blank role never overwrites an earlier role for the same name; a later
            // non-blank one does.
            string words = string.Join(' ', (role ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            if (words.Length > 0) roles[name] = words;
        }
        // An absent table becomes an empty one, so lookups need no null check.
        this.spellings = spellings ?? new Dictionary<string, string>();
    }

    public static readonly AgentBook Empty = new(Array.Empty<(string, string?)>());

    /// The book for a snapshot's agents: titles as roles, and spellings only
    /// when the snapshot offers the spelling feature.
    public static AgentBook Of(MobileSnapshot? snapshot) => new(
        (snapshot?.Agents ?? Array.Empty<MobileAgent>()).Select(a => (a.Name, (string?)a.Title)),
        Spellings((snapshot?.Agents ?? Array.Empty<MobileAgent>()).Select(a => (a.Name, (string?)a.Spelling)),
                  snapshot?.Offers(SpellingFeature) ?? false));

    /// The feature a spelling deviation rides on.
    public const string SpellingFeature = "agent_spelling";

    /// Each agent's role words, keyed by name.
    public IReadOnlyDictionary<string, string> Roles => roles;

    /// The names that may be spelled their own way, and how: only when the
    /// feature is served, and only for a spelling that differs from the name,
    /// lowercases to it and passes the spelling pattern.
    public static IReadOnlyDictionary<string, string> Spellings(
        IEnumerable<(string Name, string? Spelling)> agents, bool served)
    {
        var spellings = new Dictionary<string, string>();
        if (!served) return spellings;
        foreach (var (name, deviation) in agents)
        {
            // The spelling may differ from the name only in case, "Winnie" for "winnie". A name
            // that is not all lower-case can never get a spelling, since no lower-cased spelling
            // equals it. For a repeated name, the last passing spelling wins.
            if (deviation != null && deviation != name
                && deviation.ToLowerInvariant() == name
                && Patterns.Spelling().IsMatch(deviation))
                spellings[name] = deviation;
        }
        return spellings;
    }

    /// The typed spelling of an id, trimmed, or null unless the feature is
    /// served and the spelling differs from the id, lowercases to it and
    /// passes the spelling pattern.
    public static string? Spelling(string typed, string id, bool served)
    {
        string spelling = typed.Trim();
        // The id is compared as given and only the typed text is trimmed, so " Winnie " is
        // accepted for "winnie".
        return served && spelling != id && spelling.ToLowerInvariant() == id
               && Patterns.Spelling().IsMatch(spelling) ? spelling : null;
    }

    /// The label for a name: its role when the role names the agent as a
    /// whole word, else the name as spelled.
    public string Label(string name)
    {
        // For "winnie" with the role "Winnie, research lead", the label is the role and Role
        // returns null, so the name is not shown twice.
        if (!roles.TryGetValue(name, out var role) || !Says(role, name)) return Spelled(name);
        return role;
    }

    /// The name as the catalogue spells it, else capitalized.
    public string Spelled(string name)
    {
        return spellings.TryGetValue(name, out var spelling) ? spelling : Capitalized(name);
    }

    /// The role shown after the name: null when there is no role, or when the
    /// role names the agent itself.
    public string? Role(string name)
    {
        if (!roles.TryGetValue(name, out var role) || Says(role, name)) return null;
        return role;
    }

    /// Whether the role contains the name as a whole word, case-insensitively;
    /// words are runs of letters and digits.
    static bool Says(string role, string name)
    {
        var words = new List<string>();
        var letters = new System.Text.StringBuilder();
        foreach (char ch in role.ToLowerInvariant())
        {
            // Any other character ends a word, so "co-founder" yields "co" and "founder". A name
            // containing such a character therefore never matches.
            if (char.IsLetterOrDigit(ch)) letters.Append(ch);
            else if (letters.Length > 0) { words.Add(letters.ToString()); letters.Clear(); }
        }
        if (letters.Length > 0) words.Add(letters.ToString());
        return words.Contains(name.ToLowerInvariant());
    }

    /// The name with the first letter of each run of letters upper-cased and
    /// the rest lower-cased ("agents-winnie" -> "Agents-Winnie").
    public static string Capitalized(string name)
    {
        var builder = new System.Text.StringBuilder(name.Length);
        bool previousIsLetter = false;
        foreach (char ch in name)
        {
            // Digits are not letters, so they restart capitals: "x2y" becomes "X2Y".
            char letter = char.IsLetter(ch)
                ? (previousIsLetter ? char.ToLowerInvariant(ch) : char.ToUpperInvariant(ch))
                : ch;
            builder.Append(letter);
            previousIsLetter = char.IsLetter(ch);
        }
        return builder.ToString();
    }

    /// Whether the words occur in the agent's label, name or role, ignoring
    /// case, accents and width, compared in the given culture or the current one.
    public bool Matches(string name, string words, System.Globalization.CultureInfo? culture = null)
    {
        // Without this an empty query would match every agent, since IndexOf finds an empty string
        // at 0.
        if (words.Length == 0) return false;
        var compare = (culture ?? System.Globalization.CultureInfo.CurrentCulture).CompareInfo;
        var casing = System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace | System.Globalization.CompareOptions.IgnoreWidth;
        // The name is searched as well as the label, because the label may be the role and hide
        // the name.
        return compare.IndexOf(Label(name), words, casing) >= 0
               || compare.IndexOf(name, words, casing) >= 0
               || roles.TryGetValue(name, out var role)
                  && compare.IndexOf(role, words, casing) >= 0;
    }
}
