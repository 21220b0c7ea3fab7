namespace Valberix.Core;

/// <summary>
/// The live-change channel everything else here serves: the ceiling on how
/// often a waker is allowed to answer, and how long a read waits.
///
/// Every number is a seconds value, so the names carry the contract.
/// </summary>
public static class LiveChanges
{
    /// <summary>
    /// The name the tools take this channel under, and the name they answer it
    /// by. Spelled in one place for the same reason the numbers are: the two
    /// sides have to agree, so a typo on either of them is the same as the
    /// feature being absent from that side.
    /// </summary>
    public const string Feature = "live_changes";

    /// <summary>
    /// How long a read asks the daemon to hold the file.
    /// </summary>
    public const int Wait = 20;

    /// <summary>
    /// The most often an answer counts as a change -- one every two seconds.
    /// </summary>
    public const double Cap = 2;

    /// <summary>
    /// The poll interval used when no report of a change has been answered, so
    /// the file is still checked while nothing that understands it is awake.
    /// </summary>
    public const double Poll = 3;

    /// <summary>
    /// How long before the next read one is armed, given when the last one
    /// answered. Capped at <paramref name="every"/> so a clock that has not
    /// reached that read yet asks that long rather than not at all, and at zero
    /// so one that has run past it asks now. No <paramref name="last"/> means
    /// ask now.
    /// </summary>
    public static double UntilRead(double? last, double now, double every = Poll)
    {
        // Nothing answered yet, so read at once.
        if (last is not double last_at)
            return 0;
        // With every 3 and last 10: now 11 gives 2, now 14 gives 0, and now 8 (a clock behind the
        // last answer) gives 5, held to 3.
        return Math.Min(every, Math.Max(0, every - (now - last_at)));
    }
}
