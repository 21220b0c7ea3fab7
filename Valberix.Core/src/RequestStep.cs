namespace Valberix.Core;

/// <summary>
/// One step of an owner's request, already worded as the screen prints it and
/// the reader says it. It holds who the step is from, whether it waits, its
/// questions and reasons, the more/less labels, the to-do, and the answer and
/// its mark. It also carries the options, the answer box, the attached files,
/// the body, the spoken lines and the clarifying question.
/// </summary>
public sealed record RequestStep
{
    /// <summary>No step at hand: the needs page shows none.</summary>
    public static readonly RequestStep? Orient = null;

    public long Id                  { get; init; }
    public MarkLook Mark            { get; init; }
    public string From              { get; init; } = "";
    public bool Waits               { get; init; }
    public string WaitWords         { get; init; } = "";
    public string Title             { get; init; } = "";
    public ValueList<QuestionMark> Questions    { get; init; } = ValueList<QuestionMark>.Empty;
    public int QuestionAtHand       { get; init; }
    public string Why               { get; init; } = "";
    public bool Short               { get; init; }
    public bool Centred             { get; init; }
    public string ShortWhy          { get; init; } = "";
    public string MoreClosed        { get; init; }
    public string MoreOpen          { get; init; }
    public bool MoreChevron         { get; init; }
    public string Details           { get; init; }
    public bool DetailsIsCode       { get; init; }
    public string Todo              { get; init; }
    public string TodoLabel         { get; init; } = "";
    public bool Ended               { get; init; }
    public bool LaterShows          { get; init; }
    public string LaterWords        => "Later";
    /// <summary>
    /// The Later key appears only when the step is shown, the answer is not being typed in text,
    /// and LaterShows is set. All three must hold.
    /// </summary>
    public bool LaterKey(bool shown, bool inText) => shown && !inText && LaterShows;
    public string AnswerWords       { get; init; } = "";
    public bool AnsweredInWords     { get; init; }
    /// <summary>
    /// Derived rather than stored, so a check mark shows exactly when the answer was not given in
    /// words and the two can never disagree.
    /// </summary>
    public bool ShowsCheck          => !AnsweredInWords;
    public AnswerMark AnswerMark    { get; init; } = AnswerMark.Plain;
    public bool MarkMoves           { get; init; }
    public OptionsModel Options     { get; init; } = new();
    public AnswerBoxModel Answer    { get; init; } = new();
    public bool AsksForSecret       { get; init; }
    public RequestAnswers Answers   { get; init; }
    public ValueList<MessageAttachment> AnswerFiles     { get; init; } = ValueList<MessageAttachment>.Empty;
    public RequestBody Body         { get; init; } = new();
    public ValueList<TalkLine> Talk { get; init; } = ValueList<TalkLine>.Empty;
    public ClarifyModel Clarify     { get; init; }
}
