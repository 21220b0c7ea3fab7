namespace Valberix.Setup.Cloud;

/// <summary>The lines shown for servers made earlier, and the current one: the first line whose flag is not set.</summary>
public sealed record EarlierServerLines {
    public EarlierServerLines(IEnumerable<(string Line, bool Old)> servers) {
        // The input is read only once; both lists are built from this copy.
        var list = servers.ToList();
        Lines = list.Select(s => s.Line).ToList();
        string? now = null;
        foreach (var (line, old) in list) {
            // Now is null when the input is empty or every line is old.
            if (!old) { now = line; break; }
        }
        Now = now;
    }

    public IReadOnlyList<string> Lines { get; }

    public string? Now { get; }

    /// <summary>Whether the line is one of the lines.</summary>
    public bool Has(string? line) => line != null && Lines.Contains(line, StringComparer.Ordinal);

    /// <summary>The current line when the shown one differs from it; null otherwise.</summary>
    public string? Says(string? shown) => shown == Now ? null : Now;

    /// <summary>Whether the shown line is one of the lines but not the current one.</summary>
    public bool Stale(string? shown) => Has(shown) && shown != Now;

    public bool Equals(EarlierServerLines? other) =>
        other is not null && Now == other.Now && Lines.SequenceEqual(other.Lines, StringComparer.Ordinal);

    /// <summary>
    /// Combines only Now and the count. This stays consistent with Equals, because equal records
    /// share both.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Now, Lines.Count);
}
