using System.Text.RegularExpressions;

namespace Valberix.Owner.Agents;

/// <summary>Which part of the file a section stands for: its guide key plus the
/// occurrence with that key, so two sections with one key stay two sections.</summary>
public readonly record struct ProfileSectionID(string Key, int Occurrence = 0);

/// <summary>The guide for an agent file's sections: the fixed vocabulary the
/// editor names them in. A heading title the list does not name is "other".</summary>
public static partial class ProfileGuide
{
    /// <summary>
    /// Every key here also appears in Names and in Required or Optional. The order of this list
    /// decides Key's result if two entries ever share a title.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, IReadOnlyList<string> Titles)> Known =
    [
        ("character", ["Character"]),
        ("responsible_for", ["Responsible for"]),
        ("may_do", ["May do without asking", "What you may decide without the owner"]),
        ("must_ask", ["Must ask first", "What goes to the owner (Needs you)"]),
        ("knowledge", ["Knowledge"]),
        ("logins", ["Logins it may use", "Logins"]),
        ("knowledge_files", ["Knowledge files"])
    ];

    /// <summary>The guide entries an agent profile must contain: a character,
    /// its responsibility, the two decision sides.</summary>
    public static readonly IReadOnlySet<string> Required = new HashSet<string>(StringComparer.Ordinal)
        { "character", "responsible_for", "may_do", "must_ask" };

    /// <summary>The optional guide entries.</summary>
    public static readonly IReadOnlySet<string> Optional = new HashSet<string>(StringComparer.Ordinal)
        { "knowledge", "knowledge_files", "logins" };

    /// <summary>
    /// A display name need not be one of the Known titles: "must_ask" shows "Asks you first".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Names =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["character"] = "Character",
            ["responsible_for"] = "Responsible for",
            ["may_do"] = "May do without asking",
            ["must_ask"] = "Asks you first",
            ["knowledge"] = "Knowledge",
            ["logins"] = "Logins it may use",
            ["knowledge_files"] = "Knowledge files"
        };

    /// <summary>The guide key for a heading title: the first vocabulary section
    /// naming it, else "other".</summary>
    public static string Key(string forTitle)
    {
        // The first title match in Known order wins, ignoring case, so "LOGINS" and "Logins it may
        // use" both give "logins".
        foreach (var (key, titles) in Known)
            foreach (var title in titles)
                if (string.Equals(title, forTitle, StringComparison.OrdinalIgnoreCase))
                    return key;
        return "other";
    }

    /// <summary>The name a section's editor shows: the guide name for its key,
    /// else the heading's own title.</summary>
    public static string Name(string key, string title) =>
        Names.TryGetValue(key, out var name) ? name : title;

    /// <summary>Plain-language helper for the fixed sections.</summary>
    public static string Description(string key) => key switch
    {
        "character" => "How this agent behaves and sounds, in one or two sentences.",
        "responsible_for" => "What this agent owns and delivers.",
        "may_do" => "Decisions it can make alone.",
        "must_ask" => "What it must bring to you before it acts.",
        "knowledge" => "Facts and links that it must know.",
        "logins" => "Saved login names only, never passwords.",
        "knowledge_files" => "Files in knowledge/ that it reads first.",
        _ => "Extra rules for this agent."
    };

    /// <summary>
    /// A profile's knowledge-files for the editor's checkbox list: one path per
    /// line, a dash in front, each the strict "knowledge/NAME.md" shape. Blank
    /// lines are skipped; text that is not that shape comes back null.
    /// </summary>
    [GeneratedRegex("\\A[-*] knowledge/[A-Za-z0-9._/-]+\\.md\\z", RegexOptions.CultureInvariant)]
    private static partial Regex KnowledgeLineShape();

    public static IReadOnlyList<string>? KnowledgePaths(string text)
    {
        var paths = new List<string>();
        // CRLF becomes LF before splitting. Trim then drops surrounding spaces and any lone \r
        // left over.
        foreach (var raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = raw.Trim();
            // Blank lines are skipped, so empty text yields an empty list, not null.
            if (line.Length == 0)
                continue;
            // One line of the wrong shape voids the whole list.
            if (!KnowledgeLineShape().IsMatch(line))
                return null;
            // Drops the two-character "- " or "* " marker, leaving "knowledge/NAME.md".
            var path = line[2..];
            // The shape allows dots and slashes, so "knowledge/../x.md" passes it and is refused
            // here.
            if (path.Split('/').Contains("..", StringComparer.Ordinal))
                return null;
            // Duplicates are kept, in file order.
            paths.Add(path);
        }
        return paths;
    }

    /// <summary>
    /// The sort is ordinal, so the saved text does not depend on checkbox order. Each line gets "-
    /// ", which KnowledgePaths reads back. No paths give an empty string.
    /// </summary>
    public static string KnowledgeText(IEnumerable<string> paths) =>
        string.Join("\n", paths.OrderBy(p => p, StringComparer.Ordinal).Select(p => "- " + p));
}
