/*
 * Builds the WinUI pieces that the first-run pages share: numbered step lists with inline links,
 * cards of rows, headings, buttons, ticked lines, and provider and server tiles. Each public
 * method is a static factory. It makes new controls from the Look, StepLook and StepControls
 * helpers and returns them for a page to place, so the calls can come in any order. The only state
 * shared between calls is the logo cache, which keeps each decoded provider image, or a null for a
 * missing one. A single pattern parses link markup of the form [words](address) for both the
 * visual step list and the screen-reader text.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Core = Valberix.Core;
using Valberix.Windows.Marks;
using Valberix.Setup.Cloud;
namespace Valberix.Windows.Pages.FirstRun;

/// <summary>
/// The look and language of set-up, made in one place and used by every page of it.
/// </summary>
internal static class SetupParts
{
    /// <summary>
    /// Default width of a Card; the step list uses StepLook.FieldWidth instead.
    /// </summary>
    public const double FormWidth = 460;

    public static Button Guide(CloudProvider provider)
    {
        // The guide address is looked up once, when the button is made, and every click opens that
        // same address with the system handler.
        var button = StepControls.Link("Step-by-step guide ↗", "cloud-token-guide");
        var page = CloudProviders.Guide(provider, false);
        button.Click += (_, _) => Launcher.LaunchUriAsync(page);
        return button;
    }

    public static readonly string KeyGlyph = "\uE8D7";
    public static readonly string ShieldGlyph = "\uEA18";
    public static readonly string LockGlyph = "\uE72E";
    public static readonly string CheckGlyph = "\uE73E";
    public static readonly string WarningGlyph = "\uE7BA";
    public static readonly string DoneGlyph = "\uEC61";
    public static readonly string FailedGlyph = "\uEB90";
    public static readonly string WaitingGlyph = "\uEA3A";
    public static readonly string ChevronDownGlyph = "\uE70D";

    /// <summary>
    /// Group 1 is the visible words between brackets and group 2 is the address between
    /// parentheses; neither may be empty, and the words cannot contain a closing bracket.
    /// </summary>
    private static readonly Regex LinkPattern = new(@"\[([^\]]+)\]\(([^)]+)\)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Follows every live link in link colour, and starts with a non-breaking space so it wraps
    /// together with the link's last word.
    /// </summary>
    private static readonly string Arrow = "\u00A0\u2197";

    /// <summary>A numbered list of steps.</summary>
    /// <remarks>
    /// Each line may carry an inline [link](url); an address the link rule does not allow
    /// is shown as plain text.
    /// </remarks>
    public static StackPanel Steps(IReadOnlyList<string> lines, double width = StepLook.FieldWidth, string? id = null, System.Action? open = null)
    {
        // Each row is a two-column grid: a right-aligned number in a 10-wide column, then the
        // text, which takes the remaining width.
        var panel = new StackPanel { Width = width, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        for (var i = 0; i < lines.Count; i++)
        {
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var number = Look.Words((i + 1).ToString(CultureInfo.InvariantCulture), 15, 21, Look.Muted);
            number.HorizontalAlignment = HorizontalAlignment.Right;
            row.Children.Add(number);
            // The block is made with empty text and then cleared, so the only inlines it holds are
            // the runs built below.
            var line = Look.Words("", 15, 21, null, false, true);
            line.Inlines.Clear();
            // Index in the source line just past the last consumed match, so plain text between
            // links is copied exactly once.
            var position = 0;
            foreach (Match match in LinkPattern.Matches(lines[i]))
            {
                // Example: for "Open [Settings](u) then save" the match sits at 5, so "Open " is
                // added here; after the link, position becomes 5 + 13 = 18 and " then save" is
                // added after the loop.
                if (match.Index > position) line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = lines[i][position..match.Index] });
                // The link rule is consulted only when no click action is given; with an action,
                // every link in the list is live and runs that action, whatever its address.
                if (open == null && Core.LinkRule.Opens(match.Groups[2].Value) == null)
                {
                    // An address set-up must not leave: plain text, never a link.
                    line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = match.Groups[1].Value });
                    position = match.Index + match.Length;
                    continue;
                }
                var link = new Microsoft.UI.Xaml.Documents.Hyperlink { Foreground = Look.Link };
                // Inside a callback the address is ignored; otherwise the Uri returned by the link
                // rule becomes the navigation target.
                if (open != null) link.Click += (_, _) => open();
                else if (Core.LinkRule.Opens(match.Groups[2].Value) is { } address) link.NavigateUri = address;
                link.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = match.Groups[1].Value });
                line.Inlines.Add(link);
                line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = Arrow, Foreground = Look.Link });
                position = match.Index + match.Length;
            }
            // Adds the text after the last link, or the whole line when it has no markup.
            if (position < lines[i].Length) line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = lines[i][position..] });
            Grid.SetColumn(line, 1);
            row.Children.Add(line);
            panel.Children.Add(row);
        }
        // The automation id goes on the outer panel, not on any single row.
        if (id != null) AutomationProperties.SetAutomationId(panel, id);
        return panel;
    }

    /// <summary>A link's markup, reduced to its words for a reader with a screen reader.</summary>
    public static string Plain(string line) => LinkPattern.Replace(line, match => match.Groups[1].Value);

    /// <summary>A second action shown as plainly as set-up shows a first one.</summary>
    /// <remarks>
    /// The face stays visible away from a pointer and lightens a little under one.
    /// </remarks>
    public static Button Standard(string words, string id)
    {
        // The visible face is a Border inside a plainly styled Button, so the padding, edge and
        // background here decide how it looks.
        var label = Look.Words(words, 14, 20);
        label.VerticalAlignment = VerticalAlignment.Center;
        var face = new Border
        {
            Height = 32,
            Padding = new Thickness(12, 0, 12, 0),
            CornerRadius = new CornerRadius(4),
            Background = Look.Brush(Look.White(0.06)),
            BorderBrush = Look.FieldEdge(32, Look.White(0.08), Look.White(0.04)),
            BorderThickness = new Thickness(1),
            Child = label
        };
        var button = new Button
        {
            Style = StepControls.Plain,
            CornerRadius = new CornerRadius(4),
            Content = face,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Pointer events swap the face's fill between 0.083 and 0.06 white, so the button lightens
        // only while a pointer is over it.
        button.PointerEntered += (_, _) => face.Background = Look.Brush(Look.White(0.083));
        button.PointerExited += (_, _) => face.Background = Look.Brush(Look.White(0.06));
        // The label text doubles as the accessible name, so a screen reader reads what is shown.
        AutomationProperties.SetName(button, words);
        AutomationProperties.SetAutomationId(button, id);
        return button;
    }

    public static TextBlock Quiet(string words, string? id = null)
    {
        // Muted text from StepLook; the automation id is set only when one is given.
        var label = StepLook.Words(words, Look.Muted);
        if (id != null) AutomationProperties.SetAutomationId(label, id);
        return label;
    }

    /// <summary>A green tick beside a line of words.</summary>
    public static StackPanel Checked(string words, string id)
    {
        var tick = StepLook.Glyph(CheckGlyph, 14, Look.Green);
        var label = Look.Words(words, 15, 21);
        label.VerticalAlignment = VerticalAlignment.Center;
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(tick);
        panel.Children.Add(label);
        // The id is set on the label, not the panel, so automation finds the words themselves.
        AutomationProperties.SetAutomationId(label, id);
        return panel;
    }

    /// A group of rows divided by hairlines: a settings card, the shape every platform uses.
    public static Border Card(IEnumerable<Row> rows, double width = FormWidth)
    {
        // A one-pixel line goes before every row except the first, so n rows get n−1 dividers and
        // an empty sequence gives an empty card.
        var panel = new StackPanel();
        var first = true;
        foreach (var row in rows)
        {
            if (!first) panel.Children.Add(new Rectangle { Height = 1, Fill = Look.Line });
            first = false;
            panel.Children.Add(RowView(row));
        }
        return new Border
        {
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Look.SurfaceBrush,
            BorderBrush = Look.CardEdge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = panel
        };
    }

    /// What each platform calls one line of a group, dressed the way set-up dresses it.
    public sealed record Row(
        string Glyph, string Title,
        string? Detail = null, string? Warning = null,
        FrameworkElement? Accessory = null,
        bool Bold = false, Brush? GlyphBrush = null,
        double MinHeight = 40,
        string? Id = null, double TitleSize = 14,
        bool Tall = false, double DetailSize = 14);

    /// <summary>
    /// Lays out three columns: a 16-wide glyph, the text taking the remaining space, and an
    /// auto-sized accessory on the right.
    /// </summary>
    private static FrameworkElement RowView(Row row)
    {
        // A Tall row gets 12 of vertical padding and aligns its content to the top; other rows
        // centre it within MinHeight.
        var grid = new Grid
        {
            MinHeight = row.MinHeight,
            Padding = new Thickness(16, row.Tall ? 12 : 0, 16, row.Tall ? 12 : 0),
            ColumnSpacing = 12
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = StepLook.Glyph(row.Glyph, 16, row.GlyphBrush ?? Look.Muted);
        icon.VerticalAlignment = row.Tall ? VerticalAlignment.Top : VerticalAlignment.Center;
        // The 2-pixel top margin lines the top-aligned glyph up with the first line of the title.
        if (row.Tall) icon.Margin = new Thickness(0, 2, 0, 0);
        grid.Children.Add(icon);
        var text = new StackPanel { Spacing = 2, VerticalAlignment = row.Tall ? VerticalAlignment.Top : VerticalAlignment.Center };
        var title = Look.Words(row.Title, row.TitleSize, 20, null, row.Bold, true);
        if (row.Id != null) AutomationProperties.SetAutomationId(title, row.Id);
        text.Children.Add(title);
        // Detail and warning are added only when non-empty; the detail's third argument is 20 for
        // sizes of 14 or more and 16 below that.
        if (row.Detail is { Length: > 0 } detail) text.Children.Add(Look.Words(detail, row.DetailSize, row.DetailSize >= 14 ? 20 : 16, Look.Muted, false, true));
        if (row.Warning is { Length: > 0 } warning) text.Children.Add(Look.Words(warning, 12, 16, Look.Orange, false, true));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        if (row.Accessory is { } accessory)
        {
            // The caller's accessory element itself is changed here: it is centred and moved into
            // the third column.
            accessory.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(accessory, 2);
            grid.Children.Add(accessory);
        }
        return grid;
    }

    /// <summary>A small section heading above a group of rows.</summary>
    public static TextBlock SectionTitle(string words)
    {
        var label = Look.Words(words, 14, 20, null, true);
        // The margin insets the heading by 2 and leaves 8 below it, above the card it titles.
        label.Margin = new Thickness(2, 0, 0, 8);
        return label;
    }

    /// <summary>The provider's logo inside its white rounded tile.</summary>
    public static Border CloudTile(CloudProvider provider, double side)
    {
        // The provider's raw key names the embedded logo resource that Logo looks up.
        var key = CloudProviders.Raw(provider);
        // No provider's logo fills the whole tile: every logo sits inside a margin.
        var filled = false;
        // Hit testing is off, so pointer input reaches whatever contains the tile. Corners scale
        // with size: a side of 40 gives a radius of 10.4.
        var mark = new Border
        {
            Width = side,
            Height = side,
            CornerRadius = new CornerRadius(side * 0.26),
            Background = Look.Brush(Color.FromArgb(255, 255, 255, 255)),
            HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false,
        };
        // When no logo resource exists, the tile stays as a plain white square with no child.
        if (Logo(key) is { } source)
        {
            // Since filled is false, the logo is sized at 65% of the side; a 40 tile holds a 26
            // square image, scaled uniformly.
            var size = filled ? side : side * 0.65;
            mark.Child = new Image { Source = source, Width = size, Height = size, Stretch = Stretch.Uniform };
        }

        return mark;
    }

    /// <summary>
    /// Keyed by raw provider key. A null value records a missing resource, so it is not searched
    /// for again.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Logos = new();

    private static ImageSource? Logo(string name)
    {
        if (Logos.TryGetValue(name, out var cached)) return cached;
        ImageSource? source = null;
        // A key k reads the embedded resource "Valberix.Windows.Assets.k.png" from this assembly.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Valberix.Windows.Assets." + name + ".png"))
        if (stream != null)
        {
            // The bitmap reads from an in-memory copy, which stays usable after the using block
            // disposes the resource stream; the copy is rewound first so it is read from the
            // start.
            var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            bytes.Position = 0;
            var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
            bitmap.SetSource(bytes.AsRandomAccessStream());
            source = bitmap;
        }
        // Both found and missing results are stored, so every later call for the same key returns
        // the first result.
        Logos[name] = source;
        return source;
    }

    /// <summary>The product's mark, muted and centred.</summary>
    public static FrameworkElement QuietMark()
    {
        // A fixed 48-unit muted product mark, centred horizontally in its container.
        var view = ProductMark.Muted(48);
        view.HorizontalAlignment = HorizontalAlignment.Center;
        return view;
    }

    /// <summary>The server itself: a plain muted rack on a charcoal face.</summary>
    public static Border ServerCardTile() => new()
    {
        Width = 34,
        Height = 34,
        CornerRadius = new CornerRadius(9),
        Background = Look.SurfaceBrush,
        BorderBrush = Look.Brush(Look.White(0.09)),
        BorderThickness = new Thickness(1),
        Child = StepMarks.Server(18, Look.Brush(Look.Rgb(208, 208, 208)), 1),
        HorizontalAlignment = HorizontalAlignment.Left
    };
}
