using System;

namespace Valberix.Core;

/// <summary>The two facts every feed row needs from the wall clock: the zone
/// that decides which calendar day a stamp is on, and the culture that decides
/// how dates and times are written.</summary>
public sealed record ScreenContext(TimeZoneInfo Zone, System.Globalization.CultureInfo Culture)
{
    /// The machine's zone and the current culture, read once.
    public static ScreenContext Local => new(TimeZoneInfo.Local, System.Globalization.CultureInfo.CurrentCulture);

    /// The calendar day a unix time falls on, in Zone.
    public DateTime Day(double unix) => LocalTime(unix).Date;

    /// The wall-clock time of a unix time, in Zone.
    public DateTime LocalTime(double unix) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UnixEpoch.AddSeconds(unix), Zone);

    /// The unix time of a wall-clock time in Zone; the value's own kind is
    /// ignored so it is always read as a time in Zone.
    public double Unix(DateTime localDay) =>
        (TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(localDay, DateTimeKind.Unspecified), Zone)
         - DateTime.UnixEpoch).TotalSeconds;
}
