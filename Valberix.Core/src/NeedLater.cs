using System.Globalization;

namespace Valberix.Core;

/// <summary>The page lets a person say when they will be back. Neither client may choose
/// its own phrase: each is handed the same labels, in the same order, with the same
/// time stated both in the user's own words and as a machine can read it.</summary>
public sealed record LaterChoice(string Label, string Time, double Until)
{
    /// <summary>
    /// Label and time joined, e.g. "Tomorrow morning, 09:00".
    /// </summary>
    public string Spoken => Label + ", " + Time;
}

public static class NeedLater
{
    public const string Feature = "need_later";
    public const string ButtonWords = "Later";
    public const string MenuHeader = "Show it again";
    /// <summary>"back at {0}" means "will return at {0}".</summary>
    public const string BackAtToday = "back at {0}";
    public const string BackAtTomorrow = "back tomorrow at {0}";
    /// <summary>
    /// Here {0} is ShortTime's output, which already names the day.
    /// </summary>
    public const string BackAtLater = "back {0}";
    /// <summary>"“{0}”: {1}" is the name of something in the list, then what to do.</summary>
    public const string RequestWords = "“{0}”: {1}";

    /// <summary>
    /// Offers up to four return times in a fixed order: in one hour, this evening, tomorrow 09:00
    /// and Monday 09:00. Times are in seconds, so one hour is now + 3600.
    /// </summary>
    public static IReadOnlyList<LaterChoice> Choices(double now, ScreenContext context)
    {
        var today = context.Day(now);
        var tomorrow = today.AddDays(1);
        var candidates = new List<(string Label, double Until)>
        {
            ("In 1 hour", now + 3600),
        };
        var evening = context.Unix(today.AddHours(18));
        // Offered only when 18:00 today is at least 1800 s (30 min) away, so it is left out at
        // 17:45 and at any time after 18:00.
        if (evening - now >= 1800) candidates.Add(("This evening", evening));
        candidates.Add(("Tomorrow morning", context.Unix(tomorrow.AddHours(9))));
        // When tomorrow is Monday, Monday 09:00 is the same moment as "Tomorrow morning", so it is
        // not offered twice.
        if (tomorrow.DayOfWeek != DayOfWeek.Monday)
        {
            // Days from today to Monday. Wednesday (3) gives (1 - 3 + 7) % 7 = 5. Monday gives 0,
            // which becomes 7, so it means next week's Monday.
            var ahead = (1 - (int)today.DayOfWeek + 7) % 7;
            candidates.Add(("Monday morning", context.Unix(today.AddDays(ahead == 0 ? 7 : ahead).AddHours(9))));
        }
        // The candidates keep their order, so every client lists them the same way.
        return candidates.ConvertAll(t => new LaterChoice(t.Label, MenuTime(t.Until, now, context), t.Until));
    }

    /// <summary>Named from the iPhone's own closure reason, so the two say the same thing.</summary>
    public static string BackLabel(double until, double now, ScreenContext context)
        => context.Day(until) == context.Day(now)
            ? "Back at " + ShortTime(until, now, context)
            : "Back " + ShortTime(until, now, context);

    /// <summary>A time of day, qualified only by the day when it is not today.</summary>
    public static string MenuTime(double until, double now, ScreenContext context)
    {
        var local = context.LocalTime(until);
        // Hours and minutes use the invariant culture in 24-hour form. Only the weekday follows
        // context.Culture.
        var time = local.ToString("HH':'mm", CultureInfo.InvariantCulture);
        // Today and tomorrow show the bare time. Later days get the weekday in front.
        return local.Date <= context.Day(now).AddDays(1)
            ? time
            : local.ToString("ddd", context.Culture) + " " + time;
    }

    /// <summary>The same moment stated as a person would say it: "back at 09:00",
    /// "back tomorrow at 09:00", "back Wed 09:00". Named from the record's own closure
    /// reason, so the page and the iPhone say the same thing without comparing clocks.</summary>
    public static string BackAt(double until, double now, ScreenContext context)
    {
        var local = context.LocalTime(until);
        var day = context.Day(now);
        var time = local.ToString("HH':'mm", CultureInfo.InvariantCulture);
        if (local.Date == day) return string.Format(CultureInfo.InvariantCulture, BackAtToday, time);
        if (local.Date == day.AddDays(1)) return string.Format(CultureInfo.InvariantCulture, BackAtTomorrow, time);
        return string.Format(CultureInfo.InvariantCulture, BackAtLater, ShortTime(until, now, context));
    }

    /// <summary>"“Hero title”: title" — the thing in the list, then what to do with it.
    /// With no title it is the words alone, as the iPhone sends when none was shown.</summary>
    public static string RequestName(string? title, string words)
        => title is null
            ? words
            : string.Format(CultureInfo.InvariantCulture, RequestWords, title, words);

    /// <summary>
    /// Bare time for today, "Tomorrow" and the time, the weekday and time within six days, and the
    /// month and day beyond that.
    /// </summary>
    public static string ShortTime(double until, double now, ScreenContext context)
    {
        var local = context.LocalTime(until);
        var day = context.Day(now);
        var time = local.ToString("HH':'mm", CultureInfo.InvariantCulture);
        if (local.Date == day) return time;
        if (local.Date == day.AddDays(1)) return "Tomorrow " + time;
        // Six days is 518400 s. Within that span each weekday name points to one date. Past it,
        // only the month and day are shown, with no time.
        if (until - now < 6 * 86400)
            return local.ToString("ddd", context.Culture) + " " + time;
        // MonthDayPattern's full month name is shortened to MMM.
        return local.ToString(context.Culture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM"),
            context.Culture);
    }
}
