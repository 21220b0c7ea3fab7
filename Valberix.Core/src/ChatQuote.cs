namespace Valberix.Core;

/// <summary>
/// One quotation held in a composer: a line taken from the chat and the owner's reply to it
/// (§5.4). A sent message carries each quote as a "> " line with its reply beneath, then the
/// draft.
/// </summary>
public sealed record ChatQuote(Guid Id, string Quote, string Reply)
{
    /// <summary>A new quote of the selected text, or null when the selection holds nothing to quote.</summary>
    public static ChatQuote? Make(string excerpt, string reply)
    {
        string quote = NormalizeExcerpt(excerpt);
        return quote.Length == 0 ? null : new ChatQuote(Guid.NewGuid(), quote, reply.Trim());
    }

    /// <summary>The selected text as one quoted line: every run of white space becomes one space.</summary>
    public static string NormalizeExcerpt(string? text) =>
        text is null ? "" : string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>The text a send carries: each quote with its reply, then the typed text.
    /// Without quotes the typed text is left as it is.</summary>
    public static string Compose(IReadOnlyList<ChatQuote> quotes, string text)
    {
        if (quotes.Count == 0) return text;
        var parts = quotes.Select(q => q.Reply.Length == 0 ? "> " + q.Quote : "> " + q.Quote + "\n" + q.Reply).ToList();
        if (text.Trim().Length > 0) parts.Add(text);
        return string.Join("\n\n", parts);
    }

    /// <summary>What the owner typed in a composer: the replies and the draft, without the quoted lines.</summary>
    public static string OwnerTypedText(IReadOnlyList<ChatQuote> quotes, string text) =>
        string.Join("\n", quotes.Select(q => q.Reply).Append(text).Where(part => part.Length > 0));
}
