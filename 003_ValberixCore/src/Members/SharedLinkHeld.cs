namespace Valberix.Core.Members;

/// <summary>
/// Kind says who holds it; Link defaults to null.
/// </summary>
internal enum SharedLinkHeldKind { Nothing, Ours, Someone }

internal readonly record struct SharedLinkHeld(SharedLinkHeldKind Kind,
    SharedLink? Link = null);
