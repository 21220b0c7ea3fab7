/*
 * Lists AI provider cards for the first-run choice, under a mark drawn for the derived agent name.
 * Show rebuilds the card grid only when the control ids or their marked flags change, and each
 * card click passes its provider, cut from the control id, to ChooseAi. Logo loads provider PNGs
 * from embedded resources into a static cache shared by every instance.
 */
using Valberix.Setup.FirstRun;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Valberix.Windows.Pages.FirstRun;

internal sealed class ProviderPage : IStepView
{
    /// <summary>
    /// Keyed by provider and side; a null entry records a missing resource so it is not looked up
    /// again.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Logos = [];

    private readonly StepHost host;
    private readonly StepColumn column = new(StepLook.Width);
    private readonly Grid cards = new() { RowSpacing = 8 };
    private string? shownFor;
    private string? markFor;

    public ProviderPage(StepHost host)
    {
        this.host = host;
        column.Controls.Children.Add(cards);
    }

    public FrameworkElement View => column;

    public void Show(SetupState state, SetupScreen screen)
    {
        column.Show(screen.Title, screen.Waits, screen.Detail, host.ReduceMotion());
        var agent = Setup.Install.ManagerName.AgentName(state.ManagerName) ?? "manager";
        if (agent != markFor) { markFor = agent; column.Mark = StepLook.AgentMark(agent, 48); }
        // Example: controls "a" marked false and "b" marked true give "aFalse|bTrue". Changes to
        // Words or Line alone do not rebuild the cards.
        var key = string.Join("|", screen.Controls.Select(c => c.Id + c.Marked));
        if (key == shownFor) return;
        shownFor = key;
        cards.Children.Clear();
        cards.RowDefinitions.Clear();
        var row = 0;
        foreach (var control in screen.Controls.Where(c => c.Kind == SetupControlKind.Card))
        {
            // Strips the 13-character "first-run-ai-" prefix by length without checking it, so
            // "first-run-ai-foo" gives "foo".
            var provider = control.Id["first-run-ai-".Length..];
            cards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var card = StepControls.Card(
                StepControls.CardLine(Logo(provider), control.Words, control.Marked, control.Line),
                control.Words, control.Id);
            card.Click += (_, _) => host.Store.ChooseAi(provider);
            // Each card gets its own auto-height row, in screen order.
            Grid.SetRow(card, row++);
            cards.Children.Add(card);
        }
    }

    /// One logo image per provider and size, read from the assembly's PNG
    /// resources on first ask and kept for later; a missing one stays blank.
    internal static FrameworkElement Logo(string provider, double side = 28, double corner = 7)
    {
        var key = provider + "@" + side.ToString(CultureInfo.InvariantCulture);
        if (!Logos.TryGetValue(key, out var source))
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Valberix.Windows.Assets." + provider + ".png");
            if (stream is not null)
            {
                // The bitmap reads from this copy, not from the resource stream the using disposes
                // when the block ends.
                var memory = new MemoryStream();
                stream.CopyTo(memory);
                memory.Position = 0;
                // Decodes at twice the side, e.g. 56 pixels wide for side 28.
                var image = new BitmapImage { DecodePixelWidth = (int)(side * 2) };
                image.SetSource(memory.AsRandomAccessStream());
                source = image;
            }
            Logos[key] = source;
        }
        // A new Border each call; corner is not in the cache key, and a missing logo leaves it
        // without background.
        return new Border
        {
            Width = side,
            Height = side,
            CornerRadius = new CornerRadius(corner),
            Background = source is null ? null : new ImageBrush { ImageSource = source, Stretch = Stretch.UniformToFill }
        };
    }
}
