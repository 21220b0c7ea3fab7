namespace Valberix.Core;

/// <summary>The second-click try-again rule: a press arms only on an arming
/// screen, only when it follows a prior press inside the time window and within
/// the control's frame. A per-bridge sequence: <c>Is()</c> reads the arming press
/// and leaves it the prior press for the next one.</summary>
public sealed class SecondClick
{
    private readonly bool atHand;
    private readonly Func<ulong> time;
    private readonly Func<double> width, height;
    /// <summary>
    /// pressed is the press not yet checked; lastPress is the one the next check compares against.
    /// </summary>
    private (ulong At, double X, double Y)? pressed, lastPress;

    public SecondClick(bool atHand, Func<ulong> time, Func<double> width, Func<double> height)
    {
        this.atHand = atHand;
        this.time = time;
        this.width = width;
        this.height = height;
    }

    /// <summary>The screen is presenting question cards (checked when the arming
    /// press resolves): one arms even off-hand.</summary>
    public bool Questions { get; set; }

    /// <summary>A press on the show-again control (its own Pressed handler).</summary>
    public void Pressed(ulong at, double x, double y) => pressed = (at, x, y);

    /// <summary>The arming check: a press counts only on an arming screen,
    /// with a prior press on it inside the second-tap window and within half
    /// the control's frame. Every check consumes the press and keeps it as
    /// the prior press.</summary>
    public bool Is()
    {
        // Both fields shift before any early return, so every check advances the sequence even on
        // a screen that cannot arm, and a check with no new press leaves no prior press.
        var press = pressed; pressed = null;
        var prev = lastPress; lastPress = press;
        // A later press stamped earlier never arms; this also keeps the unsigned subtraction below
        // from wrapping.
        if (!(atHand || Questions) || press is not (var at, var px, var py) || prev is not (var lt, var lx, var ly) || at < lt) return false;
        // The window is strict. Half the frame each way: with width 40 the presses may be up to 20
        // apart.
        return at - lt < time()
               && Math.Abs(px - lx) * 2 <= width() && Math.Abs(py - ly) * 2 <= height();
    }
}
