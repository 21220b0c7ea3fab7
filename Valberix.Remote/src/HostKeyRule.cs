namespace Valberix.Remote;

/// <summary>
/// What to do with a host that has no recorded, matching key.
/// </summary>
/// <remarks>
/// <para>
/// There is no permissive option here. A host we have not seen is either
/// refused or its key recorded.
/// </para>
/// </remarks>
public enum HostKeyRule
{
    /// <summary>
    /// Record a host we have not seen, then treat it as known.
    /// </summary>
    TakeNew,

    /// <summary>
    /// Record nothing; refuse a host we have not seen.
    /// </summary>
    Known,
}
