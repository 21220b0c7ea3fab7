namespace Valberix.Core;

/// <summary>One value-shaped stretch of a message turn for the reply card (§9):
/// its text and the offset where it starts in the turn's text.</summary>
public sealed record CardValue(int Start, string Text)
{
    public int Length => Text.Length;
}

/// <summary>The shared card value selection rule: code-styled stretches,
/// each with its offset; a stretch touching a link stays in the raw line
/// and is not a value.</summary>
public static class CardValues
{
    /// <summary>Code-styled stretches of the runs, with the text offset each
    /// starts at. A stretch that touches a link, or holds only white space,
    /// is left out.</summary>
    public static ValueList<CardValue> Of(IReadOnlyList<InlineRun> runs)
    {
        List<CardValue> found = new();
        System.Text.StringBuilder words = new();
        // length is the running offset across all run text; start is -1 while no stretch is open.
        int length = 0, start = -1;
        bool linked = false;

        void Close()
        {
            // One linked run drops its whole stretch.
            if (start >= 0 && !linked && words.ToString().Any(c => !char.IsWhiteSpace(c))) found.Add(new CardValue(start, words.ToString()));
            start = -1;
            linked = false;
            words.Clear();
        }

        foreach (var run in runs)
        {
            // Adjacent code runs merge into one stretch; any plain run closes it. Example: plain
            // "see ", code "a", code "b" give CardValue(4, "ab").
            if (!run.Code) Close();
            else
            {
                if (start < 0) start = length;
                words.Append(run.Text);
                if (run.Link is not null) linked = true;
            }
            // Every run advances the offset, code or not, so Start indexes the concatenated text
            // of all runs.
            length += run.Text.Length;
        }
        // A stretch still open at the last run is closed here.
        Close();
        return ValueList.Of(found);
    }

    /// <summary>The value texts of a marked-up text, read through its inline runs.</summary>
    public static IReadOnlyList<string> Values(string text) =>
        [.. Of(InlineMarks.Runs(text)).Select(v => v.Text)];

    /// <summary>Per-block values for a rich depiction: text-bearing blocks
    /// select values from their runs, every other block has none.</summary>
    public static ValueList<ValueList<CardValue>> OfBlocks(IReadOnlyList<MessageBlock> blocks) =>
        ValueList.Of(blocks.Select(b => b.Kind is MessageBlock.Kinds.Paragraph or MessageBlock.Kinds.Heading
                    or MessageBlock.Kinds.Item or MessageBlock.Kinds.Table
                ? Of(b.Runs)
                : ValueList<CardValue>.Empty));
}
