using System.Collections.Generic;
using System.Linq;
using Valberix.Core;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Install;
using Valberix.Windows.Marks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valberix.Windows.Pages.FirstRun;

// The servers step's box sketch, drawn beside the open ask. Lines() updates the build lines inside it
// without drawing the boxes again.
internal sealed class ServerBoxes : StackPanel
{
    private readonly List<BuildLine> lines = [];

    public ServerBoxes()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 10;
        HorizontalAlignment = HorizontalAlignment.Center;
    }

    // A pushed wizard repeats its screen, and each repeat must draw on clean ground.
    public void Draw(
        ServersStep step,
        string managerName,
        string shown,
        IReadOnlyList<FleetBuildRow>? rows,
        IReadOnlyList<BoxChoice?>? choices)
    {
        // Select, More and Press come in from outside and may be handed in again on the next draw;
        // a WinUI element can have only one parent, so the old columns let go of them before new
        // ones take them.
        foreach (Panel panel in Children.OfType<Panel>())
        {
            panel.Children.Clear();
        }

        Children.Clear();
        // Lines() matches lines to rows by index, so the list must hold only this draw's lines,
        // one per box, in box order.
        lines.Clear();
        IReadOnlyList<IReadOnlyList<ServersSketch.Part>> boxes = ServersSketch.Servers(step);
        for (int i = 0; i < boxes.Count; i++)
        {
            // A null list, or one shorter than the boxes, leaves the remaining boxes without a
            // chooser.
            BoxChoice? choice = choices is not null && i < choices.Count ? choices[i] : null;
            // The chooser rides along with the one box it changes, underneath the progress line.
            var column = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Top };
            // The manager's name picks the agent mark and `shown` is the label under it. The box's
            // least width is 240 when build lines sit under it and 236 when they do not.
            column.Children.Add(Box(boxes[i], managerName, shown, choice is not null, rows is not null ? 240 : 236));

            if (rows is not null)
            {
                var line = new BuildLine { HorizontalAlignment = HorizontalAlignment.Center };
                // A box with no matching row still gets a line, shown with null.
                line.Show(i < rows.Count ? rows[i] : null);
                lines.Add(line);
                column.Children.Add(line);
            }

            // The pieces stack in this order: the dim words, the extra piece, the chooser, then
            // the button.
            if (choice is not null)
            {
                if (choice.Why is { } why)
                {
                    var words = Look.Words(why, 12, 16, Look.Muted, false, true);
                    words.TextAlignment = TextAlignment.Center;
                    words.HorizontalAlignment = HorizontalAlignment.Center;
                    words.MaxWidth = 240;
                    column.Children.Add(words);
                }

                if (choice.More is { } more)
                {
                    column.Children.Add(more);
                }

                column.Children.Add(choice.Select);

                if (choice.Press is { } press)
                {
                    column.Children.Add(press);
                }
            }

            Children.Add(column);
        }
    }

    // Replaces what the lines show. Its boxes stay, because the step they belong to is the one on screen.
    public void Lines(IReadOnlyList<FleetBuildRow> rows)
    {
        // Only lines from the last Draw are updated. If that draw had no rows there are none, and
        // the call does nothing. Rows beyond the lines are ignored, and missing ones show as null.
        for (int i = 0; i < lines.Count; i++)
        {
            lines[i].Show(i < rows.Count ? rows[i] : null);
        }
    }

    // One server: the marks of what make it up, side by side, with their names under each; a solid line
    // around a plain box, a dotted one around a box that carries a chooser.
    static Grid Box(
        IReadOnlyList<ServersSketch.Part> parts,
        string agentName,
        string shown,
        bool dotted,
        double least)
    {
        StackPanel gap = StepMarks.ServerKind();

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        foreach (ServersSketch.Part part in parts)
        {
            FrameworkElement mark = part switch
            {
                ServersSketch.Part.Hub => ProductMark.Hub(36),
                ServersSketch.Part.Manager => StepLook.AgentMark(agentName, 36),
                _ => StepMarks.NextRing(36),
            };
            mark.HorizontalAlignment = HorizontalAlignment.Center;

            // A Hub or Agent part is named by its role or by `shown`. Any other part gets a muted
            // "Agent" under a ring.
            string where = part switch
            {
                ServersSketch.Part.Hub => "Hub",
                ServersSketch.Part.Manager => shown,
                _ => "Agent",
            };
            var name = Look.Words(where, 13, 18, part == ServersSketch.Part.Next ? Look.Muted : Look.Text, true, false);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(new StackPanel { Width = 64, Spacing = 7, Children = { mark, name } });
        }

        // The fill and its border lie under the dashed outline, all filling the same cell. A
        // dotted box drops the border so the two outlines never both show.
        var host = new Grid { MinWidth = least, VerticalAlignment = VerticalAlignment.Top };
        host.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(6),
            Background = Look.Brush(Look.White(0.05)),
            BorderBrush = dotted ? null : Look.Brush(Look.White(0.1)),
            BorderThickness = new Thickness(dotted ? 0 : 1),
        });

        if (dotted)
        {
            host.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Stroke = Look.Brush(Look.White(0.32)),
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 5.0 / 75, 52.0 / 15 },
                StrokeDashCap = PenLineCap.Round,
                RadiusX = 6,
                RadiusY = 6,
            });
        }

        host.Children.Add(new StackPanel
        {
            Padding = new Thickness(10, 10, 10, 12),
            Spacing = 10,
            Children = { gap, stack },
        });

        // Every box gets this same name for screen readers.
        AutomationProperties.SetName(host, "A server");
        return host;
    }

    // One box's chooser, with the dim words, the extra piece and the button that may go with it.
    public sealed record BoxChoice(FleetSelect Select, string? Why = null, Button? Press = null, FrameworkElement? More = null);
}
