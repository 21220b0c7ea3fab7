using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>One thing we need from the owner: raised for him, answered by him, or still open.
/// Every field after the first six is optional, so a record that predates it reads back with null
/// instead of failing.</summary>
public sealed record OwnerNeed(
    long Id,
    string Title,
    string Why,
    string Todo,
    double Raised,
    string By,
    string? Answer = null,
    double? Answered = null,
    IReadOnlyList<string>? Options = null,
    long? Chosen = null,
    string? Kind = null,
    long? Conversation = null,
    long? Question = null,
    [property: JsonPropertyName("secret")] JsonElement? RawSecret = null,
    string? DoorCall = null,
    string? DoorFleet = null,
    string? DoorHost = null,
    string? DoorScript = null,
    string? GithubApp = null,
    long? AddDevice = null,
    string? Details = null,
    IReadOnlyList<NeedAskedQuestion>? AskedQuestions = null,
    bool? Multi = null,
    IReadOnlyList<long>? Chose = null,
    long? ReplacedBy = null,
    string? TeamState = null,
    string? TeamReason = null,
    long? Task = null,
    [property: JsonPropertyName("give")] JsonElement? RawGive = null,
    IReadOnlyList<MessageAttachment>? Pictures = null,
    bool? Clarify = null,
    IReadOnlyList<NeedMessage>? Talk = null,
    bool? Team = null,
    [property: JsonPropertyName("steps")] JsonElement? RawSteps = null,
    [property: JsonPropertyName("steps_chosen")] JsonElement? RawStepsChosen = null,
    string? Recommended = null,
    NeedProposal? Proposal = null,
    double? LaterUntil = null)
{
    /// <summary>A need nobody has answered yet: no Answered stamp, no Answer in words.</summary>
    [JsonIgnore]
    public bool IsOpen => Answered is null && Answer is null;

    /// <summary>
    /// The owner's "ask me later" (the LaterUntil this card carries) hasn't come around yet.
    /// Without a time given, any LaterUntil on an open card counts.
    /// </summary>
    public bool IsLater(double? now = null) => IsOpen && LaterUntil is double uppoint && (now is not double value || uppoint > value);

    /// <summary>
    /// Somewhere the owner would actually see it: unanswered AND not snoozed.
    /// </summary>
    public bool IsActiveOpen(double? now = null) => IsOpen && !IsLater(now);

    /// <summary>
    /// The owner wants to talk rather than click this card, and the fleet offers need_clarify.
    /// Only while the card is open.
    /// </summary>
    public bool Clarifies(MobileSnapshot? fleet) => IsOpen && Clarify == true && fleet?.Offers("need_clarify") == true;

    /// <summary>
    /// The thread shown with the card: empty unless the fleet offers need_clarify.
    /// </summary>
    public IReadOnlyList<NeedMessage> ShownTalk(MobileSnapshot? fleet) =>
        fleet?.Offers("need_clarify") == true ? (Talk ?? Array.Empty<NeedMessage>()) : Array.Empty<NeedMessage>();

    /// <summary>
    /// The key or words the owner gave for a secret card, if any, parsed out of the raw value.
    /// </summary>
    [JsonIgnore]
    public NeedSecret? Secret => NeedSecret.From(RawSecret);

    /// <summary>
    /// The card carries a structured answer object to pass with the pick.
    /// </summary>
    [JsonIgnore]
    public bool Gives => RawGive is { ValueKind: JsonValueKind.Object };

    /// <summary>
    /// A secret card that is settled with a key or a word already handed over. Never for a card
    /// still open.
    /// </summary>
    [JsonIgnore]
    public bool AnsweredWithKeyOrWords => AsksForSecret && !IsOpen
        && Secret is { } secret && (secret.Saved != null || secret.Clarified);

    /// <summary>
    /// A card of kind "secret".
    /// </summary>
    [JsonIgnore]
    public bool AsksForSecret => Kind is "secret";

    /// <summary>Tapping the first option hands the Mac something: a card with at least two choices,
    /// not a team card, no DoorHost and no structured answer, that names a GitHub App or asks to add
    /// a device.</summary>
    [JsonIgnore]
    public bool FirstOptionOnTheMac =>
        Choices.Count >= 2
        && Team != true
        && string.IsNullOrEmpty(DoorHost)
        && !Gives
        && (!string.IsNullOrEmpty(GithubApp)
            || AddDevice == 1);

    /// <summary>
    /// The verdict for one card choice: the first option of a card where FirstOptionOnTheMac holds.
    /// </summary>
    public bool OnlyOnTheMac(long choice) => choice == 0 && FirstOptionOnTheMac;

    /// <summary>
    /// Tapping this choice already agrees: the first option of a door card with a DoorCall, the
    /// second option of a card with a DoorHost (both with at least two choices), or the first
    /// option of a card that gives a key.
    /// </summary>
    public bool SignedYes(long choice) =>
        choice switch
        {
            0 when DoorCall is { Length: > 0 } && Choices.Count >= 2 => true,
            1 when DoorHost is { Length: > 0 } && Choices.Count >= 2 => true,
            0 => GivesKey,
            _ => false
        };

    /// <summary>Whether the card's structured answer starts its resources with a "secret:" entry,
    /// on a card with at least two choices, not a team card and without a DoorHost.</summary>
    [JsonIgnore]
    public bool GivesKey =>
        Choices.Count >= 2
        && Team != true
        && string.IsNullOrEmpty(DoorHost)
        && RawGive is { ValueKind: JsonValueKind.Object } give
        && give.TryGetProperty("resources", out var resources) && resources.ValueKind == JsonValueKind.Array
        && resources.GetArrayLength() > 0 && resources[0].ValueKind == JsonValueKind.String
        && resources[0].GetString()!.StartsWith("secret:", StringComparison.Ordinal);

    /// <summary>
    /// Tapping this choice needs nothing more from the owner: either OnlyOnTheMac or SignedYes.
    /// </summary>
    public bool NoAction(long choice) => OnlyOnTheMac(choice) || SignedYes(choice);

    /// <summary>
    /// Whether a tick may go with others: a choice the card draws that needs an action of the owner.
    /// </summary>
    public bool CanCombine(int choice) => choice >= 0 && choice < Choices.Count && !NoAction(choice);

    /// <summary>
    /// Whether the card itself shows a message's text: its why, its details or one of the questions
    /// it was asked with, compared trimmed.
    /// </summary>
    public bool Offers(string text)
    {
        var said = text.Trim();
        return said.Length > 0 && (Why.Trim() == said || Details?.Trim() == said
            || (AskedQuestions ?? Array.Empty<NeedAskedQuestion>()).Any(q => q.Text.Trim() == said));
    }

    /// <summary>
    /// Whether the card takes a file: not on its own conversation and not a secret card.
    /// </summary>
    [JsonIgnore]
    public bool TakesFiles => Conversation is null && !AsksForSecret;

    /// <summary>
    /// A card with no Kind, no DoorCall and no structured answer: work an agent is running on its
    /// own rather than a button waiting on the owner.
    /// </summary>
    [JsonIgnore]
    public bool TaskInFront => Kind is null && DoorCall is null && !Gives;

    /// <summary>
    /// The owner's choice list, each one trimmed. At least two choices (one when the card carries
    /// exactly as many pictures), distinct by case-insensitive compare, none empty and none with a
    /// control character or DEL; otherwise empty, and the card shows a plain-text reply instead.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> Choices
    {
        // This is rebuilt on every read, and other members read it several times per call.
        get
        {
            var normalized = new List<string>();
            // Options are trimmed before counting and comparing, so " Yes" and "yes " count as the
            // same choice.
            foreach (var raw in Options ?? Array.Empty<string>()) normalized.Add(raw.Trim());
            var count = normalized.Count;
            // A single option is allowed only when Pictures holds exactly that many entries, so
            // one option with one picture passes, while one option with null Pictures needs two.
            // Zero options with an empty Pictures list still fails, because 0 is less than 1.
            if (count < (Pictures?.Count == count ? 1 : 2)) return Array.Empty<string>();
            var seen = new HashSet<string>();
            foreach (var choice in normalized)
            {
                // An option of only spaces trims to empty and rejects the whole list.
                if (choice.Length == 0) return Array.Empty<string>();
                // This runs after Trim, so it catches tabs or newlines inside an option, such as
                // "a\tb". Any one bad option empties every choice.
                foreach (var character in choice) if (character < 32 || character == 127) return Array.Empty<string>();
                // Duplicates are compared lower-cased, so "Yes" and "yes" collide. A collision
                // empties the whole list rather than dropping the repeat.
                if (!seen.Add(choice.ToLowerInvariant())) return Array.Empty<string>();
            }
            // The trimmed options come back in their original order, so a choice index here
            // matches the index in Options.
            return normalized;
        }
    }

    /// <summary>
    /// A multi card with at least two renderable choices.
    /// </summary>
    [JsonIgnore]
    public bool Combines => Multi == true && Choices.Count >= 2;

    /// <summary>
    /// An answered, non-secret card the owner answered in his own words instead of by picking.
    /// Without questions, that is a card with nothing chosen; with questions, one whose chosen
    /// steps are missing or fewer than the questions, unless a single chosen step ends them.
    /// </summary>
    [JsonIgnore]
    public bool AnsweredInWords
    {
        get
        {
            // Open cards and secret cards never count as answered in words.
            if (IsOpen || AsksForSecret) return false;
            var asked = CardQuestions.Of(this);
            // Without questions, the card counts as words only when neither Chosen nor Chose holds
            // a pick.
            if (asked.Count == 0)
                return Chosen is null && (Chose ?? Array.Empty<long>()).Count == 0;
            var chosen = StepsChosen;
            // This is null for a missing steps_chosen and for a malformed one, so both count as
            // answered in words.
            if (chosen is null) return true;
            // Fewer chosen steps than questions means the owner stopped picking, unless his one
            // step ends the questions. For example, three questions with steps [2], where Ends
            // holds for step 2, count as picked, not as words.
            return chosen.Count < asked.Count && !(chosen.Count == 1 && CardQuestions.Ends(asked, (int)chosen[0]));
        }
    }

    /// <summary>
    /// Step indices read from steps_chosen. The result is null when they are missing or unusable,
    /// and an empty list for an empty array.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<long>? StepsChosen
    {
        get
        {
            // A missing value or a non-array value gives null, which is kept distinct from an
            // empty list.
            if (RawStepsChosen is not { ValueKind: JsonValueKind.Array } array) return null;
            var result = new List<long>();
            foreach (var element in array.EnumerateArray())
            {
                // One bad element discards the whole list, so [0, -1] or [1.5] gives null rather
                // than a partial list.
                if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt64(out var step) || step < 0)
                    return null;
                result.Add(step);
            }
            return result;
        }
    }
}
