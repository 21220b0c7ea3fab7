using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Valberix.Windows.Marks;

namespace Valberix.Windows.Pages;

/// <summary>A label and its value on one line, with the mark of the agent it names where there is one.</summary>
internal sealed class DetailRowView : RowView
{
    private readonly TextBlock label = Look.Words("", 12, 16, Look.Muted, false, false);
    private readonly AgentGlyph mark = new() { Side = 16, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock value = Look.Words("", 14, 20, null, false, true);

    public DetailRowView()
    {
        label.VerticalAlignment = VerticalAlignment.Center;
        value.VerticalAlignment = VerticalAlignment.Center;
        // The value can be selected and copied; the label cannot.
        value.IsTextSelectionEnabled = true;
        Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { label, mark, value } });
    }

    public override RowKind Kind => RowKind.Detail;

    protected override void DrawRow(ThreadItem item)
    {
        // The model must be a DetailRow; any other throws.
        var row = (DetailRow)item.Model!;
        label.Text = row.Label;
        value.Text = row.Value;
        mark.Mark = row.Mark;
        // With no agent the mark is collapsed, so the label sits next to the value.
        mark.Visibility = row.Mark is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
