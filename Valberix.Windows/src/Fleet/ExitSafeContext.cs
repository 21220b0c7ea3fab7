using System.Runtime.ExceptionServices;

namespace Valberix.Windows.Fleet;

// The window's synchronization context over its dispatcher queue. Until the exit begins, a refused post throws and a callback
// that faults goes to the fault handler. Once BeginExit has been called, both are counted, noted and dropped.
internal sealed class ExitSafeContext : SynchronizationContext
{
    public const string Refused = "Failed to enqueue callback on DispatcherQueue";

    private readonly Func<Action, bool> enqueue;
    private readonly Exit exit;

    public ExitSafeContext(Func<Action, bool> enqueue, Action<string>? note = null, Action<Exception>? fault = null,
        Action<Exception>? dropped = null) : this(enqueue, new Exit(note, fault, dropped)) { }

    private ExitSafeContext(Func<Action, bool> enqueue, Exit exit)
    {
        this.enqueue = enqueue;
        this.exit = exit;
    }

    // shared by every copy of the context, so an exit begun on one is seen by all.
    private sealed class Exit
    {
        // volatile, because a post can land on another thread while the exit begins.
        public volatile bool Begun;
        public long Count;
        public readonly Action<string>? Note;
        public readonly Action<Exception>? Fault;
        public readonly Action<Exception>? Dropped;

        public Exit(Action<string>? note, Action<Exception>? fault, Action<Exception>? dropped)
        {
            Note = note;
            Fault = fault;
            Dropped = dropped;
        }
    }

    // the exit began: from here a refused post is counted + noted instead of thrown.
    public void BeginExit() => exit.Begun = true;

    // the callback refusals an exit has dropped so far.
    public long Dropped => Interlocked.Read(ref exit.Count);

    public override void Post(SendOrPostCallback d, object? state)
    {
        // A null callback is rejected before anything is queued, so a refusal never involves a
        // null callback.
        ArgumentNullException.ThrowIfNull(d);
        // The callback is wrapped in Run, so a fault after the queue accepted it still follows the
        // exit rules below.
        if (enqueue(() => Run(d, state)))
        {
            return;
        }

        // before the exit a refusal is still an error.
        if (!exit.Begun)
        {
            throw new InvalidOperationException(Refused);
        }

        // after the exit began a refusal means the queue has already ended.
        var total = Interlocked.Increment(ref exit.Count);

        // Only a state that carries an ExceptionDispatchInfo reaches the dropped handler; any
        // other state is only counted and noted.
        if (state is ExceptionDispatchInfo captured)
        {
            try { exit.Dropped?.Invoke(captured.SourceException); }
            catch (Exception) { /* a handler's failure must not take the message loop down */ }
        }

        try { exit.Note?.Invoke($"exit: the ended queue refused a callback, and it was dropped ({total})"); }
        catch (Exception) { /* a handler's failure must not take the message loop down */ }
    }

    // a callback the queue did accept can still fault when it runs: before the exit that goes to the fault handler,
    // after it the fault is dropped and noted like a refused post.
    private void Run(SendOrPostCallback d, object? state)
    {
        // With no fault handler nothing is caught here, even after the exit began. Unlike a
        // refused post, a fault dropped here never adds to Dropped.
        var fault = exit.Fault;
        if (fault is null)
        {
            d(state);
            return;
        }
        try { d(state); }
        catch (Exception e)
        {
            if (!exit.Begun)
            {
                fault(e);
                return;
            }
            try { exit.Dropped?.Invoke(e); }
            catch (Exception) { /* a handler's failure must not take the message loop down */ }
            try { exit.Note?.Invoke("exit: a continuation threw after the exit began, and it was dropped"); }
            catch (Exception) { /* a handler's failure must not take the message loop down */ }
        }
    }

    /// <summary>
    /// Synchronous dispatch is never offered; any Send throws, before or after the exit.
    /// </summary>
    public override void Send(SendOrPostCallback d, object? state) => throw new NotSupportedException("Send not supported");

    /// <summary>
    /// A copy reuses the same enqueue delegate and Exit object, so Dropped totals refusals across
    /// all copies.
    /// </summary>
    public override SynchronizationContext CreateCopy() => new ExitSafeContext(enqueue, exit);
}
