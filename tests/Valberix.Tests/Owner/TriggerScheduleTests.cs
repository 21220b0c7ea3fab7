using Valberix.Owner.Agents;

namespace Valberix.Tests.Owner;

public sealed class TriggerScheduleTests
{
    private static FleetTrigger Rule(string state, TriggerSchedule schedule, DateTimeOffset next) =>
        new(7, "wren", state, 1, schedule, new TriggerTask("Weekly report", "Sum up the week.", "A report is sent.", ""),
            1_700_000_000, 1_700_000_000, Guid.NewGuid().ToString("D"), NextDue: next.ToUnixTimeSeconds());

    [Fact]
    public void ScheduleGivesItsNextRunInItsOwnZone()
    {
        var berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
        // Normalized puts the days in week order, so "fri", "mon" is shown as "Mon, Fri".
        var schedule = new TriggerSchedule("daily", Time: "14:00", Days: ["fri", "mon"], Timezone: "Europe/Berlin").Normalized;
        Assert.True(schedule.IsValid);
        var now = new DateTimeOffset(2026, 6, 18, 10, 0, 0, TimeSpan.Zero);            // a Thursday
        // Berlin is two hours ahead of UTC in June, so 12:00 UTC is 14:00 there.
        var next = new DateTimeOffset(2026, 6, 19, 12, 0, 0, TimeSpan.Zero);           // Friday 14:00 in Berlin

        // "tomorrow" is counted in the local zone: Thursday's next run is Friday.
        Assert.Equal("Mon, Fri · 14:00 · next tomorrow 14:00 · set by you",
            TriggerBehaviour.When(Rule("active", schedule, next), "wren", now: now, localZone: berlin));
        // Seen from another zone the rule's zone is named; a paused rule names no next run.
        Assert.Equal("Mon, Fri · 14:00 · Europe/Berlin · set by you",
            TriggerBehaviour.When(Rule("paused", schedule, next), "wren", now: now, localZone: TimeZoneInfo.Utc));
    }
}
