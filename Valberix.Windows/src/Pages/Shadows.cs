/*
 * Builds a drop shadow for an element on a composition layer hosted by a canvas, which the caller
 * places in the tree. The layer holds one rounded sprite in the given fill and casts the shadow
 * from it. A local `fit` keeps the layer at the target's size and position relative to the canvas.
 * It reruns on the target's size and layout events while the target is loaded, and those events
 * are unhooked when it unloads.
 */
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.Interactions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Hosting;

namespace Valberix.Windows.Pages;

// A drop shadow for an element, drawn on a composition layer hosted by a canvas: one shadow and
// one rounded sprite in the given fill, kept at the element's size and position.
static class Shadows {
    public static Canvas Under(FrameworkElement target, global::Windows.UI.Color fill,
        float corner, float blur, float y, float opacity) {
        // Not hit-testable, so pointer input passes through to whatever lies beneath.
        var host = new Canvas { IsHitTestVisible = false };
        var compositor = ElementCompositionPreview.GetElementVisual(host).Compositor;
        var layer = compositor.CreateLayerVisual();
        var shadow = compositor.CreateDropShadow();
        shadow.BlurRadius = blur;
        shadow.Offset = new Vector3(0, y, 0);
        // The colour is always opaque black, so `opacity` alone sets how dark the shadow is.
        shadow.Color = global::Windows.UI.Color.FromArgb(0xFF, 0, 0, 0);
        shadow.Opacity = opacity;
        layer.Shadow = shadow;
        var geometry = compositor.CreateRoundedRectangleGeometry();
        geometry.CornerRadius = new Vector2(corner, corner);
        var shape = compositor.CreateSpriteShape(geometry);
        shape.FillBrush = compositor.CreateColorBrush(fill);
        var shapes = compositor.CreateShapeVisual();
        shapes.Shapes.Add(shape);
        layer.Children.InsertAtTop(shapes);
        ElementCompositionPreview.SetElementChildVisual(host, layer);
        // Example: a 200×40 target whose origin sits at (20, 30) relative to the canvas gives a
        // layer, sprite and geometry of 200×40, with the layer offset to (20, 30).
        void fit() {
            double to = target.ActualWidth, height = target.ActualHeight;
            var gap = target.TransformToVisual(host).TransformPoint(new global::Windows.Foundation.Point(0, 0));
            var size = new Vector2((float)to, (float)height);
            shapes.Size = geometry.Size = layer.Size = size;
            layer.Offset = new Vector3((float)gap.X, (float)gap.Y, 0);
        }
        // The handlers are held in variables so that the same delegates can later be removed.
        SizeChangedEventHandler onSize = (_, _) => fit();
        EventHandler<object> onLayout = (_, _) => fit();
        // Removing before adding keeps a repeated `Loaded` from subscribing the handlers twice.
        void attach() {
            target.SizeChanged -= onSize;
            target.SizeChanged += onSize;
            target.LayoutUpdated -= onLayout;
            target.LayoutUpdated += onLayout;
        }
        void detach() {
            target.SizeChanged -= onSize;
            target.LayoutUpdated -= onLayout;
        }
        // Attaches at once in case the target is already loaded. `Loaded` reattaches after an
        // `Unloaded` has detached, which stops `fit` running on every layout pass while the target
        // is out of the tree.
        attach();
        target.Loaded += (_, _) => attach();
        target.Unloaded += (_, _) => detach();
        return host;
    }
}
