using System;

namespace Valberix.Windows.Fleet;

/// <summary>Runs a queued callback, taking into account whether the exit has begun.
///
/// <para>A callback that comes to run after the exit began is not run, and a note says so.</para>
///
/// <para>Where no exit is recorded and a fault handler is set, a callback that throws is
/// handed to that handler.</para>
///
/// <para>A callback that throws while the exit is under way is dropped: it is handed to the
/// drop handler, if any, and a note says it was dropped.</para></summary>
internal static class QueueGuard
{
    /// <summary>
    /// Volatile, so the flag set by BeginExit on one thread is seen by callbacks running on another
    /// without a lock.
    /// </summary>
    private static volatile bool exitBegun;

    /// <summary>Where a callback that fails outside of the exit goes. Unset, such a failure
    /// propagates, so a caller has to catch it itself.</summary>
    public static Action<Exception>? Fault { get; set; }

    /// <summary>Where a line about a skipped or dropped callback goes. Unset, the line is dropped.</summary>
    public static Action<string>? Note { get; set; }

    /// <summary>Where a callback that failed during the exit is handed. Unset, the failure
    /// is told nowhere but the note.</summary>
    public static Action<Exception>? Dropped { get; set; }

    /// <summary>Takes the exit. From here on a callback of <see cref="Run"/> that comes to
    /// run is dropped rather than run.</summary>
    public static void BeginExit()
    {
        exitBegun = true;
    }

    /// <summary>Runs <paramref name="work"/> with the handlers the application has set.</summary>
    public static void Run(Action work)
    {
        Run(work, Fault, () => exitBegun, Note, Dropped);
    }

    /// <summary>Seam of <see cref="Run"/>, with the exit flag and the handlers passed in.</summary>
    public static void Run(
        Action work,
        Action<Exception>? fault,
        Func<bool>? exiting = null,
        Action<string>? note = null,
        Action<Exception>? dropped = null)
    {
        // Checked before the callback runs, so a callback queued before the exit but run after it
        // does nothing.
        if (exiting is not null && exiting())
        {
            Say(note, "exit: a callback of the queue came after the exit began, and it did not run");
            return;
        }

        // With no fault handler there is no try at all: a throw reaches the caller unchanged, even
        // during the exit.
        if (fault is null)
        {
            work();
            return;
        }

        // The exit flag is read again after a throw, so a callback that was already running when
        // the exit began has its failure dropped rather than handed to the fault handler.
        try
        {
            work();
        }
        catch (Exception ex)
        {
            // Outside of the exit the failure goes to the fault handler; during the exit
            // it is dropped and said.
            if (exiting is null || !exiting())
            {
                fault(ex);
                return;
            }

            try
            {
                if (dropped is not null)
                {
                    dropped(ex);
                }
            }
            catch (Exception)
            {
                // A drop handler that fails must not lose the note that says so.
            }

            Say(note, "exit: a callback of the queue threw after the exit began, and it was dropped");
        }
    }

    /// <summary>Says a line; a note handler that throws must not make this fail.</summary>
    private static void Say(Action<string>? note, string line)
    {
        // A note handler that throws is swallowed, so saying a line never fails the caller.
        try
        {
            note?.Invoke(line);
        }
        catch (Exception)
        {
        }
    }
}
