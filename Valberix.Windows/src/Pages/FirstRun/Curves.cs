namespace Valberix.Windows.Pages.FirstRun;

/// <summary>
/// CSS-style cubic Bézier easings, solved for progress at a given time by bisection.
/// </summary>
internal static class Curves
{
    /// <summary>Straight progress, clamped to the range from nought to one.</summary>
    public static readonly Func<double, double> Linear = static x => Math.Clamp(x, 0.0, 1.0);

    /// <summary>
    /// Solves x(t) = x for t by halving [0, 1], which needs x1 and x2 within [0, 1] so that x(t)
    /// only rises; 40 halvings narrow t to about 1e-12 if the 1e-7 match does not come first.
    /// </summary>
    public static Func<double, double> Bezier(double x1, double y1, double x2, double y2) => x =>
    {
        // Inputs outside 0 to 1 are pinned to the end values.
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        var (a, b, t) = (0.0, 1.0, x);
        for (var i = 0; i < 40; i++)
        {
            t = (a + b) / 2;
            var cx = Cubic(t, x1, x2);
            if (Math.Abs(cx - x) < 1e-7) break;
            if (cx < x) a = t; else b = t;
        }
        return Cubic(t, y1, y2);
    };
    /// <summary>
    /// One coordinate of a cubic Bézier whose end points are fixed at 0 and 1.
    /// </summary>
    private static double Cubic(double t, double p1, double p2) => 3 * (1 - t) * (1 - t) * t * p1 + 3 * (1 - t) * t * t * p2 + t * t * t;

    /// <summary>Ease-in-out — breathing and rocking.</summary>
    public static readonly Func<double, double> EaseInOut = Bezier(0.42, 0, 0.58, 1);
    /// <summary>Ease-out — the words coming to rest.</summary>
    public static readonly Func<double, double> EaseOut = Bezier(0, 0, 0.58, 1);
    /// <summary>Arrive — a mark growing in.</summary>
    public static readonly Func<double, double> Arrive = Bezier(0.16, 1, 0.30, 1);
    /// <summary>Draw — a spoke growing.</summary>
    public static readonly Func<double, double> Draw = Bezier(0.30, 0.70, 0.20, 1);
    /// <summary>Travel — a dot along the spoke.</summary>
    public static readonly Func<double, double> Travel = Bezier(0.40, 0, 0.20, 1);
    /// <summary>Turn — the agent's mark turning through its measure, entering more gently than
    /// Draw.</summary>
    public static readonly Func<double, double> Turn = Bezier(0.30, 0, 0.20, 1);
    /// <summary>Look.</summary>
    public static readonly Func<double, double> Look = Bezier(0.20, 0.80, 0.20, 1);

    /// <summary>Between from and to at a moment, along a curve.</summary>
    public static double Between(double now, double start, double seconds, double from, double to, Func<double, double> curve) =>
        now <= start ? from : now >= start + seconds ? to : from + (to - from) * curve((now - start) / seconds);
}
