namespace Valberix.Setup.RootJobs;

// What to run in the browser-automation channel, chosen by Plan. Exhaustive across Install and Remove.
public abstract record BrowserWork
{
    /// <summary>
    /// The private constructor means only the records nested here can derive, so switches over
    /// Install, Remove and Nothing stay complete.
    /// </summary>
    private BrowserWork () { }

    // The identity of an install's current Work, for the per-Work remembered memory (chapter 11). Remove has a fixed
    // identity; Nothing has no per-Work memory.
    public string? Digest => this switch
    {
        BrowserWork.Install (var want) => want.Digest,
        BrowserWork.Remove => "remove",
        _ => null,
    };

    public sealed record Nothing : BrowserWork;

    public sealed record Install (BrowserWant Want) : BrowserWork;

    public sealed record Remove : BrowserWork;
}
