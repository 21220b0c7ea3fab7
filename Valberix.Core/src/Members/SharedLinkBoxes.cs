namespace Valberix.Core.Members;

/// <summary>
/// The books of the mailbox boxes this machine waits on: for each box the newest position read, and
/// whether the channel says it is closed — since when, and when it is asked for again. A closed box
/// is asked for again after the engines' steps (5 s, 10 s … 60 s); an open answer clears it.
/// </summary>
internal sealed class SharedLinkBoxes
{
    private readonly Dictionary<string, long> read = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (DateTimeOffset Since, int Times, DateTimeOffset Next)> closed = new(StringComparer.Ordinal);

    /// <summary>The mailbox's start from the last answer taken; null before the first.</summary>
    public string? Start { get; private set; }

    /// <summary>Every box the books hold anything for.</summary>
    public IEnumerable<string> Known => read.Keys.Union(closed.Keys, StringComparer.Ordinal);

    /// <summary>The boxes that may be asked for now, each with the position it was read to.</summary>
    public Dictionary<string, long> ToWait(IEnumerable<string> boxes, DateTimeOffset now)
    {
        var named = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var box in boxes)
        {
            if (closed.TryGetValue(box, out var shut) && shut.Next > now) continue;
            named[box] = read.GetValueOrDefault(box);
        }
        return named;
    }

    /// <summary>The soonest time one of these closed boxes may be asked for again, or null.</summary>
    public DateTimeOffset? NextTry(IEnumerable<string> boxes)
    {
        DateTimeOffset? soonest = null;
        foreach (var box in boxes)
            if (closed.TryGetValue(box, out var shut) && (soonest is null || shut.Next < soonest))
                soonest = shut.Next;
        return soonest;
    }

    /// <summary>Since when the channel has said this box is closed; null while it is open.</summary>
    public DateTimeOffset? ClosedSince(string box) => closed.TryGetValue(box, out var shut) ? shut.Since : null;

    /// <summary>Takes a wait's answer for the boxes it asked for. A mailbox that started over counts
    /// every box from the start again.</summary>
    public void Took(MailboxWait answer, IReadOnlySet<string> asked, DateTimeOffset now)
    {
        if (Start is not null && Start != answer.Start) read.Clear();
        Start = answer.Start;
        foreach (var box in asked)
        {
            if (answer.Newest.TryGetValue(box, out var newest) && newest > read.GetValueOrDefault(box))
                read[box] = newest;
            if (answer.Closed.Contains(box)) Close(box, now);
            else closed.Remove(box);
        }
    }

    /// <summary>The channel is away: every one of these boxes counts as closed.</summary>
    public void AllClosed(IReadOnlySet<string> boxes, DateTimeOffset now)
    {
        foreach (var box in boxes) Close(box, now);
    }

    /// <summary>Drops all the books hold for a box nobody reads any longer.</summary>
    public void Forget(string box)
    {
        read.Remove(box);
        closed.Remove(box);
    }

    private void Close(string box, DateTimeOffset now)
    {
        var waits = SharedLinkEngine.Waits;
        var (since, times) = closed.TryGetValue(box, out var shut) ? (shut.Since, shut.Times + 1) : (now, 1);
        closed[box] = (since, times, now + waits[Math.Min(times, waits.Count) - 1]);
    }
}
