using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Valberix.Core;
using Valberix.Windows.Marks;
using Valberix.Windows.Pages.Cards;
using Windows.System;
using Windows.UI;

namespace Valberix.Windows.Pages;

/// <summary>
/// An entry box: a composer (no look given: it grows to <c>maxLines</c>, with its file chips and
/// quote chips above the words, a plus key and a send key beside them, and a held key's offer)
/// or a form's one-line box in a <see cref="FieldLook"/>. Return sends as <see cref="ComposerKeys"/>
/// says; the caller's model decides what a send does.
/// </summary>
internal sealed class Field : Grid
{
    readonly double height;
    readonly bool composer;
    readonly Action? canceled;
    readonly Border frame;
    readonly Button plus;
    readonly StackPanel chips = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    readonly StackPanel quoteChips = new() { Spacing = 6 };
    readonly QuoteChipKeeper<UIElement> quoteViews = new();
    readonly StackPanel hold = new() { Spacing = 6, Visibility = Visibility.Collapsed };
    readonly PasteGuard guard;
    KeyHoldModel? shownHold;
    bool loading;
    bool composing;

    /// <summary>The words' box.</summary>
    public TextBox Box { get; }

    /// <summary>The send key; a form's box has none shown.</summary>
    public Button SendButton { get; }

    /// <summary>The person typed: the box's words after the change.</summary>
    public event Action<string>? Typed;

    /// <summary>Return or the send key asked for a send, and the words may be sent.</summary>
    public event Action? Sent;

    /// <summary>The plus key was pressed.</summary>
    public event Action? PlusPressed;

    /// <summary>The held key's "keep it" was pressed for a key in the words.</summary>
    public event Action? KeepPressed;

    /// <summary>Whether the words hold a key that is not yet kept: then a send is held.</summary>
    public Func<string, bool>? HoldsKey { get; set; }

    /// <summary>The offer for a pasted key cut, or null where a paste is never held.</summary>
    public Func<KeyHoldModel?>? PasteHold { get; set; }

    /// <summary>Saves a key as a secret; true when it was taken.</summary>
    public Func<string, bool>? SaveKey { get; set; }

    /// <summary>Return sends in a one-line box too.</summary>
    public bool EnterAlwaysSends { get; set; }

    /// <summary>The box's words.</summary>
    public string Text => Box.Text;

    /// <summary>The height of the box with one line in it.</summary>
    public double LineHeight => height;

    public Field(double height, double textSize = 14, double rightPad = 16, FieldLook? look = null,
        double radius = 20, Action? canceled = null, int maxLines = 8, double buttonSize = 12)
    {
        this.height = height;
        this.canceled = canceled;
        composer = look is null;
        look ??= FieldLook.Composer;
        var line = ComposerKeys.Line(textSize);
        var top = Math.Max(0, (height - line) / 2) + (look.Nudge ?? 0);
        Box = new TextBox
        {
            FontFamily = Look.TextFont,
            FontSize = textSize,
            FontWeight = look.SemiBold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
            CharacterSpacing = look.Spacing,
            TextAlignment = look.Centred ? TextAlignment.Center : TextAlignment.Left,
            AcceptsReturn = composer,
            TextWrapping = composer ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MinHeight = height,
            MaxHeight = composer ? ComposerKeys.BoxMost(line, maxLines) + 2 * top : height,
            Padding = new Thickness(16, top, rightPad, top),
            Background = Look.Clear,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (look.Placeholder is { } placeholder)
            Box.Resources["TextControlPlaceholderForeground"] = placeholder;
        foreach (var state in new[] { "", "PointerOver", "Focused" })
        {
            Box.Resources["TextControlBackground" + state] = Look.Clear;
            Box.Resources["TextControlBorderBrush" + state] = Look.Clear;
        }
        Box.TextChanged += (_, _) => { if (!loading) Typed?.Invoke(Box.Text); };
        Box.PreviewKeyDown += KeyDown;
        Box.TextCompositionStarted += (_, _) => composing = true;
        Box.TextCompositionEnded += (_, _) => composing = false;
        guard = new PasteGuard(Box, () => PasteHold?.Invoke()!);
        guard.Changed += () => ShowHold(shownHold);

        plus = Buttons.IconOnly(new Icon(16, "M8 2.5a.5.5 0 0 1 .5.5v4.5H13a.5.5 0 0 1 0 1H8.5V13a.5.5 0 0 1-1 0V8.5H3a.5.5 0 0 1 0-1h4.5V3a.5.5 0 0 1 .5-.5Z"),
            "", 32, 16, Look.Muted);
        plus.Visibility = Visibility.Collapsed;
        plus.VerticalAlignment = VerticalAlignment.Bottom;
        plus.Margin = new Thickness(4, 0, 0, (height - 32) / 2);
        plus.Click += (_, _) => PlusPressed?.Invoke();
        SendButton = Buttons.IconOnly(new Icon(16, "M8 2.5a.5.5 0 0 1 .35.15l4.5 4.5a.5.5 0 0 1-.7.7L8.5 4.21V13a.5.5 0 0 1-1 0V4.21L3.85 7.85a.5.5 0 1 1-.7-.7l4.5-4.5A.5.5 0 0 1 8 2.5Z"),
            "", 28, buttonSize + 4, Look.Text);
        SendButton.IsEnabled = false;
        SendButton.Visibility = composer ? Visibility.Visible : Visibility.Collapsed;
        SendButton.HorizontalAlignment = HorizontalAlignment.Right;
        SendButton.VerticalAlignment = VerticalAlignment.Bottom;
        SendButton.Margin = new Thickness(0, 0, 6, (height - 28) / 2);
        SendButton.Click += (_, _) => Send();

        var words = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() },
        };
        words.Children.Add(plus);
        SetColumn(Box, 1);
        words.Children.Add(Box);
        SetColumn(SendButton, 1);
        words.Children.Add(SendButton);
        chips.Margin = new Thickness(12, 8, 12, 0);
        chips.Visibility = Visibility.Collapsed;
        quoteChips.Margin = new Thickness(12, 8, 12, 0);
        quoteChips.Visibility = Visibility.Collapsed;
        frame = new Border
        {
            Background = Look.Brush(look.Fill),
            CornerRadius = new CornerRadius(radius),
            Child = new StackPanel { Children = { quoteChips, chips, words } },
        };
        hold.Margin = new Thickness(4, 0, 4, 8);
        Children.Add(new StackPanel { Children = { hold, frame } });
    }

    /// <summary>The placeholder, whether the plus key shows, and whether the words may be sent.</summary>
    public void Show(string placeholder, bool plus = false, bool send = false)
    {
        Box.PlaceholderText = placeholder;
        this.plus.Visibility = plus ? Visibility.Visible : Visibility.Collapsed;
        SendButton.IsEnabled = send;
    }

    /// <summary>The hover words of the plus key and of the send key; null leaves a key without one.</summary>
    public void Hovers(string? plusHover, string? sendHover)
    {
        ToolTipService.SetToolTip(plus, plusHover);
        ToolTipService.SetToolTip(SendButton, sendHover);
    }

    /// <summary>Puts words in the box, caret at the end, without telling it as typing.</summary>
    public void Load(string text)
    {
        if (Box.Text == text) return;
        loading = true;
        try
        {
            Box.Text = text;
            Box.SelectionStart = text.Length;
        }
        finally { loading = false; }
    }

    /// <summary>Empties the box, and drops a held paste, without telling it as typing.</summary>
    public void Clear()
    {
        Load("");
        guard.Drop();
    }

    /// <summary>The files going with the words, above them.</summary>
    public void ShowChips(IReadOnlyList<UIElement> shown)
    {
        chips.Children.Clear();
        foreach (var chip in shown) chips.Children.Add(chip);
        chips.Visibility = shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The quotes going with the words, one kept view per quote of this box's key.</summary>
    public void ShowQuoteChips(string key, IReadOnlyList<ChatQuote> quotes, Func<ChatQuote, UIElement> make)
    {
        var next = quoteViews.Views(key, quotes, make);
        QuoteChipKeeper<UIElement>.Place(quoteChips.Children, next);
        quoteChips.Visibility = next.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The agent's colours on the frame: top at its top, sinking to sink below.</summary>
    public void Tint(Color top, Color sink)
    {
        frame.BorderThickness = new Thickness(1);
        frame.BorderBrush = new LinearGradientBrush
        {
            StartPoint = new global::Windows.Foundation.Point(0, 0),
            EndPoint = new global::Windows.Foundation.Point(0, 1),
            GradientStops = { new GradientStop { Color = top, Offset = 0 }, new GradientStop { Color = sink, Offset = 1 } },
        };
    }

    /// <summary>
    /// The offer for a key: a held paste first, else the model's for a key in the words; null
    /// shows none.
    /// </summary>
    public void ShowHold(KeyHoldModel? model)
    {
        shownHold = model;
        var offer = guard.Held ?? model;
        hold.Children.Clear();
        hold.Visibility = offer is null ? Visibility.Collapsed : Visibility.Visible;
        if (offer is null) return;
        var words = Look.Words(offer.Words + " " + offer.Line, 13, 18, Look.Muted);
        AutomationProperties.SetName(hold, offer.Spoken);
        var keys = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var keep = Buttons.Plain(offer.KeepWords);
        keep.Click += (_, _) =>
        {
            if (guard.Held is not null) guard.PasteAnyway();
            else KeepPressed?.Invoke();
        };
        keys.Children.Add(keep);
        if (offer.SaveWords is { } saveWords && SaveKey is { } save)
        {
            var saving = Buttons.Plain(saveWords);
            saving.Click += (_, _) =>
            {
                if (guard.Held is not null) guard.TakeKey(save);
                else if (save(Box.Text)) Clear();
            };
            keys.Children.Add(saving);
        }
        hold.Children.Add(words);
        hold.Children.Add(keys);
    }

    void Send()
    {
        if (!SendButton.IsEnabled && composer) return;
        if (HoldsKey?.Invoke(Box.Text) == true) return;
        Sent?.Invoke();
    }

    void KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape && canceled is not null)
        {
            canceled();
            e.Handled = true;
            return;
        }
        if (e.Key != VirtualKey.Enter) return;
        if (EnterAlwaysSends || !composer)
        {
            if (EnterAlwaysSends) { e.Handled = true; Sent?.Invoke(); }
            return;
        }
        if (Enter(Box, true, composing, e, HoldsKey?.Invoke(Box.Text) == true)) Send();
    }

    /// <summary>
    /// Return in a box, as <see cref="ComposerKeys.Enter"/> reads it: true when it sends; a new
    /// line is put in here, and a held send or a composer's Return is taken without sending.
    /// </summary>
    public static bool Enter(TextBox box, bool composer, bool composing, KeyRoutedEventArgs e, bool held = false)
    {
        if (e.Key != VirtualKey.Enter) return false;
        var shift = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
            .HasFlag(global::Windows.UI.Core.CoreVirtualKeyStates.Down);
        var press = ComposerKeys.Enter(composer, shift, composing, box.SelectionStart, box.SelectionLength, held);
        switch (press.Does)
        {
            case EnterDoes.Send:
                e.Handled = true;
                return true;
            case EnterDoes.Keep:
                e.Handled = true;
                return false;
            case EnterDoes.NewLine when press.Edit is { } edit:
                e.Handled = true;
                box.Text = edit.Apply(box.Text);
                box.SelectionStart = edit.Caret;
                return false;
            default:
                return false;
        }
    }
}
