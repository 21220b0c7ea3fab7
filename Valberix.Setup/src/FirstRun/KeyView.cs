namespace Valberix.Setup.FirstRun;

/// The locally-made server key pair, as the dashboard shows it — outside Blazor so
/// the round-trip test can build one.
public sealed record KeyView(bool Busy, string? Failure, string? LinesToAdd,
                             string? Asks, bool Made = false)
{
    /// <summary>
    /// The initial state: not busy, no failure, lines or asks, and not made.
    /// </summary>
    public static KeyView Start { get; } = new(false, null, null, null);
}
