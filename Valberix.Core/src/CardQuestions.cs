using System.Text;

namespace Valberix.Core;

/// <summary>Agent-offered tap questions on an owner's step: two or three labelled
/// questions, each with at least two options that are distinct ignoring case. Only
/// the first question may name options that end the request, never all of them, and
/// its options must be the need's own choices in order. Anything malformed yields no
/// questions at all.</summary>
public static class CardQuestions
{
    /// <summary>The feature flag these questions ride on.</summary>
    public const string Feature = "need_steps";

    /// <summary>More than three would be a questionnaire, never a card;
    /// fewer than two is a card, not a choice.</summary>
    public const int Most = 3;

    /// <summary>Where the FIRST question shows (§10), the step-owner card and
    /// the original step sheet; later questions show in the reply field (§2).</summary>
    public static readonly IReadOnlyList<string> Places = ["RequestCardView", "RequestStepView"];

    /// <summary>The validated tap questions of the need's steps, empty unless
    /// the whole card is well-formed; all or nothing.</summary>
    public static IReadOnlyList<CardQuestion> Of(OwnerNeed need)
    {
        // Only a JSON array of steps can hold questions; a need that asks for a secret, allows
        // several answers or carries pictures never gets tap questions, whatever its steps say.
        if (need.RawSteps is not { ValueKind: System.Text.Json.JsonValueKind.Array } all
            || need.AsksForSecret
            || need.Multi == true
            || need.Pictures is { Count: > 0 })
            return Array.Empty<CardQuestion>();
        int count = all.GetArrayLength();
        // Two to three steps; any other count voids the whole card rather than truncating it.
        if (count is < 2 or > Most) return Array.Empty<CardQuestion>();
        List<CardQuestion> found = new();
        // Labels must be unique ignoring case, so "Size" and "size" on two steps void the card.
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        foreach (var step in all.EnumerateArray())
        {
            if (step.ValueKind != System.Text.Json.JsonValueKind.Object) return Array.Empty<CardQuestion>();
            // Any earlier failure has already returned, so the first step reaching here is always
            // the card's first question.
            bool first = found.Count == 0;
            string? label = Text(step, "label")?.Trim();
            if (string.IsNullOrEmpty(label) || HasControl(label) || !used.Add(label)) return Array.Empty<CardQuestion>();
            List<string>? options = Choice(step);
            if (options is null) return Array.Empty<CardQuestion>();
            // The first question shows the need's title and ignores any "question" text of its
            // own; later steps must supply theirs.
            string question = (first ? need.Title : Text(step, "question") ?? "").Trim();
            if (question.Length == 0 || HasControl(question)) return Array.Empty<CardQuestion>();
            string? said = Text(step, "recommended");
            // An exact match wins over a case-insensitive one; a missing or unmatched
            // recommendation leaves none, without voiding the card.
            string? recommended = options.FirstOrDefault(o => o == said)
                ?? options.FirstOrDefault(o => string.Equals(o, said, StringComparison.OrdinalIgnoreCase));
            List<string> ends = new();
            // Any entry in "ends" on a later question voids the card, though an empty array there
            // passes. The comparison against options is case-sensitive after trimming.
            if (step.TryGetProperty("ends", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var o in e.EnumerateArray())
                    if (!first || o.ValueKind != System.Text.Json.JsonValueKind.String || !options.Contains(o.GetString()!.Trim()))
                        return Array.Empty<CardQuestion>();
                    else ends.Add(o.GetString()!.Trim());
            }
            else if (step.TryGetProperty("ends", out var e2) && e2.ValueKind != System.Text.Json.JsonValueKind.Null)
                return Array.Empty<CardQuestion>();
            // ends may name options, but never every option of the question
            if (ends.Distinct().Count() >= options.Count) return Array.Empty<CardQuestion>();
            // Ends are stored in option order, not the order "ends" listed them.
            found.Add(new CardQuestion(label, ValueList.Of(options), question, recommended, ValueList.Of(options.Where(ends.Contains))));
        }
        // the first question's options must be the need's own choices, in their order
        if (!found[0].Options.SequenceEqual(need.Choices)) return new List<CardQuestion>();
        return found;
    }

    /// <summary>The card's tap questions when the home flag is on AND this
    /// reply is still open; empty otherwise (revoked controls, §10, and a
    /// question never outlives its reply).</summary>
    public static IReadOnlyList<CardQuestion> Drawn(StoreState s, OwnerNeed need) =>
        need.IsOpen && s.Offers(Feature) ? Of(need) : Array.Empty<CardQuestion>();

    /// <summary>True when <paramref name="index"/> chose an option that closes the request.</summary>
    public static bool Ends(IReadOnlyList<CardQuestion> questions, int index) =>
        questions.Count > 0 && index >= 0 && index < questions[0].Options.Count
        && questions[0].Ends.Contains(questions[0].Options[index]);

    /// <summary>The request turn's messages text for taps (in question order)
    /// plus an optional voiced/typed CURRENT answer: one line per answered
    /// question, the current line last.</summary>
    public static string Lines(IReadOnlyList<CardQuestion> questions, IReadOnlyList<int> pressed, string? words = null)
    {
        // pressed[k] is the option index for question k. For words to land on a question,
        // pressed.Count must be below questions.Count. Example: labels Size, Colour with pressed
        // [1] and words "blue" give "Size: M\nColour: blue" when option 1 of Size is "M".
        List<string> lines = pressed.Select((index, k) => questions[k].Label + ": " + questions[k].Options[index]).ToList();
        if (words is not null) lines.Add(questions[pressed.Count].Label + ": " + words);
        return string.Join("\n", lines);
    }

    /// <summary>True when the turn reads exactly as taps: either one line per
    /// question, each its label and one of its options, with no ending answer
    /// first; or a single line that is an ending answer of the first question.</summary>
    public static bool IsPress(IReadOnlyList<CardQuestion> questions, string words)
    {
        // A single line only counts when it is an ending answer; with at least two questions it
        // can never be a full set.
        string[] lines = words.Split('\n');
        if (lines.Length == 1) return questions[0].Ends.Any(o => lines[0] == questions[0].Label + ": " + o);
        return lines.Length == questions.Count
               && Enumerable.Range(0, lines.Length).All(k => questions[k].Options.Any(o => lines[k] == questions[k].Label + ": " + o))
               && !questions[0].Ends.Any(o => lines[0] == questions[0].Label + ": " + o);
    }

    /// <summary>The text case-folded and reduced to its words: letters and
    /// numbers are kept, every run of other characters between two words
    /// becomes one space, and nothing leads or trails.</summary>
    public static string Words(string text)
    {
        // Case folding runs over the whole text first, so the word split below sees folded runes.
        StringBuilder spaced = new();
        foreach (var rune in text.EnumerateRunes()) spaced.Append(CaseFold.Of(rune));
        StringBuilder words = new();
        bool broke = false;
        foreach (var rune in spaced.ToString().EnumerateRunes())
        {
            // Breaks are only recorded once a word exists, so leading separators add no space, and
            // trailing ones never append one. Example: "  Red-ish!" gives "red ish".
            if (!IsWordRune(rune)) { broke = words.Length > 0; continue; }
            if (broke) words.Append(' ');
            broke = false;
            // every OTHER rune (a mark, a slash, a dash,
            // a period) is only a BREAK, never part of the word
            words.Append(rune.ToString());
        }
        return words.ToString();
    }

    /// <summary>The letters and numbers a word is built from.</summary>
    private static bool IsWordRune(System.Text.Rune rune) =>
        System.Text.Rune.GetUnicodeCategory(rune) is
            System.Globalization.UnicodeCategory.UppercaseLetter or
            System.Globalization.UnicodeCategory.LowercaseLetter or
            System.Globalization.UnicodeCategory.TitlecaseLetter or
            System.Globalization.UnicodeCategory.ModifierLetter or
            System.Globalization.UnicodeCategory.OtherLetter or
            System.Globalization.UnicodeCategory.DecimalDigitNumber or
            System.Globalization.UnicodeCategory.LetterNumber or
            System.Globalization.UnicodeCategory.OtherNumber;

    /// <summary>The option at step <paramref name="at"/> whose words equal the
    /// words of <paramref name="typed"/>, so a voiced/typed answer reads as that
    /// tap; nothing else types as a press.</summary>
    public static int? Typed(IReadOnlyList<CardQuestion> questions, int at, string typed)
    {
        if (at < 0 || at >= questions.Count) return null;
        string words = Words(typed);
        // Text made only of separators never reads as a press.
        if (words.Length == 0) return null;
        // Distinct options can still share words, like "A-B" and "a b"; the lowest index then
        // wins.
        for (int option = 0; option < questions[at].Options.Count; option++)
            if (Words(questions[at].Options[option]) == words) return option;
        return null;
    }

    /// <summary>The mark row's states: every question before the one
    /// on screen is done, the one on screen is CURRENT, later ones read plain (§2).</summary>
    public static ValueList<QuestionMark> Marks(IReadOnlyList<CardQuestion> questions, int at) =>
        ValueList.Of(questions.Select((q, k) => new QuestionMark(q.Label, k < at, k == at)));

    /// <summary>
    /// Missing and non-string properties both read as absent.
    /// </summary>
    private static string? Text(System.Text.Json.JsonElement value, string name) =>
        value.TryGetProperty(name, out var text) && text.ValueKind == System.Text.Json.JsonValueKind.String ? text.GetString() : null;

    // no control characters anywhere in a label, question or option: the
    // label is the lead every later line reads back.
    private static bool HasControl(string text) => text.Any(c => c < ' ' || c == '\x7f');

    // the step's options as trimmed text, at least two, distinct ignoring case,
    // in their own order.
    private static List<string>? Choice(System.Text.Json.JsonElement step)
    {
        if (!step.TryGetProperty("options", out var options) || options.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
        List<string> clean = new();
        HashSet<string> seen = new();
        foreach (var o in options.EnumerateArray())
        {
            if (o.ValueKind != System.Text.Json.JsonValueKind.String) return null;
            string text = o.GetString()!.Trim();
            // Duplicates are checked on the trimmed, lower-cased text, so " Red" and "red" clash.
            if (text.Length == 0 || HasControl(text) || !seen.Add(text.ToLowerInvariant())) return null;
            clean.Add(text);
        }
        return clean.Count < 2 ? null : clean;
    }
}
