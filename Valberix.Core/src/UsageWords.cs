namespace Valberix.Core;

/// <summary>
/// The words a usage column's figure says in its hover — pure and target-neutral so the phone
/// words its own exactly the same way.
/// </summary>
public static class UsageWords
{
    /// <summary>The hover the plan column's percentage carries — the limit's percent, the clock it
    /// resets at, then the time a limit stands until — each part only when known.</summary>
    public static string Hover(string label, string percent, string? resets, string? limited) =>
        resets is null
            ? limited is null ? $"{label}: {percent}% used" : $"{label}: {percent}% used · limited until {limited}"
            : limited is null
                ? $"{label}: {percent}% used · resets {resets}"
                : $"{label}: {percent}% used · resets {resets} · limited until {limited}";
}
