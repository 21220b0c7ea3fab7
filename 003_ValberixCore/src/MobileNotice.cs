namespace Valberix.Core;

/// <summary>What a notice of an answer the hub took shows: the words the answer was sent with,
/// and when it was sent.</summary>
public sealed record MobileNotice(string Words, DateTimeOffset Sent)
{
    public static MobileNotice From(PendingRequest answer) => new(answer.Text, answer.CreatedAt);
}

/// <summary>The bounds of what the store keeps for its views.</summary>
public static class MobileViewState
{
    /// <summary>At most this many answer notices are kept; the oldest go first.</summary>
    public const int NoticeCap = 20;
}
