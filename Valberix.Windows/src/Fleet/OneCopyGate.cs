using System.Runtime.InteropServices;
using Microsoft.Windows.AppLifecycle;
using Valberix.Install;

namespace Valberix.Windows.Fleet;

/// <summary>
/// One copy of the app per store folder (<see cref="OneCopy"/>): the first start registers the
/// folder's single-instance key and holds its gate while it runs; a later start hands its
/// activation to that copy and ends (Main returns <see cref="OneCopy.HandedOver"/>). The sample
/// has a key and a gate of its own.
/// </summary>
internal static class OneCopyGate
{
    static Mutex? gate;
    static string? gateName;

    /// <summary>Whether this start goes on: true when it is the copy of its store folder.</summary>
    public static bool Decide(string[] args)
    {
        var sample = Proofs.Variable("VALBERIX_SAMPLE") == "1";
        var folder = Proofs.Variable("VALBERIX_STORE") ?? AppFolders.Store;
        var key = sample ? OneCopy.SampleKey : OneCopy.Key(folder);
        var name = sample ? OneCopy.SampleGate : OneCopy.Gate(folder);
        var mine = AppInstance.FindOrRegisterForKey(key);
        if (!mine.IsCurrent)
        {
            Say($"a copy already runs for {(sample ? "the sample" : folder)}: this start ({string.Join(' ', args)}) goes to it");
            Redirect(AppInstance.GetCurrent().GetActivatedEventArgs(), mine);
            return false;
        }
        gateName = name;
        gate = new Mutex(false, name);
        // A copy ending after an update may still hold the gate for a moment: this copy waits for it.
        try { gate.WaitOne(); } catch (AbandonedMutexException) { }
        return true;
    }

    /// <summary>Notes a line of the decision in the install folder's log, and in the debug log when one is asked for.</summary>
    public static void Say(string line)
    {
        App.Note(line);
        InstallFolder.ForUser().Log("app", line);
    }

    /// <summary>A later start's activation, handed to this copy, goes to <paramref name="activated"/>.</summary>
    public static void Hand(Action<AppActivationArguments> activated) =>
        AppInstance.GetCurrent().Activated += (_, activation) => activated(activation);

    /// <summary>The copy ends: its write access to the folder ends, which is told, and the gate is let go.</summary>
    public static void Leave()
    {
        if (gate is not { } held || gateName is not { } name) return;
        gate = null;
        try
        {
            if (EventWaitHandle.TryOpenExisting(OneCopy.Ending(name), out var ending))
                using (ending) ending.Set();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        held.ReleaseMutex();
        held.Dispose();
    }

    /// <summary>
    /// Hands the activation over and waits for it, pumping COM on this STA thread meanwhile, as a
    /// redirect from Main has to.
    /// </summary>
    static void Redirect(AppActivationArguments activation, AppInstance to)
    {
        using var done = new ManualResetEvent(false);
        Task.Run(() =>
        {
            try { to.RedirectActivationToAsync(activation).AsTask().Wait(); }
            finally { done.Set(); }
        });
        _ = CoWaitForMultipleObjects(0, uint.MaxValue, 1, [done.SafeWaitHandle.DangerousGetHandle()], out _);
    }

    [DllImport("ole32.dll")]
    static extern uint CoWaitForMultipleObjects(uint flags, uint timeout, ulong count, nint[] handles, out uint index);
}
