namespace Valberix.Setup.Install;

/// <summary>The install flow's clock, and the delay it waits on.</summary>
///
/// <remarks>
/// Wall time. A test substitutes the clock, so the test waits no wall time.
/// </remarks>
public class InstallerClock
{
    /// <summary>
    /// Virtual so a test subclass can report its own time and finish delays at once.
    /// </summary>
    public virtual DateTimeOffset Now => DateTimeOffset.UtcNow;

    public virtual Task DelayAsync( TimeSpan time , CancellationToken cancel ) => Task.Delay( time , cancel );

    public static readonly InstallerClock System = new();
}
