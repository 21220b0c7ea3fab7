namespace Valberix.Core;

/// <summary>
/// The shape of the buttons on an own-line in one conversation. It is computed, not saved.
/// </summary>
public sealed record OptionsModel
{
    /// <summary>The stock quick replies.</summary>
    public static readonly ValueList<string> QuickReplies = ValueList.Of(["Done", "Skip", "Tell me more"]);

    public OptionsKind Kind { get; init; }

    public ValueList<string> Labels { get; init; } = ValueList<string>.Empty;

    public int? WaitingPress { get; init; }

    /// <summary>
    /// The own-line's words while its answer is on the way: "Sending…", with an ellipsis character for
    /// its dots.
    /// </summary>
    public string SendingWords => "Sending…";

    /// <summary>
    /// The ticked line's send words, with the number of options pressed.
    /// </summary>
    /// <param name="ticked">How many options are pressed.</param>
    public static string SendWords(int ticked) => $"Send {ticked}";

    /// <summary>
    /// The ticked line's send can be pressed now: at least one option ticked and the need's scope free
    /// to write to.
    /// </summary>
    public static bool CanSendTicks(StoreState s, DateTimeOffset now, long need, int ticked) =>
        ticked > 0 && s.CanWrite(OutboxScope.Need(need), now);

    public ValueList<FileTile> Pictures { get; init; } = ValueList<FileTile>.Empty;

    public ValueList<int> Ticked { get; init; } = ValueList<int>.Empty;

    public ValueList<int> Absent { get; init; } = ValueList<int>.Empty;

    public bool Gives { get; init; }

    public bool SendsProposal { get; init; }

    /// <summary>
    /// -1 means the options belong to no question; OfQuestions treats any value from 0 up as a
    /// question.
    /// </summary>
    public int Question { get; init; } = -1;

    /// <summary>The options belong to a question.</summary>
    public bool OfQuestions => Question >= 0;

    /// <summary>The recommendation as an index into Labels, or null.</summary>
    public int? Recommended { get; init; }

    public MarkLook RecommendedMark { get; init; }

    public string RecommendedWords => "Recommended";

    /// <summary>What an own-line does when its button is pressed.</summary>
    /// <param name="onPicture">The pointer is on a pressed picture, not its words.</param>
    public OptionClick Click(int index, bool onPicture)
    {
        // An index outside Labels, negative included, yields Nothing rather than throwing, so the
        // Labels[index] read below always stays in bounds.
        if (index < 0 || index >= Labels.Count) return OptionClick.Nothing;
        if (Absent.Contains(index)) return OptionClick.Nothing; // absent options do nothing
        // a pressed picture is opened to look at
        if (onPicture)
        {
            // Pictures may be shorter than Labels or empty, so a press on a picture past its end
            // does nothing rather than reading out of range.
            if (index >= Pictures.Count) return OptionClick.Nothing;
            return new OptionClick(OptionClickKind.Open, index, Picture: Pictures[index]);
        }
        // Only the picture path is bounded by Pictures; these kinds are bounded by Labels alone
        // and can act on options that have no picture.
        return Kind switch
        {
            OptionsKind.Ticks => new OptionClick(OptionClickKind.Tick, index),
            OptionsKind.Press => new OptionClick(OptionClickKind.Press, index),
            // any other kind replies with the option's words
            _ => new OptionClick(OptionClickKind.Reply, index, Words: Labels[index]),
        };
    }
}

/// <summary>What pressing an in-menu button does.</summary>
public sealed record OptionClick(OptionClickKind Kind, int Index = -1, string? Words = null,
    FileTile? Picture = null)
{
    /// <summary>
    /// One shared instance with Index -1 and no Words or Picture, returned for every press that has
    /// no effect.
    /// </summary>
    public static readonly OptionClick Nothing = new(OptionClickKind.Nothing);
}
