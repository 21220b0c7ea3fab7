namespace Valberix.Windows.Support;

/// <summary>
/// Where a thread's reader stands against its end: while it follows the latest row, new rows keep
/// it at the end; once the reader takes the scroll it stays where it was put, and the latest button
/// shows until the reader is back at the end.
/// </summary>
internal sealed class ChatEnd
{
    /// <summary>How near the last row still counts as at the end.</summary>
    public const double Near = 24;

    double rows;

    /// <summary>New rows keep the thread at its end.</summary>
    public bool FollowsLatest { get; set; } = true;

    /// <summary>The latest button shows: the reader is away from the end and not following it.</summary>
    public bool ShowsLatest => !FollowsLatest && rows > Near;

    /// <summary>The reader took the scroll.</summary>
    public void Taken() => FollowsLatest = false;

    /// <summary>
    /// The scroll came to rest <paramref name="rows"/> above the last row: at the end, or at the
    /// end of a jump there, it follows again.
    /// </summary>
    public void Rested(double rows, bool jumped)
    {
        this.rows = rows;
        if (jumped || rows <= Near) FollowsLatest = true;
    }

    /// <summary>After a layout: a reader who has the scroll and is away from the end no longer follows.</summary>
    public void Stands(double rows, bool taken)
    {
        this.rows = rows;
        if (taken && rows > Near) FollowsLatest = false;
    }
}
