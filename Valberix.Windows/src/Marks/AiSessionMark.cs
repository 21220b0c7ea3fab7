using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Valberix.Core;
using Valberix.Windows.Pages;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;

namespace Valberix.Windows.Marks;

/// <summary>
/// The mark of the AI session that sent a card, at the card's
/// corner: the assistant's logo tinted in the text colour, on a
/// rounded plate the colour of the card.
/// </summary>
internal sealed class AiSessionMark : Grid
{
    public const double Side = 18;

    /// <summary>
    /// The side of the glyph inside the plate.
    /// </summary>
    private const double GlyphSide = 10.44;

    /// <summary>
    /// Each mark's glyph mask, read and decoded once and kept.
    /// </summary>
    private static readonly Dictionary<AiMark, Task<GlyphMask?>> Masks = new();

    /// <summary>
    /// One bitmap per mark and pixel width, so painting from the
    /// kept bitmaps cuts nothing again.
    /// </summary>
    private static readonly Dictionary<(AiMark, int), ImageSource> Bitmaps = new();

    private readonly Image glyph;
    private readonly Microsoft.UI.Xaml.Media.TranslateTransform corner;

    /// <summary>
    /// The mark to show, or none.
    /// </summary>
    private AiMark? mark;

    /// <summary>
    /// The mark last put in the glyph, with the device pixel
    /// scale it was cut against, so a repeated call does not
    /// draw again.
    /// </summary>
    private (AiMark, double)? drawn;

    /// <summary>
    /// The root whose changes are followed while loaded.
    /// </summary>
    private Microsoft.UI.Xaml.XamlRoot? root;
    public AiSessionMark()
    {
        glyph = new Image
        {
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // These offsets are reset by Draw to whole device pixels once the scale is known.
        corner = new Microsoft.UI.Xaml.Media.TranslateTransform { X = -7, Y = 5 };
        Width = Height = Side;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Bottom;
        // The corner is rendered, so the layout keeps the size
        // it claims.
        RenderTransform = corner;
        Visibility = Visibility.Collapsed;
        // A radius of half of Side makes the plate round.
        Children.Add(new Border
        {
            CornerRadius = new CornerRadius(9),
            Background = Look.SurfaceBrush,
            BorderBrush = Look.MarkRing,
            BorderThickness = new Thickness(0.5),
            Child = glyph,
        });
        ToolTipService.SetToolTip(this, "Sent by your AI session");
        AutomationProperties.SetName(glyph, "Sent by your AI session");
        Loaded += (_, _) =>
        {
            // A change of the window's scale draws again.
            if (root is null && XamlRoot is { } current)
            {
                root = current;
                root.Changed += RootChanged;
            }
            Draw();
        };
        Unloaded += (_, _) =>
        {
            if (root is not null)
            {
                // The root's event would otherwise keep holding this control.
                root.Changed -= RootChanged;
            }
            root = null;
        };
    }
    private void RootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => Draw();
    /// <summary>
    /// Shows the given mark, or hides the control when there is
    /// none.
    /// </summary>
    public void Show(AiMark? mark)
    {
        this.mark = mark;
        Draw();
    }

    private void Draw()
    {
        AiMark? mark = this.mark;
        Visibility = mark is null ? Visibility.Collapsed : Visibility.Visible;
        if (mark is not { } shownMark)
        {
            // Cleared so that showing the same mark again draws it afresh.
            drawn = null;
            glyph.Source = null;
            return;
        }
        // Outside a tree there is no scale to cut against; the Loaded handler draws again.
        if (XamlRoot is not { } rootOfCard)
        {
            return;
        }
        double scale = rootOfCard.RasterizationScale;
        if (drawn is var (drawnMark, drawnScale) && drawnMark == shownMark && drawnScale == scale)
        {
            return;
        }
        // Recorded before the read ends, so Later can tell whether its result is still wanted.
        drawn = (shownMark, scale);
        // The corner offset and the glyph side land on whole
        // device pixels.
        corner.X = ScreenPixels.Whole(-7, scale);
        corner.Y = ScreenPixels.Whole(5, scale);
        int pixels = ScreenPixels.Side(GlyphSide, scale);
        // The previous mark's glyph is cleared while the next
        // one reads.
        glyph.Source = null;
        Task<GlyphMask?> reading = Mask(shownMark);
        // A finished read is put at once, so a kept mask shows with no empty frame.
        if (reading.IsCompletedSuccessfully)
        {
            Put(shownMark, pixels, scale, reading.Result);
        }
        else
        {
            // The reading lasts a resource read and a decode on
            // the first use only.
            _ = Later(reading, shownMark, pixels, scale);
        }
    }

    private async Task Later(Task<GlyphMask?> read, AiMark ai, int pixels, double scale)
    {
        GlyphMask? result = await read;
        // Only the mark and scale still recorded in drawn may be put; a read that ends after the
        // mark or the window's scale has changed is dropped.
        if (drawn is var (drawnMark, drawnScale) && drawnMark == ai && drawnScale == scale)
        {
            Put(ai, pixels, scale, result);
        }
    }

    private void Put(AiMark ai, int pixels, double scale, GlyphMask? mask)
    {
        if (mask is null)
        {
            return;
        }
        GlyphMask drawn = mask.Scaled(pixels);
        if (!Bitmaps.TryGetValue((ai, pixels), out ImageSource? source))
        {
            Bitmaps[(ai, pixels)] = source = Bitmap(drawn);
        }
        // The longer side fills the pixel count, and dividing by the scale gives the size in view
        // units, so each bitmap pixel meets one device pixel. For example, 20 by 16 pixels at
        // scale 2 gives 10 by 8.
        double factor = (double)pixels / Math.Max(drawn.Width, drawn.Height);
        glyph.Width = drawn.Width * factor / scale;
        glyph.Height = drawn.Height * factor / scale;
        glyph.Source = source;
    }

    private static ImageSource? Bitmap(GlyphMask mask)
    {
        try
        {
            WriteableBitmap bitmap = new(mask.Width, mask.Height);
            mask.Bgra(Look.TextColor.R, Look.TextColor.G, Look.TextColor.B)
                .CopyTo(bitmap.PixelBuffer);
            bitmap.Invalidate();
            return bitmap;
        }
        catch (Exception ex) when (ex is COMException or ArgumentException)
        {
            Readings.Note("AI session mark: " + ex.Message);
            return null;
        }
    }

    private static Task<GlyphMask?> Mask(AiMark mark)
    {
        if (!Masks.TryGetValue(mark, out Task<GlyphMask?>? read))
        {
            // The task is kept rather than its result, so callers asking while a read is running
            // share that one read. A read that ended in null stays null for that mark.
            Masks[mark] = read = Read(mark);
        }
        return read;
    }

    private static async Task<GlyphMask?> Read(AiMark mark)
    {
        try
        {
            using System.IO.Stream? stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(OwnerHand.LogoResource(mark));
            if (stream is null)
            {
                return null;
            }
            MemoryStream copy = new();
            stream.CopyTo(copy);
            // CopyTo leaves the position at the end, and the decoder reads from here.
            copy.Position = 0;
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(copy.AsRandomAccessStream());
            // Straight alpha, no colour management and no EXIF turn give the pixels as the file
            // holds them.
            PixelDataProvider pixels = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                new BitmapTransform(), ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage);
            return ProviderGlyph.Mask(
                pixels.DetachPixelData(), (int)decoder.PixelWidth, (int)decoder.PixelHeight,
                OwnerHand.Tones(mark));
        }
        catch (Exception ex) when (ex is COMException or IOException or ArgumentException or InvalidOperationException)
        {
            Readings.Note("AI session mark: " + ex.Message);
            return null;
        }
    }
}
