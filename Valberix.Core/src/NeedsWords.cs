namespace Valberix.Core;

/// <summary>
/// The words a list's "Needs Attention" heading says of its open requests —
/// NeedsWords.Count, pure and target-neutral so the phone words its own exactly the same
/// way.
/// </summary>
public static class NeedsWords
{
    /// <summary>How many open requests a list's "Needs Attention" heading counts (ADR-053) — none,
    /// one, or the number itself.</summary>
    public static string Count(int count) => count switch
    {
        0 => "Nothing needs you",
        1 => "1 item needs you",
        _ => $"{count} items need you",
    };
}
