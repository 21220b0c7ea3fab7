/*
 * Two small value records; a start counts as sent whenever its Id is set.
 */
namespace Valberix.Core.Members;

public readonly record struct SharedSendStart(string? Id, string? Code)
{
    public bool Sent => Id is not null;
}

public readonly record struct SharedLinkCheck(SharedLinkCheckKind Kind, int Left = 0);
