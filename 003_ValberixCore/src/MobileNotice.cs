namespace Valberix.Core;

/// <summary>What a notice of an answer the hub took shows: the words the answer was sent with,
/// and when it was sent.</summary>
public sealed record MobileNotice(string Words, DateTimeOffset Sent)
{
    public static MobileNotice From(PendingRequest answer) => new(answer.Text, answer.CreatedAt);
}
