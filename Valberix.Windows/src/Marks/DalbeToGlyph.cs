using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Valberix.Core;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Valberix.Windows.Marks;

/// <summary>
/// One glyph of the DalbeTo catalog (<see cref="DalbeToIcons"/>), drawn at a side from its parts,
/// each painted as <see cref="DalbeToIcons.Paint"/> says for its layer and the icon's tone. It is
/// lit while selected; following a button, it is also lit (a pane icon) or brightened (any other)
/// while the pointer is over the button.
/// </summary>
internal sealed class DalbeToGlyph : Grid
{
    readonly DalbeToIcon icon;
    readonly Canvas parts = new() { Width = DalbeToIcons.Side, Height = DalbeToIcons.Side };
    bool selected, hovered, paneIcon;

    public DalbeToGlyph(DalbeToIconId id, double size, bool mirrored = false)
    {
        icon = mirrored ? DalbeToIcons.Of(id).Mirrored() : DalbeToIcons.Of(id);
        Width = Height = size;
        IsHitTestVisible = false;
        Children.Add(new Viewbox { Width = size, Height = size, Stretch = Stretch.Uniform, Child = parts });
        Draw();
    }

    /// <summary>A selected glyph is lit.</summary>
    public bool Selected
    {
        get => selected;
        set
        {
            if (selected == value) return;
            selected = value;
            Draw();
        }
    }

    /// <summary>Follows the pointer over the button the glyph sits in, and the button's enabled state.</summary>
    public void Follow(Button button, bool paneIcon = false)
    {
        this.paneIcon = paneIcon;
        button.PointerEntered += (_, _) => { hovered = true; Draw(); };
        button.PointerExited += (_, _) => { hovered = false; Draw(); };
        button.PointerCanceled += (_, _) => { hovered = false; Draw(); };
        button.IsEnabledChanged += (_, _) => Opacity = button.IsEnabled ? 1 : 0.45;
        Opacity = button.IsEnabled ? 1 : 0.45;
    }

    void Draw()
    {
        var lit = selected || (hovered && paneIcon);
        var contrast = hovered && !paneIcon;
        parts.Children.Clear();
        foreach (var part in icon.Parts)
        {
            var paint = DalbeToIcons.Paint(part.Layer, icon.Tone, lit, contrast);
            var brush = paint.Top == paint.Bottom
                ? (Brush)new SolidColorBrush(AgentGlyph.ToColor(paint.Top, 1))
                : new LinearGradientBrush
                {
                    StartPoint = new global::Windows.Foundation.Point(
                        DalbeToIcons.GradientStart.From / DalbeToIcons.Side, DalbeToIcons.GradientStart.To / DalbeToIcons.Side),
                    EndPoint = new global::Windows.Foundation.Point(
                        DalbeToIcons.GradientEnd.From / DalbeToIcons.Side, DalbeToIcons.GradientEnd.To / DalbeToIcons.Side),
                    GradientStops =
                    {
                        new GradientStop { Color = AgentGlyph.ToColor(paint.Top, 1), Offset = 0 },
                        new GradientStop { Color = AgentGlyph.ToColor(paint.Bottom, 1), Offset = 1 },
                    },
                };
            var path = new Path
            {
                Data = (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), part.Data),
                Opacity = paint.Opacity,
            };
            if (paint.Stroke > 0)
            {
                path.Stroke = brush;
                path.StrokeThickness = paint.Stroke * DalbeToIcons.ContourWidth;
                path.StrokeLineJoin = PenLineJoin.Round;
                path.StrokeStartLineCap = path.StrokeEndLineCap = PenLineCap.Round;
            }
            else
            {
                path.Fill = brush;
                if (DalbeToIcons.TakesContour(part.Layer))
                {
                    path.Stroke = new SolidColorBrush(AgentGlyph.ToColor(DalbeToIcons.Contour, 1));
                    path.StrokeThickness = DalbeToIcons.ContourWidth;
                }
            }
            parts.Children.Add(path);
        }
    }
}
