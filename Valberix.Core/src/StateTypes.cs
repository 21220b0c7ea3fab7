namespace Valberix.Core;

/// <summary>
/// A value together with the words that state it: <c>Value</c> is what is acted on;
/// <c>Words</c> restates it in plain speech.
/// </summary>
public sealed record Choice<T>(T Value, string Words);

/// <summary>Marks which answer to an owner need is the recommended one, when the feature is offered.</summary>
public static class NeedRecommended
{
    public const string Feature = "need_recommended";

    /// <summary>
    /// Index (and label) of the choice row that should show the Recommended pill, or null.
    /// Uses the reply rows, not raw `options`, when options is empty; a recommendation that
    /// matches no reply is returned as its own words at index 0.
    /// </summary>
    public static Mark Of(StoreState s, OwnerNeed need, IReadOnlyList<int> absent, IReadOnlyList<string> replies)
    {
        // Needs that ask for a secret never get a pill, even when a recommendation is present.
        if (!s.Offers(Feature) || need.AsksForSecret)
        {
            return null;
        }

        var r = need.Recommended?.Trim();
        if (string.IsNullOrEmpty(r))
        {
            return null;
        }

        if ((need.Options ?? []).Count > 0)
        {
            // Matching is exact after trimming, so a case or inner-spacing difference gives no
            // mark; a match on an absent row gives none either.
            var i = need.Choices.ToList().IndexOf(r);
            return i >= 0 && !absent.Contains(i) ? new Mark(i, null) : null;
        }

        var labels = replies.ToList();
        var j = labels.IndexOf(r);
        if (j >= 0)
        {
            return new Mark(j, null);
        }

        // Words holding control characters are not offered as a fallback row.
        return r.Any(c => c < 0x20 || c == 0x7f) ? null : new Mark(0, r);
    }

    public sealed record Mark(int Index, string Words);
}
