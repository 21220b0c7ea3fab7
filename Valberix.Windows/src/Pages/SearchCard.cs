/*
 * Shows a modal search overlay: a dimming cover and a centred card holding a text field above a
 * scrolling list of agent and task results. Each edit, opening or Show call rebuilds the list from
 * a SearchModel that Screens.Search computes from the current store state, the typed text and the
 * highlight. The card only draws that model, numbers its rows, and maps arrow keys, Enter, Escape
 * and clicks back onto it. Choosing a row closes the card, runs the closed callback, then hands
 * the chosen Page to open.
 */
using Windows.System;
using Valberix.Core;
using Valberix.Windows.Marks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Page = Valberix.Core.Page;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace Valberix.Windows.Pages;

// The search overlay. Its arrangement and its wording are decided in Core; what is left here is
// putting the results on screen, and carrying the keys into the choice Core already made.
internal sealed class SearchCard : Grid
{
    /// <summary>
    /// This is called afresh on every Draw, so the results show the store as it is at redraw time.
    /// </summary>
    private readonly Func<StoreState> state;
    private readonly Action<Page> open;
    private readonly Action closed;
    private readonly TextBox field;
    private readonly Grid card;
    /// <summary>
    /// Indexes the combined row list, with agents first and then tasks. It is set to 0 when the
    /// text changes and replaced by the model's value after each Draw.
    /// </summary>
    private int highlighted;
    private readonly StackPanel rows = new();
    /// <summary>
    /// Replaced on every Draw together with the rows, so the Count and Open used by the keys and
    /// clicks match the rows on screen.
    /// </summary>
    private SearchModel model = new();
    /// <summary>
    /// Holds the row backgrounds in the same order as each row's index, so Highlight can paint by
    /// position.
    /// </summary>
    private readonly List<Grid> rowFaces = new();

    public SearchCard(Func<StoreState> state, Action<Page> open, Action closed)
    {
        this.state = state;
        this.open = open;
        this.closed = closed;
        Visibility = Visibility.Collapsed;

        // Pressing the dimmed area outside the card closes the overlay. Marking the press handled
        // stops it from bubbling further.
        Rectangle cover = new() { Fill = new SolidColorBrush(global::Windows.UI.Color.FromArgb(176, 0, 0, 0)) };
        cover.PointerPressed += (_, e) => { e.Handled = true; Close(); };
        Children.Add(cover);

        field = new TextBox
        {
            FontFamily = Look.TextFont,
            FontSize = 14,
            Padding = new Thickness(0),
            MinHeight = 0,
            BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
            PlaceholderText = model.Placeholder
        };
        // The empty suffix covers the resting state. Overriding all three states keeps the field
        // transparent and borderless when hovered and focused too.
        foreach (string part in new[] { "", "PointerOver", "Focused" })
        {
            field.Resources["TextControlBackground" + part] = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0, 0, 0, 0));
            field.Resources["TextControlBorderBrush" + part] = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0, 0, 0, 0));
            field.Resources["TextControlForeground" + part] = Look.Text;
            field.Resources["TextControlPlaceholderForeground" + part] = Look.Muted;
        }
        field.Resources["TextControlBorderThemeThickness"] = new Thickness(0);
        field.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        field.PlaceholderForeground = Look.Muted;
        AutomationProperties.SetName(field, model.Placeholder);
        // Any edit sends the highlight back to the first result before the list is rebuilt.
        field.TextChanged += (_, _) => { highlighted = 0; Draw(); };
        field.KeyDown += Key;

        FrameworkElement glyph = Icons.Of(Icons.Search, Look.Muted, 16);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        Grid entry = new()
        {
            Height = 44,
            Padding = new Thickness(22, 0, 22, 0),
            ColumnSpacing = 12
        };
        // This 22-wide glyph column matches the mark column of every result row. The entry's 22
        // side padding equals a row's 8 margin plus its 14 padding, so the search glyph lines up
        // with the row marks below.
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        entry.Children.Add(new Grid { Children = { glyph } });
        Grid.SetColumn(field, 1);
        entry.Children.Add(field);

        ScrollViewer scroll = new() { Content = rows, HorizontalScrollMode = ScrollMode.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.IsTabStop = false;
        Grid list = new() { Padding = new Thickness(0, 8, 0, 0) };
        list.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        list.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star row gives the scroller whatever is left of the fixed 370 height after the field
        // and the rule, so long result lists scroll inside the card.
        list.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        list.Children.Add(entry);
        Border line = new() { Height = 1, Background = Look.Line, Margin = new Thickness(0, 4, 0, 8) };
        Grid.SetRow(line, 1);
        list.Children.Add(line);
        Grid.SetRow(scroll, 2);
        list.Children.Add(scroll);

        card = new Grid
        {
            Width = 460,
            Height = 370,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Look.CanvasBrush,
            BorderBrush = Look.Brush(Look.White(0.1)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Children = { list }
        };
        // The shadow is added before the card so that it is drawn beneath it.
        Children.Add(Shadows.Under(card, Look.Canvas, 8f, 24f, 8f, 0.45f));
        Children.Add(card);
    }

    public bool IsOpen => Visibility == Visibility.Visible;

    public void Open()
    {
        Visibility = Visibility.Visible;
        field.Text = "";
        highlighted = 0;
        // Draw is called here directly rather than left to TextChanged, so the list is built on
        // every opening.
        Draw();
        // Moving focus to the field lets typing and the arrow keys reach it at once.
        field.Focus(FocusState.Programmatic);
    }

    public void Close()
    {
        // A second close does nothing, so the closed callback runs once per opening.
        if (!IsOpen) return;
        Visibility = Visibility.Collapsed;
        closed();
    }

    // Redraws the results while the overlay is open; what was typed stays.
    public void Show()
    {
        if (IsOpen) Draw();
    }

    private void Draw()
    {
        // Core receives the current highlight and returns the one to keep, and that value replaces
        // the local one.
        model = Screens.Search(state(), field.Text, highlighted, DateTimeOffset.UtcNow);
        highlighted = model.Highlighted;
        rows.Children.Clear();
        rowFaces.Clear();
        // Numbers the rows across both sections. For example, with two agents and three tasks, the
        // agents get 0 and 1 and the tasks get 2 to 4. This number is what Highlight compares and
        // what Choose passes to model.Open.
        int index = 0;

        if (model.Agents.Count > 0)
        {
            rows.Children.Add(Label(model.AgentsHeading, 4, 6));
            foreach (SearchAgentRow agent in model.Agents)
                rows.Children.Add(AgentRow(agent, index++));
        }
        if (model.Tasks.Count > 0)
        {
            // The tasks heading gets 12 of space above it when an agents section comes first, and
            // 4 when it starts the list.
            rows.Children.Add(Label(model.TasksHeading, model.Agents.Count > 0 ? 12 : 4, 4));
            foreach (SearchTaskRow task in model.Tasks)
                rows.Children.Add(TaskRow(task, index++));
        }
        Highlight();
    }

    private void Highlight()
    {
        // Only the highlighted face gets the selection brush and every other face is reset to
        // transparent, so moving the highlight needs no record of the previous row.
        for (int i = 0; i < rowFaces.Count; i++)
            rowFaces[i].Background = i == highlighted ? Look.SelectBrush
                                                      : new SolidColorBrush(global::Windows.UI.Color.FromArgb(0, 0, 0, 0));
    }

    private static TextBlock Label(string words, double top, double bottom)
    {
        TextBlock text = Look.Words(words, 12, 16, Look.Muted, false, false);
        text.Padding = new Thickness(22, top, 22, bottom);
        return text;
    }

    private UIElement AgentRow(SearchAgentRow agent, int index)
    {
        StackPanel words = new() { VerticalAlignment = VerticalAlignment.Center };
        TextBlock name = Look.Words("", 14, 20, null, true, false);
        name.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = agent.Label });
        if (agent.Trail.Length > 0)
            name.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = agent.Trail, Foreground = Look.Muted });
        words.Children.Add(name);
        // The second line appears only when present: orange when the agent needs the user, muted
        // otherwise.
        if (agent.Line is string line)
            words.Children.Add(Look.Words(line, 12, 16, agent.NeedsYou ? Look.Orange : Look.Muted, false, false));

        AgentGlyph tile = new()
        {
            Side = 22,
            Mark = agent.Mark,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Agent rows are 48 high, against 40 for tasks, and use the spoken text rather than the
        // label as their automation name.
        return Row(48, tile, words, index, agent.Spoken);
    }

    /// <summary>
    /// Four warning-type symbols share one icon, and any symbol not listed falls back to the hint
    /// icon.
    /// </summary>
    internal static Icon IconOf(TaskSymbol symbol) => symbol switch
    {
        TaskSymbol.Paused => Icons.PauseCircle,
        TaskSymbol.Checked => Icons.Check,
        TaskSymbol.Ended => Icons.Dismiss16,
        TaskSymbol.Alert or TaskSymbol.Limit or TaskSymbol.SignIn or TaskSymbol.Failed => Icons.Warning,
        TaskSymbol.Reconnecting => Icons.Refresh,
        _ => Icons.Hint
    };

    private UIElement TaskRow(SearchTaskRow task, int index)
    {
        SolidColorBrush colour = task.Mark.Symbol switch
        {
            TaskSymbol.Checked => Look.Brush(Look.Rgb(48, 209, 88)),
            TaskSymbol.Ended => Look.Brush(Look.Rgb(255, 69, 58)),
            TaskSymbol.Alert or TaskSymbol.Limit or TaskSymbol.SignIn or TaskSymbol.Failed => Look.Orange,
            _ => Look.Muted
        };
        FrameworkElement state = Icons.Of(IconOf(task.Mark.Symbol), colour, 16);
        state.HorizontalAlignment = HorizontalAlignment.Center;
        state.VerticalAlignment = VerticalAlignment.Center;
        // The tooltip gives the status words behind the icon.
        ToolTipService.SetToolTip(state, task.Mark.Words);

        TextBlock title = Look.Words(task.Title, 14, 20);
        title.VerticalAlignment = VerticalAlignment.Center;
        return Row(40, state, title, index, task.Title);
    }

    private UIElement Row(double height, FrameworkElement mark, FrameworkElement words, int index, string name)
    {
        Grid face = new()
        {
            Height = height,
            Padding = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(4),
            ColumnSpacing = 12
        };
        face.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        face.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        face.Children.Add(new Grid { Children = { mark } });
        Grid.SetColumn(words, 1);
        face.Children.Add(words);
        // Added when the face is created, so its position in rowFaces equals index as long as rows
        // are built in index order, as Draw does.
        rowFaces.Add(face);

        Button pressable = new()
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["QuietButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(8, 0, 8, 0),
            Content = face,
            IsTabStop = false
        };
        AutomationProperties.SetName(pressable, name);
        pressable.Click += (_, _) => Choose(index);
        return pressable;
    }

    // Both a click and the Enter key end up here.
    private void Choose(int index)
    {
        Page? page = model.Open(index);
        // A null page means the model has nothing to open at this index, so the overlay stays as
        // it is.
        if (page is null) return;
        // Closing first means the closed callback runs before open receives the page.
        Close();
        open(page);
    }

    private void Key(object sender, KeyRoutedEventArgs e)
    {
        // Keys not listed here are left unhandled, so they still reach the text box as typing.
        switch (e.Key)
        {
            case VirtualKey.Down:
                // Move is given the count from the current model, so the new index is worked out
                // against the rows actually shown.
                highlighted = SearchModel.Move(highlighted, 1, model.Count);
                Highlight();
                e.Handled = true;
                break;
            case VirtualKey.Up:
                highlighted = SearchModel.Move(highlighted, -1, model.Count);
                Highlight();
                e.Handled = true;
                break;
            case VirtualKey.Enter:
                // Enter takes the same path as clicking the highlighted row.
                Choose(highlighted);
                e.Handled = true;
                break;
            case VirtualKey.Escape:
                Close();
                e.Handled = true;
                break;
        }
    }
}
