namespace Valberix.Core;

/// <summary>
/// One step of waiting for the daemon's change file to move.
/// </summary>
public readonly record struct WakeAnswer(WakeAnswer.Kinds Kind, double At = 0)
{
    public enum Kinds
    {
        /// <summary>Nothing answered this run: read now.</summary>
        Now,

        /// <summary>
        /// Seen before, inside the window: hold and ask at <see cref="At"/>.
        /// </summary>
        At,

        /// <summary>A held wake is pending already: fold into it.</summary>
        Folded,
    }

    public static WakeAnswer Now => new(Kinds.Now);
    public static WakeAnswer Folded => new(Kinds.Folded);
    /// <summary>
    /// At carries a time only for Kinds.At; the other kinds leave it 0.
    /// </summary>
    public static WakeAnswer Later(double at) => new(Kinds.At, at);
}

/// <summary>
/// Limits how often a change is announced: one wake per <c>Interval</c>, taken
/// at the start of the window it opens and not at the end of one. A wake
/// inside the window is held until the window ends, and any further wake while
/// one is held is folded into it.
/// </summary>
public sealed class WakeCap
{
    /// <summary>
    /// The interval is in the same seconds as the times passed to Wake and Fired.
    /// </summary>
    public WakeCap(double interval = 2)
    {
        Interval = interval;
    }

    public double Interval { get; }
    /// <summary>Seconds.</summary>
    public double? Last { get; private set; }
    public bool Held { get; private set; }

    /// <summary>What to do with a wake at <paramref name="now"/>.</summary>
    public WakeAnswer Wake(double now)
    {
        // A wake is already held: fold this one into it.
        if (Held)
            return WakeAnswer.Folded;
        // With interval 2 and last 10: a wake at 11 is held for 12, one at 11.5 folds, and one at
        // 12 is answered now, since the test is strictly less.
        if (Last is double last && now - last < Interval)
        {
            // Last is left alone while held; the firing time moves it.
            Held = true;
            return WakeAnswer.Later(last + Interval);
        }
        Last = now;
        return WakeAnswer.Now;
    }

    /// <summary>Call when the held wake fires.</summary>
    public void Fired(double now)
    {
        // Until this runs, every wake folds, so a held wake that is never fired silences the cap.
        Held = false;
        Last = now;
    }

    /// <summary>
    /// Forget the held state across a start/stop cycle, so the next session's
    /// first wake is answered fresh.
    /// </summary>
    public void Reset()
    {
        Last = null;
        Held = false;
    }
}
