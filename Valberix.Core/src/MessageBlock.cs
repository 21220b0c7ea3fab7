using System.Text.RegularExpressions;

namespace Valberix.Core;

/// <summary>One block inside a chat message, after its Markdown structure is read.</summary>
/// <remarks>
/// Each block keeps its source. <c>Level</c> is an item's indent step and <c>Marker</c> is its
/// mark as written, <c>•</c> for every bullet, while a numbered item keeps its number.
/// </remarks>
public sealed partial record MessageBlock(MessageBlock.Kinds Kind, string Text, string Marker = "",
    int Level = 0, IReadOnlyList<IReadOnlyList<string>>? Cells = null)
{
    public enum Kinds { Paragraph, Heading, Code, Item, Quote, Rule, Table }

    /// <summary>Each cell, for a table.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Rows => Cells ?? [];

    /// <summary>The block's words as inline runs; a rule or a table has none.</summary>
    public IReadOnlyList<InlineRun> Runs => Kind switch
    {
        Kinds.Code => Text.Length == 0 ? [] : [new InlineRun(Text, false, false, false, true, null)],
        Kinds.Rule or Kinds.Table => [],
        _ => InlineMarks.Runs(Text),
    };

    /// <summary>Each table cell, read into runs.</summary>
    public IReadOnlyList<IReadOnlyList<IReadOnlyList<InlineRun>>> RowRuns => Rows
        .Select(row => (IReadOnlyList<IReadOnlyList<InlineRun>>)row.Select(InlineMarks.Runs).ToList())
        .ToList();

    /// <summary>Reads the agent's Markdown message into its blocks, unknown shapes staying lines.</summary>
    /// <remarks>
    /// Each line is read once. A pipe line followed by a rule row makes a table; a pipe line
    /// otherwise is a paragraph, so a file path or a piped command keeps its wording. Inside a
    /// fence nothing is read; the body keeps its letters bar the leading space the fence shares
    /// with them, so a snippet a reader could paste still pastes.
    /// </remarks>
    public static IReadOnlyList<MessageBlock> Parse(string text)
    {
        var result = new List<MessageBlock>();
        var paragraph = new List<string>();
        List<string>? fence = null;
        var fenceIndent = 0;
        List<IReadOnlyList<string>>? table = null;
        var indents = new List<int>();
        var openItem = false;

        void Flush()
        {
            if (paragraph.Count > 0)
                result.Add(new MessageBlock(Kinds.Paragraph, string.Join('\n', paragraph)));
            paragraph.Clear();
            if (table is not null)
            {
                result.Add(new MessageBlock(Kinds.Table, "", Cells: table));
                table = null;
            }
        }

        void EndList() { indents.Clear(); openItem = false; }

        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (fence is not null)
            {
                // Any line starting with ``` closes the fence, whatever its indent or trailing
                // text.
                if (line.Trim(' ', '\t').StartsWith("```", StringComparison.Ordinal))
                {
                    result.Add(new MessageBlock(Kinds.Code, string.Join('\n', fence)));
                    fence = null;
                    continue;
                }
                // With spaces, a fence indented 2 turns a body line indented 4 into one indented
                // 2, and a body line indented 1 loses only that 1.
                fence.Add(DropLeading(line, Math.Min(fenceIndent, Leading(line))));
                continue;
            }

            if (table is not null)
            {
                var row = TableRow(line);
                if (row is not null)
                {
                    // The rule row under the header, and any later one, is skipped rather than
                    // stored as cells.
                    if (row.All(IsTableRule))
                        continue;
                    table.Add(row);
                    continue;
                }
                // A line that is not a row closes the table and is then read like any other line.
                Flush();
            }
            else if (TableRow(line) is { } opened && i + 1 < lines.Length
                && TableRow(lines[i + 1]) is { } under && under.All(IsTableRule))
            {
                Flush();
                EndList();
                // The rule row under this header is skipped on the next pass.
                table = [opened];
                continue;
            }

            var indent = Leading(line);
            var content = line.TrimStart(' ', '\t');

            if (content.StartsWith("```", StringComparison.Ordinal))
            {
                Flush();
                openItem = false;
                // The list's indents stay open, so an item after the code keeps its level.
                fence = [];
                fenceIndent = indent;
                continue;
            }
            if (content.Length == 0)
            {
                Flush();
                // A blank line ends the item's text but keeps the indents, so a later item resumes
                // at the same level.
                openItem = false;
                continue;
            }
            if (indent < 4 && (content == "---" || content == "***"))
            {
                Flush();
                EndList();
                result.Add(new MessageBlock(Kinds.Rule, ""));
                continue;
            }
            if (indent < 4 && Heading().Match(content) is { Success: true } head)
            {
                Flush();
                EndList();
                result.Add(new MessageBlock(Kinds.Heading, content[head.Length..]));
                continue;
            }
            if (ItemMark().Match(content) is { Success: true } mark)
            {
                Flush();
                // A deeper indent nests, a shallower one closes the deeper levels, and an
                // equal one continues the list.
                while (indents.Count > 0 && indent < indents[^1])
                    indents.RemoveAt(indents.Count - 1);
                // An indent between two open levels, such as 2 under indents 0 and 4, closes the 4
                // and opens 2 at level 1.
                if (indents.Count == 0 || indent > indents[^1])
                    indents.Add(indent);
                // Levels count the distinct open indents and stop at 3: indents 0, 2 and 4 give
                // levels 0, 1 and 2, and anything deeper stays at 3.
                var level = Math.Min(indents.Count - 1, 3);
                var own = mark.Value.Trim(' ');
                result.Add(new MessageBlock(Kinds.Item, content[mark.Length..],
                    own.Length == 1 ? "•" : own, level));
                openItem = true;
                continue;
            }
            if (content.StartsWith("> ", StringComparison.Ordinal))
            {
                Flush();
                EndList();
                result.Add(new MessageBlock(Kinds.Quote, content[2..]));
                continue;
            }
            // A line that takes no other shape right after an item joins that item's text on a new
            // line.
            if (openItem && result.Count > 0)
            {
                var last = result[^1];
                result[^1] = last with { Text = $"{last.Text}\n{content}" };
                continue;
            }
            // A line indented by less than two spaces ends the list; the prose after it
            // becomes its own paragraph.
            if (indent < 2)
                EndList();
            // Outside a list the line keeps its indent; inside one only its content is kept.
            paragraph.Add(indents.Count == 0 ? line : content);
        }
        Flush();
        // A fence left open at the end still yields its body as code.
        if (fence is not null)
            result.Add(new MessageBlock(Kinds.Code, string.Join('\n', fence)));
        return result;
    }

    /// <summary>The words alone, on one line, with the Markdown marks dropped.</summary>
    /// <remarks>
    /// Blocks and cells separate by a single space, and every line break becomes a space.
    /// </remarks>
    public static string Plain(string text)
    {
        var lines = new List<string>();
        foreach (var block in Parse(text))
            switch (block.Kind)
            {
                case Kinds.Code:
                    lines.Add(block.Text);
                    break;
                case Kinds.Table:
                    lines.Add(string.Join(' ', block.Rows.Select(row =>
                        string.Join(' ', row.Select(InlineMarks.Plain)))));
                    break;
                case Kinds.Rule:
                    break;
                default:
                    lines.Add(InlineMarks.Plain(block.Text));
                    break;
            }
        // Backticks and "**" are stripped from the whole line, code text included.
        var joined = string.Join(' ', lines).Replace("**", "").Replace("`", "");
        return string.Join(' ', joined.Split(LineBreaks, StringSplitOptions.None)).Trim(' ');
    }

    /// <summary>
    /// "\r\n" comes before "\n" and "\r" because Split tries separators in this order at each
    /// position, so a CRLF becomes one space rather than two.
    /// </summary>
    private static readonly string[] LineBreaks =
        ["\r\n", "\n", "\r", "\u2028", "\u2029", "\u0085", "\u000B", "\u000C"];

    /// <summary>The leading spaces, a tab as the four a reader counts it.</summary>
    private static int Leading(string line)
    {
        var count = 0;
        foreach (var c in line)
        {
            if (c == ' ') count += 1;
            else if (c == '\t') count += 4;
            else break;
        }
        return count;
    }

    /// <summary>Drops up to <paramref name="count"/> leading columns, a tab as four, keeping the rest as written.</summary>
    private static string DropLeading(string line, int count)
    {
        var i = 0;
        var width = 0;
        while (i < line.Length && width < count)
        {
            var step = line[i] == '\t' ? 4 : line[i] == ' ' ? 1 : 0;
            if (step == 0 || width + step > count) break;
            width += step;
            i++;
        }
        return line[i..];
    }

    /// <summary>The cells of one <c>| a | b |</c> line, or <c>null</c> when it is not one.</summary>
    private static List<string>? TableRow(string line)
    {
        var trimmed = line.Trim(' ', '\t');
        if (!trimmed.StartsWith('|') || trimmed.Length <= 1)
            return null;
        var cells = trimmed.Replace("\\|", "\u0001").Split('|').Skip(1).ToList();
        // A closing pipe leaves an empty last piece, which is dropped here; a row without one
        // keeps its last cell.
        if (cells.Count > 0 && cells[^1].Trim(' ', '\t').Length == 0)
            cells.RemoveAt(cells.Count - 1);
        return cells.Count == 0 ? null : cells.Select(c => c.Replace("\u0001", "|").Trim(' ', '\t')).ToList();
    }

    private static bool IsTableRule(string cell) => TableRule().IsMatch(cell);

    [GeneratedRegex(@"\A#{1,6} ", RegexOptions.CultureInvariant)]
    private static partial Regex Heading();

    [GeneratedRegex(@"\A(?:[-*+] |[0-9]+[.)] )", RegexOptions.CultureInvariant)]
    private static partial Regex ItemMark();

    /// <summary>
    /// An empty cell fails, so every cell of a rule row needs at least one dash, as in ":---:".
    /// </summary>
    [GeneratedRegex(@"\A:?-+:?\z", RegexOptions.CultureInvariant)]
    private static partial Regex TableRule();
}

/// <summary>One run inside a chat message, with the marks its text wears.</summary>
/// <remarks>
/// A run keeps the word and carries its marks apart; a link keeps its target.
/// </remarks>
public sealed record InlineRun(string Text, bool Bold, bool Italic, bool Struck, bool Code, string? Link);
