/*
 * Draws the rows of a conversation thread that stand apart from messages: a divider rule, a check
 * that folds open onto its details, one output file, and an open output with its text, picture and
 * download facts. Each view builds its controls once in its constructor and redraws them from a
 * ThreadItem's model in DrawRow, so one view can be handed item after item. Clicks change nothing
 * locally; they call into IThreadContext, and the view only reflects new state such as open when
 * DrawRow runs again with a fresh model.
 */
using Valberix;
using Valberix.Core;
using Valberix.Windows.Marks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Colors = Microsoft.UI.Colors;

namespace Valberix.Windows.Pages;

/// <summary>A thin rule with no body; it draws nothing per item.</summary>
internal sealed class RuleRowView : RowView
{
    public RuleRowView()
    {
        // One pixel high and pinned to the top, so the rule sits at the row's upper edge however
        // tall the row is laid out.
        Children.Add(new Rectangle { Height = 1, Fill = Look.Line, VerticalAlignment = VerticalAlignment.Top });
    }

    public override RowKind Kind => RowKind.Rule;

    /// <summary>
    /// Nothing varies between rule items, so a redraw has nothing to do.
    /// </summary>
    protected override void DrawRow(ThreadItem item) { }
}

/// <summary>
/// A check folds open onto a box of labelled fields, with an optional outputs strip below that
/// shows whether the fold is open or closed.
/// </summary>
internal sealed class CheckRowView : RowView
{
    private readonly FoldButton fold = new(true);
    private readonly Border box = FoldBox.Make();
    private readonly StackPanel boxRows = new() { Spacing = 10 };
    /// <summary>
    /// The 21 top margin separates the outputs strip from the fold and its box above.
    /// </summary>
    private readonly Grid outputs = new() { Margin = new Thickness(0, 21, 0, 0), ColumnSpacing = 8 };
    private readonly TextBlock outputsWords = Look.Words("", 12, 16, null, true);
    private readonly Button view = Buttons.Plain("");

    public CheckRowView(IThreadContext context)
    {
        // The fold does not flip itself; the open flag comes back in the CheckRow model on the
        // next DrawRow.
        fold.Click += (_, _) => context.ToggleCheck();
        box.Child = boxRows;
        // Three columns: icon at its own width, heading taking the rest, button at its own width.
        // The icon stays in column 0 because it is never given a column.
        outputs.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        outputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        outputs.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        FrameworkElement mark = Icons.Of(Icons.DocumentText, Look.Muted, 16);
        mark.VerticalAlignment = VerticalAlignment.Center;
        outputsWords.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(outputsWords, 1);
        Grid.SetColumn(view, 2);
        view.Click += (_, _) => context.ListOutputs();
        AutomationProperties.SetAutomationId(view, "ViewOutputs");
        outputs.Children.Add(mark);
        outputs.Children.Add(outputsWords);
        outputs.Children.Add(view);
        Children.Add(new StackPanel { Children = { fold, box, outputs } });
    }

    public override RowKind Kind => RowKind.Check;

    protected override void DrawRow(ThreadItem item)
    {
        var (model, open) = (CheckRow)item.Model;
        // An empty state collapses the status text and lets the face shrink to the left, as
        // FoldFace.Show does for any empty state.
        fold.Show(Icons.CheckCircle20, model.Check, "", false, open);
        box.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // Cleared on every draw so a reused view never keeps the fields of an earlier item; a
        // closed check carries none.
        boxRows.Children.Clear();
        if (open)
        {
            boxRows.Children.Add(FoldBox.Field(model.OutputLabel, model.Output));
            boxRows.Children.Add(FoldBox.Field(model.HowLabel, model.How));
            // Note and CheckedAt are optional and appear only when the model has them.
            if (model.Note is { } note) boxRows.Children.Add(Look.Words(note, 12, 16, null, false, true));
            if (model.CheckedAt is { } at) boxRows.Children.Add(Look.Words(at, 12, 16, Look.Muted, false, true));
        }
        // The outputs strip depends only on Outputs being present, not on whether the fold is
        // open.
        outputs.Visibility = model.Outputs is null ? Visibility.Collapsed : Visibility.Visible;
        if (model.Outputs is { } made)
        {
            outputsWords.Text = made.Heading;
            ((TextBlock)((Border)view.Content).Child).Text = made.ViewWords;
            AutomationProperties.SetName(view, made.ViewWords);
            view.IsEnabled = made.Enabled;
        }
    }
}

/// <summary>
/// One output file: a mark, a selectable path and a button to view it.
/// </summary>
internal sealed class OutputFileRowView : RowView
{
    private readonly ContentControl mark = new() { IsTabStop = false, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock path = Look.Words("", 12, 16, null, false, true);
    private readonly Button view = Buttons.Plain("");
    /// <summary>
    /// The last model drawn. The click handler is wired once in the constructor, so it reads this
    /// to view the current item's file; before the first draw it is null and clicks do nothing.
    /// </summary>
    private OutputFileRow? shown;

    public OutputFileRowView(IThreadContext context)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        path.VerticalAlignment = VerticalAlignment.Center;
        path.IsTextSelectionEnabled = true;
        Grid.SetColumn(path, 1);
        Grid.SetColumn(view, 2);
        view.Click += (_, _) => { if (shown is not null) context.ViewOutput(shown.File); };
        grid.Children.Add(mark);
        grid.Children.Add(path);
        grid.Children.Add(view);
        Children.Add(grid);
    }

    public override RowKind Kind => RowKind.OutputFile;

    protected override void DrawRow(ThreadItem item)
    {
        var model = (OutputFileRow)item.Model;
        shown = model;
        // Images get a picture mark; every other file gets the document mark.
        mark.Content = Icons.Of(model.IsImage ? Icons.Image : Icons.DocumentText, Look.Muted, 16);
        path.Text = model.Path;
        ((TextBlock)((Border)view.Content).Child).Text = model.ViewWords;
        AutomationProperties.SetName(view, model.ViewName);
        view.IsEnabled = model.Enabled;
    }
}

/// <summary>
/// An open output: a header with path and close, then text, a picture, an empty-state line, and a
/// fold of facts about the download.
/// </summary>
internal sealed class OutputBoxRowView : RowView
{
    private static readonly FontFamily Mono = new("Consolas");
    private readonly TextBlock path = Look.Words("", 12, 16, null, true, true);
    private readonly Button close = Buttons.Plain("");
    /// <summary>
    /// BlockLineHeight with an 18 line height keeps every monospace line the same height.
    /// </summary>
    private readonly TextBlock text = new()
    {
        FontFamily = Mono,
        FontSize = 12,
        LineHeight = 18,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        Foreground = Look.Text,
        IsTextSelectionEnabled = true,
        Padding = new Thickness(0, 1, 0, 0),
    };
    /// <summary>
    /// Scrolls both ways so long lines keep their shape rather than wrapping.
    /// </summary>
    private readonly ScrollViewer scroll = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollMode = ScrollMode.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };
    private readonly Image picture = new() { MaxHeight = 340, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock empty = Look.Words("", 14, 20, Look.Muted, false, true);
    private readonly Button verify = new() { HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Built with chat false, so the face uses the smaller 15 mark, 9 chevron and 12 title sizes.
    /// </summary>
    private readonly FoldFace verifyFace = new(false);
    private readonly StackPanel verifyBox = new() { Spacing = 8, Padding = new Thickness(10) };

    public OutputBoxRowView(IThreadContext context)
    {
        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        path.VerticalAlignment = VerticalAlignment.Center;
        path.IsTextSelectionEnabled = true;
        Grid.SetColumn(close, 1);
        close.Click += (_, _) => context.CloseOutput();
        AutomationProperties.SetAutomationId(close, "CloseOutput");
        head.Children.Add(path);
        head.Children.Add(close);
        scroll.Content = text;
        AutomationProperties.SetAutomationId(text, "OutputText");
        AutomationProperties.SetAutomationId(picture, "OutputPicture");
        verify.Style = (Style)Application.Current.Resources["QuietButtonStyle"];
        verify.Content = verifyFace;
        verify.Click += (_, _) => context.ToggleVerify();
        AutomationProperties.SetAutomationId(verify, "VerifiedDownload");
        // The stack order fixes the layout from top to bottom; sections hidden by DrawRow collapse
        // out of it.
        Children.Add(new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            Background = Look.SurfaceBrush,
            Child = new StackPanel { Spacing = 10, Children = { head, scroll, picture, empty, verify, verifyBox } },
        });
    }

    public override RowKind Kind => RowKind.OutputBox;

    protected override void DrawRow(ThreadItem item)
    {
        // The local picture shadows the field, which is why the field is reached through this
        // below.
        var (model, picture, open) = (OutputBoxRow)item.Model;
        // The previous path is kept so the check below can tell a different output from a redraw
        // of the same one.
        string before = path.Text;
        path.Text = model.Path;
        ((TextBlock)((Border)close.Content).Child).Text = model.CloseWords;
        AutomationProperties.SetName(close, model.CloseWords);
        // Null or empty text collapses the scroller entirely.
        bool showText = !string.IsNullOrEmpty(model.Text);
        scroll.Visibility = showText ? Visibility.Visible : Visibility.Collapsed;
        // Only a new path or new text resets the scroller. Toggling the facts fold redraws with
        // the same path and text, so the reader's scroll position stays where it was.
        if (showText && (model.Path != before || model.Text != text.Text))
        {
            // A new opening starts at the top and at the left margin, even when the reader left another one scrolled.
            text.Text = model.Text;
            scroll.Height = model.TextHeight;
            // Jumps to offset 0,0 with animation disabled, leaving the zoom factor as it is.
            scroll.ChangeView(0, 0, null, true);
        }
        this.picture.Source = picture;
        this.picture.MaxHeight = model.PictureMaxHeight;
        this.picture.Visibility = picture is null ? Visibility.Collapsed : Visibility.Visible;
        // A missing picture name becomes an empty automation name.
        AutomationProperties.SetName(this.picture, model.PictureName ?? "");
        empty.Text = model.EmptyWords;
        // The empty line follows its own EmptyText flag, not whether text or a picture is shown.
        empty.Visibility = model.EmptyText ? Visibility.Visible : Visibility.Collapsed;
        verifyFace.Show(Icons.ShieldCheck, model.Download, "", false, open);
        AutomationProperties.SetName(verify, model.Download);
        AutomationProperties.SetItemStatus(verify, open ? "Expanded" : "Collapsed");
        verifyBox.Children.Clear();
        verifyBox.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // Facts are built only while the fold is open. Each value is selectable and wraps so long
        // paths or hashes stay inside the box.
        if (open) foreach (var fact in model.Facts)
        {
            var field = FoldBox.Field(fact.Label, fact.Value, select: true);
            ((TextBlock)field.Children[1]).TextWrapping = TextWrapping.Wrap;
            verifyBox.Children.Add(field);
        }
    }
}
