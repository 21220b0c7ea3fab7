using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valberix.Windows.Fleet;

/// <summary>A background run that is ended by its owner, with a mark that it is over.
///
/// <para>The run is stopped by cancelling its token, and the token's source is kept alive
/// until the run is over, whichever of the two ends first. End: cancelling a run that is
/// still going, and leaving the source alive until that run is over too, so the run reads
/// cancelled and not disposed. IsEnded: whether the owner has asked the run to end.</para>
///
/// <para>Each run has its own token, so ending one run does not cancel another.</para></summary>
internal sealed class OwnedRun
{
    private readonly CancellationTokenSource source = new();
    private readonly object gate = new();

    private bool ended;
    private bool cancelled;
    private bool ran;

    private OwnedRun()
    {
    }

    /// <summary>Runs what the callback starts, with this run's token, and keeps it alive
    /// until that run is over.</summary>
    public static OwnedRun Start(Func<CancellationToken, Task> run)
    {
        OwnedRun owned = new();

        Task started;
        try
        {
            // A throw from the callback itself becomes a faulted task, so the run is still marked
            // over.
            started = run(owned.source.Token);
        }
        catch (Exception ex)
        {
            started = Task.FromException(ex);
        }

        // The continuation runs on success, fault or cancellation alike, and its token is None so
        // it cannot be skipped.
        started.ContinueWith(
            _ => owned.RunEnded(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        return owned;
    }

    /// <summary>Asks the run to end, and marks it ended. The source is disposed only
    /// where the run has already come to an end.</summary>
    public void End()
    {
        lock (gate)
        {
            // A second End returns here, so the token is cancelled only once.
            if (ended)
            {
                return;
            }

            ended = true;
        }

        // Cancelled outside the lock, so callbacks registered on the token do not run while gate
        // is held.
        source.Cancel();

        bool dispose;
        lock (gate)
        {
            cancelled = true;
            // Whichever of End and RunEnded records its flag second sees both set and disposes, so
            // the source is disposed at most once, and only after the run is over.
            dispose = ran;
        }

        if (dispose)
        {
            source.Dispose();
        }
    }

    public bool IsEnded
    {
        get { lock (gate) { return ended; } }
    }

    /// <summary>Whether the run has been told to end and has come to an end.</summary>
    public bool IsDisposed
    {
        get { lock (gate) { return cancelled && ran; } }
    }

    private void RunEnded()
    {
        bool dispose;
        lock (gate)
        {
            ran = true;
            dispose = cancelled;
        }

        if (dispose)
        {
            source.Dispose();
        }
    }
}
