/*
 * Lays out the shell's shared chrome. Widths derives the pane and panel widths from the window
 * width and tells followers when they move. Buttons builds flat buttons on one bordered face.
 * LineBand and PendingBarView each take a model through Show, keep the last one shown and turn
 * button clicks into calls on the page services: going to Settings, or refreshing, retrying or
 * discarding through the source.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Valberix.Core;
using Valberix.Owner;
using Valberix.Windows.Marks;
using Valberix.Windows.Fleet;
using Valberix.Remote;
using Microsoft.UI.Dispatching;
using Windows.UI;
using Windows.Storage.Pickers;
using Windows.System;
using Page = Valberix.Core.Page;

namespace Valberix.Windows.Pages;

// The pane and panel widths, which narrow as the window does. `Changed` runs when they move.
internal static class Widths
{
    /// <summary>
    /// The smallest window size; For's scale also bottoms out at a width of 960, so nothing
    /// narrower shrinks the widths further.
    /// </summary>
    public const double LeastWidth = 960, LeastHeight = 560;

    public static double Pane { get; private set; } = 320;
    public static double Panel { get; private set; } = 380;
    public static event Action? Changed;

    // From 1440 down to 960 wide, both widths give up to 60.
    public static void For(double window)
    {
        // t runs from 0 at 1440 wide or more to 1 at 960 or less; a 1200 wide window gives t =
        // 0.5, so the pane is 290 and the panel 350.
        var t = Math.Clamp((1440 - window) / 480, 0, 1);
        var pane = 320 - 60 * t;
        var panel = 380 - 60 * t;
        // Changed is raised only when a width actually moves, so resizing beyond either end of the
        // range notifies no one.
        if (pane == Pane && panel == Panel) return;
        Pane = pane;
        Panel = panel;
        Changed?.Invoke();
    }

    // Follows the panel width while the element is loaded.
    public static void FollowPanel(FrameworkElement element)
    {
        // Setting the width once right away gives the element its size before it is first loaded.
        void apply() => element.Width = Panel;
        apply();
        // Subscribing only while loaded, and removing the handler on Unloaded, keeps the static
        // event from holding an unloaded element; a reload subscribes again and catches up at
        // once.
        element.Loaded += (_, _) => { Changed += apply; apply(); };
        element.Unloaded += (_, _) => Changed -= apply;
    }
}

// The flat buttons: `QuietButtonStyle` is an application resource.
internal static class Buttons
{
    // The face the shell's buttons share: a rounded border around the content.
    public static Border Face(UIElement content) => new()
    {
        Height = 32, Padding = new Thickness(11, 0, 11, 0),
        CornerRadius = new CornerRadius(4),
        Background = Look.Brush(Look.White(0.06)),
        BorderBrush = Look.FieldEdge(32, Look.White(0.08), Look.White(0.04)),
        BorderThickness = new Thickness(1),
        Child = content,
    };

    /// <summary>
    /// Shows the words, with the icon before them when one is given; ink colours both, and the icon
    /// falls back to Look.Text.
    /// </summary>
    public static Button Plain(string words, Icon? icon = null, Brush? ink = null)
    {
        var label = Look.Words(words, brush: ink);
        label.VerticalAlignment = VerticalAlignment.Center;
        // Without an icon the face's child is the label itself, which LineBand relies on to reach
        // and change the words.
        UIElement content = label;
        if (icon is not null)
        {
            var mark = Icons.Of(icon, ink ?? Look.Text);
            mark.VerticalAlignment = VerticalAlignment.Center;
            content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    mark,
                    label,
                },
            };
        }
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            VerticalAlignment = VerticalAlignment.Center,
            Content = Face(content),
        };
        // The button is named by its words for screen readers.
        AutomationProperties.SetName(button, words);
        return button;
    }

    /// <summary>
    /// The hover text serves as both the tooltip and the screen reader name, since the button has
    /// no visible words.
    /// </summary>
    public static Button IconOnly(Icon icon, string hover, double side = 32, double size = 16,
        Brush? ink = null)
    {
        var glyph = Icons.Of(icon, ink ?? Look.Text, size);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            VerticalAlignment = VerticalAlignment.Center,
            // A square of the given side around the glyph.
            Content = new Grid { Width = side, Height = side, Children = { glyph } },
        };
        // The glyph dims to 0.45 while the button is disabled, because the quiet style alone does
        // not show it.
        button.IsEnabledChanged += (_, _) => glyph.Opacity = button.IsEnabled ? 1 : 0.45;
        ToolTipService.SetToolTip(button, hover);
        AutomationProperties.SetName(button, hover);
        return button;
    }
}

// A band over the thread with a connection line's words and, when the line has one, its action.
internal sealed class LineBand : Grid
{
    private readonly PageServices services;
    private readonly TextBlock words = Look.Words("", 14, 20, wrap: true);
    private readonly Button action;
    private readonly TextBlock actionWords;
    private ConnectionLine? shown;

    public LineBand(PageServices services)
    {
        this.services = services;
        MinHeight = 40;
        Padding = new Thickness(24, 4, 24, 4);
        ColumnSpacing = 10;
        // A translucent tint sets the band apart from the thread beneath it.
        Background = Look.Brush(global::Windows.UI.Color.FromArgb(0x1A, 0xFF, 0x9F, 0x0A));
        BorderBrush = Look.Line;
        BorderThickness = new Thickness(0, 0, 0, 1);
        Visibility = Visibility.Collapsed;
        // Three columns: the warning mark, the words taking the remaining width, and the action
        // button.
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var mark = Icons.Of(Icons.Warning, Look.Orange);
        mark.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(mark);
        words.VerticalAlignment = VerticalAlignment.Center;
        SetColumn(words, 1);
        Children.Add(words);
        // The button starts with empty words; Show fills them in for each line.
        action = Buttons.Plain("");
        // This cast holds only because Plain was called without an icon, so the face's child is
        // the TextBlock itself; with an icon it would be a StackPanel and the cast would throw.
        actionWords = (TextBlock)((Border)action.Content).Child;
        action.Click += (_, _) => Act();
        SetColumn(action, 2);
        Children.Add(action);
        AutomationProperties.SetAutomationId(words, "Line");
    }

    /// <summary>
    /// A null line hides the band and clears shown, so a late click does nothing.
    /// </summary>
    public void Show(ConnectionLine? line)
    {
        shown = line;
        Visibility = line is null ? Visibility.Collapsed : Visibility.Visible;
        if (line is null) return;
        words.Text = line.Words;
        actionWords.Text = line.ActionWords;
        // Named by its words, so a screen reader says what it does.
        AutomationProperties.SetName(action, line.ActionWords);
        action.Visibility = line.ShowsAction ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Act()
    {
        // Act reads the line kept by the last Show, so a click follows whatever line is currently
        // shown.
        var line = shown; if (line is null) return;
        // A settings action navigates; any other action asks the source to refresh.
        if (line.ActionIsSettings) services.Go(Page.Settings);
        else services.Source.RefreshAsync();
    }
}

// The bar shown while a request is out: its state, why, its words and files, and what can be done with it.
internal sealed class PendingBarView : Grid
{
    private readonly PageServices services;
    /// <summary>
    /// The state line is orange and semibold to stand out from the plain lines below it.
    /// </summary>
    private readonly TextBlock state = Look.Words("", size: 12, lineHeight: 16, brush: Look.Orange, semibold: true, wrap: true);
    private readonly TextBlock why = Look.Words("", size: 12, lineHeight: 16, wrap: true);
    private readonly TextBlock otherHub = Look.Words("", size: 12, lineHeight: 16, wrap: true);
    private readonly TextBlock text = Look.Words("", size: 12, lineHeight: 16, wrap: true);
    private readonly StackPanel files = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    private readonly StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8,
        Margin = new Thickness(0, 2, 0, 0) };
    /// <summary>
    /// Show compares against this to skip rebuilding a model already shown.
    /// </summary>
    private PendingBarModel? shown;

    public PendingBarView(PageServices services)
    {
        this.services = services;
        Background = Look.SurfaceBrush;
        BorderBrush = Look.Line;
        BorderThickness = new Thickness(0, 1, 0, 0);
        Padding = new Thickness(12);
        Visibility = Visibility.Collapsed;
        // The request's words are cut to two lines with an ellipsis so a long request does not
        // push the actions down.
        text.MaxLines = 2;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        // Its own automation id, since its words change with the request.
        AutomationProperties.SetAutomationId(state, "PendingState");
        Children.Add(new StackPanel { Spacing = 8, Children = { state, why, otherHub, text, files, actions } });
    }

    public void Show(PendingBarModel? model)
    {
        Visibility = model is null ? Visibility.Collapsed : Visibility.Visible;
        // A model already shown is not rebuilt, so its buttons stay as they are under the pointer.
        if (model is null || model == shown) { shown = model; return; }
        shown = model;
        state.Text = model.State;
        why.Text = model.Why ?? "";
        // Each optional line collapses when its value is missing, so no empty gap is left.
        why.Visibility = model.Why is null ? Visibility.Collapsed : Visibility.Visible;
        otherHub.Text = model.OtherHub ?? "";
        otherHub.Visibility = model.OtherHub is null ? Visibility.Collapsed : Visibility.Visible;
        text.Text = model.Text;
        // Empty text collapses the same way the null lines do.
        text.Visibility = model.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        files.Children.Clear();
        foreach (var chip in model.Files) files.Children.Add(new FileChipView(chip, null, null));
        // Files, like actions, are cleared and rebuilt for each new model.
        files.Visibility = model.Files.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        actions.Children.Clear();
        foreach (var action in model.Actions)
        {
            // Each button keeps the request id of the model it was built for, so a click acts on
            // that request even if a later model is shown before the handler runs.
            var request = model.RequestId;
            var what = action.Action;
            var button = Buttons.Plain(action.Words);
            button.Click += (_, _) => Act(what, request);
            actions.Children.Add(button);
        }
    }

    /// <summary>
    /// Only these three actions do anything; any other WriteAction value is ignored.
    /// </summary>
    private void Act(WriteAction action, Guid request)
    {
        switch (action)
        {
            case WriteAction.TryAgain: services.Source.RetryAsync(request); break;
            case WriteAction.Discard: services.Source.DiscardRefused(request); break;
            case WriteAction.RefreshReceipt: services.Source.RefreshAsync(); break;
        }
    }
}
