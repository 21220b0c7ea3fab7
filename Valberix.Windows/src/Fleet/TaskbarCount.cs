/*
 * Draws a count as an overlay icon on a window's taskbar button. The caller's words callback puts
 * the text into a XAML element, which is rasterized, turned into a GDI icon and handed to the
 * shell's ITaskbarList3. A Phase record tracks whether an icon is showing, a drawing is in flight
 * or the object is disposed. A rising draw number lets a later Show call take over from one still
 * awaiting its render. Each icon handle is owned either by the showing phase or by the local
 * created variable, which the finally block frees unless ownership has moved to the phase.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

namespace Valberix.Windows.Fleet;

// The count drawn as an overlay icon on the window's taskbar button.
internal sealed partial class TaskbarCount : IDisposable
{
    private readonly nint window;
    private readonly FrameworkElement badge;
    private readonly Action<string> words;
    private ITaskbarList3? taskbar;
    /// <summary>
    /// Each Show call that gets past the phase check takes the next number, so Current can tell
    /// whether that call is still the latest draw.
    /// </summary>
    private long draws;

    /// <summary>
    /// The default value (null Count, zero Icon) means no overlay is shown.
    /// </summary>
    private readonly record struct Overlay(string Count, nint Icon);

    /// <summary>
    /// The private constructor limits Phase to the three nested records, so Show's default branch
    /// is reached only by Disposed.
    /// </summary>
    private abstract record Phase
    {
        private Phase()
        {
        }

        public sealed record Showing(Overlay On) : Phase;
        /// <summary>
        /// On is the icon still on screen, to be freed once replaced or restored if this draw
        /// fails.
        /// </summary>
        public sealed record Drawing(Overlay On, long Draw, string Count) : Phase;
        public sealed record Disposed() : Phase;
    }

    /// <summary>
    /// Starts with nothing shown, so Show(null) on a fresh instance returns at once because null
    /// equals the default Count.
    /// </summary>
    private Phase phase = new Phase.Showing(default);

    public TaskbarCount(nint window, FrameworkElement badge, Action<string> words)
    {
        this.window = window;
        this.badge = badge;
        this.words = words;
    }

    // A count that arrives while one is already drawing wins once it lands; nothing draws
    // after a disposal.
    public async Task Show(string? count, string? sentence)
    {
        Overlay original;
        switch (phase)
        {
            case Phase.Drawing drawing:
                // A repeat of the count being drawn draws nothing; a return to the shown count
                // keeps the shown icon and drops the pending drawing.
                if (drawing.Count == count)
                {
                    return;
                }
                if (drawing.On.Count == count)
                {
                    phase = new Phase.Showing(drawing.On);
                    return;
                }
                original = drawing.On;
                break;
            case Phase.Showing showing:
                if (showing.On.Count == count)
                {
                    return;
                }
                original = showing.On;
                break;
            default:
                return;
        }
        // Example: call A takes draw 1 and awaits RenderAsync, then call B takes 2 and sets
        // Drawing with 2, so when A resumes, Current(1) is false and A stops.
        var draw = ++draws;
        nint created = 0;
        try
        {
            // The COM object is created on first use; if that throws, the catch below restores the
            // original phase.
            taskbar ??= Make();
            if (count is null)
            {
                // A null count removes the overlay and frees the old icon without rendering
                // anything.
                phase = new Phase.Showing(default);
                taskbar.SetOverlayIcon(window, 0, null);
                Free(original.Icon);
                return;
            }
            phase = new Phase.Drawing(original, draw, count);
            // Two digits fit.
            words(int.TryParse(count, out var n) && n > 99 ? "99" : count);
            // Measures the new text before rendering, so the bitmap shows this count and not the
            // previous one.
            badge.UpdateLayout();
            var drawn = new RenderTargetBitmap();
            // The actual pixel size can differ from the requested 32 by 32, so Icon is given
            // PixelWidth and PixelHeight.
            await drawn.RenderAsync(badge, 32, 32);
            var pixels = (await drawn.GetPixelsAsync()).ToArray();
            // Another count drew while these pixels were converting; its icon is the
            // live one, and this one is discarded.
            if (!Current(draw))
            {
                return;
            }
            created = Icon(pixels, drawn.PixelWidth, drawn.PixelHeight);
            if (created == 0)
            {
                // Icon creation failed; the original icon is still on the taskbar, so it stays the
                // shown one.
                phase = new Phase.Showing(original);
                return;
            }
            taskbar.SetOverlayIcon(window, created, sentence ?? count);
            // Ownership of the new handle moves to the phase; zeroing created stops the finally
            // block from destroying it.
            phase = new Phase.Showing(new Overlay(count, created));
            created = 0;
            // The old icon is destroyed only after the shell has been given its replacement.
            Free(original.Icon);
            drawn = null;
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException or ArgumentException)
        {
            Readings.Note($"taskbar count: {exception.Message}");
            // Unless a newer draw began while this one was failing, which owns the phase now.
            if (Current(draw))
            {
                phase = new Phase.Showing(original);
            }
        }
        finally
        {
            if (created != 0)
            {
                // Destroys an icon that was made but never handed to the phase, for example when
                // SetOverlayIcon throws.
                Free(created);
            }
        }
    }

    /// <summary>
    /// False after a newer draw, after a return to the shown count, and after disposal, so a stale
    /// call stops at its next check.
    /// </summary>
    private bool Current(long draw) => phase is Phase.Drawing at && at.Draw == draw;

    public void Dispose()
    {
        var was = phase;
        // Set before freeing, so a Show call still awaiting its render sees Current as false when
        // it resumes and makes no icon.
        phase = new Phase.Disposed();
        switch (was)
        {
            case Phase.Showing showing: Free(showing.On.Icon); break;
            case Phase.Drawing drawing: Free(drawing.On.Icon); break;
        }
    }

    private static void Free(nint icon)
    {
        if (icon != 0)
        {
            DestroyIcon(icon);
        }
    }

    private static ITaskbarList3 Make()
    {
        var list = (ITaskbarList3)new TaskbarList();
        list.HrInit();
        return list;
    }

    // Top-down 32-bit colour bitmap with a monochrome mask.
    private static nint Icon(byte[] bgra, int width, int height)
    {
        // A negative height makes the bitmap top-down, matching the row order of the rendered
        // pixels; 40 is the BITMAPINFOHEADER size.
        var info = new BitmapInfo { Size = 40, Width = width, Height = -height, Planes = 1, BitCount = 32 };
        var bits = CreateDIBSection(0, ref info, 0, out var raw, 0, 0);
        if (bits == 0 || raw == 0)
        {
            if (bits != 0) DeleteObject(bits);
            return 0;
        }
        // bgra must hold width × height × 4 bytes, which is what a 32-bit render of that size
        // gives.
        Marshal.Copy(bgra, 0, raw, bgra.Length);
        // CreateIconIndirect requires a mask bitmap even when the colour bitmap carries alpha.
        var mask = CreateBitmap(width, height, 1, 1, 0);
        var icon = new IconInfo { IsIcon = true, Mask = mask, Color = bits };
        var made = CreateIconIndirect(ref icon);
        // CreateIconIndirect copies both bitmaps into the icon, so they are deleted whether or not
        // made is zero, which means failure.
        DeleteObject(bits);
        DeleteObject(mask);
        return made;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfo
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant, Colors;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        [MarshalAs(UnmanagedType.Bool)] public bool IsIcon;
        public int HotspotX, HotspotY;
        public nint Mask, Color;
    }

    [DllImport("gdi32.dll")] private static extern nint CreateDIBSection(nint dc, ref BitmapInfo info, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] private static extern nint CreateBitmap(int width, int height, uint planes, uint bitCount, nint bits);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint handle);
    [DllImport("user32.dll")] private static extern nint CreateIconIndirect(ref IconInfo icon);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);

    // shobjidl_core, in vtable order.
    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(nint window);
        void DeleteTab(nint window);
        void ActivateTab(nint window);
        void SetActiveAlt(nint window);
        void MarkFullscreenWindow(nint window, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(nint window, ulong completed, ulong total);
        void SetProgressState(nint window, int flags);
        void RegisterTab(nint tab, nint main);
        void UnregisterTab(nint tab);
        void SetTabOrder(nint tab, nint before);
        void SetTabActive(nint tab, nint main, uint reserved);
        void ThumbBarAddButtons(nint window, uint count, nint buttons);
        void ThumbBarUpdateButtons(nint window, uint count, nint buttons);
        void ThumbBarSetImageList(nint window, nint images);
        /// <summary>
        /// A zero icon removes the overlay; the description is the accessibility text for it.
        /// </summary>
        void SetOverlayIcon(nint window, nint icon, [MarshalAs(UnmanagedType.LPWStr)] string? description);
        void SetThumbnailTooltip(nint window, [MarshalAs(UnmanagedType.LPWStr)] string? tip);
        void SetThumbnailClip(nint window, nint clip);
    }
}
