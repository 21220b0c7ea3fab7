namespace Valberix.Core;

/// <summary>
/// The little badge on Needs home for an answer just sent. It shows the
/// need's name and what was answered: the answer's own words, or "Answered"
/// when it carried none.
///
/// Pure: a <see cref="HeldAnswer"/> is resolved via
/// <see cref="Of(StoreState, HeldAnswer)"/>. The answer words come from the
/// held <see cref="CardShown"/> the card was built from.
/// </summary>
public sealed record AnswerBadgeModel
{
    public long Need                { get; init; }
    public Page Place               { get; init; } = Page.Needs;
    public string Title             { get; init; } = "";
    public bool Check               { get; init; }
    public bool Clock               { get; init; }
    public string Words             { get; init; } = "";
    public bool FilesAlone          { get; init; }
    public string UndoWords         => "Undo";
    public AnswerBadgeModel() { }

    /// <summary>A badge of a presentation alone: its check, its clock, and whether it waits on
    /// an answer that is coming, with no need behind it yet.</summary>
    public AnswerBadgeModel(bool check, bool clock, bool coming)
    {
        Check = check;
        Clock = clock;
        Words = coming ? "Sending…" : "";
    }

    /// <summary>No badge: nothing is drawn.</summary>
    public static readonly AnswerBadgeModel? None = null;
    /// <summary>
    /// A Later answer reads as "Title, Words" and others add "answered:", so Title "Rent" with
    /// Words "Yes" gives "Rent, answered: Yes".
    /// </summary>
    public string Spoken            => Clock ? Title + ", " + Words : Title + ", answered: " + Words;
    /// <summary>
    /// Clock and files-only answers announce Words alone, so an answer without words is announced
    /// as "Answered" rather than "Answered: Answered".
    /// </summary>
    public string Announced         => Clock || FilesAlone ? Words : "Answered: " + Words;

    /// <summary>
    /// The badge's view model for one held answer. It is null when the answer
    /// has no place or its need is gone from the fleet, so a stale answer
    /// never turns into a stray badge.
    /// </summary>
    public static AnswerBadgeModel? Of(StoreState s, HeldAnswer held)
    {
        if (held.Place is not { } place ||
            s.Fleet?.Needs.FirstOrDefault(n => n.Id == held.Need) is not { } need)
        {
            return null;
        }
        // Trimmed first, so text of only spaces counts as no words and the badge falls back to
        // "Answered" with FilesAlone set.
        var words = held.Shown.Text.Trim();
        return new AnswerBadgeModel
        {
            Need       = held.Need,
            Place      = place,
            Title      = need.Title,
            Check      = !held.Shown.AnswersInWords && held.Answer.Kind != CardAnswerKind.Later,
            Clock      = held.Answer.Kind == CardAnswerKind.Later,
            Words      = words.Length == 0 ? "Answered" : words,
            FilesAlone = words.Length == 0,
        };
    }
}
