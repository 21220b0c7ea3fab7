namespace Valberix.Remote;

/// <summary>
/// The outcome of <c>OwnerKey.UsableAsync</c>.
/// </summary>
public enum OwnerKeyCheck
{
    /// <summary>
    /// A key this can use.
    /// </summary>
    Usable,

    /// <summary>
    /// Not a private key this program can read.
    /// </summary>
    NotAKey,

    /// <summary>
    /// Locked, and no phrase was given.
    /// </summary>
    NeedsPassphrase,

    /// <summary>
    /// Locked, and the phrase given was not it.
    /// </summary>
    WrongPassphrase,
}
