namespace Valberix.Remote;

/// <summary>
/// The result of checking a host's key against the recorded ones.
/// </summary>
enum HostKeyVerdict
{
    /// <summary>
    /// The key matches the recorded one.
    /// </summary>
    Trusted,

    /// <summary>
    /// No key is recorded for the host.
    /// </summary>
    Unknown,

    /// <summary>
    /// The key differs from the recorded one.
    /// </summary>
    Changed,
}
