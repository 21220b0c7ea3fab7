using Valberix.Core;

namespace Valberix.Windows.Pages;

/// <summary>
/// A panel's chip views, kept by quote across rebuilds: each chip holds its
/// own input box, and rebuilding one drops its focus. A changed key forgets
/// every kept view.
/// </summary>
internal sealed class QuoteChipKeeper<TView> where TView : class
{
    Dictionary<ChatQuote, TView> views = [];
    string key = "";

    /// <summary>One view per distinct quote, in quote order, reusing the kept one where there is one.</summary>
    public IReadOnlyList<TView> Views(string key, IReadOnlyList<ChatQuote> quotes, Func<ChatQuote, TView> make)
    {
        // A new key drops every kept view, so views never carry over between panels.
        if (key != this.key)
        {
            views = [];
            this.key = key;
        }
        var kept = new Dictionary<ChatQuote, TView>();
        var list = new List<TView>(quotes.Count);
        foreach (var quote in quotes)
        {
            // An equal quote listed twice gets one view.
            if (kept.ContainsKey(quote)) continue;
            var view = views.TryGetValue(quote, out var old) ? old : make(quote);
            kept[quote] = view;
            list.Add(view);
        }
        // Views not listed now are dropped and will be made anew if their quote returns.
        views = kept;
        return list;
    }

    /// <summary>Brings the shown views into the order of the next ones, moving as few as it can.</summary>
    public static void Place(IList<TView> shown, IReadOnlyList<TView> next)
    {
        // Compared by instance, so two distinct views that are equal still count as different.
        var wanted = new HashSet<TView>(next, ReferenceEqualityComparer.Instance);
        // Removing from the end keeps the indices still to be visited valid.
        for (var i = shown.Count - 1; i >= 0; i--)
        {
            if (!wanted.Contains(shown[i]))
            {
                shown.RemoveAt(i);
            }
        }
        for (var i = 0; i < next.Count; i++)
        {
            if (i < shown.Count && ReferenceEquals(shown[i], next[i])) continue;
            // A view found later is moved up to i. For example, [A,B,C] to [C,A,B] moves only C.
            for (var j = i + 1; j < shown.Count; j++)
            {
                if (ReferenceEquals(shown[j], next[i]))
                {
                    shown.RemoveAt(j);
                    break;
                }
            }
            shown.Insert(i, next[i]);
        }
    }
}
