using System;

namespace Valberix.Core.Members;

/// <summary>
/// The hub's in-range times — one definition for every reader, so all
/// of them agree on what a readable time is.
/// </summary>
public static class SharedLinkTimes
{
    /// <summary>
    /// The earliest and latest readable unix times: 0001-01-02 00:00:00
    /// through 9999-12-30 23:59:59, a day inside the representable range
    /// on each side, so converting into any zone stays in range. Anything
    /// outside is refused.
    /// </summary>
    public const long First = -62135510400;

    /// <summary>
    /// 9999-12-30 23:59:59 UTC; the next second is refused.
    /// </summary>
    public const long Last = 253402214399;

    /// <summary>
    /// Local time for an in-range time, in the zone the caller says
    /// applies. A null answer means the time is outside the range.
    /// </summary>
    public static DateTimeOffset? Local(long at, TimeZoneInfo zone)
    {
        // Both bounds are inclusive, so First and Last themselves are accepted.
        if (at is < First or > Last)
        {
            return null;
        }

        // The bounds keep FromUnixTimeSeconds and the zone shift from throwing
        // ArgumentOutOfRangeException. The zone must not be null.
        return TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(at), zone);
    }
}
