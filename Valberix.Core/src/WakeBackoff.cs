namespace Valberix.Core;

/// <summary>
/// Backoff for a watch: setbacks sleep exponentially up to 30 seconds so a
/// failing call doesn't spin the run.
/// </summary>
public static class WakeBackoff
{
    /// <summary>
    /// The next delay after <paramref name="failures"/> consecutive setbacks: 1s, 2s,
    /// 4s, 8s, 16s, then 30s for every one after that, jittered by ±20% so many
    /// agents do not retry in lockstep, and kept between 1s and 30s.
    /// <paramref name="jitter"/> is 0..1 and picks where in the window the delay
    /// falls; it is a parameter so the curve is a fact rather than a range a test
    /// has to settle for.
    /// </summary>
    public static double Delay(int failures, double jitter)
    {
        // Zero or fewer setbacks means no delay at all.
        if (failures <= 0)
            return 0;
        // The exponent stops at 5, so a long run of failures never grows Pow: 1, 2, 4, 8, 16, then
        // 32 cut to 30.
        var shape = Math.Min(30, Math.Pow(2, Math.Min(failures, 6) - 1));
        // Jitter is clamped to 0..1, a factor of 0.8..1.2. At the ends the band is one-sided:
        // failure 1 at jitter 0 gives 0.8, raised to 1, and failure 6 at jitter 1 gives 36, cut to
        // 30.
        return Math.Min(30, Math.Max(1, shape * (0.8 + 0.4 * Math.Min(Math.Max(jitter, 0), 1))));
    }
}

/// <summary>
/// One step of a watch: ask found something, came up empty, or didn't check.
/// </summary>
public readonly record struct WatchStep(WatchStep.Kinds Kind, double Pause = 0)
{
    public enum Kinds
    {
        /// <summary>The daemon says the watched datum moved: re-read it.</summary>
        Wake,

        /// <summary>The daemon answered, and the watched datum has not moved.</summary>
        Wait,

        /// <summary>The question did not come back usefully; retry after <see cref="Pause"/> seconds.</summary>
        Pause,
    }

    public static WatchStep Wake => new(Kinds.Wake);
    public static WatchStep Wait => new(Kinds.Wait);
    public static WatchStep PauseFor(double seconds) => new(Kinds.Pause, seconds);
}

/// <summary>
/// Remembers from which token a watch has already been answered, so every answer is a
/// wake for something not yet seen and nothing else.
/// </summary>
public sealed class LiveWatch
{
    /// <summary>
    /// A new watch starts with no setbacks.
    /// </summary>
    public LiveWatch(LiveToken from) => Since = from;

    /// <summary>The token most recently answered.</summary>
    public LiveToken Since { get; private set; }

    /// <summary>
    /// How many setbacks have come in a row.
    /// </summary>
    public int Failures { get; private set; }

    /// <summary>
    /// What to do with an answered watch and how long it waited.
    /// </summary>
    public WatchStep Answered(LiveToken token, double seconds, double jitter)
    {
        // Compared before Since is overwritten, or nothing would ever wake.
        bool moved = token.Wakes(Since);
        // Every answered token becomes the baseline, so activity-only moves never pile up into a
        // later wake.
        Since = token;
        if (moved)
        {
            Failures = 0;
            return WatchStep.Wake;
        }
        // Came straight back without a change: a setback, so back off before
        // asking again.
        if (seconds < 1)
            return WatchStep.PauseFor(Failed(jitter));

        // An answer that held at least a second counts as healthy and ends the streak; one under a
        // second adds a failure instead.
        Failures = 0;
        return WatchStep.Wait;
    }

    /// <summary>A setback: grow the next wait exponentially and leave it at that.</summary>
    public double Failed(double jitter)
    {
        Failures += 1;
        return WakeBackoff.Delay(Failures, jitter);
    }
}
