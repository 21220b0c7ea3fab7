/*
 * Renders each kind of row in a task thread. Every view builds its controls once in its
 * constructor, and `DrawRow` refills them from the item's model, cast to the model type that
 * matches the view's `Kind`. Clicks do not change what is shown. They call back through
 * `IThreadContext`, and the model then supplies the new state (open, script open) on the next
 * draw. Folds are addressed by their string keys, and the nested script fold uses
 * `TaskThreadRows.ScriptKey` of the step's key. `PlanRowView.Steps` and `Code.Of` are shared
 * helpers, also used inside the step pane.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Valberix.Core;
using Valberix.Windows.Marks;

namespace Valberix.Windows.Pages;

// One activity fold — the headline and its folded detail.
internal sealed class FoldRowView : RowView
{
    private static readonly FontFamily Mono = new("Consolas");
    private readonly FoldButton fold = new(true, 20);
    private readonly Border box = FoldBox.Make();
    private readonly TextBlock code = new()
    {
        FontFamily = Mono, FontSize = 12.5, LineHeight = 17,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        Foreground = Look.Text, TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = true,
    };
    private readonly TextBlock words = Look.Words("", 14, 20, null, false, true);
    /// <summary>
    /// Key of the row last drawn. It is empty until the first `DrawRow`. The click handler reads it
    /// at click time, so the toggle always targets the row currently shown.
    /// </summary>
    private string key = "";

    public FoldRowView(IThreadContext context)
    {
        fold.Click += (_, _) => context.ToggleFold(key);
        words.IsTextSelectionEnabled = true;
        box.Child = new StackPanel { Spacing = 9, Children = { code, words } };
        Children.Add(new StackPanel { Children = { fold, box } });
    }

    public override RowKind Kind => RowKind.Fold;

    protected override void DrawRow(ThreadItem item)
    {
        // The cast throws if the item's model is not a `FoldRowModel`, so an item must only reach
        // the view whose `Kind` matches its model.
        var row = (FoldRowModel)item.Model;
        key = row.Key;
        fold.Show(FoldFace.IconOf(row.Mark), row.Title, row.Status, row.Warn, row.Open);
        AutomationProperties.SetAutomationId(fold, "Fold-" + row.Key);
        // An open fold with both `Code` and `Words` null still collapses the box, so no empty
        // frame is drawn beneath the headline.
        var shown = row.Open && (row.Code is not null || row.Words is not null);
        box.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        // Null becomes an empty string so the previous row's text never lingers, and the pane is
        // also collapsed in that case.
        code.Text = row.Code ?? "";
        code.Visibility = row.Code is null ? Visibility.Collapsed : Visibility.Visible;
        words.Text = row.Words ?? "";
        words.Visibility = row.Words is null ? Visibility.Collapsed : Visibility.Visible;
    }
}

// The monospaced panes — the exact command, the translated script.
internal static class Code
{
    private static readonly FontFamily Mono = new("Consolas");
    /// <summary>
    /// Each call builds a fresh `TextBlock`. Passing no brush falls back to `Look.Text`, and the
    /// script pane passes `Look.Muted`.
    /// </summary>
    public static TextBlock Of(string text, Brush? brush = null) => new()
    {
        Text = text, FontFamily = Mono, FontSize = 12.5, LineHeight = 17,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        Foreground = brush ?? Look.Text, TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = true,
    };
}

// A tool a step is doing, shown as it is run.
// The pane is one row, its two folds are entries inside it: the command
// and its output, and the script it became with its result.
internal sealed class StepRowView : RowView
{
    private readonly IThreadContext context;
    private readonly FoldButton face = new(true, 22);
    private readonly Border box = new();
    private readonly Border opened = FoldBox.Make();
    private readonly StackPanel parts = new() { Spacing = 10 };
    /// <summary>
    /// Last row drawn. The click handler uses it to find the step key, and `DrawRow` uses it to
    /// decide whether the open pane can be kept as built.
    /// </summary>
    private StepRow? shown;

    public StepRowView(IThreadContext context)
    {
        this.context = context;
        // Guard for a click before any row has been drawn, when there is no step to toggle.
        face.Click += (_, _) => { if (shown is not null) context.ToggleFold(shown.Step.Key); };
        opened.Child = parts;
        box.Child = new StackPanel { Children = { face, opened } };
        Children.Add(box);
    }

    public override RowKind Kind => RowKind.Step;

    protected override void DrawRow(ThreadItem item)
    {
        var row = (StepRow)item.Model;
        var step = row.Step;
        // Warm means the previous draw showed the same step with the same `Open` and `ScriptOpen`.
        // Only the outer styling is then refreshed, and the built pane is kept. Example: a redraw
        // where only `First` or `Last` changed restyles the corners but rebuilds nothing.
        var warm = shown is { } seen && seen.Step == step && seen.Open == row.Open && seen.ScriptOpen == row.ScriptOpen;
        shown = row;
        face.Show(FoldFace.IconOf(row.Mark), step.Title, step.Status, step.Orange, row.Open);
        AutomationProperties.SetAutomationId(face, "Step-" + step.Key);
        // Corners are top-left, top-right, bottom-right, bottom-left. A first-but-not-last row
        // gets 8, 8, 0, 0, so consecutive boxed steps join into one rounded block.
        if (row.Boxed)
        {
            box.Background = Look.SurfaceBrush;
            box.Padding = new Thickness(10, TaskThreadRows.StepTop(row), 10, TaskThreadRows.StepBottom(row));
            box.CornerRadius = new CornerRadius(row.First ? 8 : 0, row.First ? 8 : 0, row.Last ? 8 : 0, row.Last ? 8 : 0);
        }
        else
        {
            box.Background = null;
            box.Padding = new Thickness(0);
            box.CornerRadius = new CornerRadius(0);
        }
        // The surface colour is painted once. The outer box carries it when boxed, and otherwise
        // the open pane does.
        opened.Background = row.Boxed ? null : Look.SurfaceBrush;
        opened.Visibility = row.Open ? Visibility.Visible : Visibility.Collapsed;
        // A closed row returns with its old children still in `parts`. Reopening changes `Open`,
        // so warm is false and the pane is rebuilt before it is seen.
        if (!row.Open || warm) return;
        // The pane is rebuilt from scratch, so nothing from an earlier step survives.
        parts.Children.Clear();
        if (step.Kind == ActivityRowKind.Guidance)
        {
            var words = Look.Words(step.Text ?? "", 14, 20, null, false, true);
            words.IsTextSelectionEnabled = true;
            parts.Children.Add(words);
        }
        else if (step.Kind == ActivityRowKind.Plan)
        {
            // A plan the model set out: taking shape right here, where the work is done.
            parts.Children.Add(PlanRowView.Steps(step.Plan!));
        }
        else Tool(step, row.ScriptOpen);
    }

    /// <summary>
    /// Fills the open pane in this order: the command, each location, the output, the script with
    /// its nested result fold, then any subtask block. Each part is skipped when its value is null.
    /// </summary>
    private void Tool(StepRowModel step, bool scriptOpen)
    {
        var command = step.FullTitle;
        if (command is not null) parts.Children.Add(Code.Of(command));
        // Each location is a two-column line: an auto-width document icon and selectable muted
        // text filling the rest.
        foreach (var location in step.Locations)
        {
            var icon = Icons.Of(Icons.DocumentText, Look.Muted, 14);
            icon.VerticalAlignment = VerticalAlignment.Center;
            var words = Look.Words(location, 12, 16, Look.Muted, false, true);
            words.IsTextSelectionEnabled = true;
            words.VerticalAlignment = VerticalAlignment.Center;
            var line = new Grid { ColumnSpacing = 6, ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() } };
            Grid.SetColumn(words, 1);
            line.Children.Add(icon);
            line.Children.Add(words);
            parts.Children.Add(line);
        }
        var output = step.Output;
        if (output is not null) parts.Children.Add(Code.Of(output));

        var script = step.Script;
        if (script is not null)
        {
            parts.Children.Add(Code.Of(script, Look.Muted));
            // The nested fold has its own key. Toggling it changes `ScriptOpen` on the next model,
            // which makes warm false, so the pane is rebuilt with the result shown or hidden.
            var fold = new FoldButton(false, 20);
            fold.Show(Icons.Console, step.ScriptResultTitle, "", false, scriptOpen);
            fold.Click += (_, _) => context.ToggleFold(TaskThreadRows.ScriptKey(step.Key));
            var result = FoldBox.Make();
            result.Background = null;   // the fold crossed here already owns the box
            // A missing result still gives an empty code block, so the fold can open without
            // failing.
            result.Child = Code.Of(step.ScriptResult ?? "");
            result.Visibility = scriptOpen ? Visibility.Visible : Visibility.Collapsed;
            parts.Children.Add(new StackPanel { Children = { fold, result } });
        }

        if (step.Child is { } subtask)
        {
            // What the work became: its lines, and the way to the page it went to.
            var panel = new StackPanel { Spacing = 8 };
            // Each child line is clipped to two lines with an ellipsis, keeping the summary short
            // however long the line is.
            foreach (var line in step.ChildLines)
            {
                var words = Look.Words(line, 12, 16, Look.Muted, false, true);
                words.MaxLines = 2;
                words.TextTrimming = TextTrimming.CharacterEllipsis;
                panel.Children.Add(words);
            }
            var openWords = step.OpenChildWords;
            var icon = Icons.Of(Icons.OpenThread, Look.Text, 12);
            icon.VerticalAlignment = VerticalAlignment.Center;
            var label = Look.Words(openWords, 12, 16, null, false, false);
            var button = new Button
            {
                Style = (Style)Application.Current.Resources["QuietButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Left,
                Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { icon, label } },
            };
            // The button's accessible name is the same text as its visible label.
            AutomationProperties.SetName(button, openWords);
            // The subtask captured by the pattern above is the one handed to the context, not a
            // value read again at click time.
            button.Click += (_, _) => context.OpenChild(subtask);
            panel.Children.Add(button);
            // The indentation is the containment: indented, and rule-marked.
            parts.Children.Add(new Border
            {
                BorderBrush = Look.Line, BorderThickness = new Thickness(1, 0, 0, 0),
                Padding = new Thickness(12, 0, 0, 0),
                Child = panel,
            });
        }
    }
}

// A line of narration is not a card at all: the model's own words,
// at conversation size, the mark of it kept where tools keep theirs.
internal sealed class LineRowView : RowView
{
    /// <summary>
    /// Holds the error icon or nothing. With no icon its size and right margin drop to zero, so the
    /// words start at the left edge.
    /// </summary>
    private readonly ContentControl mark = new() { IsTabStop = false, VerticalAlignment = VerticalAlignment.Top };
    private readonly TextBlock words = Look.Words("", 14, 20, null, false, true);

    public LineRowView()
    {
        words.IsTextSelectionEnabled = true;
        var line = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() } };
        Grid.SetColumn(words, 1);
        line.Children.Add(mark);
        line.Children.Add(words);
        Children.Add(line);
    }

    public override RowKind Kind => RowKind.Line;

    protected override void DrawRow(ThreadItem item)
    {
        var (text, look) = (ThreadLine)item.Model;
        // These tests depend on the order of LineLook. Every look at or before Offline is orange,
        // and every look at or before ActivityError gets the error mark. Reordering the enum
        // changes both.
        var body = look is LineLook.Narrow or LineLook.Waiting;
        var note = look <= LineLook.Offline;
        var failed = look <= LineLook.ActivityError;
        words.Text = text;
        words.FontSize = body ? 14 : 12;
        words.LineHeight = body ? 20 : 16;
        words.Foreground = note ? Look.Orange : Look.Muted;
        var size = body ? 16.0 : 14.0;
        mark.Content = failed ? Icons.Of(Icons.ErrorCircle, Look.Orange, size) : null;
        mark.Width = mark.Height = failed ? size : 0;
        // The top margin centres the icon on the first text line. For body text that is (20 − 16)
        // / 2 = 2 with an 8 gap, and for small text (16 − 14) / 2 = 1 with a 6 gap.
        mark.Margin = new Thickness(0, ((body ? 20 : 16) - size) / 2, failed ? (body ? 8 : 6) : 0, 0);
    }
}

// A note that steers the work, as a bubble with its trail beneath.
internal sealed class GuidanceRowView : RowView
{
    /// <summary>
    /// The same padding is given to the border here and passed to `Look.OwnBubble` on every draw.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.Thickness Room = new(16, 12, 16, 12);
    private readonly Border bubble;
    private readonly TextBlock words = Blocks.Selectable("", null, false, 14, 20);
    private readonly TextBlock line = Look.Words("", 12, 16, Look.Muted, false, false);
    /// <summary>
    /// Bubble and mark share the grid's single cell, so the mark is laid over the bubble rather
    /// than beside it.
    /// </summary>
    private readonly Marks.AiSessionMark mark = new();

    public GuidanceRowView()
    {
        // Right-handed, as a message is: the words inside, the trail beneath.
        line.HorizontalAlignment = HorizontalAlignment.Right;
        bubble = new Border
        {
            Background = Look.OwnBrush, CornerRadius = new CornerRadius(16),
            Padding = Room, MaxWidth = 498.24,
            Child = words,
        };
        var holder = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { bubble, mark },
        };
        Children.Add(new StackPanel { Spacing = 5, Children = { holder, line } });
    }

    public override RowKind Kind => RowKind.Guidance;

    protected override void DrawRow(ThreadItem item)
    {
        var steer = ((GuidanceRow)item.Model).Steer;
        // The bubble is restyled for the steer's hand on every draw, because a reused view may
        // have shown a different hand before.
        Look.OwnBubble(bubble, steer.Hand, Room);
        mark.Show(steer.Hand.Mark);
        words.Text = steer.Text;
        line.Text = steer.Line;
        // The hover text sits on the trail line beneath the bubble, not on the bubble itself.
        ToolTipService.SetToolTip(line, steer.Hover);
    }
}

// What the work is set to do, as an ordered checklist: the circle, hint,
// then filled check one clean mark at a time; dimmed once done.
internal sealed class PlanRowView : RowView
{
    private readonly Border box = new()
    {
        Padding = new Thickness(10), CornerRadius = new CornerRadius(8),
        Background = Look.SurfaceBrush,
    };

    public PlanRowView() => Children.Add(box);
    public override RowKind Kind => RowKind.Plan;
    /// <summary>
    /// The whole checklist is rebuilt on each draw and replaces the box's previous child.
    /// </summary>
    protected override void DrawRow(ThreadItem item) => box.Child = Steps(((PlanRow)item.Model).Steps);

    // Also the step fold's open pane: what the work was set to do is its
    // story too, said where the work is described.
    public static StackPanel Steps(IEnumerable<PlanStep> steps)
    {
        var stack = new StackPanel { Spacing = 8 };
        foreach (var step in steps)
        {
            // A done step dims both its icon and its words, and every other state uses the normal
            // text brush.
            var brush = step.State == PlanState.Done ? Look.Muted : Look.Text;
            // Running shows the hint icon and done shows the filled check. Any other state shows
            // the empty circle.
            var circle = Icons.Of(step.State switch
            {
                PlanState.Running => Icons.Hint,
                PlanState.Done => Icons.CheckCircle20,
                _ => Icons.Circle,
            }, brush, 16);
            circle.VerticalAlignment = VerticalAlignment.Top;
            // A 2 px top margin centres the 16 px icon on the 20 px first line, since (20 − 16) /
            // 2 = 2, and it stays top-aligned when the words wrap.
            circle.Margin = new Thickness(0, 2, 0, 0);
            var words = Look.Words(step.Content, 14, 20, brush, false, true);
            var line = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() } };
            Grid.SetColumn(words, 1);
            line.Children.Add(circle);
            line.Children.Add(words);
            stack.Children.Add(line);
        }
        return stack;
    }
}

// The way to the earlier activity: its words, also the button's name.
internal sealed class EarlierActivityRowView : RowView
{
    private readonly TextBlock words = Look.Words("", 12, 16, Look.Muted, false, false);
    private readonly Button button;

    public EarlierActivityRowView(IThreadContext context)
    {
        var icon = Icons.Of(Icons.Earlier, Look.Muted, 12);
        icon.VerticalAlignment = VerticalAlignment.Center;
        words.VerticalAlignment = VerticalAlignment.Center;
        button = new Button
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { icon, words } },
        };
        button.Click += (_, _) => context.ShowEarlierActivity();
        Children.Add(button);
    }

    public override RowKind Kind => RowKind.EarlierActivity;

    protected override void DrawRow(ThreadItem item)
    {
        var model = (EarlierActivity)item.Model;
        words.Text = model.Words;
        // The button's accessible name is set from the text just assigned, so both always match.
        AutomationProperties.SetName(button, words.Text);
    }
}

// The child view's head: go back to the conversation, and what this work
// is about.
internal sealed class ChildHeadRowView : RowView
{
    private readonly TextBlock back = Look.Words("", 14, 20, Look.Muted, false, false);
    private readonly TextBlock title = Look.Words("", 14, 20, null, true, false);
    private readonly TextBlock attempt = Look.Words("", 12, 16, Look.Muted, false, false);
    private readonly Button button;

    public ChildHeadRowView(IThreadContext context)
    {
        var icon = Icons.Of(Icons.BackArrow, Look.Muted, 16);
        icon.VerticalAlignment = back.VerticalAlignment = title.VerticalAlignment = attempt.VerticalAlignment = VerticalAlignment.Center;
        button = new Button
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { icon, back } },
        };
        button.Click += (_, _) => context.CloseChild();
        AutomationProperties.SetAutomationId(button, "ChildBack");
        // The back button and the attempt label take only their own width, and the title fills the
        // star column between them.
        var head = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        Grid.SetColumn(title, 1);
        Grid.SetColumn(attempt, 2);
        head.Children.Add(button);
        head.Children.Add(title);
        head.Children.Add(attempt);
        Children.Add(head);
    }

    public override RowKind Kind => RowKind.ChildHead;

    protected override void DrawRow(ThreadItem item)
    {
        var model = (ChildHeadRow)item.Model;
        back.Text = model.BackWords;
        title.Text = model.Title;
        attempt.Text = model.AttemptWords;
        // The accessible name follows the visible back words on each draw.
        AutomationProperties.SetName(button, model.BackWords);
    }
}
