using System;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media.Animation;
using Valberix.Windows.Fleet;

namespace Valberix.Windows;

/// <summary>
/// Handlers of the user interface's later turns — a dispatcher queue's work, a timer's tick, an app window's change, a composition batch's or a storyboard's completion — run through <see cref="QueueGuard"/>, so a fault in one does not end the app.
/// </summary>
internal static class UiQueue
{
    /// <summary>
    /// TryEnqueue's false is passed through unchanged. In that case work never runs.
    /// </summary>
    public static bool Enqueue(this DispatcherQueue queue, Action work) => queue.TryEnqueue(() => QueueGuard.Run(work));

    public static bool Enqueue(this DispatcherQueue queue, DispatcherQueuePriority priority, Action work) => queue.TryEnqueue(priority, () => QueueGuard.Run(work));

    /// <summary>
    /// Each call adds a handler that is never removed here, so calling it twice runs work twice per
    /// tick.
    /// </summary>
    public static void OnTick(this DispatcherQueueTimer timer, Action work) => timer.Tick += (_, _) => QueueGuard.Run(work);

    public static void OnChanged(this AppWindow window, Action<AppWindowChangedEventArgs> work) => window.Changed += (_, e) => QueueGuard.Run(() => work(e));

    public static void OnCompleted(this CompositionScopedBatch batch, Action work) => batch.Completed += (_, _) => QueueGuard.Run(work);

    public static void OnCompleted(this Storyboard board, Action work) => board.Completed += (_, _) => QueueGuard.Run(work);
}
