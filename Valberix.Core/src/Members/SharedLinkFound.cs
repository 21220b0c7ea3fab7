/*
 * Pairs a Box string with an optional failure, which defaults to null.
 */
namespace Valberix.Core.Members;

/// <summary>
/// As a record struct, equality compares both Box and Failure.
/// </summary>
internal readonly record struct SharedLinkFound(string Box, SharedLinksMailboxFailure? Failure = null);
