namespace Valberix.Core;

/// <summary>
/// The words of a message's time hover — when it was written, whether the person read it, and
/// who has edited it since (ADR-038). The phone builds the same sentence for a message's
/// long press.
/// </summary>
public static class MessageWords
{
    /// <summary>A message's time hover — when it was written, the read mark, and who has edited
    /// it (ADR-038).</summary>
    public static string TimeHover(string date, bool read, string? edited) =>
        (read, edited) switch
        {
            (false, null) => $"{date} · Received, not read yet",
            (false, { } who) => $"{date} · Received, not read yet · Edited {who}",
            (true, null) => $"{date} · Read",
            (true, { } who) => $"{date} · Read · Edited {who}",
        };
}
