namespace Valberix.Core;

/// <summary>Where the owner's needs go among the items of a chat: after an item, before it, in place
/// of the message that asked them, or at the end of the chat.</summary>
public sealed record ChatPlaces
{
    /// <summary>The needs that go after an item, keyed by the item's Id.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<long>> After { get; init; } = new Dictionary<string, IReadOnlyList<long>>();

    /// <summary>The needs that go after the whole chat.</summary>
    public IReadOnlyList<long> AtEnd { get; init; } = [];

    /// <summary>The need each message was found to stand in for, by the message's Id.</summary>
    public IReadOnlyDictionary<string, long> InPlaceOf { get; init; } = new Dictionary<string, long>();

    /// <summary>Messages that are not to be shown inside their chat, because a need stands in for
    /// them, by the message's Id.</summary>
    public IReadOnlySet<string> Hidden { get; init; } = new HashSet<string>();

    /// <summary>The needs that go before an item, keyed by the item's Id.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<long>> Before { get; init; } = new Dictionary<string, IReadOnlyList<long>>();

    /// <summary>Needs whose asking message stays shown in the chat. Decorates, never moves.</summary>
    public IReadOnlySet<long> Spoken { get; init; } = new HashSet<long>();

    /// <summary>Places every need at the point in the chat where it was raised: after the report
    /// standing there when that report replies to a message asked earlier, otherwise before the first
    /// shown item from that point, otherwise at the end.</summary>
    public static ChatPlaces InTime(
        IReadOnlyList<OwnerNeed> needs, IReadOnlyList<MobileChatItem> items, bool whole)
    {
        var after = new Dictionary<string, List<long>>();
        var before = new Dictionary<string, List<long>>();
        var atEnd = new List<long>();
        var hidden = new HashSet<string>();
        var spoken = new HashSet<long>();
        var order = new List<(OwnerNeed Need, int Split)>();
        // Needs are taken in order of asking, so two needs that land on the same item are listed
        // in that order.
        foreach (var need in needs.OrderBy(n => n.Raised).ThenBy(n => n.Id))
        {
            // The first item stamped at or after the moment the need was raised.
            var split = items.Count;
            for (var k = 0; k < items.Count; k++)
                if (items[k].Ts >= need.Raised) { split = k; break; }
            // When a need was raised before the first loaded item (split 0), it is placed only
            // when the whole chat is loaded. Otherwise it gets no row at all.
            if (split > 0 || whole) order.Add((need, split));

            // The message that asked this need is hidden where the need stands in for it: an open need
            // offering its text while the message is not on its way, or one not answered in words.
            var asked = items.FirstOrDefault(i => i.Kind == "message" && i.AnswerTo == need.Id);
            if (asked is not null)
            {
                // The asking message stays shown when an open need's message is on its way, or
                // when the need does not offer the message's text. It also stays when an answered
                // need was answered in words. Otherwise it is hidden, when the need gets a row.
                if (!(need.IsOpen
                        ? asked.OnItsWay || !need.Offers(asked.Text)
                        : need.AnsweredInWords))
                {
                    if (split > 0 || whole) hidden.Add(asked.Id);
                }
                else if (split > 0 || whole)
                    spoken.Add(need.Id);
            }
        }
        // This is a second pass because the search for a home skips hidden messages, and a later
        // need can hide an item that an earlier need would land on.
        foreach (var (need, split) in order)
        {
            var questionHome = HomeAt(split, items);
            if (questionHome is not null)
            {
                after.TryAdd(questionHome, [])  /* TryAdd leaves a held pair as it is */;
                after[questionHome].Add(need.Id);
                continue;
            }
            // A hidden item cannot host a need, so the need moves to the next shown item.
            var home = items.Skip(split).FirstOrDefault(i => !hidden.Contains(i.Id));
            if (home is not null)
            {
                before.TryAdd(home.Id, []);
                before[home.Id].Add(need.Id);
            }
            else atEnd.Add(need.Id);
        }
        // InPlaceOf stays empty here. Only Of fills it.
        return new ChatPlaces {
            After = after.ToDictionary(p => p.Key, p => (IReadOnlyList<long>)p.Value),
            Before = before.ToDictionary(p => p.Key, p => (IReadOnlyList<long>)p.Value),
            AtEnd = atEnd, Hidden = hidden, Spoken = spoken
        };
    }

    /// <summary>The chat's rows in the order they are shown: each item with the needs placed before
    /// and after it, then the needs at the end.</summary>
    public IReadOnlyList<ChatPart> Rows(IReadOnlyList<MobileChatItem> items)
    {
        var rows = new List<ChatPart>();
        foreach (var item in items)
        {
            // Needs keyed to an item are emitted even when the item itself is hidden.
            foreach (var need in Before.GetValueOrDefault(item.Id) ?? [])
                rows.Add(new ChatPart(null, need));
            if (!Hidden.Contains(item.Id)) rows.Add(new ChatPart(item, null));
            foreach (var need in After.GetValueOrDefault(item.Id) ?? [])
                rows.Add(new ChatPart(null, need));
        }
        rows.AddRange(AtEnd.Select(need => new ChatPart(null, need)));
        return rows;
    }

    // The time of each row: its item's stamp, otherwise the moment its need was raised, never earlier
    // than the row above it.
    public static IReadOnlyList<double> Times(
        IReadOnlyList<ChatPart> rows, IReadOnlyDictionary<long, double> raised)
    {
        var times = new List<double>();
        foreach (var row in rows)
            times.Add(Math.Max(row.Item?.Ts ?? raised.GetValueOrDefault(row.Need ?? 0), times.Count == 0 ? 0 : times[^1]));
        return times;
    }

    public static ChatPlaces Of(IReadOnlyList<OwnerNeed> needs, IReadOnlyList<MobileChatItem> items, bool whole = false)
    {
        // With no needs, nothing is placed or hidden, even if messages carry AnswerTo.
        if (needs.Count == 0) return new ChatPlaces();
        var after = new Dictionary<string, List<long>>();
        var atEnd = new List<long>();
        var inPlaceOf = new Dictionary<string, long>();
        var hidden = new HashSet<string>();
        // In order of asking, so that when two needs go after one item they are read in that order.
        foreach (var need in needs.OrderBy(n => n.Raised).ThenBy(n => n.Id))
        {
            // The message that asked this need, when it is in the loaded part of the chat.
            var asked = items.FirstOrDefault(i => i.Kind == "message" && i.AnswerTo == need.Id)?.Id;
            var told = Told(need, items, whole);
            if (told is not null)
            {
                after.TryAdd(told, []);
                after[told].Add(need.Id);
                // The need now follows the report, so its asking message is not shown twice.
                if (asked is not null) hidden.Add(asked);
            }
            else
            {
                // An answered need with no report and no asking message in view is not placed
                // here. Only the answered-later step below can still place it.
                if (need.IsOpen) atEnd.Add(need.Id);
                else if (asked is not null) inPlaceOf[asked] = need.Id;
            }
        }
        // A need left at the end hides the message that asked it.
        foreach (var id in atEnd)
        {
            var asked = items.FirstOrDefault(i => i.Kind == "message" && i.AnswerTo == id);
            if (asked is not null) hidden.Add(asked.Id);
        }
        // These are the needs already placed, so the step below adds only the rest.
        var placed = after.Values.SelectMany(v => v).Concat(atEnd).Concat(inPlaceOf.Values).ToHashSet();
        // A need answered after the newest item in the chat: the newest item stays where it is, and
        // these follow it in order of asking.
        if (items.Count > 0)
        {
            var newest = items[^1].Ts;
            // Strictly later: a need answered at exactly the newest stamp is left out.
            var answeredLater = needs.Where(n => !n.IsOpen && !placed.Contains(n.Id) && n.Answered > newest).ToList();
            // The rebuilt list mixes the open needs at the end with these and re-sorts them all by
            // asking time.
            if (answeredLater.Count > 0)
                atEnd = [.. needs.Where(n => atEnd.Contains(n.Id)).Concat(answeredLater).OrderBy(n => n.Raised).ThenBy(n => n.Id).Select(n => n.Id)];
        }
        // Before and Spoken stay empty here. Only InTime fills them.
        return new ChatPlaces { After = after.ToDictionary(p => p.Key, p => (IReadOnlyList<long>)p.Value), AtEnd = atEnd, InPlaceOf = inPlaceOf, Hidden = hidden };
    }

    // The report standing at the split, when it replies to a message asked before the split.
    private static string? HomeAt(int split, IReadOnlyList<MobileChatItem> items)
    {
        // There is no home when the split falls past the end or on something other than a report.
        if (split >= items.Count || items[split] is not { Kind: "report" } report) return null;
        string? asked = report.InReplyTo;
        if (asked is null) return null;
        // Keys match case-insensitively, and only messages strictly before the split count.
        return items.Take(split).Any(i => i.Kind == "message"
                && string.Equals(i.Key, asked, StringComparison.OrdinalIgnoreCase)) ? report.Id! : null;
    }

    static string? Told(OwnerNeed need, IReadOnlyList<MobileChatItem> items, bool whole)
    {
        // The first item stamped at or after the moment the need was raised.
        var split = items.Count;
        for (var k = 0; k < items.Count; k++)
            if (items[k].Ts >= need.Raised) { split = k; break; }
        // This follows the same rule as InTime: a need raised before the first loaded item gets no
        // report unless the whole chat is loaded.
        if (split == 0 && !whole) return null;
        // The last of the reports that follow one another from the split; otherwise the report just
        // before it.
        string? home = null;
        // For items message, report A, report B, message with split 1, the home is B.
        for (var k = split; k < items.Count && items[k] is { Kind: "report" } r; k++)
            home = r.Id;
        if (home is not null) return home;
        // When the split is past the end, this is the last item, if it is a report.
        return split > 0 && items[split - 1] is { Kind: "report" } before ? before.Id : null;
    }
}
