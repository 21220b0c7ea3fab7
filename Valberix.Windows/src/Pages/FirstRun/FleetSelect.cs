using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Windows.Marks;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>
/// A picker: its label over a key that shows the current choice and opens the choices, each
/// with its own line; picking one runs its action, and the model's next show tells what stands.
/// </summary>
internal sealed class FleetSelect : UserControl
{
    /// <summary>One choice: its words, a line under them, whether it stands now, and what picking it does.</summary>
    public sealed record Choice(string Words, string? Line, bool Chosen, Action Pick);

    readonly TextBlock label = Look.Words("", 13, 18, Look.Muted);
    readonly TextBlock current = Look.Words("", 14, 20);
    readonly Button key;

    public FleetSelect(string id)
    {
        current.VerticalAlignment = VerticalAlignment.Center;
        var chevron = Icons.Of(Icons.ChevronDown, Look.Muted, 12);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        key = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } },
                Children = { current, chevron },
            },
        };
        Grid.SetColumn(chevron, 1);
        AutomationProperties.SetAutomationId(key, id);
        Content = new StackPanel { Spacing = 4, Children = { label, key } };
    }

    /// <summary>The label, the words of what stands, and the choices offered.</summary>
    public void Show(string label, string current, params IReadOnlyList<Choice> choices)
    {
        this.label.Text = label;
        this.label.Visibility = label.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        this.current.Text = current;
        AutomationProperties.SetName(key, label.Length == 0 ? current : label + ": " + current);
        var menu = new MenuFlyout();
        foreach (var choice in choices)
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = choice.Line is null ? choice.Words : choice.Words + " — " + choice.Line,
                IsChecked = choice.Chosen,
            };
            item.Click += (_, _) => choice.Pick();
            menu.Items.Add(item);
        }
        key.Flyout = choices.Count == 0 ? null : menu;
        key.IsEnabled = choices.Count > 0;
    }

    /// <summary>
    /// A cloud step's choices: each offer listed (the one taken stands), then the other providers,
    /// which move the server there; a provider without a held token asks for one.
    /// </summary>
    public static IReadOnlyList<Choice> Of(CloudStep.View cloud, Func<CloudProvider, bool> holds,
        Action<CloudOffer> choose, Action<CloudProvider> at)
    {
        var list = new List<Choice>();
        foreach (var offer in cloud.Choices)
            list.Add(new Choice(offer.Choice, offer.Monthly(), offer == cloud.Offer, () => choose(offer)));
        foreach (var provider in Enum.GetValues<CloudProvider>())
        {
            if (provider == cloud.Provider) continue;
            list.Add(new Choice(provider.Name(), holds(provider) ? null : "asks for its token", false, () => at(provider)));
        }
        return list;
    }
}
