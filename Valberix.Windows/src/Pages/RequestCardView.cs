/*
 * Renders one request card as a bordered column of parts, whose top-to-bottom order is fixed once
 * in the constructor, using answer parts, question marks and a key form that all share one
 * IAnswers. Open or closed states for the "more" link and for each asked question are stored in
 * IAnswers under the card's id. A press writes that state and then calls Show again with the
 * stored card and send flag, so the card is rebuilt from the stored state. Grows is raised when
 * something opens. The static helpers for asked questions, proposals and link presses take
 * everything they need as arguments and touch no instance state.
 */
using Valberix.Core;
using Valberix.Owner;
using Valberix.Owner.Vault;
using Valberix.Remote;
using Valberix.Windows.Marks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valberix.Windows.Pages;

using ValueList = Core.ValueList<Core.RequestAskedQuestion>;

internal sealed partial class RequestCardView : Grid
{
    /// <summary>
    /// Holds every open state read here and carries out the open-task, undo and pause actions
    /// triggered from the card.
    /// </summary>
    private readonly IAnswers answers;

    private readonly StackPanel stack = new() { Spacing = 10 };
    private readonly TextBlock title = Look.Words("", 14, 20, null, true, true);

    private readonly ContentControl why = new()
    {
        IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch
    };
    private readonly ContentControl task = new()
    {
        IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Margin = new Thickness(0, 11, 0, 0)
    };
    private readonly TextBlock todoLabel = Look.Words("", 12, 16, Look.Muted, true, true);
    private readonly ContentControl todo = new()
    {
        IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch
    };
    private readonly ContentControl details = new()
    {
        IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch
    };

    private readonly StackPanel askedQuestions = new() { Spacing = 8, Visibility = Visibility.Collapsed };
    private readonly ContentControl proposalBox = new()
    {
        IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Visibility = Visibility.Collapsed
    };
    private readonly Grid links = new();
    private readonly TextBlock more = Look.Words("", 12, 16, Look.Link);
    private readonly ContentControl moreChevron = new()
    {
        IsTabStop = false, VerticalAlignment = VerticalAlignment.Center
    };
    private readonly Button moreButton;
    private readonly StackPanel from = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    private readonly AgentGlyph fromMark = new() { Side = 16, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock fromWords = Look.Words("", 12, 16, Look.Muted);
    /// <summary>
    /// The negative top margin pulls the answered row 6 units back into the stack's 10-unit
    /// spacing, so it sits closer to the part above it.
    /// </summary>
    private readonly Grid answered = new() { Margin = new Thickness(0, -6, 0, 0) };
    private readonly TextBlock answeredWords = Look.Words("", 12, 16, Look.Muted);
    private readonly AnswerMarkView answeredMark = new();
    private readonly MarkPress markPress = new();
    private readonly Button undo;
    private readonly Button pause;
    private readonly AnswerParts parts;
    private readonly QuestionMarks marks;
    private readonly KeyFormPlace keyForm;
    /// <summary>
    /// The card last shown, which stays null until the first Show. Every press handler wired in the
    /// constructor does nothing while it is null.
    /// </summary>
    private RequestCard? card;
    /// <summary>
    /// The send flag from the last Show. Any rebuild started from a handler here reuses it.
    /// </summary>
    private bool canSend;
    private string shownWhy = "";
    private string shownTask = "";
    private string shownTodo = "";
    private string shownDetails = "";
    private string shownFolds = "";
    private bool shownWhole;

    // The page that rebuilds us, handed across its rebuild for the
    // one fold that was open: the control is what held the keyboard
    // and dies under it.
    private static (long Need, string Key, FocusState Focused)? refocus;

    public RequestCardView(IAnswers answers)
    {
        this.answers = answers;
        parts = new AnswerParts(answers, step: false);
        marks = new QuestionMarks(answers, step: false);
        keyForm = new KeyFormPlace(answers, KeyFormAt.Card);
        // A change in the key form rebuilds the whole card, not just the form, keeping the last
        // send flag.
        keyForm.Changed += () => { if (card is { } entry) Show(entry, canSend); };

        moreButton = new Button
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 3,
                Children = { more, moreChevron }
            }
        };
        moreButton.Click += (_, _) =>
        {
            if (card is not { } entry) return;
            // Flips the stored "more" state for this card. Grows fires only when the section
            // opens; closing it only rebuilds.
            var now = !answers.IsOpen(entry.Id, "more");
            answers.SetOpen(entry.Id, "more", now);
            if (now) Grows?.Invoke();
            Show(entry, canSend);
        };
        // Clarify opening only raises Grows here and does not rebuild the card.
        parts.ClarifyOpens += () => Grows?.Invoke();
        links.Children.Add(moreButton);

        from.Children.Add(fromMark);
        from.Children.Add(fromWords);
        todoLabel.Margin = new Thickness(0, 2, 0, 0);

        // Three columns: the mark, then words that fill the rest and trim with an ellipsis, then
        // the undo and pause pair at the right edge.
        answered.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        answered.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        answered.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        answeredWords.TextTrimming = TextTrimming.CharacterEllipsis;
        answeredWords.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(answeredWords, 1);
        answered.Children.Add(answeredMark);
        answered.Children.Add(answeredWords);

        markPress.Click += (_, _) =>
        {
            // Pressing the mark does something only when the card carries a task to open.
            if (card?.OpensTask is { } opens) answers.OpenTask(opens);
        };

        undo = LinkPress("Undo", 12, 16);
        undo.Margin = new Thickness(8, 0, 0, 0);
        // Undo acts only on a card whose Holds is true, and it passes that card's id.
        undo.Click += (_, _) => { if (card is { Holds: true } held) answers.Undo(held.Id); };
        pause = Buttons.IconOnly(Icons.Pause, "Pause", 20, 12);
        pause.Margin = new Thickness(8, -2, 0, -2);
        pause.Click += (_, _) => { if (card?.Pause is { } paused) answers.Pause(paused); };

        // Undo and pause share the single cell of this inner grid, which sits in the third column.
        var floor = new Grid
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { undo, pause }
        };
        Grid.SetColumn(floor, 2);
        answered.Children.Add(floor);

        // The order in which parts are added here is the card's top-to-bottom order.
        stack.Children.Add(marks);
        stack.Children.Add(title);
        stack.Children.Add(keyForm.Head);
        stack.Children.Add(answered);
        stack.Children.Add(why);
        stack.Children.Add(task);
        stack.Children.Add(details);
        stack.Children.Add(todoLabel);
        stack.Children.Add(todo);
        stack.Children.Add(askedQuestions);
        stack.Children.Add(links);
        stack.Children.Add(from);
        stack.Children.Add(parts.Talk);
        stack.Children.Add(proposalBox);
        stack.Children.Add(parts.Options);
        stack.Children.Add(parts.Box);
        stack.Children.Add(keyForm);
        stack.Children.Add(parts.Clarify);

        Children.Add(new Border
        {
            Background = Look.SurfaceBrush,
            BorderBrush = Look.CardEdge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(16),
            Child = stack
        });
    }

    /// <summary>
    /// Raised when the "more" section or the clarify part opens, and also by RegrowCard.
    /// </summary>
    public event Action? Grows;

    // Which body the answered mark's press wears: the one that opens
    // the task, or the bare mark. Moved only across a change of what's
    // there.
    private void PlaceMark(bool opens)
    {
        // If the check equals opens, the mark is already where it was asked to be: with opens true
        // it is already the press's content, with opens false it is not, so nothing moves.
        if (ReferenceEquals(markPress.Content, answeredMark) == opens) return;
        if (opens)
        {
            // The mark leaves the grid before it becomes the press's content, because a XAML
            // element can have only one parent at a time.
            answered.Children.Remove(answeredMark);
            markPress.Content = answeredMark;
            // Inserting at index 0 keeps the mark first among the children, and it stays in column
            // 0 because no column is set on it.
            answered.Children.Insert(0, markPress);
        }
        else
        {
            // The content is cleared first so the mark is free to go back into the grid.
            markPress.Content = null;
            answered.Children.Remove(markPress);
            answered.Children.Insert(0, answeredMark);
        }
    }

    // The key a fold's entries present under, the questions and
    // whether each is open included: an unchanged key means nothing
    // changed below.
    internal static string FoldsKey(long needId, ValueList questions,
        IAnswers answers) =>
        needId + "\u001F" + string.Join("\u001E",
            questions.Select((q, i) =>
                q.Label + "\u001D" + q.Text + "\u001D"
                + (answers.IsOpen(needId, $"question-{i}") ? "open" : "closed")));

    // The asked questions — a label beside a chevron that opens the
    // question's text below it.
    internal static void FillAskedQuestions(StackPanel target, long needId,
        ValueList questions, IAnswers answers,
        bool step, Action onToggle)
    {
        // Appends one row per question and never clears target. Open states are keyed by index, so
        // "question-0" always means the first question, whatever its label.
        for (var i = 0; i < questions.Count; i++)
        {
            var question = questions[i];
            var key = $"question-{i}";
            var open = answers.IsOpen(needId, key);
            var row = new StackPanel { Spacing = 6 };

            var text = Look.Words(question.Label, 12, 16, Look.Muted);
            var head = new ContentControl
            {
                IsTabStop = false,
                VerticalAlignment = VerticalAlignment.Center,
                Content = Icons.Of(open ? Icons.ChevronDown : Icons.ChevronRight,
                    Look.Muted, 11),
            };
            var toggle = new HandButton
            {
                Style = (Style)Application.Current.Resources["QuietButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Children = { text, head },
                },
            };
            AutomationProperties.SetName(toggle, question.Label);
            AutomationProperties.SetItemStatus(toggle, FoldWords.State(open));
            toggle.Click += (_, _) =>
            {
                // Remembers this toggle only when it holds focus, so the rebuild run inside
                // onToggle can hand that focus to its replacement. The value is cleared
                // afterwards, so it lasts only across a synchronous rebuild.
                refocus = toggle.FocusState != FocusState.Unfocused
                    ? (needId, key, toggle.FocusState) : null;
                answers.SetOpen(needId, key, !answers.IsOpen(needId, key));
                onToggle();
                refocus = null;
            };
            // Example: pressing question-1 of need 7 from the keyboard sets refocus to (7,
            // "question-1", Keyboard). The rebuild reaches i = 1 for need 7, clears refocus so no
            // later row matches, and focuses the new toggle once it has loaded.
            if (refocus is { } again && again.Need == needId && again.Key == key)
            {
                refocus = null;
                void FocusAgain(object sender, RoutedEventArgs e)
                {
                    // The handler unhooks itself, so focus is set on the first load only.
                    toggle.Loaded -= FocusAgain;
                    toggle.Focus(again.Focused);
                }
                toggle.Loaded += FocusAgain;
            }
            row.Children.Add(toggle);
            // An open question shows its text under a thin left rule. The step flag picks between
            // the step measure and the card form of the blocks.
            if (open)
                row.Children.Add(new Border
                {
                    BorderBrush = Look.CardEdge,
                    BorderThickness = new Thickness(2, 0, 0, 0),
                    Padding = new Thickness(10, 0, 0, 0),
                    Child = step
                        ? Blocks.Of(question.Blocks, question.Text, false,
                            Blocks.Measure.Step, values: question.Values)
                        : Blocks.Of(question.Blocks, question.Text, false,
                            null, true, values: question.Values),
                });
            target.Children.Add(row);
        }
    }

    // What the agent proposes, written out: the message it means to
    // send — from the account, to these addresses, this subject — and
    // once it's on its way, what it sent. Changes read as what the
    // value is now and what it will be once it's been done.
    internal static UIElement BuildProposalBox(NeedProposal proposal)
    {
        var inside = new StackPanel { Spacing = 8 };
        // A draft lists header rows, a rule and then the message text. A change lists each name
        // with its new value. A proposal that is neither gets the border with nothing inside.
        if (proposal.IsDraft)
        {
            var meta = new StackPanel { Spacing = 3 };
            void Row(string label, string? value, bool strong = false)
            {
                // Rows without a value are left out, so a missing subject or an empty account adds
                // no row.
                if (string.IsNullOrEmpty(value)) return;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                row.Children.Add(Look.Words(label, 12, 16, Look.Muted));
                row.Children.Add(Look.Words(value, 12, 16,
                    strong ? null : Look.Muted, strong, true));
                meta.Children.Add(row);
            }
            // An empty or null list becomes null and drops out. For example, To holding "a" and
            // "b" reads "a, b".
            Row("To", proposal.To is { Count: > 0 } to ? string.Join(", ", proposal.To) : null);
            Row("Cc", proposal.Cc is { Count: > 0 } cc ? string.Join(", ", proposal.Cc) : null);
            Row("Subject", proposal.Subject, true);
            Row("From", proposal.Account);
            inside.Children.Add(meta);
            inside.Children.Add(new Border { Height = 1, Background = Look.CardEdge });
            // Once the message has been sent, its sent text is shown in place of the drafted text.
            var text = proposal.Sent?.Text ?? proposal.Text;
            if (!string.IsNullOrEmpty(text))
                inside.Children.Add(Look.Words(text, 13, 19, null, false, true));
        }
        else if (proposal.IsChange)
        {
            if (!string.IsNullOrEmpty(proposal.Where))
                inside.Children.Add(Look.Words(proposal.Where, 12,
                    16, Look.Muted, true, true));
            // Null Changes gives no rows and leaves only the optional location line.
            foreach (var change in proposal.Changes ?? [])
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(Look.Words(change.Name, 12,
                    16, Look.Muted));
                // With no old value, the row shows just the name and the new value, without a
                // strikethrough or an arrow.
                if (!string.IsNullOrEmpty(change.Old))
                {
                    var old = Look.Words(change.Old, 13,
                        19, Look.Muted);
                    old.TextDecorations = global::Windows.UI.Text.TextDecorations.Strikethrough;
                    row.Children.Add(old);
                    row.Children.Add(Look.Words("→", 12,
                        16, Look.Muted));
                }
                row.Children.Add(Look.Words(change.New, 13,
                    19, null, true, true));
                inside.Children.Add(row);
            }
        }
        return new Border
        {
            Background = Look.SurfaceBrush, BorderBrush = Look.CardEdge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12),
            Child = inside
        };
    }

    // A text-sized control that is its own words.
    internal static Button LinkPress(string words, double size, double lineHeight)
    {
        var text = Look.Words(words, size, lineHeight, Look.Link);
        // HandButton is returned as a Button, so it must derive from Button.
        var control = new HandButton
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Content = text
        };
        // Screen readers announce the press by the same words it shows.
        AutomationProperties.SetName(control, words);
        return control;
    }

    /// <summary>
    /// Raises Grows before anything else, even when no card is shown. The rebuild runs only when a
    /// card exists.
    /// </summary>
    private void RegrowCard()
    {
        Grows?.Invoke();
        if (card is { } entry) Show(entry, canSend);
    }
}
