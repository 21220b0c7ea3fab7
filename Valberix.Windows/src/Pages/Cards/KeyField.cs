/*
 * Shows a single-line text box, or a password box when secret is set, inside a grid that draws its
 * own rounded frame behind it and a 2px line over its bottom edge. User edits raise Changed with
 * the new text, and Enter raises Entered. Set, LetGo and Take change the text from code: the
 * setting and letGo flags stop those writes from coming back through Changed, and given remembers
 * the last value so Take can skip writes it doesn't need. Paint restyles the frame on every focus
 * change.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace Valberix.Windows.Pages.Cards;

// A rounded, bordered input field: a flat rounded stroke around the box and
// a calm 2px accent rule only while the box has focus.
internal sealed class KeyField : Grid
{
    private readonly Border frame;
    private readonly Rectangle focusLine;
    /// <summary>
    /// setting is true only while Set writes. letGo stays true from LetGo until the next Take.
    /// given holds the last user-typed or taken value.
    /// </summary>
    private bool setting, letGo; private string given;

    public KeyField(string placeholder, string id, bool secret, bool code = false, double height = 32, double size = 14)
    {
        frame = new Border { CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1) };
        focusLine = new Rectangle { Height = 2, Fill = Look.Link, RadiusX = 1, RadiusY = 1, VerticalAlignment = VerticalAlignment.Bottom, Visibility = Visibility.Collapsed, Margin = new Thickness(0.5, 0, 0.5, 0) };
        Height = height; MinWidth = 0; HorizontalAlignment = HorizontalAlignment.Stretch;
        Control c;
        if (secret)
        {
            Secret = new PasswordBox { PasswordRevealMode = PasswordRevealMode.Hidden, PlaceholderText = placeholder };
            // Changed fires only for user edits made outside Set and while not let go, and the
            // reported text is also stored in given.
            Secret.PasswordChanged += (_, _) => { if (!setting && !letGo) Changed?.Invoke(given = Secret.Password); };
            c = Secret;
        }
        else
        {
            Text = new TextBox { PlaceholderText = placeholder, PlaceholderForeground = Look.Muted, AcceptsReturn = false, TextWrapping = TextWrapping.NoWrap };
            if (code) Text.FontFamily = new FontFamily("Cascadia Mono, Consolas");
            Text.TextChanged += (_, _) => { if (!setting && !letGo) Changed?.Invoke(given = Text.Text); };
            c = Text;
        }
        c.FontSize = size;
        if (!code) c.FontFamily = Look.TextFont;
        c.Padding = new Thickness(0);
        c.MinHeight = 0;
        c.BorderThickness = new Thickness(0);
        c.Background = Look.Clear;
        c.VerticalAlignment = VerticalAlignment.Center;
        c.Margin = new Thickness(11, 1, 11, 0);
        c.VerticalContentAlignment = VerticalAlignment.Center;
        // These overrides take away the control's own minimum height, padding, border and
        // background, so only frame and focusLine draw the chrome.
        c.Resources["TextControlThemeMinHeight"] = 0.0;
        c.Resources["TextControlThemePadding"] = new Thickness(0);
        // The empty state name sets the base keys, such as TextControlBackground, and the others
        // set their state-suffixed versions.
        foreach (var state in new[] { "", "PointerOver", "Focused", "Disabled" })
        {
            c.Resources["TextControlBackground" + state] = Look.Clear;
            c.Resources["TextControlBorderBrush" + state] = Look.Clear;
            c.Resources["TextControlForeground" + state] = Look.Text;
            c.Resources["TextControlPlaceholderForeground" + state] = Look.Muted;
        }
        c.Resources["TextControlBorderThemeThickness"] = new Thickness(0);
        c.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        AutomationProperties.SetName(c, placeholder);
        AutomationProperties.SetAutomationId(c, id);
        c.GotFocus += (_, _) => Paint();
        c.LostFocus += (_, _) => Paint();
        // Marking Enter handled stops it from going any further once Entered has fired.
        c.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; Entered?.Invoke(); } };
        // The order of adding sets the stacking: frame at the back, the input in the middle and
        // focusLine on top at the bottom edge.
        Children.Add(frame); Children.Add(c); Children.Add(focusLine);
        Paint();
    }

    public event Action<string> Changed;
    public event Action Entered;
    public TextBox Text { get; }
    public PasswordBox Secret { get; }
    public Control Box => Text ?? (Control)Secret;

    public void Set(string words)
    {
        // An equal value returns before writing, so no change event is raised at all.
        if ((Text?.Text ?? Secret.Password) == words) return;
        setting = true;
        // finally clears setting even if the write throws, so later user edits still raise
        // Changed.
        try { if (Text != null) Text.Text = words; else Secret.Password = words; }
        finally { setting = false; }
    }

    /// <summary>
    /// Clears the box and forgets given, so user edits raise nothing until Take is called.
    /// </summary>
    public void LetGo() { letGo = true; given = null; Set(""); }

    public void Take(string words)
    {
        // For example, after LetGo, Take("abc") always writes "abc" and turns Changed back on.
        // Without LetGo, Take("abc") while given is "abc" leaves the box as it is.
        if (letGo || words != given) Set(words);
        given = words;
        letGo = false;
    }

    public void Placeholder(string words)
    {
        if (Text != null) Text.PlaceholderText = words;
        else Secret.PlaceholderText = words;
        AutomationProperties.SetName(Box, words);
    }

    /// <summary>
    /// A disabled field also dims the whole grid to 60% opacity.
    /// </summary>
    public bool Enabled { get => Box.IsEnabled; set { Box.IsEnabled = value; Opacity = value ? 1 : 0.6; } }

    private void Paint()
    {
        // Any focus state other than Unfocused, whether from keyboard, pointer or code, counts as
        // focused.
        var f = Box.FocusState != FocusState.Unfocused;
        frame.Background = Look.Brush(f ? Look.Rgb(30, 30, 30) : Look.White(0.06));
        frame.BorderBrush = Look.FieldEdge(Height, f ? Look.White(0.08) : Look.White(0.45));
        focusLine.Visibility = f ? Visibility.Visible : Visibility.Collapsed;
    }
}
