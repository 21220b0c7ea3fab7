using System.Diagnostics;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Valberix.Launcher;

/// <summary>A process's end as a wait handle, so that the end of an app and
/// a signal can be waited together.</summary>
internal sealed class ProcessEnd : WaitHandle
{
    public ProcessEnd(Process process)
    {
        // The Process keeps the handle and closes it, so a ProcessEnd must be disposed before its
        // Process; in TryNew it lies inside the app's using block.
        SafeWaitHandle = new SafeWaitHandle(process.Handle, ownsHandle: false);
    }
}

/// <summary>
/// What a launcher or a setup got from the launch gate. BehindANewBuild:
/// another launcher waits for a build's first good start, and the gate was
/// not taken.
/// </summary>
internal enum Gate { Held, BehindANewBuild }

/// <summary>What one try of a build came to.</summary>
internal enum Tried
{
    /// <summary>The app said that it started, or the build became current.</summary>
    GoodStart,
    /// <summary>The app ended without a failing exit code before it said
    /// that it started: it gave its start to a copy that already runs, and
    /// the build is not failed.</summary>
    HandedOver,
    /// <summary>The app ended with a failing exit code before saying that it
    /// started, or Windows did not start it: the build is kept as failed, and
    /// not taken again.</summary>
    Failed
}
