using System.Text;
using System.Text.Json.Serialization;

namespace Valberix.Core;

public static class NeedClarify
{
    public const string Feature = "need_clarify";
    public const int Most = 2000;

    /// <summary>Counts the text in runes, not UTF-16 units.</summary>
    public static int Length(string text)
    {
        int count = 0;
        // A character outside the Basic Multilingual Plane counts once here but twice in
        // string.Length, so "a😀" gives 2, not 3. A lone surrogate counts as one replacement rune.
        foreach (Rune _ in text.EnumerateRunes()) count++;
        return count;
    }
}

/// <summary>A remembered message. Who is 'owner' or 'worker'; Ts is the
/// moment it was said. Hand and Runtime note who was working.</summary>
/// <param name="Hand">The hand that worked on the project, or
/// <c>null</c> when none was recorded.</param>
/// <param name="Runtime">The runtime that hand worked on, or <c>null</c>
/// when nothing was recorded.</param>
public sealed record NeedMessage(string Who, string Text, double Ts,
        string? Hand = null, string? Runtime = null)
{
    /// <summary>True when the owner said it.</summary>
    [JsonIgnore] public bool FromOwner => Who == "owner";
}
