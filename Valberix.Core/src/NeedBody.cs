namespace Valberix.Core;

/// <summary>Break a need's body apart where the writer kept it apart, so the reader shows
/// that spacing. Meaning is never touched: a paragraph merely wrapped is joined back
/// together, and the writer's marked lines are kept as the entries they are.
/// Lines start as given and only ever become entries.</summary>
public static class NeedBody
{
    public sealed record Block(string? Marker, string Text);

    public static IReadOnlyList<Block> Blocks(string text)
    {
        var blocks = new List<Block> { };
        foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
        {
            string trimmed = line.Trim('\t', ' ');
            // Empty lines add no block.
            if (trimmed.Length == 0) continue;
            if (Marker(trimmed) is { } own)
            {
                blocks.Add(own);
                continue;
            }
            // Prose joins only prose; a line after an entry starts a new block instead of
            // extending the entry.
            if (blocks.Count > 0 && blocks[^1].Marker == null)
                blocks[^1] = blocks[^1] with { Text = blocks[^1].Text + " " + trimmed };
            else blocks.Add(new Block(null, trimmed));
        }
        return blocks;
    }

    /// <summary>"- x", "• x" and "* x" are bullets (a known marker, the writer's own — never invented
    /// for text that has none); "1. x" and "1) x" are numbered steps, put the way the writer
    /// wrote them. A line that is none stays prose.</summary>
    private static Block? Marker(string line)
    {
        // The marker needs a space and some text after it, so "- " alone stays prose.
        if (line.Length > 2 && "-•*".Contains(line[0]) && line[1] == ' ') return new Block("•", line[2..]);
        int digits = 0;
        while (digits < line.Length && char.IsDigit(line[digits])) digits++;
        // One or two digits, then ")" or "."; "123. x" stays prose.
        if (digits is 0 or >2 || digits == line.Length || line[digits] is not (')' or '.')) return null;
        // Both forms come out with a dot: "12) Do x" gives marker "12." and text "Do x".
        return new Block(line[..digits] + ".", line[(digits + 1)..].Trim('\t', ' '));
    }
}
