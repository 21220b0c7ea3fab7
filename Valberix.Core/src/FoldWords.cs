namespace Valberix.Core;

/// <summary>
/// The words a fold button tells of the state it holds — FoldWords.State, pure and
/// target-neutral so the phone words its own exactly the same way.
/// </summary>
public static class FoldWords
{
    /// <summary>The words a fold button tells of the state it holds (ADR-053).</summary>
    public static string State(bool open) => open ? "Open" : "Closed";
}
