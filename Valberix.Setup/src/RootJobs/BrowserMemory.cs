namespace Valberix.Setup.RootJobs;

// The per-Work channel memory, persisted. Failures, Last, Reason are one mutable Work's remembered failure count. A Work
// that succeeds, or a changed software version, is a different Work and starts clean.
public sealed record BrowserMemory (string Digest = "", int Failures = 0, double Last = 0, string Reason = "")
{
    // The Work's failure state, for the at-most-three-times rule and the backoff.
    public JobTries? Tries => Failures == 0 ? null : new JobTries (Failures, Last, Reason);

    // A Work's failure, recorded. The prior failures and the same reason keep counting; a different reason restarts at
    // one (chapter 10).
    public BrowserMemory Tried (double now, string reason)
    {
        // Tries is null while Failures is zero, so a first failure passes no prior state.
        var tries = JobTries.Failed (Tries, now, reason);
        // Digest is kept; only the three failure fields change.
        return this with { Failures = tries.Failures, Last = tries.Last, Reason = tries.Reason };
    }
}
