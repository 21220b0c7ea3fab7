using System;

namespace Valberix.Core;

/// The words a feed shows for a time, formatted in the context's culture.
public static class TimeWords
{
    /// A row's time: the time of day for today, "Yesterday", the weekday
    /// within a week, and the short date beyond that.
    public static string RowTime(double timestamp, double now, ScreenContext context)
    {
        DateTime at = context.LocalTime(timestamp);
        // This counts calendar days in Zone, not 24-hour spans. A stamp at 23:50 seen at 00:10 is
        // 1 day old, "Yesterday". A stamp in the future gives 0 or less and shows its time.
        int daysOld = (context.Day(now) - at.Date).Days;
        var format = context.Culture.DateTimeFormat;
        if (daysOld <= 0) return at.ToString(format.ShortTimePattern, context.Culture);
        if (daysOld == 1) return "Yesterday";
        // Days 2 to 6 show the weekday name, so no weekday can repeat.
        if (daysOld < 7) return at.ToString("dddd", context.Culture);
        return at.ToString(format.ShortDatePattern, context.Culture);
    }

    /// How long ago a time was: "Just now", minutes under an hour, hours
    /// under a day, days under a week, then a month-and-day date, with the
    /// year when it is another year.
    public static string Age(double time, double now, ScreenContext context)
    {
        // A time ahead of now is clamped to 0 and reads "Just now".
        double seconds = Math.Max(0, now - time);
        if (seconds < 60) return "Just now";
        // Counts are truncated: 119 seconds is "1 min ago", 7199 seconds is "1 h ago".
        if (seconds < 3600) return $"{(int)(seconds / 60)} min ago";
        if (seconds < 86400) return $"{(int)(seconds / 3600)} h ago";
        if (seconds < 604800)
        {
            int days = (int)(seconds / 86400);
            return days == 1 ? "1 day ago" : $"{days} days ago";
        }
        DateTime at = context.LocalTime(time);
        // The culture's month-and-day pattern with a short month name; a
        // pattern that starts with the month gets ", yyyy", any other " yyyy".
        string pattern = context.Culture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM");
        // Years are compared in Zone, so a December stamp seen in January gets its year.
        if (at.Year != context.LocalTime(now).Year)
            pattern += pattern.TrimStart('\'').StartsWith('M') ? ", yyyy" : " yyyy";
        return at.ToString(pattern, context.Culture);
    }

    /// A full label for a time: the long date without the weekday and with a
    /// short month name, then " at " and the short time.
    public static string DateAndTime(double time, ScreenContext context)
    {
        DateTime at = context.LocalTime(time);
        // For example, en-US "dddd, MMMM d, yyyy" becomes "MMM d, yyyy".
        string pattern = context.Culture.DateTimeFormat.LongDatePattern.Replace("dddd, ", "").Replace("dddd ", "").Replace("MMMM", "MMM");
        return at.ToString(pattern, context.Culture) + " at " + at.ToString(context.Culture.DateTimeFormat.ShortTimePattern, context.Culture);
    }
}
