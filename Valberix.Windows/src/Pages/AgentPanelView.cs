/*
 * Builds an agent's side rail once, as three bordered cards with two italic notes between them,
 * and `Show` then refreshes it from one `AgentPanel` read. The constructor creates every widget up
 * front. `Show` only sets text and visibility, rebuilds the usage rows when it is handed a
 * different list object, and swaps the logo when the runtime name changes. Logos come from
 * embedded PNG resources and go into a static cache that every panel shares, so after its first
 * lookup a runtime name is served from memory. That includes names that have no resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Valberix.Core;
using Valberix.Windows.Marks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valberix.Windows.Pages;

// The side rail for an agent: which agent is here, what it works as, how much of its allowance
// is used, and where it runs.
internal sealed class AgentPanelView : Grid {
    /// <summary>
    /// Keyed by runtime name and shared by every instance. A null value records a name with no
    /// resource, so that name is not looked up again.
    /// </summary>
    static readonly Dictionary<string, Microsoft.UI.Xaml.Media.Imaging.BitmapImage> Logos = new();

    readonly AgentGlyph mark = new AgentGlyph { Side = 48 };
    readonly TextBlock label = Look.Words("", 14, 20, null, semibold: true), role = Look.Words("", 12, 16, Look.Muted);
    // Notes under the agent's card, only ever shown when there is something to say.
    readonly TextBlock limit = Look.Words("", 12, 16, Look.Orange, italic: true);
    readonly TextBlock warning = Look.Words("", 12, 16, Look.Orange, italic: true);
    // The usage card's heading, worded by the panel.
    readonly TextBlock usageHeading = Look.Words("", 14, 20, null, semibold: true);
    readonly StackPanel usageRows = new();
    readonly Border usage;
    /// <summary>
    /// `Show` compares this by reference. Starting at the shared `Empty` instance means a first
    /// panel holding that same empty list builds no rows, which matches having none.
    /// </summary>
    ValueList<UsageRow> shownUsage = ValueList<UsageRow>.Empty;   // the rows last turned into widgets
    readonly TextBlock runsOn = Look.Words("Runs on", 14, 20, null, semibold: true);
    /// <summary>
    /// The -4 margins on both sides leave the 24-pixel logo taking 16 pixels of the row, the same
    /// size as the desktop icon in the machine row, so the two rows' words line up.
    /// </summary>
    readonly Microsoft.UI.Xaml.Controls.Image logo = new() { Width = 24, Height = 24, Margin = new Thickness(-4, 0, -4, 0) };
    readonly TextBlock provider = Look.Words("", 14, 20), machine = Look.Words("", 14, 20);
    /// <summary>
    /// The divider between the provider and machine rows. `Show` displays it only when both rows
    /// are present.
    /// </summary>
    readonly Border rule = new() { Height = 1, Background = Look.Line };
    readonly Grid providerRow, machineRow;
    readonly Border runs;
    // Which runtime's logo is up, so `Show` can keep the picture rather than load it again.
    string? shownRuntime;

    /// <summary>
    /// Until `Show` is first called, every text block here is empty and every card is visible.
    /// </summary>
    public AgentPanelView() {
        Widths.FollowPanel(this);
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { label, role } };
        var head = new StackPanel {
            Orientation = Orientation.Horizontal, Spacing = 12, Padding = new Thickness(16, 11, 16, 11),
            Children = { mark, words },
        };
        var card = new Border {
            Background = Look.ChromeBrush, BorderBrush = Look.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Child = head,
        };
        usageHeading.Margin = new Thickness(2, 18, 0, 10);
        usage = new Border {
            Background = Look.ChromeBrush, BorderBrush = Look.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Child = usageRows,
        };
        runsOn.Margin = new Thickness(2, 18, 0, 10);
        providerRow = Row(logo, provider);
        machineRow = Row(Icons.Of(Icons.Desktop, Look.Muted, 16), machine);
        runs = new Border {
            Background = Look.ChromeBrush, BorderBrush = Look.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Child = new StackPanel { Children = { providerRow, rule, machineRow } },
        };
        // The left-only border draws one line between the rail and whatever sits to its left. The
        // stack order sets the reading order: agent card, the two notes, usage heading and card,
        // then the runs-on heading and card.
        Children.Add(new Border {
            Background = Look.RailBrush, BorderBrush = Look.Line, BorderThickness = new Thickness(1, 0, 0, 0), Padding = new Thickness(16),
            Child = new StackPanel { Children = { card, limit, warning, usageHeading, usage, runsOn, runs } },
        });
    }

    // One settled read, applied to the whole panel: it only picks which lines to show and whose logo.
    public void Show(AgentPanel panel) {
        mark.Mark = panel.Mark;
        label.Text = panel.Label;
        role.Text = panel.Role ?? "";
        role.Visibility = panel.Role == null ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        limit.Text = panel.LimitWords ?? "";
        limit.Margin = new Thickness(2, 10, 2, 0);
        limit.Visibility = panel.LimitWords == null ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        warning.Text = panel.Warning ?? "";
        warning.Margin = new Thickness(2, 10, 2, 0);
        warning.Visibility = panel.Warning == null ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        usageHeading.Text = panel.UsageHeading;
        // The heading and the card hide together when the panel opts out of usage or has no rows.
        // Rows are still rebuilt below while hidden, so `shownUsage` stays in step with the panel.
        var hasUsage = panel.ShowsUsage && panel.Usage.Count > 0;
        usageHeading.Visibility = usage.Visibility = hasUsage ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        // Rebuild the rows only when the panel hands over a different list than last time.
        if (!ReferenceEquals(panel.Usage, shownUsage)) {
            shownUsage = panel.Usage;
            usageRows.Children.Clear();
            // A divider goes before every row but the first. Three rows therefore give five
            // children: row, line, row, line, row.
            for (var i = 0; i < panel.Usage.Count; i++) {
                if (i > 0) usageRows.Children.Add(new Border { Height = 1, Background = Look.Line });
                usageRows.Children.Add(UsageView(panel.Usage[i]));
            }
        }
        // `Logo(null)` returns null, which clears the picture when the runtime goes away.
        if (panel.Runtime != shownRuntime) { shownRuntime = panel.Runtime; logo.Source = Logo(panel.Runtime); }
        provider.Text = panel.Provider ?? "";
        providerRow.Visibility = panel.Provider == null ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        machine.Text = panel.Machine ?? "";
        machineRow.Visibility = panel.Machine == null ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        // Example: with Provider set and Machine null, the provider row shows, the rule and
        // machine row collapse, and the card stays visible through `hasRuns`.
        rule.Visibility = panel.Provider != null && panel.Machine != null ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        var hasRuns = panel.Provider != null || panel.Machine != null;
        runsOn.Visibility = runs.Visibility = hasRuns ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    // One allowance window: the name on the left, the share on the right, and between them a bar
    // filled to the percentage in a colour for its level, with the reset time under it when known.
    static Grid UsageView(UsageRow row) {
        // Three columns: the label (auto, at least 28 wide), the bar taking the remaining width,
        // and the share text sized to fit.
        var cell = new Grid { Padding = new Thickness(16, 10, 16, 10), ColumnSpacing = 12 };
        cell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 28 });
        cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cell.Children.Add(Look.Words(row.Label, 14, 20));
        // Any level not listed, including the default, gets 70% white.
        var fill = row.Level switch { UsageLevel.Full => Look.Rgb(255, 69, 58), UsageLevel.High => Look.OrangeColor, UsageLevel.Old => Look.MutedColor, _ => Look.White(0.7) };
        var track = new Grid { Height = 4, CornerRadius = new CornerRadius(2), Background = Look.Brush(Look.White(0.10)) };
        // The two star columns split the track in the ratio p : 100−p after clamping. For example,
        // 37 fills 37/100 of the width, 130 becomes 100 (full), and −5 becomes 0 (empty). The fill
        // border has no column set, so it sits in column 0, the filled part.
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Clamp(row.Percent, 0, 100), GridUnitType.Star) });
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100 - Math.Clamp(row.Percent, 0, 100), GridUnitType.Star) });
        track.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = Look.Brush(fill) });
        var bar = new StackPanel { Padding = new Thickness(0, 8, 0, 0), Children = { track } };
        // The reset line appears only when a reset text exists, and it stacks under the bar in the
        // same column.
        if (row.Resets is { } resets) {
            var icon = Icons.Of(Icons.Refresh, Look.Muted, 11);
            icon.VerticalAlignment = VerticalAlignment.Center;
            bar.Children.Add(new StackPanel {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 3, Margin = new Thickness(0, 4, 0, 0),
                Children = { icon, Look.Words(resets, 12, 16, Look.Muted) },
            });
        }
        Grid.SetColumn(bar, 1);
        cell.Children.Add(bar);
        var share = Look.Words(row.ShareWords, 14, 20);
        Grid.SetColumn(share, 2);
        cell.Children.Add(share);
        // The hover text covers the whole row, not just the bar.
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(cell, row.Hover);
        return cell;
    }

    // One row of the card: the icon on the left, the words beside it.
    static Grid Row(Microsoft.UI.Xaml.FrameworkElement icon, TextBlock words) {
        // Centres both parts vertically within the 44-pixel minimum row height.
        icon.VerticalAlignment = words.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        return new Grid { MinHeight = 44, Padding = new Thickness(16, 0, 16, 0), Children = {
            new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 12, Children = { icon, words } },
        } };
    }

    /// <summary>
    /// Looks up `Valberix.Windows.Assets.&lt;runtime&gt;.png` in this assembly. A null runtime
    /// returns null without touching the cache.
    /// </summary>
    static Microsoft.UI.Xaml.Media.Imaging.BitmapImage? Logo(string? runtime) {
        if (runtime == null) return null;
        if (Logos.TryGetValue(runtime, out var cached)) return cached;
        Microsoft.UI.Xaml.Media.Imaging.BitmapImage? image = null;
        // The `using` closes the resource stream when the method returns. That is why the bytes
        // are copied into a memory stream, which the image keeps.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream($"Valberix.Windows.Assets.{runtime}.png");
        if (stream != null) {
            var copy = new System.IO.MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            // The image is decoded at 48 pixels wide, twice the 24-pixel display size.
            image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage { DecodePixelWidth = 48 };
            image.SetSource(copy.AsRandomAccessStream());
        }
        // The assignment stores the result even when it is null, then returns it.
        return Logos[runtime] = image;  // a missing logo is not worth reading again on every tick
    }
}
