/*
 * Pairs a held-link kind with the link, when there is one.
 */
namespace Valberix.Core.Members;

internal readonly record struct SharedLinkHeld(SharedLinkHeldKind Kind,
    SharedLink? Link = null);
