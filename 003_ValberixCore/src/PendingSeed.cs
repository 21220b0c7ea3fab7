using System.Collections.Immutable;

namespace Valberix.Core;

/// <summary>
/// What stands in a chat for a write the hub has not shown back yet: a placeholder under a
/// temporary id, with the text it carries, the chat items it stands for, the requests that went
/// out for it, and the event it shows until.
/// </summary>
public sealed record PendingSeed(long Temporary, string? Draft, string? Request = null)
{
    /// <summary>A seed of chat items sent by one request.</summary>
    public PendingSeed(long temporary, IReadOnlyList<MobileChatItem> items, string? request)
        : this(temporary, (string?)null, request) => Items = items;

    public IReadOnlyList<MobileChatItem> Items { get; init; } = [];

    public ImmutableHashSet<string> Submitted { get; init; } = ImmutableHashSet<string>.Empty;

    public long? UntilVersion { get; init; }

    /// <summary>The seed kept for an item, or a new one under the item's id.</summary>
    public static PendingSeed For(PendingSeed? seed, long temporary) => seed ?? new(temporary, (string?)null);
}
