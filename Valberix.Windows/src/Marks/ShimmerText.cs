using System;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Hosting;
namespace Valberix.Windows.Marks;

public sealed partial class ShimmerText
{
    private void Update()
    {
        // Any failed condition tears the band down; empty or unmeasured text has zero size and
        // gets none.
        if (!(Shimmer && IsLoaded && Settings.AnimationsEnabled && words.ActualWidth > 0 && words.ActualHeight > 0)) { Clear(); return; }
        var t = new System.Numerics.Vector2((float)words.ActualWidth, (float)words.ActualHeight);
        // Same size keeps the running animation instead of restarting its pass.
        if (band is not null && t == shown) return;
        Clear();
        shown = t;
        var compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;

        // The text alone, drawn live into a surface the composition thread can read.
        surface = compositor.CreateVisualSurface();
        // The surface follows the TextBlock's visual live, so new text of the same size needs no
        // rebuild.
        surface.SourceVisual = ElementCompositionPreview.GetElementVisual(words);
        surface.SourceSize = t;
        var text = compositor.CreateSurfaceBrush(surface);
        // No stretch keeps the mask's pixels one to one with the glyphs.
        text.Stretch = CompositionStretch.None;
        // Anchored at the box's top-left, where the mask's gradient line is.
        text.HorizontalAlignmentRatio = text.VerticalAlignmentRatio = 0;

        // The highlight: Light at the centre, fading to Light without alpha on either side.
        var clear = global::Windows.UI.Color.FromArgb(0, Light.R, Light.G, Light.B);
        gradient = compositor.CreateLinearGradientBrush();
        gradient.MappingMode = CompositionMappingMode.Absolute;   // "Offset.X" is in pixels
        gradient.StartPoint = System.Numerics.Vector2.Zero;
        // For 100-px-wide text the line ends at 400 px, and the light lies between 160 and 240,
        // peaking at 200.
        gradient.EndPoint = new System.Numerics.Vector2((float)(t.X * Box), 0);
        gradient.ColorStops.Add(compositor.CreateColorGradientStop(0f, clear));
        gradient.ColorStops.Add(compositor.CreateColorGradientStop((float)LightBegins, clear));
        gradient.ColorStops.Add(compositor.CreateColorGradientStop(0.5f, Light));
        gradient.ColorStops.Add(compositor.CreateColorGradientStop((float)LightEnds, clear));
        gradient.ColorStops.Add(compositor.CreateColorGradientStop(1f, clear));

        var masked = compositor.CreateMaskBrush();
        masked.Source = gradient;
        masked.Mask = text;

        band = compositor.CreateSpriteVisual();
        band.Size = t;
        band.Brush = masked;
        ElementCompositionPreview.SetElementChildVisual(this, band);

        // From just past one edge of the text to just past the other, looping. The band's half
        // width and its centre are in text widths.
        double half = Box * LightEnds - Box / 2;
        double centre = Box / 2;
        var sweep = compositor.CreateScalarKeyFrameAnimation();
        // At width 100 the offset runs from −60, where the light spans 100–180 just right of the
        // text, to −240, where it spans −80–0 just left of it.
        sweep.InsertKeyFrame(0f, (float)((1 + half - centre) * t.X));
        sweep.InsertKeyFrame(1f, (float)((-half - centre) * t.X), compositor.CreateLinearEasingFunction());
        sweep.Duration = TimeSpan.FromSeconds(Pass);
        sweep.IterationBehavior = AnimationIterationBehavior.Forever;
        gradient.StartAnimation("Offset.X", sweep);
    }

    private void Clear()
    {
        // The gradient and surface exist only alongside the band, so the band alone guards this.
        if (band is null) return;
        gradient?.StopAnimation("Offset.X");
        ElementCompositionPreview.SetElementChildVisual(this, null);
        band.Dispose();
        surface?.Dispose();
        band = null; gradient = null; surface = null;
        shown = System.Numerics.Vector2.Zero;
    }
}
