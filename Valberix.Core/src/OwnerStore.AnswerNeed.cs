using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace Valberix.Core;

public sealed partial class OwnerStore : IAsyncDisposable
{
    /// <summary>Answer an open card. Files still being prepared for its
    /// composer hold the answer back and their notice is returned instead.</summary>
    public async Task<string?> AnswerNeedAsync(long need, string? text, Func<StoreState, bool>? still,
        IReadOnlyList<int>? pressed, long? scrub)
    {
        var item = State.Fleet?.Needs.FirstOrDefault(n => n.Id == need);
        // A missing fleet or a card no longer listed returns null without sending.
        if (item is null) return null;
        var composer = "need:" + need;
        var waiting = await FreshFilesAsync(composer);
        if (waiting != null) return waiting;
        var (files, places) = FilesWithPlaces(State, composer);
        // Null text falls back to the card's saved draft, else empty; an empty pressed list is
        // sent as null.
        return await WriteAsync(text ?? State.AnswerDrafts.GetValueOrDefault(need, ""), need, item.By,
            null, null, files, null, null, still, places,
            pressed != null && pressed.Count > 0 ? pressed.Select(p => (long)p).ToList() : null,
            scrub, null);
    }
}
