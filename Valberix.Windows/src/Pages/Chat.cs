using Valberix;
using Valberix.Core;
using Valberix.Windows.Marks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Colors = Microsoft.UI.Colors;

namespace Valberix.Windows.Pages;

/// <summary>The resting face of a closed thing in the conversation. Pure lookup on both questions — a folded row's face and a panel's head are two of these facts.</summary>
internal sealed class FoldFace : Grid
{
    /// <summary>
    /// Shared with callers outside this class, so one grey serves every chat-sized face.
    /// </summary>
    public static readonly Brush Grey = Look.Brush(Look.Rgb(179, 179, 179));
    private readonly bool chat;
    private readonly ContentControl mark, chevron;
    private readonly TextBlock title, status;
    private readonly Brush ink;

    public FoldFace(bool chat, double line = 20, Brush? ink = null)
    {
        this.chat = chat;
        // Chat faces default to the lighter grey and panel heads to muted; the ink colours both
        // the title and the icons drawn in Show.
        this.ink = ink ?? (chat ? Grey : Look.Muted);
        title = chat ? Look.Words("", 14, line, this.ink) : Look.Words("", 12, 16, this.ink);
        status = Look.Words("", 12, 16, Look.Muted);
        mark = new ContentControl { IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };
        chevron = new ContentControl { IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };
        title.VerticalAlignment = status.VerticalAlignment = VerticalAlignment.Center;
        // The same gap sits after the mark and before the status and chevron: 10 in chat, 9 in
        // panels.
        double before = chat ? 10 : 9;
        mark.Margin = new Thickness(0, 0, before, 0);
        chevron.Margin = status.Margin = new Thickness(before, 0, 0, 0);
        // Four auto columns: mark 0 (the default column), title 1, status 2, chevron 3. Show
        // relies on column 1 being the title.
        foreach (var _ in new[] { 0, 1, 2, 3 }) ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        SetColumn(title, 1);
        SetColumn(status, 2);
        SetColumn(chevron, 3);
        Children.Add(mark);
        Children.Add(title);
        Children.Add(status);
        Children.Add(chevron);
    }

    public string Title => title.Text;

    public static Icon IconOf(FoldMark mark) => mark switch
    {
        FoldMark.Read => Icons.DocumentText,
        FoldMark.Search => Icons.Search,
        FoldMark.Edit => Icons.Edit,
        FoldMark.Execute => Icons.Console,
        FoldMark.Fetch => Icons.Globe,
        FoldMark.Hand => Icons.Hand,
        FoldMark.Thought => Icons.Sparkle,
        FoldMark.Child => Icons.Child,
        _ => Icons.Steps,
    };

    /// <summary>The mark, the title, and the state that marks this fact out — nothing at all when the state is empty.</summary>
    public void Show(Icon icon, string words, string state, bool warn, bool open)
    {
        double size = chat ? 17 : 15;
        mark.Content = Icons.Of(icon, ink, size);
        mark.Width = mark.Height = size;
        title.Text = words;
        status.Text = state;
        status.Foreground = warn ? Look.Orange : Look.Muted;
        status.Visibility = state.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        double chevronSize = chat ? 10 : 9;
        chevron.Content = Icons.Of(open ? Icons.ChevronDown : Icons.ChevronRight, ink, chevronSize);
        chevron.Width = chevron.Height = chevronSize;
        // With a state, the title column takes the spare width, which pushes the status and
        // chevron to the far edge. Without one, the face hugs its content on the left.
        bool apart = state.Length > 0;
        ColumnDefinitions[1].Width = apart ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        HorizontalAlignment = apart ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
    }
}

/// <summary>A fold that is only a face: icon, sentence, state, chevron — no panel behind it, no answer to give.</summary>
internal sealed class FoldButton : Button
{
    public readonly FoldFace Face;

    public FoldButton(bool chat, double line = 20)
    {
        Face = new FoldFace(chat, line);
        // A height is set only for a non-default line, so a default fold keeps its natural height.
        if (line != 20) Face.Height = line;
        Style = (Style)Application.Current.Resources["QuietButtonStyle"];
        Content = Face;
    }

    /// <summary>The mark, the title, and the state that marks this fact out — nothing at all when the state is empty.</summary>
    public void Show(Icon icon, string words, string state, bool warn, bool open)
    {
        Face.Show(icon, words, state, warn, open);
        // The button follows the face, otherwise a stretched face would sit inside a left-aligned
        // button.
        HorizontalAlignment = Face.HorizontalAlignment;
        // The state is read after the title, as in "Title, state"; an empty state adds no stray
        // comma.
        AutomationProperties.SetName(this, state.Length == 0 ? words : words + ", " + state);
        AutomationProperties.SetItemStatus(this, open ? "Expanded" : "Collapsed");
    }
}

/// <summary>The raised inset every open fold shares — eight under its row, ten padding, a grey surface. One of each.</summary>
internal static class FoldBox
{
    public static Border Make() => new()
    {
        Margin = new Thickness(0, 8, 0, 0),
        Padding = new Thickness(10),
        CornerRadius = new CornerRadius(8),
        Background = Look.SurfaceBrush,
    };

    /// <summary>A small muted label over a value; selectable where a path or a hash is.</summary>
    public static StackPanel Field(string label, string value, bool select = false)
    {
        var name = Look.Words(label, 12, 16, Look.Muted, false, true);
        name.Margin = new Thickness(0, 0, 0, 4);
        var text = Look.Words(value, 12, 16, null, false, true);
        text.IsTextSelectionEnabled = select;
        return new StackPanel { Children = { name, text } };
    }
}
