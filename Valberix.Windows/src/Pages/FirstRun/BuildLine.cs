using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Valberix.Setup.FirstRun;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>
/// One server's build progress under its box: what the server says, a bar of its ordered steps
/// (each segment filled as far as its step has gone), and the minutes left. Orange words when the
/// wait is the owner's turn; no row shows nothing.
/// </summary>
internal sealed class BuildLine : StackPanel
{
    readonly TextBlock words = Look.Words("", 12, 16, Look.Muted, wrap: true);
    readonly Grid bar = new() { Height = 4, ColumnSpacing = 3, Width = 200 };
    readonly TextBlock minutes = Look.Words("", 12, 16, Look.Muted, wrap: false);

    public BuildLine()
    {
        Spacing = 4;
        words.TextAlignment = TextAlignment.Center;
        minutes.HorizontalAlignment = HorizontalAlignment.Center;
        Children.Add(words);
        Children.Add(bar);
        Children.Add(minutes);
    }

    public void Show(FleetBuildRow? row)
    {
        Visibility = row is null ? Visibility.Collapsed : Visibility.Visible;
        if (row is null) return;
        words.Text = row.Words ?? "";
        words.Foreground = row.OwnersTurn ? Look.Orange : Look.Muted;
        words.Visibility = row.Words is null ? Visibility.Collapsed : Visibility.Visible;
        minutes.Text = row.Minutes is { } left ? SetupViewWords.Minutes(left) : "";
        minutes.Visibility = row.Minutes is null ? Visibility.Collapsed : Visibility.Visible;
        bar.Children.Clear();
        bar.ColumnDefinitions.Clear();
        var parts = row.Parts ?? [];
        bar.Visibility = parts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        for (var i = 0; i < parts.Count; i++)
        {
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            var done = Math.Clamp(parts[i], 0, 1);
            var segment = new Grid
            {
                CornerRadius = new CornerRadius(2),
                Background = Look.Line,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(done, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1 - done, GridUnitType.Star) },
                },
                Children = { new Border { Background = Look.Link } },
            };
            Grid.SetColumn(segment, i);
            bar.Children.Add(segment);
        }
    }
}
