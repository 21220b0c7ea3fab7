namespace Valberix.Windows.Fleet;

/// <summary>
/// How the first window opens: bigger than the comfortable reading width,
/// shorter than the screen, centred on it with the window's own margins
/// outside. On a screen without room for that the window opens maximized,
/// the largest window the screen's own workspace holds.
/// </summary>
internal static class WindowPlace
{
    /// <summary>
    /// Both sizes are in the app's points; First multiplies them by the screen's scale to get
    /// pixels.
    /// </summary>
    public const double FirstWidth = 1440;
    public const double FirstHeight = 900;

    /// <summary>
    /// The screen the window opens on, in screen pixels, with the
    /// scale that makes those pixels the app's points.
    /// </summary>
    public readonly record struct Screen(Box WorkArea, double Scale);

    /// <summary>A rectangle of pixels: where the screen is, or where the window goes.</summary>
    public readonly record struct Box(int X, int Y, int Width, int Height);

    /// <summary>
    /// How the window opens: on a screen bigger than the window's fixed
    /// size, its exact dimensions, centred with the window's own margins
    /// outside; otherwise maximized, which is the largest window the
    /// workspace holds. <i>Outer</i> is what <c>AppWindow.Move</c> takes.
    /// </summary>
    public static Opening First(Screen screen, (int X, int Y) frame)
    {
        // The work area is in pixels and may start away from 0,0, for example on a second screen
        // or beside a top or left taskbar.
        var available = screen.WorkArea;

        // A screen too small for the fixed window opens it maximized,
        // at the largest size that fits.
        if (available.Width / screen.Scale <= FirstWidth || available.Height / screen.Scale <= FirstHeight)
            return new(Outer: null, Maximized: true);

        // The frame margins are already pixels, so they are added after scaling. For example, at
        // scale 1.25 the width is 1800 plus frame.X.
        var width = (int)Math.Round(FirstWidth * screen.Scale) + frame.X;
        var height = (int)Math.Round(FirstHeight * screen.Scale) + frame.Y;

        // The centred rectangle has to lie inside the workspace, or it
        // reaches under the taskbar; then the window is the largest the
        // workspace holds.
        if (available.Width < width || available.Height < height)
            return new(Outer: null, Maximized: true);

        // The offsets are relative to the work area's own origin. Integer division puts an odd
        // leftover pixel on the right or bottom.
        return new(
            new Box(
                available.X + (available.Width - width) / 2,
                available.Y + (available.Height - height) / 2,
                width,
                height),
            Maximized: false);
    }

    /// <summary>How the window opens: where it goes and whether it comes up maximized.</summary>
    public sealed record Opening(Box? Outer, bool Maximized);
}
