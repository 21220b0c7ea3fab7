/*
 * Decides whether a stopped install is tried again, and how long to wait first. StoppedBy turns an
 * exception into a Stopped record. Decision maps the stop, its cause, the job, the failed step and
 * the try count either to a retry plan or to null for no retry. WaitAsync carries out a plan's
 * wait through pause, read and cancel callbacks supplied by the caller. FailedStep keeps the most
 * recent failed step name behind a lock.
 */
namespace Valberix.Setup.Install;

public sealed record InstallRetry(InstallRetry.Wait Waits, bool FreshCode = false)
{
    /// <summary>
    /// Steps after which a lost server is retried; the set uses the default ordinal comparer, so
    /// "Code" would not match.
    /// </summary>
    internal static readonly IReadOnlySet<string> AgainAfterALostServer = new HashSet<string>
    {
        "code",
        "plan",
    };

    /// <summary>
    /// Decision retries while tries is 0, 1 or 2 and refuses at 3.
    /// </summary>
    public const int Most = 2;
    public const double ReadEvery = 15;
    public const double CodeLeftAtLeast = 600;

    /// <summary>
    /// With expiresAt 1000 and now 500, only 500 remain, which is below 600, so this returns false.
    /// </summary>
    public static bool KeepsCode(double expiresAt, double now) => expiresAt - now >= CodeLeftAtLeast;

    public static InstallRetry? Decision
    (
        InstallStop stop, InstallCause? cause,
        InstallJob job, string step, int tries,
        bool needsNetworkKey, bool usedSudoPassword
    )
    {
        // These hard stops are checked before the switch, so they rule out a retry whatever the
        // stop or cause.
        if (tries > Most || needsNetworkKey || usedSudoPassword) return null;

        switch (stop)
        {
            case InstallStop.InstallerStopped:
                // Causes guarded by job Join fall through to the discard, and so to null, for any
                // other job.
                return cause switch
                {
                    InstallCause.JoinCodeRefused
                  or InstallCause.ServerNameRefused
                  or InstallCause.Firewall
                  or InstallCause.AgentUsers
                  or InstallCause.Vault
                  or InstallCause.Updates => null,
                    InstallCause.HubBusy when job == InstallJob.Join
                        => new InstallRetry(new Wait.Reads(8)),
                    InstallCause.ServerNameUnread when job == InstallJob.Join
                        => new InstallRetry(new Wait.Reads(4)),
                    InstallCause.JoinCodeExpired when job == InstallJob.Join
                        => new InstallRetry(new Wait.Nothing(), FreshCode: true),
                    InstallCause.HubNoAnswer when job == InstallJob.Join
                        => new InstallRetry(new Wait.Reads(20, UntilAnswer: true)),
                    InstallCause.PrivateNetwork
                  or InstallCause.Packages
                  or InstallCause.AgentProgram
                        => new InstallRetry(new Wait.Nothing()),
                    InstallCause.CodeNotFetched when job == InstallJob.Hub
                        => new InstallRetry(new Wait.Nothing()),
                    _ => null,
                };
            // A null step never matches, so a lost server at an unknown step is not retried.
            case InstallStop.ServerUnreached
                    when step is not null && AgainAfterALostServer.Contains(step):
                return new InstallRetry(new Wait.Nothing());
            case InstallStop.HubUnreached when job == InstallJob.Join:
                return new InstallRetry(new Wait.Reads(20, UntilAnswer: true));
            default:
                return null;
        }
    }

    public static InstallRetry.Stopped StoppedBy
        (Exception error, bool networkKeyRefused, bool authKeyEmpty)
    {
        var full = error is InstallError e ? e.Description : error.Message;
        // The network key counts as needed if it was refused, or if the error text calls for one
        // and no auth key was given.
        return new InstallRetry.Stopped
        (
            networkKeyRefused ? InstallStop.NetworkKeyRefused : InstallStops.Of(error),
            InstallCauses.Of(error),
            networkKeyRefused || (InstallPlan.NeedsNetworkKey(full) && authKeyEmpty)
        );
    }

    public static async Task WaitAsync
    (
        Wait wait,
        Func<Task> pause,
        Func<Task<bool>> read,
        Func<bool> canceled
    )
    {
        // Nothing returns at once, with no pause.
        if (wait is not Wait.Reads reads) return;
        // Each round pauses, then checks for cancel before reading. Reads(20, UntilAnswer: true)
        // stops at the first true read, while Reads(8) always makes all eight reads unless
        // canceled.
        for (var gone = 0; gone < reads.Count; gone++)
        {
            await pause();
            if (canceled()) return;
            if (await read() && reads.UntilAnswer) return;
        }
    }

    /// <summary>
    /// The cause's name wins when a cause is set and its name is non-null; otherwise the stop's
    /// name is used.
    /// </summary>
    public static string Name
    (
        InstallStop stop,
        InstallCause? cause
    ) => (cause is { } known ? InstallCauses.Name(known) : null) ?? InstallStops.Name(stop);

    public abstract record Wait
    {
        /// <summary>
        /// The private constructor limits subtypes to the nested Reads and Nothing.
        /// </summary>
        private Wait() { }

        public sealed record Reads(int Count, bool UntilAnswer = false) : Wait;
        public sealed record Nothing : Wait;
    }

    public sealed record Stopped
    (
        InstallStop Stop,
        InstallCause? Cause,
        bool NeedsNetworkKey
    );

    /// <summary>
    /// The step that last failed. Recorded only while the step is failing.
    /// </summary>
    public sealed class FailedStep
    {
        private readonly System.Threading.Lock gate = new();
        private string? step;

        public void Note(InstallProgress progress)
        {
            // Progress that is not failed leaves an earlier recorded step in place.
            if (progress.State != ProgressState.Failed) return;
            lock (gate) step = progress.Step;
        }

        public string? Value
        {
            get { lock (gate) return step; }
        }
    }
}
