/*
 * Builds a grid of clickable cards from the screen's card controls, three to a row, and wires each
 * card to choose where the servers live. The part of a card's id after "first-run-cloud-" names
 * its provider: a known provider gets its own tile and chooses that provider, while anything else
 * gets a server tile and chooses another VPS. Cards are built only on the first Show; later calls
 * refresh just the column's title and detail.
 */
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>Choosing where the servers live: one card per way, three to a row. "Another VPS" lives here too; the card set swells to more rows then.</summary>
internal sealed class CloudPage : IStepView {
    private readonly StepHost host;
    private readonly StepColumn column = new(StepLook.CardsWidth) { Mark = SetupParts.QuietMark() };
    private readonly Grid cards = new() { ColumnSpacing = 14, RowSpacing = 14 };
    private bool drawn;

    public CloudPage(StepHost host) {
        this.host = host;
        for (var c = 0; c < 3; c++) cards.ColumnDefinitions.Add(new ColumnDefinition());
        column.Controls.Children.Add(cards);
    }

    public FrameworkElement View => column;

    public void Show(SetupState state, SetupScreen screen) {
        column.Show(screen.Title, screen.Waits, screen.Detail, host.ReduceMotion());
        // Because of this guard, a later screen with different cards does not redraw the grid.
        if (drawn) return;
        drawn = true;
        // n counts only card controls, so skipped controls leave no gaps in the grid.
        var n = 0;
        foreach (var c in screen.Controls) {
            if (c.Kind != SetupControlKind.Card) continue;
            var provider = CloudProviders.FromRaw(c.Id["first-run-cloud-".Length..]);
            FrameworkElement glyph = provider is { } pv ? SetupParts.CloudTile(pv, 34) : SetupParts.ServerCardTile();
            glyph.HorizontalAlignment = HorizontalAlignment.Left;
            var lift = Look.Words(c.Words, 15, 20, null, semibold: true);
            var line = Look.Words(c.Line ?? "", 15, 20, Look.Muted);
            glyph.Margin = new Thickness(0, 0, 0, 14);
            var card = StepControls.Card(new StackPanel { Padding = new Thickness(18), Children = { glyph, lift, line } }, c.Words, c.Id, minHeight: 104);
            card.VerticalAlignment = VerticalAlignment.Stretch;
            if (provider is { } chosen) card.Click += (_, _) => host.Store.ChooseProvider(chosen);
            else card.Click += (_, _) => host.Store.ChooseOtherVps();
            // A row is added whenever n reaches a new multiple of three; for example, n = 4 lands
            // in row 1, column 1.
            if (cards.RowDefinitions.Count <= n / 3) cards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(card, n / 3);
            Grid.SetColumn(card, n % 3);
            cards.Children.Add(card);
            n++;
        }
    }

}
