namespace Valberix.Core;

/// <summary>
/// A request card: the title, the questions, the answer and the mark, the
/// options and the answer box, and the body and conversation behind it. A card
/// is built new from its request on each pass, so the view records a change to
/// a card directly.
/// </summary>
public sealed record RequestCard
{
    public long Id { get; init; }
    public string Title { get; init; } = "";

    /// <summary>The questions that shape how this request gets answered, in the order they're asked, each with its short case reference.</summary>
    public ValueList<QuestionMark> Questions { get; init; } = ValueList<QuestionMark>.Empty;

    /// <summary>The position, within <see cref="Questions"/>, of the question the founder is answering (zero-based).</summary>
    public int QuestionAtHand { get; init; }

    public bool Folded { get; init; }
    /// <summary>
    /// Shown in FoldedWords after the title unless the answer was given in words and spoken in
    /// full.
    /// </summary>
    public string AnswerWords { get; init; } = "";
    /// <summary>
    /// Feeds ShowsAnswerLine, ShowsCheck and FoldedWords. Spoken only changes ShowsAnswerLine and
    /// FoldedWords while this is true, and ShowsCheck reads Holds instead of Spoken.
    /// </summary>
    public bool AnsweredInWords { get; init; }

    /// <summary>Whether the spoken answer has been spoken in full.</summary>
    public bool Spoken { get; init; }

    /// <summary>Whether the folded strip shows the answer line: always, unless the answer was given in words and spoken in full.</summary>
    public bool ShowsAnswerLine => !AnsweredInWords || !Spoken;

    /// <summary>Whether the folded strip shows the check: only while the answer was not given in words and the mark is not held.</summary>
    public bool ShowsCheck => !AnsweredInWords && !Holds;

    public AnswerMark AnswerMark { get; init; } = AnswerMark.Plain;

    /// <summary>Whether the mark is animating into place rather than resting.</summary>
    public bool MarkMoves { get; init; }

    /// <summary>Whether the mark has come to rest and is held; while it is, the check is not shown (see <see cref="ShowsCheck"/>).</summary>
    public bool Holds { get; init; }

    /// <summary>
    /// Expression-bodied captions like this one have no backing field, so record equality and
    /// with-copies ignore them, and every card returns the same text.
    /// </summary>
    public string UndoWords => "Undo";

    /// <summary>The id of the task this card opens, if any.</summary>
    public long? OpensTask { get; init; }

    /// <summary>The id of the paused task, if any; null while active.</summary>
    public long? Pause { get; init; }

    /// <summary>Whether the pause control is enabled.</summary>
    public bool PauseEnabled { get; init; }

    public string PauseWords => "Pause";

    public string OpenWords => "Open the task";
    /// <summary>
    /// Drops the answer words exactly when ShowsAnswerLine is false. With Title "Budget" and
    /// AnswerWords "Yes", a card answered in words and spoken in full reads "Budget, answered". Any
    /// other card reads "Budget, answered: Yes". An empty AnswerWords still keeps the colon:
    /// "Budget, answered: ".
    /// </summary>
    public string FoldedWords => AnsweredInWords && Spoken ? $"{Title}, answered" : $"{Title}, answered: {AnswerWords}";
    public bool Answered { get; init; }
    public string Why { get; init; } = "";
    public bool Short { get; init; }
    public string MoreClosed { get; init; } = "";
    public string MoreOpen { get; init; } = "";
    public bool MoreChevron { get; init; }
    public string Details { get; init; } = "";
    public bool DetailsIsCode { get; init; }
    public string Todo { get; init; } = "";
    public string TodoLabel { get; init; } = "";
    /// <summary>
    /// A fixed caption computed on each read, so it never makes two cards compare unequal.
    /// </summary>
    public string AnsweredHeading => "Answered";
    public string YourAnswerLabel => "Your answer";

    /// <summary>Why, as blocks: the stake elaborated as headed lists and links. Empty while Why is one plain line.</summary>
    public ValueList<NeedBody.Block> WhyBlocks { get; init; } = ValueList<NeedBody.Block>.Empty;

    /// <summary>Whose request it is, as written (a name, a mailbox, or an agent address).</summary>
    public string From { get; init; } = "";

    /// <summary>The agent and machine in the kicker, or empty where the request is plain human attention.</summary>
    public string Agent { get; init; } = "";

    /// <summary>The card's mark, at rest or moving.</summary>
    public MarkLook Mark { get; init; } = new MarkLook();

    /// <summary>What the options picker shows, or none where there's no choice.</summary>
    public OptionsModel Options { get; init; } = new OptionsModel();

    /// <summary>What the open answer box shows, or none while folded.</summary>
    public AnswerBoxModel Answer { get; init; } = new AnswerBoxModel();

    /// <summary>
    /// Whether the answer box is answering a request for a secret: a key, a
    /// token, or another thing to keep. False on a plain card.
    /// </summary>
    public bool AsksForSecret { get; init; }

    /// <summary>
    /// The styled answers a finished card has been given: headline, body and
    /// file labels.
    /// </summary>
    public RequestAnswers Answers { get; init; }

    public bool SavedKey { get; init; }

    /// <summary>
    /// The files the founder is about to attach, in order. Empty when the
    /// founder has attached none.
    /// </summary>
    public ValueList<MessageAttachment> AnswerFiles { get; init; } = ValueList<MessageAttachment>.Empty;

    /// <summary>The card's body: the title over the agent's message, the attachments, and the mark.</summary>
    public RequestBody Body { get; init; } = new RequestBody();

    /// <summary>The conversation behind the card: the request's asks and the answers given to them.</summary>
    public ValueList<TalkLine> Talk { get; init; } = ValueList<TalkLine>.Empty;

    /// <summary>The clarification back to the agent, shown on the card's other side.</summary>
    public ClarifyModel Clarify { get; init; } = new ClarifyModel();
}
