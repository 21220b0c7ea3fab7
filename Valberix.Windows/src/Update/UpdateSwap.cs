namespace Valberix.Windows.Update;

/// <summary>
/// The wait between an update becoming ready and the swap happening. The
/// countdown only runs while the window is away; being back ends it. Each
/// state is its own type and carries only the data that exists in it, so a
/// Closed window can't schedule, record an away time or watch for a build.
/// </summary>
internal sealed class UpdateSwap
{
    /// <summary>
    /// Consecutive launcher failures after which the swap stops for this build.
    /// </summary>
    public const int MostLauncherFailures = 3;

    /// <summary>
    /// When the countdown began: when the window first went away. Null while
    /// the window is here or closed.
    /// </summary>
    public System.DateTimeOffset? AwaySince { get; private set; }

    public bool IsClosed => Now is Phase.Closed;

    /// <summary>Record that the window went away, unless it is closed. The
    /// first time counts; later calls leave it as it is.</summary>
    public void Away(System.DateTimeOffset at)
    {
        if (IsClosed)
        {
            return;
        }
        // Only the first away time counts, so repeated calls while away don't push the deadline
        // later.
        AwaySince ??= at;
    }

    /// <summary>Record that the window is back, ending the countdown.</summary>
    public void Here()
    {
        if (IsClosed)
        {
            return;
        }
        AwaySince = null;
    }

    /// <summary>
    /// A build is ready to swap in. Idle starts waiting for it; a waiting
    /// countdown switches to a different build; a stopped build stays stopped
    /// unless a different one arrives.
    /// </summary>
    public bool BuildReady(long build)
    {
        switch (Now)
        {
            case Phase.Idle:
                Now = new Phase.Waiting(build, false, 0);
                return true;
            case Phase.Waiting waiting:
                if (waiting.Build != build)
                {
                    // A different build starts with no failures, but the away time is kept, so the
                    // running countdown carries over.
                    Now = new Phase.Waiting(build, false, 0);
                }
                return true;
            case Phase.Stopped stopped:
                if (stopped.Build == build)
                {
                    return false;
                }
                Now = new Phase.Waiting(build, false, 0);
                return true;
            // Swapping and Closed ignore a ready build.
            default:
                return false;
        }
    }

    /// <summary>
    /// Where to go from here. Without an away time the waiting build is
    /// marked as noted and the caller watches for the window going away;
    /// otherwise the countdown either has time left, holds for a write in
    /// progress, or swaps.
    /// </summary>
    public Step Check(System.DateTimeOffset now, System.TimeSpan away, System.Func<bool> writeOnItsWay)
    {
        if (Now is not Phase.Waiting w)
        {
            return new Step.Nothing();
        }
        if (AwaySince is not { } awayAt)
        {
            // Noted stays true afterwards, so FirstTime is true only on the first such check for
            // this build.
            Now = w with { Noted = true };
            return new Step.WatchAway(w.Build, FirstTime: !w.Noted);
        }
        // Example: a 5-minute wait with the window away for 2 minutes leaves 3 minutes; zero or
        // less means due.
        var left = awayAt + away - now;
        if (left > System.TimeSpan.Zero)
        {
            return new Step.WaitFor(left);
        }
        // Asked only once the deadline is past; Now stays Waiting, so every later check asks again
        // until no write is on its way.
        if (writeOnItsWay())
        {
            return new Step.HoldForWrite(w.Build);
        }
        // Failures carries over so SwapFailed can count consecutive failures.
        Now = new Phase.Swapping(w.Build, w.Failures);
        // Away is the whole time since the window left, e.g. 7 minutes against a 5-minute wait.
        return new Step.Swap(w.Build, now - awayAt);
    }

    /// <summary>
    /// The launcher hand-off for the swap failed. Below the bound the build
    /// waits again with Failures one higher and the countdown restarted from
    /// now. At the bound the build is Stopped.
    /// </summary>
    public bool SwapFailed(System.DateTimeOffset now)
    {
        if (Now is not Phase.Swapping s)
        {
            return false;
        }
        var failures = s.Failures + 1;
        // With the bound of 3, the first and second failures wait again and the third stops the
        // build; a new build resets Failures to 0.
        if (failures >= MostLauncherFailures)
        {
            Now = new Phase.Stopped(s.Build);
            return false;
        }
        Now = new Phase.Waiting(s.Build, true, failures);
        // The countdown restarts from now, replacing any earlier away time.
        AwaySince = now;
        return true;
    }

    /// <summary>The window is gone; nothing counts any more.</summary>
    public void Close()
    {
        Now = new Phase.Closed();
        AwaySince = null;
    }

    public Phase Now { get; private set; } = new Phase.Idle();

    internal abstract record Phase
    {
        private Phase()
        {
        }

        /// <summary>No build waiting.</summary>
        public sealed record Idle : Phase;

        /// <summary>Counting down.</summary>
        public sealed record Waiting(long Build, bool Noted, int Failures = 0) : Phase;

        /// <summary>The swap has been handed to the launcher.</summary>
        public sealed record Swapping(long Build, int Failures) : Phase;

        /// <summary>Given up after too many launcher failures; only a different build starts over.</summary>
        public sealed record Stopped(long Build) : Phase;

        /// <summary>The window is gone. Nothing counts, so nothing swaps.</summary>
        public sealed record Closed : Phase;
    }

    internal abstract record Step
    {
        private Step()
        {
        }

        /// <summary>Nothing to do.</summary>
        public sealed record Nothing : Step;

        /// <summary>
        /// A build is waiting but the window has not gone away yet, so the
        /// caller watches for that. FirstTime is true the first time this is
        /// asked for the waiting build.
        /// </summary>
        public sealed record WatchAway(long Build, bool FirstTime) : Step;

        public sealed record WaitFor(System.TimeSpan Left) : Step;
        public sealed record Swap(long Build, System.TimeSpan Away) : Step;

        /// <summary>The countdown is up but a write is on its way. The
        /// build stays waiting with its deadline already in the past, so the
        /// next check after the write swaps.</summary>
        public sealed record HoldForWrite(long Build) : Step;
    }
}
