/*
 * Valberix for Windows — the lane.
 *
 * WHAT
 *   The kinds of row the transcript draws, who owns the scroll position,
 *   and what Enter does in the composer.
 */

using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.UI;
using Valberix.Core;

namespace Valberix.Windows.Pages
{
    // What Enter does in the composer (EnterDoes) is built in ChatPage.ComposerKeys.cs.

    /// <summary>One kind of transcript row.</summary>
    internal enum RowKind
    {
        /// <summary>
        /// Kinds take the values 0 to 18 by position. Add new kinds at the end if any code keeps
        /// the number, because inserting one shifts every kind after it.
        /// </summary>
        Stamp,
        Own,
        Reply,
        Request,
        Waiting,
        Who,
        Earlier,
        Rule,
        Check,
        Detail,
        OutputFile,
        OutputBox,
        Fold,
        Step,
        Line,
        Guidance,
        Plan,
        EarlierActivity,
        ChildHead,
    }

    /// <summary>Whether the lane keeps the scroll position or the reader has taken it.</summary>
    internal enum ScrollHand { Own, Taken }

    /// <summary>
    /// One card of a lane, from a need's row or a task's: what it opens, its words and its mark.
    /// </summary>
    internal sealed record LaneCard(string Key, long Id, bool IsTask, string Title, string Agent,
        string AgentLabel, MarkLook? Mark, string Line, string Hover, bool Selected, long? Need = null)
    {
        public static LaneCard Of(NeedCardRow row) => new(row.Key, row.Id, row.IsTask, row.Title,
            row.Agent, row.AgentLabel, row.Mark, row.Waits ? row.WaitWords : row.OwnerLine, row.Hover, row.Selected);

        public static LaneCard Of(TaskCardRow row) => new(row.Key, row.Id, true, row.Title, row.Agent,
            row.AgentLabel, row.Mark, row.OwnerLine ?? row.Why ?? "", row.Hover, false, row.OwnerLineNeed);
    }

    /// <summary>
    /// A lane: its heading and count, its cards (a press opens one through the context), the
    /// footers under them, and more when the count is past the cards shown.
    /// </summary>
    internal sealed class LaneView : Grid
    {
        readonly ILaneContext context;
        readonly TextBlock heading = Look.Words("", 14, 20, semibold: true, wrap: false);
        readonly TextBlock count = Look.Words("", 14, 20, Look.Muted, wrap: false);
        readonly StackPanel cards = new() { Spacing = 6 };
        readonly StackPanel footers = new() { Spacing = 12 };
        readonly Button more;

        /// <summary>Asks for more rows than the lane shows.</summary>
        public Action? MoreRows { get; set; }

        public LaneView(ILaneContext context)
        {
            this.context = context;
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 10) };
            top.Children.Add(heading);
            top.Children.Add(count);
            Children.Add(top);
            more = Buttons.Plain("More", null, Look.Muted);
            more.Visibility = Visibility.Collapsed;
            more.Click += (_, _) => MoreRows?.Invoke();
            var scroll = new ScrollViewer
            {
                Content = new StackPanel { Spacing = 12, Children = { cards, more, footers } },
                HorizontalScrollMode = ScrollMode.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                IsTabStop = false,
            };
            SetRow(scroll, 1);
            Children.Add(scroll);
        }

        /// <summary>Adds a view under the cards.</summary>
        public void Footer(UIElement footer) => footers.Children.Add(footer);

        /// <summary>The heading, the lane's whole count, and the cards shown.</summary>
        public void Show(string heading, int count, IReadOnlyList<LaneCard> shown)
        {
            this.heading.Text = heading;
            this.count.Text = count.ToString(System.Globalization.CultureInfo.CurrentCulture);
            cards.Children.Clear();
            foreach (var card in shown) cards.Children.Add(Face(card));
            more.Visibility = count > shown.Count && MoreRows is not null ? Visibility.Visible : Visibility.Collapsed;
        }

        FrameworkElement Face(LaneCard card)
        {
            var glyph = new Valberix.Windows.Marks.AgentGlyph { Mark = card.Mark, VerticalAlignment = VerticalAlignment.Top };
            var words = new StackPanel { Spacing = 2 };
            words.Children.Add(Look.Words(card.Title, 14, 20));
            var who = card.AgentLabel.Length > 0 ? card.AgentLabel : card.Agent;
            if (who.Length > 0) words.Children.Add(Look.Words(who, 12, 16, Look.Muted, wrap: false));
            if (card.Line.Length > 0)
            {
                var line = Look.Words(card.Line, 12, 16, card.Need is null ? Look.Muted : Look.Link);
                words.Children.Add(line);
                if (card.Need is { } need)
                    line.Tapped += (_, e) => { e.Handled = true; context.OpenNeed(need); };
            }
            var face = new Grid
            {
                ColumnSpacing = 10,
                Padding = new Thickness(12, 10, 12, 10),
                CornerRadius = new CornerRadius(8),
                Background = card.Selected ? Look.SelectBrush : Look.SurfaceBrush,
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() },
                Children = { glyph, words },
            };
            SetColumn(words, 1);
            var button = new Button
            {
                Style = (Style)Application.Current.Resources["QuietButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = face,
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, card.Title);
            if (card.Hover.Length > 0) ToolTipService.SetToolTip(button, card.Hover);
            button.Click += (_, _) => context.Open(card);
            return button;
        }
    }
}
