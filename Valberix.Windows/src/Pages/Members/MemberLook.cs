/*
 * Builds the small visual pieces that the join screens share: a page heading, letter-spaced
 * verification digits, a logo tile decoded from PNG bytes, agent marks keyed by name, a drawn code
 * badge, shimmering wait text and two time labels. Each helper keeps no state and returns a new
 * element or string. Fonts, colours and base text blocks come from Look and StepLook, so changes
 * there reach every join screen.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Valberix.Core;
using Valberix.Core.Members;
using Valberix.Windows.Pages.FirstRun;
using Valberix.Windows.Marks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;

namespace Valberix.Windows.Pages.Members;

/// <summary>Shared shapes for the join screens. Nothing here knows about a fleet.</summary>
internal static class MemberLook
{
    /// <summary>A display-weight sentence at the top of a page.</summary>
    public static TextBlock Title(string words)
    {
        // Starts from StepLook's 24/32 semibold text and swaps in the display face. It is marked
        // as a level-one heading so screen readers can jump to it.
        var text = StepLook.Words(words, null, 24, 32, semibold: true);
        text.FontFamily = Look.Display;
        AutomationProperties.SetHeadingLevel(text, AutomationHeadingLevel.Level1);
        return text;
    }

    /// <summary>A verification number, bold and letter-spaced.</summary>
    public static TextBlock Digits(string digits, double size, bool centred = true)
    {
        // The line height follows the font size, so size 32 gives a 40 line. CharacterSpacing is
        // in thousandths of an em, so 120 spreads the digits by about 0.12 em. Selection is
        // enabled so the number can be copied.
        var text = Look.Words(digits, size, size + 8, null, true, false);
        text.CharacterSpacing = 120;
        text.IsTextSelectionEnabled = true;
        if (centred)
            text.HorizontalAlignment = HorizontalAlignment.Center;
        return text;
    }

    /// <summary>A logo tile from PNG bytes, null when there are none or they do not decode.</summary>
    public static Border? Logo(byte[]? png, double side)
    {
        // With no bytes there is nothing to decode, and the caller gets null, just as for bad
        // bytes.
        if (png is null)
            return null;
        // SetSource throws ArgumentException or COMException on bytes it cannot read. Only those
        // two are turned into null here, so the caller can collapse the slot; other exceptions
        // still propagate.
        try
        {
            var image = new BitmapImage();
            image.SetSource(new MemoryStream(png).AsRandomAccessStream());
            return Look.LogoTile(image, side);
        }
        catch (Exception ex) when (ex is ArgumentException or COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// GlyphLook.Team takes only the names, and its pairs become the keys. Ordinal comparison makes
    /// lookups case- and culture-exact. Every mark is built with AgentState.Working.
    /// </summary>
    public static IReadOnlyDictionary<string, MarkLook> Marks(IEnumerable<SharedAgentName> agents)
        => GlyphLook.Team(agents.Select(agent => agent.Name))
            .ToDictionary(pair => pair.Key, pair => MarkLook.Of(pair.Value, AgentState.Working, false), StringComparer.Ordinal);

    /// <summary>A rounded box with three dots in it, the mark for a code.</summary>
    public static FrameworkElement CodeBadge(double side, Brush brush)
    {
        // All sizes scale from side. For side 20, the box is 17.2 by 11.6 with a corner of about
        // 3.2, the dots are 2 across with 1.8 gaps, and the border is 1.5. The Math.Max floors
        // keep dots at 1.6 and the border at 1 on small sides.
        var bay = side * 0.86;
        var height = side * 0.58;
        var drop = Math.Max(1.6, side * 0.1);
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = drop * 0.9,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        for (var i = 0; i < 3; i++)
        {
            var dot = new Ellipse { Width = drop, Height = drop };
            dot.Fill = brush;
            row.Children.Add(dot);
        }
        // A fixed square that ignores pointer input, so it can sit on a button or row without
        // taking clicks.
        var mark = new Grid { Width = side, Height = side, IsHitTestVisible = false };
        mark.Children.Add(new Border
        {
            Width = bay,
            Height = height,
            CornerRadius = new CornerRadius(height * 0.28),
            BorderBrush = brush,
            BorderThickness = new Thickness(Math.Max(1, side * 0.075)),
            Child = row,
        });
        return mark;
    }

    /// <summary>Text with light moving across it so a wait does not look dead.</summary>
    public static ShimmerText Moving(string words, double size = 15, double line = 21, bool semibold = false)
    {
        // The words are drawn muted, and the Light colour is the one that moves across them. The
        // automation name is set from the same words so assistive tech reads the message.
        var text = new ShimmerText { Text = words, HorizontalAlignment = HorizontalAlignment.Center, Light = Look.TextColor };
        text.Words.FontFamily = semibold ? Look.Display : Look.TextFont;
        text.Words.FontSize = size;
        text.Words.LineHeight = line;
        text.Words.FontWeight = semibold ? FontWeights.SemiBold : FontWeights.Normal;
        text.Words.Foreground = Look.Muted;
        AutomationProperties.SetName(text, words);
        return text;
    }

    /// <summary>Time for a conversation row, empty without a time.</summary>
    public static string RowTime(long at, DateTimeOffset now)
    {
        // A null local time gives an empty string. A time on today's local date shows as "HH:mm",
        // for example "09:05", and any other day as "d MMM", for example "3 Mar". The invariant
        // culture keeps the 24-hour clock and English month names whatever the system locale is.
        if (SharedLinkTimes.Local(at, TimeZoneInfo.Local) is not { } time)
            return "";
        return time.Date == now.ToLocalTime().Date
            ? time.ToString("HH:mm", CultureInfo.InvariantCulture)
            : time.ToString("d MMM", CultureInfo.InvariantCulture);
    }

    /// <summary>One line under a bubble: today, yesterday, or the date.</summary>
    public static string Stamp(long at, DateTimeOffset now)
    {
        if (SharedLinkTimes.Local(at, TimeZoneInfo.Local) is not { } time)
            return "";
        // Compares local dates. A time today gives "Today 14:30", one on the previous calendar day
        // gives "Yesterday 14:30", and anything older gives "3 Mar 14:30". No year is shown.
        var today = now.ToLocalTime().Date;
        var clock = time.ToString("HH:mm", CultureInfo.InvariantCulture);
        return time.Date == today
            ? $"Today {clock}"
            : time.Date == today.AddDays(-1)
                ? $"Yesterday {clock}"
                : time.ToString("d MMM", CultureInfo.InvariantCulture) + " " + clock;
    }

    /// <summary>A muted sentence, announced politely when it changes.</summary>
    public static TextBlock Muted(string words, bool centred = true)
    {
        // Centred text uses StepLook's default size; left-aligned text uses a 14/20 block. The
        // Polite live setting makes screen readers announce changes after current speech.
        var text = centred
            ? StepLook.Words(words, Look.Muted)
            : Look.Words(words, 14, 20, Look.Muted, false, true);
        AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
        return text;
    }
}
