using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Valberix.Core;
using Valberix.Windows.Marks;

namespace Valberix.Windows.Pages;

internal sealed partial class RequestCardView
{
    /// <summary>
    /// Draws a request card in a chat: its question marks and title, the answered line once it is
    /// answered, and, unless it is folded, its why, task, the more panel (details, what it needs,
    /// the asked questions), who asks, and the ways to answer. As with the step, the why, task and
    /// more panel are rebuilt only when what they are drawn from changes.
    /// </summary>
    public void Show(RequestCard entry, bool canSend)
    {
        card = entry;
        this.canSend = canSend;
        var body = entry.Body;
        marks.Show(entry.Id, entry.Answered ? ValueList<QuestionMark>.Empty : entry.Questions);
        title.Text = entry.Title;
        AutomationProperties.SetName(this, entry.Folded ? entry.FoldedWords : entry.Title);

        answered.Visibility = entry.Answered && entry.ShowsAnswerLine ? Visibility.Visible : Visibility.Collapsed;
        answeredMark.Visibility = entry.ShowsCheck ? Visibility.Visible : Visibility.Collapsed;
        answeredMark.Show(entry.AnswerMark, entry.MarkMoves);
        answeredWords.Text = entry.AnswerWords;
        PlaceMark(entry.OpensTask is not null);
        AutomationProperties.SetName(markPress, entry.OpenWords);
        undo.Visibility = entry.Holds ? Visibility.Visible : Visibility.Collapsed;
        pause.Visibility = entry.Pause is null ? Visibility.Collapsed : Visibility.Visible;
        pause.IsEnabled = entry.PauseEnabled;

        // A folded card shows its title and the answered line only.
        var whole = !entry.Folded;
        var shows = whole ? Visibility.Visible : Visibility.Collapsed;
        why.Visibility = from.Visibility = shows;

        bool opened = answers.IsOpen(entry.Id, "more") && !string.IsNullOrEmpty(body.MoreClosed);
        bool centred = opened ? body.CentredOpen : body.CentredClosed;
        var whyForm = (body.Short || opened ? "whole\x1f" : "start\x1f") + centred + "\x1f" + body.Why;
        if (whole && whyForm != shownWhy)
        {
            shownWhy = whyForm;
            if (body.Short || opened)
                why.Content = Blocks.Of(body.WhyBlocks, body.Why, false, null, true, true, centred, body.WhyValues);
            else
            {
                // Folded, the why is cut to three lines with an ellipsis.
                var folded = Blocks.Marked(body.FoldedWhy, null, false, 14, 22);
                folded.MaxLines = 3;
                folded.TextTrimming = TextTrimming.CharacterEllipsis;
                folded.TextAlignment = centred ? TextAlignment.Center : TextAlignment.Left;
                why.Content = folded;
            }
        }
        task.Visibility = whole && !string.IsNullOrEmpty(body.Task) ? Visibility.Visible : Visibility.Collapsed;
        var taskForm = centred + "\x1f" + body.Task;
        if (whole && !string.IsNullOrEmpty(body.Task) && taskForm != shownTask)
        {
            shownTask = taskForm;
            task.Content = Blocks.Of(body.TaskBlocks, body.Task, false, null, true, true, centred, body.TaskValues);
        }

        // The more label: the open wording while open, else the closed one; none hides the row.
        more.Text = (opened && !string.IsNullOrEmpty(body.MoreOpen) ? body.MoreOpen : body.MoreClosed) ?? "";
        moreChevron.Content = Icons.Of(opened ? Icons.ChevronDown : Icons.ChevronRight, Look.Link, 11);
        moreChevron.Visibility = body.MoreChevron ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(moreButton, more.Text);
        links.Visibility = whole && !string.IsNullOrEmpty(body.MoreClosed) ? Visibility.Visible : Visibility.Collapsed;

        var showsDetails = whole && opened && !string.IsNullOrEmpty(body.Details);
        details.Visibility = showsDetails ? Visibility.Visible : Visibility.Collapsed;
        if (showsDetails && body.Details != shownDetails)
        {
            shownDetails = body.Details;
            details.Content = Blocks.Of(body.DetailsBlocks, body.Details, body.DetailsIsScript, null, true, true, false, body.DetailsValues);
        }
        var showsTodo = whole && opened && !string.IsNullOrEmpty(body.TodoBehind);
        todoLabel.Visibility = todo.Visibility = showsTodo ? Visibility.Visible : Visibility.Collapsed;
        todoLabel.Text = body.TodoLabel;
        if (showsTodo && body.TodoBehind != shownTodo)
        {
            shownTodo = body.TodoBehind;
            todo.Content = Blocks.Of(body.TodoBehindBlocks, body.TodoBehind, false, null, true, true, false, body.TodoBehindValues);
        }
        var folds = whole && opened ? FoldsKey(entry.Id, body.AskedQuestions, answers) : "";
        if (folds != shownFolds || shownWhole != whole)
        {
            shownFolds = folds;
            askedQuestions.Children.Clear();
            if (folds.Length > 0 && body.AskedQuestions.Count > 0)
                FillAskedQuestions(askedQuestions, entry.Id, body.AskedQuestions, answers, step: false, onToggle: RegrowCard);
        }
        shownWhole = whole;
        askedQuestions.Visibility = askedQuestions.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        fromMark.Mark = entry.Mark;
        fromWords.Text = entry.From;

        bool asWrote = whole && body.Proposal is not null;
        proposalBox.Visibility = asWrote ? Visibility.Visible : Visibility.Collapsed;
        if (asWrote) proposalBox.Content = BuildProposalBox(body.Proposal!);

        // The typed and picked answers show only for unanswered cards answered in words.
        bool sayFirst = whole && !entry.Answered && entry.Answers == RequestAnswers.Options;
        parts.Options.Visibility = parts.Box.Visibility = sayFirst ? Visibility.Visible : Visibility.Collapsed;
        if (sayFirst) parts.Show(entry.Id, entry.Options, entry.Answer, canSend);
        if (whole && entry.Answers == RequestAnswers.KeyForm)
        {
            keyForm.Find(entry.Id);
            keyForm.Show(entry.Id, keyForm.ShowsForm(!entry.Answered), expanded: false, headShows: true);
        }
        else keyForm.Visibility = Visibility.Collapsed;
        parts.Talk.Visibility = parts.Clarify.Visibility = shows;
        if (whole) parts.ShowClarify(entry.Id, entry.Talk, entry.Clarify);
    }
}
