namespace Valberix.Core;

/// <summary>
/// Runs one pass at a time. A call while a pass runs asks for one more pass after it; every call
/// made meanwhile shares that one, and its task ends when a pass begun after the call has ended.
/// </summary>
internal sealed class RunOnceMore
{
    readonly object gate = new();
    TaskCompletionSource? running;
    TaskCompletionSource? more;
    Func<Task>? morePass;

    public Task Run(Func<Task> pass)
    {
        TaskCompletionSource done;
        lock (gate)
        {
            if (running is not null)
            {
                morePass = pass;
                return (more ??= new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
            }
            running = done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        _ = Passes(pass, done);
        return done.Task;
    }

    async Task Passes(Func<Task> pass, TaskCompletionSource done)
    {
        while (true)
        {
            try
            {
                await pass();
                done.TrySetResult();
            }
            catch (OperationCanceledException e) { done.TrySetCanceled(e.CancellationToken); }
            catch (Exception e) { done.TrySetException(e); }
            lock (gate)
            {
                if (more is null)
                {
                    running = null;
                    return;
                }
                running = done = more;
                pass = morePass!;
                more = null;
                morePass = null;
            }
        }
    }
}
