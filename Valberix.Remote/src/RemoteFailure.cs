namespace Valberix.Remote;

/// <summary>
/// Why a remote call did not reach the companion or did not finish.
/// </summary>
public enum RemoteFailure
{
    /// <summary>
    /// Nothing answered where it was pointed.
    /// </summary>
    NoAnswer,

    /// <summary>
    /// The host could not be found.
    /// </summary>
    NotFound,

    /// <summary>
    /// The connection was refused.
    /// </summary>
    Refused,

    /// <summary>
    /// The connection closed while the call was running.
    /// </summary>
    Closed,

    /// <summary>
    /// The host's key differs from the recorded one.
    /// </summary>
    HostKeyChanged,

    /// <summary>
    /// The host's key matched nothing recorded and <see cref="HostKeyRule.Known"/>
    /// was given.
    /// </summary>
    HostKeyUnknown,

    /// <summary>
    /// The login was refused.
    /// </summary>
    LoginRefused,

    /// <summary>
    /// No key was offered that the host would take.
    /// </summary>
    LoginNotOffered,

    /// <summary>
    /// We were logged in and then were not.
    /// </summary>
    Dropped,

    /// <summary>
    /// Connecting or connected did not finish in time.
    /// </summary>
    TimedOut,

    /// <summary>
    /// The call was cancelled.
    /// </summary>
    Canceled,
}
