/*
 * Builds the first-run page that asks whether to send diagnostic reports. It shows two clickable
 * cards side by side, one to send reports and one to send none, and below them a line that links
 * to the privacy page. Show runs with each screen state. It rebuilds the cards only when either
 * card's marked flag has changed, and it builds the link line once. Clicking a card passes the
 * choice to the host's store.
 */
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Windows.System;
using Valberix.Setup.FirstRun;

namespace Valberix.Windows.Pages.FirstRun;

    /// <summary>Diagnostics permission.</summary>
    internal sealed class ReportsPage : IStepView
    {
        readonly StepHost host;
        readonly StepColumn column = new(StepLook.ReportsWidth);
        readonly Grid cards = new() { ColumnSpacing = 14 };
        readonly TextBlock later = StepLook.Words("", Look.Muted, 15);
        (bool Sends, bool None)? marked;
        /// <summary>
        /// Set once the later line is built, so repeat Show calls leave its inlines alone.
        /// </summary>
        bool lineDrawn;

        public ReportsPage(StepHost host)
        {
            this.host = host;
            column.Mark = StepLook.Tile(StepLook.Glyph("\uEBE8", 21, null), 48);
            cards.ColumnDefinitions.Add(new ColumnDefinition());
            cards.ColumnDefinitions.Add(new ColumnDefinition());
            column.Controls.Children.Add(cards);
            column.Controls.Children.Add(later);
        }

        public FrameworkElement View => column;

        public void Show(SetupState state, SetupScreen screen)
        {
            column.Show(screen.Title, screen.Waits, screen.Detail, host.ReduceMotion());
            // First throws if the screen lacks either card's control id, while the later line is
            // optional and checked with FirstOrDefault.
            var sends = screen.Controls.First(c => c.Id == "first-run-reports-send");
            var none = screen.Controls.First(c => c.Id == "first-run-reports-none");
            if (marked is null || marked.Value.Sends != sends.Marked || marked.Value.None != none.Marked)
            {
                marked = (sends.Marked, none.Marked);
                cards.Children.Clear();
                var send = Card(sends, "\uE724", true);
                var nope = Card(none, "\uE711", false);
                // The send card stays in the default column 0, and the none card goes to column 1.
                Grid.SetColumn(nope, 1);
                cards.Children.Add(send);
                cards.Children.Add(nope);
            }
            if (!lineDrawn)
            {
                if (screen.Controls.FirstOrDefault(c => c.Id == "first-run-reports-later") is { } line)
                {
                    lineDrawn = true;
                    later.Inlines.Clear();
                    later.Inlines.Add(new Run { Text = line.Words + " " });
                    var link = new Hyperlink { NavigateUri = SetupScreens.PrivacyPage, Foreground = Look.Link };
                    // Falls back to "Privacy" when the control has no Line text.
                    link.Inlines.Add(new Run { Text = line.Line ?? "Privacy" });
                    later.Inlines.Add(link);
                    later.Inlines.Add(new Run { Text = "\u00A0↗", Foreground = Look.Link });
                }
            }
        }

        Button Card(SetupControl control, string symbol, bool send)
        {
            var card = StepControls.Card(
                StepControls.CardLine(StepLook.Glyph(symbol, 20, null), control.Words, control.Marked),
                control.Words,
                control.Id);
            // Each card's handler captures its own send value: true for the send card, false for
            // the none card.
            card.Click += (_, _) => host.Store.ChooseReports(send);
            return card;
        }
    }
