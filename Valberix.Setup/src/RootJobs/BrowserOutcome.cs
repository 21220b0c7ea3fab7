namespace Valberix.Setup.RootJobs;

// A browser-automation Work's outcome, told back. Exhaustive across the four outcomes.
public abstract record BrowserOutcome
{
    /// <summary>
    /// The private constructor closes the set to the four nested outcomes below.
    /// </summary>
    private BrowserOutcome () { }

    public sealed record StepStarted (string Last) : BrowserOutcome;

    public sealed record StepRuns (string Last) : BrowserOutcome;

    public sealed record Failed (string Said) : BrowserOutcome;

    public sealed record NotStarted (string Said) : BrowserOutcome;
}
