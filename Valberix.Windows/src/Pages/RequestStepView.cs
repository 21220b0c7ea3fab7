/*
 * Lays out one request as a single centred WinUI page: agent mark, sender line with an optional
 * wait hourglass and a clock button for putting the request off, title, why and task text, a fold
 * for more detail, the answer parts, a key form and a clarify area. Show is called with each step
 * and repaints the page; the why, task and more sections are rebuilt only when a string or record
 * form of their inputs differs from what was last drawn. The fold's open state lives in IAnswers
 * under the step id and "more", so the details button and question folds change that state and
 * call Show again with the held step and send flag. OpenLater builds a fresh flyout of choices
 * from IAnswers each time; the L key reaches it through an accelerator on the clock button, and
 * menuOpen keeps a second flyout from opening over the first.
 */
using System.Collections.Generic;
using System.Linq;
using Valberix.Core;
using Valberix.Owner;
using Valberix.Owner.Vault;
using Valberix.Windows.Marks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using static Valberix.Core.RequestAnswers;

namespace Valberix.Windows.Pages;

/// A request in full.
internal sealed class RequestStepView : StackPanel
{
   private readonly IAnswers answers;
   private readonly AgentGlyph mark;
   private readonly TextBlock fromWords;
   private readonly FrameworkElement hourglass;
   private readonly StackPanel from;
   private readonly Button later;
   /// <summary>
   /// Set by the flyout's Opened handler and cleared by Closed; while true, neither the clock
   /// button nor the L key opens another menu.
   /// </summary>
   private bool menuOpen;
   private readonly TextBlock title;
   private readonly ContentControl why;
   private readonly ContentControl task;
   private readonly Button details;
   private readonly TextBlock detailsWords;
   private readonly ContentControl chevron;
   private readonly StackPanel more;
   private readonly ContentControl proposalBox;
   private readonly StackPanel answered;
   private readonly TextBlock answeredWords;
   private readonly AnswerMarkView answeredMark;
   private readonly AnswerParts parts;
   private readonly QuestionMarks marks;
   private readonly KeyFormPlace keyForm;
   /// <summary>
   /// The last step handed to Show; while it is null, the re-show handlers and the Later menu do
   /// nothing.
   /// </summary>
   private RequestStep? step;
   private bool canSend;
   /// <summary>
   /// Last drawn forms of the why and task text. Each new form always contains separator
   /// characters, so the first Show never matches them and always draws.
   /// </summary>
   private string shownWhy = "";
   private string shownTask = "";
   /// <summary>
   /// Null until the first Show, so that first comparison fails and the more panel is drawn.
   /// </summary>
   private MoreDrawn? shownMore;

   public RequestStepView(IAnswers answers)
   {
      this.answers = answers;
      Width = 540;
      HorizontalAlignment = HorizontalAlignment.Center;
      parts = new AnswerParts(answers, step: true);
      keyForm = new KeyFormPlace(answers, KeyFormAt.Step) { Margin = new(0, 24, 0, 0) };
      // A change in the key form repaints the whole step with the same send flag, so the rest of
      // the page keeps up with the form.
      keyForm.Changed += () => { if (step is { } a) Show(a, canSend); };
      mark = new AgentGlyph { Side = 48, HorizontalAlignment = HorizontalAlignment.Center };
      marks = new QuestionMarks(answers, step: true) { Margin = new(0, 16, 0, 0) };
      title = Look.Words("", 20, 28, heading: true, semibold: true);
      title.FontFamily = Look.Display;
      title.TextAlignment = TextAlignment.Center;
      title.Margin = new(0, 14, 0, 0);
      AutomationProperties.SetAutomationId(title, "NeedAtHand");
      fromWords = Look.Words("", 12, 16, Look.Muted);
      hourglass = Icons.Of(Icons.Hourglass, Look.Orange, 16);
      from = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, Children = { fromWords, hourglass } };
      later = Buttons.IconOnly(Icons.Clock, "Later", 22, size: 12, ink: Look.Muted);
      later.HorizontalAlignment = HorizontalAlignment.Right;
      later.Visibility = Visibility.Collapsed;
      later.Click += (_, _) => OpenLater();
      AutomationProperties.SetAutomationId(later, "NeedLater");
      // Plain L with no modifier keys. The handler stops when there is no XamlRoot, a menu is
      // already open or no step is held; otherwise the step's LaterKey decides from whether the
      // page and clock are showing and whether focus is in a text box.
      var laterKey = new KeyboardAccelerator { Key = VirtualKey.L, Modifiers = VirtualKeyModifiers.None };
      laterKey.Invoked += (_, e) =>
      {
         var root = XamlRoot;
         if (root is null || menuOpen || step is not { } held) return;
         bool unread = IsLoaded && Visibility == Visibility.Visible && later.Visibility == Visibility.Visible;
         var focused = FocusManager.GetFocusedElement(root);
         bool typing = focused is TextBox or RichEditBox or PasswordBox;
         if (!held.LaterKey(unread, typing)) return;
         // Handled is set only when the menu will open, so a refused L still reaches whatever else
         // handles the key.
         e.Handled = true;
         OpenLater(byKey: true);
      };
      later.KeyboardAccelerators.Add(laterKey);
      // Hidden placement keeps the L shortcut out of the clock button's tooltip.
      later.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
      var head = new Grid { Margin = new(0, 14, 0, 0), Children = { from, later } };
      detailsWords = Look.Words("", 15, 20, Look.Link);
      chevron = new ContentControl { IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };
      var row = new Button { Style = (Style)Application.Current.Resources["QuietButtonStyle"], HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 10, 0, 0), Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, Children = { detailsWords, chevron } } };
      details = row;
      details.Click += (_, _) =>
      {
         // Flips the stored fold state for this step, then repaints so the label, chevron and more
         // panel follow it.
         if (step is { } s) { answers.SetOpen(s.Id, "more", !answers.IsOpen(s.Id, "more")); Show(s, canSend); }
      };
      why = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new(0, 12, 0, 0) };
      task = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new(0, 12, 0, 0) };
      more = new StackPanel { Spacing = 12, Margin = new(0, 14, 0, 0) };
      proposalBox = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new(0, 14, 0, 0), Visibility = Visibility.Collapsed };
      answered = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 18, 0, 0) };
      answeredWords = Look.Words("", 15, 20, Look.Muted);
      answeredMark = new AnswerMarkView();
      answered.Children.Add(answeredMark);
      answered.Children.Add(answeredWords);
      parts.Options.Margin = new(0, 24, 0, 0);
      parts.Box.Margin = new(0, 8, 0, 0);
      parts.Talk.Margin = new(0, 24, 0, 0);
      // The order children are added is the order they stack from top to bottom: said talk, then
      // the delivered note, the proposal, and the options and box below it.
      Children.Add(mark);
      Children.Add(head);
      Children.Add(marks);
      Children.Add(title);
      Children.Add(why);
      Children.Add(task);
      Children.Add(details);
      Children.Add(more);
      Children.Add(parts.Talk);
      Children.Add(answered);
      Children.Add(proposalBox);
      Children.Add(parts.Options);
      Children.Add(parts.Box);
      Children.Add(keyForm);
      Children.Add(parts.Clarify);
   }

   public void OpenLater(bool byKey = false)
   {
      // Nothing opens unless a step is held that shows Later, no menu is already up, and IAnswers
      // offers at least one choice.
      if (step is not { LaterShows: true } s || menuOpen) return;
      var choices = answers.LaterChoices();
      if (choices.Count == 0) return;
      Flyout menu = new() { Placement = FlyoutPlacementMode.Bottom };
      // Null when the clock button's content is not a Grid; the pressed highlight is then skipped.
      var clockFace = later.Content as Grid;
      var content = new StackPanel { Spacing = 2, MinWidth = 210, XYFocusKeyboardNavigation = XYFocusKeyboardNavigationMode.Enabled };
      var heading = Look.Words("Show it again", 12, 16, Look.Muted);
      heading.Margin = new(10, 2, 10, 4);
      content.Children.Add(heading);
      var accent = Look.Brush(Look.Accent);
      var white = Look.Brush(Look.Rgb(255, 255, 255));
      // One entry per choice row, kept so Light can repaint every row at once.
      var faces = new List<(Button Row, Grid Face, TextBlock Label, TextBlock Time)>();
      Button? lit = null;

      // Lights just the given row with the accent background and white text and resets all the
      // others; passing null clears every row.
      void Light(Button? lighted)
      {
         lit = lighted;
         foreach (var (button, face, label, time) in faces)
         {
            bool on = button == lighted;
            face.Background = on ? accent : null;
            label.Foreground = on ? white : Look.Text;
            time.Foreground = on ? white : Look.Muted;
         }
      }

      foreach (var choice in choices)
      {
         var label = Look.Words(choice.Label, 14, 20);
         label.VerticalAlignment = VerticalAlignment.Center;
         var time = Look.Words(choice.Time, 12, 16, Look.Muted);
         time.VerticalAlignment = VerticalAlignment.Center;
         Grid.SetColumn(time, 1);
         var face = new Grid { ColumnSpacing = 12, Padding = new(10, 6, 10, 6), CornerRadius = new(4), Children = { label, time } };
         face.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
         face.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
         var row = new Button { Style = (Style)Application.Current.Resources["QuietButtonStyle"], HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, UseSystemFocusVisuals = false, Content = face };
         var until = choice.Until;
         AutomationProperties.SetName(row, choice.Spoken);
         row.PointerEntered += (_, _) => Light(row);
         // When the pointer leaves the lit row, the light goes back to the row with keyboard
         // focus. If no row has it, FirstOrDefault gives a default tuple whose Row is null, so
         // every row is cleared.
         row.PointerExited += (_, _) => { if (lit == row) Light(faces.FirstOrDefault(f => f.Row.FocusState == FocusState.Keyboard).Row); };
         // Only keyboard focus lights a row; focus from a pointer press leaves the hover light
         // alone.
         row.GotFocus += (_, _) => { if (row.FocusState == FocusState.Keyboard) Light(row); };
         WatchPress(row);
         // The flyout is hidden before the choice is passed on, together with the time captured
         // for this row, to answers.Later for the step that was held when the menu was built.
         row.Click += (_, _) => { SecondClick(); menu.Hide(); answers.Later(s.Id, until); };
         faces.Add((row, face, label, time));
         content.Children.Add(row);
      }
      menu.Opened += (_, _) =>
      {
         menuOpen = true;
         if (clockFace is not null)
         {
            clockFace.CornerRadius = new(4);
            clockFace.Background = (Brush)Application.Current.Resources["PressedBrush"];
         }
         // Opening by key puts keyboard focus on the first choice. There is always one, because an
         // empty list returned earlier.
         if (byKey) faces[0].Row.Focus(FocusState.Keyboard);
      };
      // Clearing menuOpen here lets the clock button or the L key open a new menu once this one
      // closes.
      menu.Closed += (_, _) => 
      { 
         menuOpen = false;
         if (clockFace is not null) clockFace.Background = null;
      };
      menu.Content = content;
      menu.ShowAt(later);
   }

   /// <summary>
   /// Both pass straight through to the answer parts, so rows in the Later menu share their press
   /// tracking.
   /// </summary>
   public void WatchPress(UIElement control) => parts.Watch(control);
   public bool SecondClick() => parts.SecondClick();

   /// <summary>
   /// Stores the step and send flag for the re-show handlers, then sets each section's text,
   /// visibility and margins from the step and its body. The why, task and more sections are
   /// rebuilt only when their drawn form changes.
   /// </summary>
   public void Show(RequestStep next, bool sendable)
   {
      step = next;
      canSend = sendable;
      mark.Mark = next.Mark;
      fromWords.Text = next.From;
      later.Visibility = next.LaterShows ? Visibility.Visible : Visibility.Collapsed;
      from.Margin = next.LaterShows ? new(30, 0, 30, 0) : new(0);
      hourglass.Visibility = next.Waits ? Visibility.Visible : Visibility.Collapsed;
      ToolTipService.SetToolTip(hourglass, next.Waits ? next.WaitWords : null);
      hourglass.IsHitTestVisible = next.Waits;
      title.Text = next.Title;
      // A delivered request has nothing to do, so nothing to find; its marks go.
      marks.Show(next.Id, next.Ended ? ValueList<QuestionMark>.Empty : next.Questions);
      // Why is hidden while the step is on one of its questions (QuestionAtHand above zero).
      why.Visibility = next.QuestionAtHand > 0 ? Visibility.Collapsed : Visibility.Visible;
      var body = next.Body;
      // The fold counts as open only if the stored flag is set and the body has a fold label. A
      // leftover open flag on a body without MoreClosed draws as closed.
      bool opened = answers.IsOpen(next.Id, "more") && body.MoreClosed is not null;
      bool centred = opened ? body.CentredOpen : body.CentredClosed;
      // For example, a short body, centred, with Why "x" gives "whole", "True" and "x" joined by
      // the 0x1F separator. Changing only the centring or the fold state therefore redraws the
      // text.
      var whyForm = (body.Short || opened ? "whole\x1f" : "start\x1f") + centred + "\x1f" + body.Why;
      if (whyForm != shownWhy)
      {
         shownWhy = whyForm;
         if (body.Short || opened)
            why.Content = Blocks.Of(body.WhyBlocks, body.Why, false, Blocks.Measure.Step, false, true, centred, body.WhyValues);
         else
         {
            // A folded why is cut to three lines ending in an ellipsis, in place of the full block
            // layout.
            var folded = Blocks.Marked(body.FoldedWhy, null, false, 15, 23, 13.5);
            folded.MaxLines = 3;
            folded.TextTrimming = TextTrimming.CharacterEllipsis;
            folded.TextAlignment = centred ? TextAlignment.Center : TextAlignment.Left;
            why.Content = folded;
         }
      }
      task.Visibility = body.Task is null ? Visibility.Collapsed : Visibility.Visible;
      var taskForm = centred + "\x1f" + body.Task;
      // The task is redrawn only when it is present and its centring or text changed; a null task
      // just collapses the box.
      if (body.Task is string taken && taskForm != shownTask)
      {
         shownTask = taskForm;
         task.Content = Blocks.Of(body.TaskBlocks, taken, false, Blocks.Measure.Step, false, true, centred, body.TaskValues);
      }
      // An open fold uses MoreOpen and falls back to MoreClosed; with no label the text is empty
      // and the button is hidden below.
      detailsWords.Text = (opened ? body.MoreOpen ?? body.MoreClosed : body.MoreClosed) ?? "";
      AutomationProperties.SetName(details, detailsWords.Text);
      AutomationProperties.SetItemStatus(details, FoldWords.State(opened));
      details.Visibility = body.MoreClosed is null ? Visibility.Collapsed : Visibility.Visible;
      chevron.Content = Icons.Of(opened ? Icons.ChevronDown : Icons.ChevronRight, Look.Link, 12);
      chevron.Visibility = body.MoreChevron ? Visibility.Visible : Visibility.Collapsed;
      // The folds key is built only when the fold is open, so toggling a question fold changes it
      // and forces a rebuild. Comparison uses the record's member-wise equality.
      var moreForm = new MoreDrawn(next.Id, opened, body.Details, body.DetailsIsScript, body.DetailsValues, body.TodoBehind, body.TodoBehindValues, opened ? RequestCardView.FoldsKey(next.Id, body.AskedQuestions, answers) : "");
      if (!moreForm.Equals(shownMore))
      {
         shownMore = moreForm;
         // The panel is cleared and refilled as a whole. A closed fold leaves it empty, and it
         // collapses below.
         more.Children.Clear();
         if (opened)
         {
            if (body.Details is { } taken2)
               more.Children.Add(Blocks.Of(body.DetailsBlocks, taken2, body.DetailsIsScript, Blocks.Measure.Step, false, true, false, body.DetailsValues));
            if (body.TodoBehind is { } todo)
            {
               more.Children.Add(Look.Words(body.TodoLabel, 15, 23, Look.Muted, heading: true, semibold: true));
               more.Children.Add(Blocks.Of(body.TodoBehindBlocks, todo, false, Blocks.Measure.Step, false, true, false, body.TodoBehindValues));
            }
            if (body.AskedQuestions.Count > 0)
            {
               var folds = new StackPanel { Spacing = 8 };
               // Toggling an asked question repaints through the held step, which changes the
               // folds key above.
               RequestCardView.FillAskedQuestions(folds, next.Id, body.AskedQuestions, answers, step: true, onToggle: () => { if (step is { } held) Show(held, canSend); });
               more.Children.Add(folds);
            }
         }
      }
      // Collapsed when the fold is closed or gave nothing to draw, so its margin leaves no gap.
      more.Visibility = more.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
      answered.Visibility = next.Ended ? Visibility.Visible : Visibility.Collapsed;
      answeredMark.Visibility = next.ShowsCheck ? Visibility.Visible : Visibility.Collapsed;
      answeredMark.Show(next.AnswerMark, next.MarkMoves);
      answeredWords.Text = next.AnswerWords;
      bool asWrote = body.Proposal is not null;
      proposalBox.Visibility = asWrote ? Visibility.Visible : Visibility.Collapsed;
      // The proposal box is rebuilt on every Show, unlike the cached sections above.
      if (asWrote) proposalBox.Content = RequestCardView.BuildProposalBox(body.Proposal!);
      // Options and the answer box show only for an unended step whose answer kind is Options.
      bool sayFirst = !next.Ended && next.Answers == RequestAnswers.Options;
      parts.Options.Visibility = parts.Box.Visibility = sayFirst ? Visibility.Visible : Visibility.Collapsed;
      if (sayFirst) parts.Show(next.Id, next.Options, next.Answer, sendable);
      if (next.Answers == RequestAnswers.KeyForm)
      {
         keyForm.Find(next.Id);
         // The key form is looked up first and then shown; its form part can show only while the
         // step has not ended.
         keyForm.Show(next.Id, keyForm.ShowsForm(!next.Ended), expanded: false, headShows: false);
      }
      else keyForm.Visibility = Visibility.Collapsed;
      parts.ShowClarify(next.Id, next.Talk, next.Clarify);
      // Room for what is said above stands the choices off it, and the same room
      // stands the delivered note off the words again.
      bool remarked = next.Talk.Count > 0;
      parts.Options.Margin = new(0, remarked ? 10 : 24, 0, 0);
      answered.Margin = new(0, remarked ? 10 : 18, 0, 0);
   }

   /// <summary>
   /// Holds every input the more panel is drawn from, so one Equals call decides whether it needs
   /// rebuilding.
   /// </summary>
   private sealed record MoreDrawn(long Need, bool Open, string? Details, bool Script, ValueList<ValueList<CardValue>> DetailsValues, string? Todo, ValueList<ValueList<CardValue>> TodoValues, string Folds);
}
