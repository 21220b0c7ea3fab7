namespace Valberix.Core;

/// <summary>
/// One surface-ready REQUEST — read-only.
/// All display text resolves through a <see cref="ValueList{T}"/> value.
/// </summary>
public sealed record RequestBody
{
    /// <summary>The rendered "why this is being asked" value.</summary>
    public string Why { get; init; } = "";

    /// <summary>The value's ordered blocks, when one is present.</summary>
    public ValueList<MessageBlock> WhyBlocks { get; init; } =
        ValueList<MessageBlock>.Empty;

    /// <summary>Compact display branch flag for the "why this is being asked" section.</summary>
    public bool Short { get; init; }

    /// <summary>Wrapped "why this is being asked" value, when the presenter folds text.</summary>
    public string FoldedWhy { get; init; } = "";

    /// <summary>The rendered "what the agent would like" value.</summary>
    public string Task { get; init; } = "";

    /// <summary>The value's ordered blocks, when one is present.</summary>
    public ValueList<MessageBlock> TaskBlocks { get; init; } =
        ValueList<MessageBlock>.Empty;

    // The route is surfaced as text. We carry both facings of its one
    // toggle — closed and open — and `more-chevron` says whether the
    // caption carries the "⌄".
    /// <summary>The route caption for the header toggle, collapsed.</summary>
    public string MoreClosed { get; init; } = "";
    /// <summary>The route caption for the header toggle, expanded.</summary>
    public string MoreOpen { get; init; } = "";
    /// <summary>Whether the route caption carries its "⌄".</summary>
    public bool MoreChevron { get; init; }

    /// <summary>Whether the header toggle is centred, collapsed and expanded.</summary>
    public bool CentredClosed { get; init; }
    /// <summary>
    /// This pairs with CentredClosed in the same way MoreOpen pairs with MoreClosed. The closed
    /// value applies while the toggle is collapsed and this one while it is expanded.
    /// </summary>
    public bool CentredOpen { get; init; }

    /// <summary>The unfolded "what it does" value, shown only while the
    /// route caption is held (`Expanded`).</summary>
    public string Details { get; init; } = "";

    /// <summary>The value's ordered blocks, when one is present.</summary>
    public ValueList<MessageBlock> DetailsBlocks { get; init; } =
        ValueList<MessageBlock>.Empty;

    /// <summary>
    /// Display branch flag for the "what it does" section: whether it holds a script.
    /// </summary>
    public bool DetailsIsScript { get; init; }

    /// <summary>
    /// Literal title for the to-do section.
    /// </summary>
    public string TodoLabel => "What it needs from you";

    /// <summary>The rendered answerless behind-text value.</summary>
    public string TodoBehind { get; init; } = "";

    /// <summary>The behind-text value's ordered blocks, when one is present.</summary>
    public ValueList<MessageBlock> TodoBehindBlocks { get; init; } =
        ValueList<MessageBlock>.Empty;

    /// <summary>
    /// Rendered values with explicit slots. Empty rows mean no values were supplied.
    /// </summary>
    public ValueList<ValueList<CardValue>> WhyValues { get; init; } =
        ValueList<ValueList<CardValue>>.Empty;

    /// <summary>See <see cref="WhyValues"/>.</summary>
    public ValueList<ValueList<CardValue>> TaskValues { get; init; } =
        ValueList<ValueList<CardValue>>.Empty;

    /// <summary>See <see cref="WhyValues"/>.</summary>
    public ValueList<ValueList<CardValue>> DetailsValues { get; init; } =
        ValueList<ValueList<CardValue>>.Empty;

    /// <summary>See <see cref="WhyValues"/>.</summary>
    public ValueList<ValueList<CardValue>> TodoBehindValues { get; init; } =
        ValueList<ValueList<CardValue>>.Empty;

    /// <summary>
    /// The questions asked by this REQUEST.
    /// </summary>
    public ValueList<RequestAskedQuestion> AskedQuestions { get; init; } =
        ValueList<RequestAskedQuestion>.Empty;

    /// <summary>
    /// The proposal shown with this REQUEST.
    /// </summary>
    public NeedProposal Proposal { get; init; } = NeedProposal.None;
}

/// <summary>
/// A running process's card row, as the surface needs it.
/// </summary>
public sealed record NeedCardRow
{
    /// <summary>The row's key — select/answer addressing.</summary>
    public string Key { get; init; } = "";
    /// <summary>Whole-number identity for the row.</summary>
    public long Id { get; init; }
    /// <summary>Whether the row is a task.</summary>
    public bool IsTask { get; init; }
    /// <summary>
    /// An unset title is an empty string rather than null. Like the other text members here, it can
    /// only become null if an initializer assigns null.
    /// </summary>
    public string Title { get; init; } = "";
    /// <summary>
    /// The asker's display name. Empty when the user is the asker,
    /// rendered there by <see cref="AgentLabel"/>.
    /// </summary>
    public string Agent { get; init; } = "";
    /// <summary>
    /// The row's trailing label, naming who owes what.
    /// </summary>
    public string AgentLabel { get; init; } = "";
    /// <summary>
    /// The look of the row's mark.
    /// </summary>
    public MarkLook Mark { get; init; }
    /// <summary>
    /// Waits and WaitWords are separate init values, and nothing here ties one to the other. A row
    /// can carry wait text while Waits is false, so whoever builds the row keeps the two in step.
    /// </summary>
    public bool Waits { get; init; }
    /// <summary>
    /// This defaults to empty, so an unset row has no wait text.
    /// </summary>
    public string WaitWords { get; init; } = "";
    /// <summary>
    /// This defaults to empty, and is only non-empty when the row is built with hover text.
    /// </summary>
    public string Hover { get; init; } = "";
    /// <summary>
    /// Selection is stored on the row itself, and record equality compares every property. A row
    /// that differs only in Selected is therefore unequal to the previous one, so selecting a row
    /// changes its value.
    /// </summary>
    public bool Selected { get; init; }

    /// <summary>What this REQUEST stops.</summary>
    public string OwnerLine { get; init; } = "";
}
