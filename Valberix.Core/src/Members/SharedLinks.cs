/*
 * Declares the internal host contract for the shared-link join flow, and the enums naming code
 * stages, line kinds, held-link kinds, join steps, outgoing states and mailbox failures.
 */
using System.Text.Json;

namespace Valberix.Core.Members;

/// <summary>
/// Internal, so only this assembly can see it. Every member except WakeUp takes a Guid id, and
/// Adopt returns a Guid that may be null.
/// </summary>
interface ISharedLinkJoinHost
{
    SharedLinkHeld Held(Guid id);
    Guid? Adopt(SharedLinkJoin join, DateTimeOffset now, Guid id);
    string? AskWaiting(
        Guid id,
        IReadOnlyList<(string Name, SharedLinkJson Value)> fields,
        DateTimeOffset now);
    SharedLinkCheck? Confirm(Guid id, string typed, DateTimeOffset now);
    void Leave(Guid id, DateTimeOffset now);
    void Remove(Guid id);
    void WakeUp();
}

public enum SharedLinkCodeStage
{
    Finding,
    Link,
    Line,
    Ended,
}

public enum SharedLinkCodeLineKind
{
    NotNow,
    Refused,
    Again,
}

enum SharedLinkHeldKind
{
    Missing,
    Unread,
    Link,
}

enum SharedLinkJoinStep
{
    Finding,
    Linked,
    Ended,
}

public enum SharedOutgoingState
{
    Sending,
    Refused,
    Newer,
}

public enum MailboxFailureKind
{
    Closed,
    NoReader,
    Held,
    Refused,
    NoAnswer,
}
