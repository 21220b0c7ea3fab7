namespace Valberix.Core.Members;

/// <summary>
/// Thrown when the kept link has a phase this build does not know.
/// </summary>
public sealed class SharedLinkPhaseUnknownException : Exception
{
    /// <summary>An unknown phase of the kept link (ADR-044).</summary>
    public SharedLinkPhaseUnknownException() : base(
        "the kept link has a phase that this build does not know")
    { }
}
