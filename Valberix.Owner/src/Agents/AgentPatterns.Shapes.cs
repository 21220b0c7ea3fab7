/*
 * Checks agent names, entry ids, hashes, revisions, model names and tags against fixed
 * source-generated patterns, with each public check wrapping one private matcher. Every pattern is
 * anchored with \A and \z, so the whole text must match and a trailing newline is refused. The
 * file also gives element-wise hash and equality for ordered lists, so records holding lists can
 * compare by content.
 */
using System.Text.RegularExpressions;

namespace Valberix.Owner.Agents;

/// <summary>
/// The name, id and token shapes the agent layer checks, kept here once.
/// </summary>
internal static partial class AgentPatterns
{
    /// <summary>
    /// Each check throws ArgumentNullException on null input, as Regex.IsMatch does.
    /// </summary>
    public static bool IsAgent(string name) => AgentShape().IsMatch(name);
    public static bool IsPlacementAgent(string name) => PlacementAgentShape().IsMatch(name);
    public static bool IsEntryId(string id) => EntryIdShape().IsMatch(id);
    public static bool IsSha(string text) => ShaShape().IsMatch(text);
    public static bool IsRevision(string text) => RevisionShape().IsMatch(text);
    public static bool IsModel(string text) => ModelShape().IsMatch(text);
    public static bool IsEffort(string text) => EffortShape().IsMatch(text);
    public static bool IsTag(string text) => TagShape().IsMatch(text);
    public static bool IsSpelling(string text) => SpellingShape().IsMatch(text);

    #region ordered-sequence identity
    // a record's generated Equals/GetHashCode compare collection properties
    // by reference; these compare them element by element, in order
    public static int SequenceHash<T>(IReadOnlyList<T>? list)
    {
        // Null hashes as 0; two nulls are also equal in SequenceEquals.
        if (list is null) return 0;
        var hash = new HashCode();
        // Elements are folded in order, so [1,2] and [2,1] usually hash differently.
        foreach (var member in list) hash.Add(member);
        return hash.ToHashCode();
    }

    /// <summary>
    /// A null list is never equal to an empty one.
    /// </summary>
    public static bool SequenceEquals<T>(IReadOnlyList<T>? a, IReadOnlyList<T>? b)
        => ReferenceEquals(a, b) || (a is not null && b is not null && a.SequenceEqual(b));
    #endregion

    #region generated matchers
    /// <summary>
    /// The text is a lowercase letter plus 0 to 63 more characters, so 1 to 64 in all: "a" passes,
    /// "9a" fails.
    /// </summary>
    [GeneratedRegex("""\A[a-z][a-z0-9_-]{0,63}\z""", RegexOptions.CultureInvariant)]
    private static partial Regex AgentShape();

    /// <summary>
    /// 2 to 31 characters with no underscore, so "a" alone fails.
    /// </summary>
    [GeneratedRegex("""\A[a-z][a-z0-9-]{1,30}\z""", RegexOptions.CultureInvariant)]
    private static partial Regex PlacementAgentShape();

    [GeneratedRegex("""\A[a-z][a-z0-9-]{1,30}\z""", RegexOptions.CultureInvariant)]
    private static partial Regex EntryIdShape();

    /// <summary>
    /// Exactly 64 lowercase hex digits; uppercase is refused.
    /// </summary>
    [GeneratedRegex("""\A[a-f0-9]{64}\z""", RegexOptions.CultureInvariant)]
    private static partial Regex ShaShape();

    [GeneratedRegex("""\A[a-f0-9]{40}\z""", RegexOptions.CultureInvariant)]
    private static partial Regex RevisionShape();

    /// <summary>
    /// 1 to 120 characters, allowing dot, underscore, colon, slash, brackets and hyphen.
    /// </summary>
    [GeneratedRegex("""\A[A-Za-z0-9._:/\[\]-]{1,120}\z""", RegexOptions.CultureInvariant)]
    private static partial Regex ModelShape();

    [GeneratedRegex("""\A[a-z]{1,20}\z""", RegexOptions.CultureInvariant)]
    private static partial Regex EffortShape();

    [GeneratedRegex("""\A[a-z0-9-]{1,30}\z""", RegexOptions.CultureInvariant)]
    private static partial Regex TagShape();

    /// <summary>
    /// 2 to 31 characters, led by a letter of either case.
    /// </summary>
    [GeneratedRegex("""\A[A-Za-z][A-Za-z0-9-]{1,30}\z""", RegexOptions.CultureInvariant)]
    private static partial Regex SpellingShape();
    #endregion
}
