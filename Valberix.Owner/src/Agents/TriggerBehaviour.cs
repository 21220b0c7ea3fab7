/*
 * Turns trigger rows and schedules into short display wording, and reads and writes trigger checks
 * as JSON. RowsForAgent picks one agent's live rows. Trouble, ShortSchedule, ScheduleSummary and
 * When build the words; When joins the summary, a next-run phrase from ScheduleDate and a note on
 * who set the rule. Zone names are compared through CanonicalIanaId, so a Windows ID and its IANA
 * equivalent, or two spellings of UTC, count as the same zone and get no stamp. The converter
 * reads a check into a JsonDocument and decides which members are required from its code and form:
 * saved code, the read form, or the path-and-commit shape, and Write emits those same three
 * shapes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Valberix.Core;

namespace Valberix.Owner.Agents;

/// <summary>Trigger facts and wording shared with customer surfaces.</summary>
public static class TriggerBehaviour
{
    /// <summary>
    /// One agent's active and paused triggers, newest first.
    /// </summary>
    public static IReadOnlyList<FleetTrigger> RowsForAgent(TriggerList list, string agent)
    {
        // A null list yields an empty list rather than throwing; null entries inside the list are
        // skipped by the filter below.
        if (list is null) return new List<FleetTrigger>();
        // The `is "active" or "paused"` pattern binds tighter than &&, so every other state is
        // dropped; sorting by Id descending is what the summary calls newest first.
        return list.Triggers
            .Where(t => t is not null && t.Agent == agent && t.State is "active" or "paused")
            .OrderByDescending(t => t.Id)
            .ToList();
    }

    /// <summary>
    /// Plain words for why a row needs attention, or null. A paused rule gives its reason;
    /// a last run that neither matched nor went well gives its reason, or else its state.
    /// A matching or good run is no trouble.
    /// </summary>
    public static string? Trouble(FleetTrigger trigger)
    {
        // The pause check comes first, so a paused rule reports its pause even when its last run
        // also failed.
        if (trigger.State == "paused") return trigger.PausedReason ?? "Paused";
        var last = trigger.LastRun;
        // A rule that has never run, or whose last run matched or went well, needs no attention.
        if (last is null || last.IsCheckMatch || last.IsGood) return null;
        if (last.Reason is not null) return last.Reason;
        // With no reason given, the state is humanised, e.g. "timed_out" becomes "timed out" and
        // then "Timed out"; an empty state returns an empty string, not null.
        var state = last.State.Replace('_', ' ');
        return state.Length == 0 ? state : char.ToUpperInvariant(state[0]) + state[1..];
    }

    /// <summary>The schedule without its zone, for spaces too narrow for "14:00 Toronto Time".</summary>
    public static string ShortSchedule(TriggerSchedule schedule) => schedule.Kind switch
    {
        "once" => "Once " + (schedule.At ?? "").Replace('T', ' '),
        "every" => $"Every {schedule.Minutes ?? 0} min",
        "monthly" => $"Day {schedule.Day ?? 1} · {schedule.Time ?? ""}",
        _ => (schedule.Days is { Count: > 0 } days ? string.Join(", ", days.Select(ShortDay)) : "Daily")
            + " · " + schedule.Time,
    };

    /// <summary>
    /// Known lowercase abbreviations come from the table; anything else keeps its text with the
    /// first letter capitalised, e.g. "monday" gives "Monday", and an empty day gives "".
    /// </summary>
    private static string ShortDay(string day)
    {
        if (string.IsNullOrEmpty(day)) return "";
        return ShortWeekdays.TryGetValue(day, out var label)
            ? label
            : char.ToUpperInvariant(day[0]) + day[1..];
    }

    /// <summary>
    /// Lookups are ordinal and case-sensitive, so "Mon" misses the table but still comes out as
    /// "Mon" through the capitalising fallback.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ShortWeekdays =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["mon"] = "Mon",
            ["tue"] = "Tue",
            ["wed"] = "Wed",
            ["thu"] = "Thu",
            ["fri"] = "Fri",
            ["sat"] = "Sat",
            ["sun"] = "Sun",
        };

    /// <summary>
    /// The rule in words, stamped with its zone only when that differs from this
    /// computer's. <c>localZone</c> is injected by tests so the words cannot depend
    /// on the machine's zone.
    /// </summary>
    public static string ScheduleSummary(TriggerSchedule schedule, TimeZoneInfo? localZone = null) =>
        ScheduleSummary(schedule, (localZone ?? TimeZoneInfo.Local).Id, CurrentRegionCode());

    /// <summary>Explicit local zone ID and optional region, so persisted macOS IDs are testable anywhere.</summary>
    internal static string ScheduleSummary(TriggerSchedule schedule, string localZoneId, string? region = null)
    {
        // No stamp when the rule's zone is this computer's clock: "14:00" needs
        // no explanation there, and every row would otherwise repeat the name.
        var zone = !string.IsNullOrEmpty(schedule.Timezone) &&
                   !IsSameTimeZone(schedule.Timezone, localZoneId, region)
            ? schedule.Timezone : null;
        // Unknown kinds fall to the last arm and are read as weekly or daily. "every" never
        // carries a zone. JoinParts drops missing pieces: Kind "daily" with no days, Time "14:00"
        // and a differing zone "Europe/Paris" gives "Daily · 14:00 · Europe/Paris".
        return schedule.Kind switch
        {
            "once" => JoinParts("Once", schedule.At?.Replace('T', ' '), zone),
            "every" => $"Every {schedule.Minutes ?? 0} minutes",
            "monthly" => JoinParts($"Day {schedule.Day ?? 1}", schedule.Time, zone),
            _ => schedule.Days is { Count: > 0 } days
                ? JoinParts(string.Join(", ", days.Select(ShortDay)), schedule.Time, zone)
                : JoinParts("Daily", schedule.Time, zone),
        };
    }

    /// <summary>
    /// A region-specific Windows-to-IANA mapping is tried first, then the region-less one; an ID
    /// that is not a Windows ID passes through unchanged. The UTC aliases collapse, so "Etc/UTC"
    /// and "UTC" compare equal.
    /// </summary>
    internal static string CanonicalIanaId(string timeZoneId, string? region = null)
    {
        var result = timeZoneId;
        if (!string.IsNullOrEmpty(region) && TimeZoneInfo.TryConvertWindowsIdToIanaId(timeZoneId, region, out var regional))
            result = regional;
        else if (TimeZoneInfo.TryConvertWindowsIdToIanaId(timeZoneId, out var ianaId))
            result = ianaId;
        return result is "UTC" or "Etc/UTC" or "Etc/GMT" or "GMT" ? "UTC" : result;
    }

    /// <summary>
    /// Both sides are canonicalised with the same region and compared without regard to case.
    /// </summary>
    internal static bool IsSameTimeZone(string scheduleTimezone, string localZoneId, string? region = null) =>
        string.Equals(CanonicalIanaId(scheduleTimezone, region), CanonicalIanaId(localZoneId, region), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any exception here yields null, so CanonicalIanaId uses only the region-less mapping.
    /// </summary>
    private static string? CurrentRegionCode()
    {
        try { return RegionInfo.CurrentRegion.TwoLetterISORegionName; }
        catch { return null; }
    }

    /// <summary>
    /// When this rule does its work: the rule with its zone stamped, the next
    /// occurrence in the rule's zone for an active rule — <c>localZone</c> and
    /// <c>now</c> are injected by tests so the wording cannot depend on when or
    /// where they run — and who set it when that is not this agent.
    /// </summary>
    public static string When(FleetTrigger trigger, string agent, AgentBook? names = null,
        DateTimeOffset? now = null, TimeZoneInfo? localZone = null)
    {
        // The summary always leads; the next run and the author note follow only when they apply.
        var parts = new List<string>(3) { ScheduleSummary(trigger.Schedule, localZone) };
        // Only an active rule with a finite NextDue shows its next run, so a paused rule shows
        // none.
        if (trigger.State == "active" && trigger.NextDue is { } next && double.IsFinite(next))
            parts.Add("next " + ScheduleDate(next, trigger.Schedule.Timezone, now, localZone));
        // Rules not set by an agent read "set by you"; a rule set by another agent is labelled
        // through names, or through AgentBook.Empty when none are given.
        if (!trigger.IsAgentRule) parts.Add("set by you");
        else if (trigger.Author != agent) parts.Add("set by " + (names ?? AgentBook.Empty).Label(trigger.Author));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// A unix-second date as `14:00`, `tomorrow 14:00` or `Fri 20 Jun 14:00`, in the
    /// rule's zone and relative to `now` — or in the local zone when the rule names
    /// none or one that cannot be found.
    /// </summary>
    public static string ScheduleDate(double timestamp, string? timezone,
        DateTimeOffset? now = null, TimeZoneInfo? localZone = null)
    {
        // The rule's own zone is used when it names one that can be found; otherwise the injected
        // zone, and then the machine's zone.
        var zone = timezone is not null && TriggerSchedule.TryFindTimeZone(timezone, out var found)
            ? found : localZone ?? TimeZoneInfo.Local;
        // The timestamp is in unix seconds and may be fractional.
        var instant = TimeZoneInfo.ConvertTime(DateTimeOffset.UnixEpoch.AddSeconds(timestamp), zone);
        var todayInZone = TimeZoneInfo.ConvertTime(now ?? DateTimeOffset.UtcNow, zone);
        var time = instant.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Both dates are taken in the same zone, so "today" is the rule's today: at 23:30 Friday,
        // a run at 00:15 Saturday reads "tomorrow 00:15".
        if (instant.Date == todayInZone.Date) return time;
        if (instant.Date == todayInZone.Date.AddDays(1)) return "tomorrow " + time;
        // Every other date, past dates included, gets the full form such as "Fri 20 Jun 14:00".
        return instant.ToString("ddd d MMM HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null and empty parts are dropped, so no doubled or trailing separators appear.
    /// </summary>
    internal static string JoinParts(params string?[] parts) => string.Join(" · ", parts.Where(p => !string.IsNullOrEmpty(p)));
}

/// <summary>Reads and writes a trigger check, whose required members depend on its code and form.</summary>
internal sealed class TriggerCheckJsonConverter : System.Text.Json.Serialization.JsonConverter<TriggerCheck>
{
    /// <summary>
    /// Only a JSON object is accepted; the whole object is parsed first, because which members are
    /// required depends on "code" and "form".
    /// </summary>
    public override TriggerCheck Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("a trigger check must be a JSON object");
        // ParseValue moves the reader past the whole object, as the converter contract expects.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        var code = OptionalString(root, "code");
        var form = OptionalString(root, "form");
        string path;
        string commit;
        string? read = null;
        int? bytes = null;
        string? codeBy = null;
        string? runOn = null;
        TriggerCheckApproval? approval = null;
        // Saved code has no path or commit and requires bytes and code_by instead.
        if (code == "saved")
        {
            path = "";
            commit = "";
            bytes = RequiredInt32(root, "bytes");
            codeBy = RequiredString(root, "code_by");
            runOn = OptionalString(root, "run_on");
            // Approval is kept only when prompt is a positive integer and approver is a string
            // that passes IsAgentName; any other approval is dropped without an error.
            if (root.TryGetProperty("approval", out var terms) && terms.ValueKind == JsonValueKind.Object &&
                terms.TryGetProperty("prompt", out var prompt) && prompt.ValueKind == JsonValueKind.Number &&
                prompt.TryGetInt64(out var promptId) && promptId > 0 &&
                terms.TryGetProperty("approver", out var terminalApprover) &&
                terminalApprover.ValueKind == JsonValueKind.String &&
                terminalApprover.GetString() is { } agent && TriggerCheck.IsAgentName(agent))
                approval = new TriggerCheckApproval(promptId, agent);
        }
        else if (form == "read")
        {
            // In the read form, path and commit are optional and become empty strings when they
            // are absent.
            read = OptionalString(root, "read");
            path = OptionalString(root, "path") ?? "";
            commit = OptionalString(root, "commit") ?? "";
        }
        else
        {
            // Any other shape, a missing form included, requires both path and commit.
            path = RequiredString(root, "path");
            commit = RequiredString(root, "commit");
        }
        // sha256 is required in all three shapes.
        var sha256 = RequiredString(root, "sha256");
        var args = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Absent or null args give an empty dictionary; any other non-object value throws.
        if (root.TryGetProperty("args", out var checkArgs) && checkArgs.ValueKind != JsonValueKind.Null)
        {
            if (checkArgs.ValueKind != JsonValueKind.Object)
                throw new JsonException("trigger check args must be a JSON object");
            // The document is disposed on return, so each value is cloned.
            foreach (var argument in checkArgs.EnumerateObject())
                args[argument.Name] = argument.Value.Clone();
        }
        // A timeout that is absent or null defaults to 30 seconds; one that is not an integer
        // throws.
        var timeoutSeconds = OptionalInt32(root, "timeout_seconds") ?? 30;
        TriggerCheckCondition? matchCondition = null;
        // A present condition must be an object holding a string op and a numeric value, otherwise
        // reading fails.
        if (root.TryGetProperty("condition", out var condition) && condition.ValueKind != JsonValueKind.Null)
        {
            if (condition.ValueKind != JsonValueKind.Object ||
                !condition.TryGetProperty("op", out var op) || op.ValueKind != JsonValueKind.String ||
                op.GetString() is not { } opId ||
                !condition.TryGetProperty("value", out var value) || value.ValueKind != JsonValueKind.Number ||
                !value.TryGetDouble(out var comparison))
                throw new JsonException("trigger check condition must hold op and numeric value");
            matchCondition = new TriggerCheckCondition(opId, comparison);
        }
        var repeat = OptionalInt32(root, "repeat_minutes");
        return new TriggerCheck(path, commit, sha256, args, timeoutSeconds, form, read, matchCondition,
            repeat, code, bytes, codeBy, runOn, approval);
    }

    /// <summary>
    /// Writes the same three shapes as Read, chosen by the check's IsSaved and IsRead flags.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, TriggerCheck value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        if (value.IsSaved)
        {
            writer.WriteString("code", value.Code);
            if (value.Bytes is { } bytes) writer.WriteNumber("bytes", bytes);
            if (value.CodeBy is not null) writer.WriteString("code_by", value.CodeBy);
            if (value.RunOn is not null) writer.WriteString("run_on", value.RunOn);
            if (value.Approval is { } approval)
            {
                writer.WritePropertyName("approval");
                writer.WriteStartObject();
                writer.WriteNumber("prompt", approval.Prompt);
                writer.WriteString("approver", approval.Approver);
                writer.WriteEndObject();
            }
        }
        else if (value.IsRead)
        {
            if (value.Read is { } replica) writer.WriteString("read", replica);
            // Empty path and commit are left out, which Read turns back into empty strings.
            if (value.Path.Length > 0) writer.WriteString("path", value.Path);
            if (value.Commit.Length > 0) writer.WriteString("commit", value.Commit);
        }
        else
        {
            writer.WriteString("path", value.Path);
            writer.WriteString("commit", value.Commit);
        }
        // sha256 and args are always written, args as an object even when it is empty.
        writer.WriteString("sha256", value.Sha256);
        writer.WritePropertyName("args");
        writer.WriteStartObject();
        foreach (var (name, argument) in value.Args)
        {
            writer.WritePropertyName(name);
            argument.WriteTo(writer);
        }
        writer.WriteEndObject();
        writer.WriteNumber("timeout_seconds", value.TimeoutSeconds);
        if (value.Form is not null) writer.WriteString("form", value.Form);
        // Only checks without a form write condition and repeat_minutes, as explicit nulls when
        // unset; Read treats a null the same as a missing member.
        if (value.Form is null)
        {
            writer.WritePropertyName("condition");
            if (value.Condition is { } matchCondition)
            {
                writer.WriteStartObject();
                writer.WriteString("op", matchCondition.Op);
                writer.WriteNumber("value", matchCondition.Value);
                writer.WriteEndObject();
            }
            else writer.WriteNullValue();
            writer.WritePropertyName("repeat_minutes");
            if (value.RepeatMinutes is { } repeat) writer.WriteNumberValue(repeat);
            else writer.WriteNullValue();
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// A missing member, a non-string value or a null string throws.
    /// </summary>
    private static string RequiredString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { } text
            ? text : throw new JsonException("trigger check requires string " + name);

    /// <summary>
    /// A missing or null member gives null; any other non-string kind throws.
    /// </summary>
    private static string? OptionalString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        return value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : throw new JsonException("trigger check " + name + " must be a string");
    }

    /// <summary>
    /// The number must fit an Int32, so 1.5 or 3000000000 throws.
    /// </summary>
    private static int RequiredInt32(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var integer)
            ? integer : throw new JsonException("trigger check requires integer " + name);

    /// <summary>
    /// A missing or null member gives null; a non-number or one that does not fit an Int32 throws.
    /// </summary>
    private static int? OptionalInt32(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var integer)
            ? integer : throw new JsonException("trigger check " + name + " must be an integer");
    }
}
