namespace Valberix.Core;

/// <summary>
/// An offer of what a message is holding, the phone's voice for Section 11.15.3.2: <see cref="Words"/> is the sentence on the card,
/// <see cref="Line"/> says where the key would go, and the chips are every way a hold is
/// offered on. <c>null</c> on <see cref="KeyHold.Of"/> is "nothing here".
/// </summary>
public sealed record KeyHoldModel
{
    /// <summary><c>true</c> for a key that was pasted into the composer.</summary>
    public bool Paste { get; init; }

    /// <summary>
    /// Secrets and secret grants are both offered, the second is what lets the agent use what
    /// the owner saved (<see cref="KeyHold.SavesKeys"/>).
    /// </summary>
    public bool Saves { get; init; }

    /// <summary>
    /// The paste wording is used when the key was kept out of the composer, the other when it is
    /// already in the message.
    /// </summary>
    public string Words => Paste
        ? "That looks like a key, so it was not pasted."
        : "This message holds what looks like a key.";

    /// <summary>
    /// The words that say which route the agent takes with a key (DESIGN Section 17). Unsaved, the
    /// message is that route; with secrets saved the phone offers the other one too.
    /// </summary>
    public static string LineOf(string agent, bool saves) => saves
        ? $"In a message, {agent} and its transcripts would have it. Saved as a secret, it goes straight into the vault, and {agent} gets only its name."
        : $"In a message, {agent} and its transcripts would have it.";

    public required string Line { get; init; }

    /// <summary>
    /// The chip that sends the key as it is. In the conversation it is the whole commit; for a
    /// draft it is the reveal, and committing later is this again.
    /// </summary>
    public string KeepWords => Paste ? "Paste it anyway" : "Keep it";

    /// <summary>
    /// The chip the tile is offered with (DESIGN Section 17), or <c>null</c> when the hub
    /// offers no secrets.
    /// </summary>
    public string? SaveWords => Saves ? "Save it as a secret" : null;

    /// <summary>Everything the tile tells a screen reader, in one sentence (§11.15.3.2).</summary>
    public string Spoken => Words + " " + Line;
}

/// <summary>
/// The rules behind the phone's offer of a key; the reading lives in <see cref="KeyInText"/>.
/// <see cref="KeyHoldModel"/> holds what each holder does with it.
/// </summary>
public static class KeyHold
{
    /// <summary>Whether the agent a box messages gets a key in secrets (DESIGN Section 17):
    /// the hub offers the vault and its grants — without the grant the agent using a kept
    /// key is not an offer, and the tile would promise one the hub will not make.</summary>
    public static bool SavesKeys(StoreState s) =>
        s.Offers("secrets") && s.Offers("secret_grants");

    /// <summary>
    /// These prefixes must match the ones TextOf parses: "agent:" is 6 characters and "need:" and
    /// "talk:" are 5. Answer(12) gives "need:12".
    /// </summary>
    public static string Chat(string agent) => "agent:" + agent;
    public static string Answer(long need) => "need:" + need;
    public static string Talk(long need) => "talk:" + need;

    /// <summary>
    /// The text a box holds in the store (DESIGN Section 17): for a chat its quotes and the
    /// draft beneath, else the draft; <c>null</c> for a box of no known kind.
    /// </summary>
    internal static string? TextOf(StoreState s, string box)
    {
        // The text after "agent:" is the agent name the drafts are keyed by.
        if (box.StartsWith("agent:", StringComparison.Ordinal)) return ChatQuote.OwnerTypedText(s.QuotesFor(box), s.Drafts.GetValueOrDefault(box[6..], ""));
        // A need box whose number does not parse falls through to null.
        if (box.StartsWith("need:", StringComparison.Ordinal) && long.TryParse(box.AsSpan(5), out var need)) return s.AnswerDrafts.GetValueOrDefault(need, "");
        if (box.StartsWith("talk:", StringComparison.Ordinal) && long.TryParse(box.AsSpan(5), out var talk)) return s.ClarifyDrafts.GetValueOrDefault(talk, "");
        return null;
    }

    /// <summary>
    /// Sheds the keep marks a box's own text no longer holds (DESIGN Section 17): a mark for a
    /// key that is not there any more goes, and a draft mark for a box that is empty goes.
    /// Replaying a shed changes nothing.
    /// </summary>
    public static StoreState Tidy(StoreState s)
    {
        // The All test runs first so a state with nothing to shed is returned as it is. A box of
        // no known kind is shed too, since TextOf gives null.
        if (s.KeysKept.Count > 0 && !s.KeysKept.All(box => TextOf(s, box) is { } text && KeyInText.Contains(text)))
            s = s with { KeysKept = [.. s.KeysKept.Where(box => TextOf(s, box) is { } text && KeyInText.Contains(text))] };
        // A draft mark only needs non-empty text, not a key.
        if (s.KeyDrafts.Count > 0 && !s.KeyDrafts.All(box => TextOf(s, box) is { } text && text.Length > 0))
            s = s with { KeyDrafts = [.. s.KeyDrafts.Where(box => TextOf(s, box) is { } text && text.Length > 0)] };
        return s;
    }

    /// <summary>
    /// The offer for a box's text, or <c>null</c> when it holds no key. <paramref name="agent"/>
    /// is the name the owner sees (§17.6).
    /// </summary>
    public static KeyHoldModel? Of(StoreState s, string box, string text, string agent) =>
        s.HoldsKey(box, text)
            ? new() { Saves = SavesKeys(s), Line = KeyHoldModel.LineOf(s.Names.Label(agent), SavesKeys(s)) }
            : null;

    /// <summary>
    /// The card for a composer whose paste holds a key (DESIGN Section 17), when the hub
    /// offers secrets and secret grants. Else <c>null</c>.
    /// </summary>
    public static KeyHoldModel? Pasted(StoreState s, string agent) =>
        SavesKeys(s)
            ? new() { Paste = true, Saves = true, Line = KeyHoldModel.LineOf(s.Names.Label(agent), true) }
            : null;
}
