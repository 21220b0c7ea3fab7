/*
 * Two records describe an agent trigger: TriggerCheck holds what to run and how, and
 * TriggerSchedule holds when it repeats. Each exposes an IsValid property built from fixed regular
 * expressions and range checks. TriggerCheck accepts three exclusive modes, chosen by Code and
 * Form: saved code, a named read, or a script fixed by path and commit. TriggerSchedule.Normalized
 * puts weekdays in week order, and its validity depends on TryFindTimeZone for every kind but
 * "every".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Valberix.Owner.Agents;

[JsonConverter(typeof(TriggerCheckJsonConverter))]
public sealed partial record TriggerCheck(
    string Path,
    string Commit,
    string Sha256,
    IReadOnlyDictionary<string, JsonElement> Args,
    int TimeoutSeconds = 30,
    string? Form = null,
    string? Read = null,
    TriggerCheckCondition? Condition = null,
    int? RepeatMinutes = null,
    string? Code = null,
    int? Bytes = null,
    string? CodeBy = null,
    string? RunOn = null,
    TriggerCheckApproval? Approval = null)
{
    /// <summary>The machine a named read should run on. Null belongs to its hub.</summary>
    public string Runner(string target) => RunOn ?? target;

    [JsonIgnore]
    public bool IsValid =>
        (IsSaved
            ? Path.Length == 0 && Commit.Length == 0 && Bytes is >= 1 and <= 65536 &&
              CodeBy is { } author && AgentNameShape().IsMatch(author) &&
              (RunOn is null || AgentNameShape().IsMatch(RunOn))
            : IsRead
                ? Code is null &&
                  (Read is null || ReadNameShape().IsMatch(Read)) &&
                  (Path.Length == 0 ? Read is not null : CheckPathShape().IsMatch(Path)) &&
                  (Commit.Length > 0 ? CommitShape().IsMatch(Commit) : Read is not null)
                : Code is null && CheckPathShape().IsMatch(Path) && CommitShape().IsMatch(Commit))
        &&
        (Condition is null || (Condition.Op is ">" or ">=" or "<" or "<=" or "==" or "!=" &&
                               double.IsFinite(Condition.Value))) &&
        ShaShape().IsMatch(Sha256) &&
        TimeoutSeconds >= 1 && RepeatMinutes is null or >= 0 &&
        ArgsByteSize(Args) <= 4096;

    /// <summary>
    /// Only the exact string "saved" selects saved mode, and that mode needs Path and Commit to be
    /// empty.
    /// </summary>
    [JsonIgnore]
    public bool IsSaved => Code == "saved";

    [JsonIgnore]
    public bool IsRead => Form == "read";

    [JsonIgnore]
    public bool IsLines => Form == "lines";

    /// <summary>The size in bytes of the arguments written as one JSON object.</summary>
    internal static int ArgsByteSize(IReadOnlyDictionary<string, JsonElement> args)
    {
        // The inner using block disposes the writer, which flushes it before stream.Length is
        // read; reading the length inside the block could report too few bytes.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // For example, one argument a=1 gives {"a":1}, which is 7 bytes; the 4096-byte limit
            // counts the braces, quotes and separators.
            foreach (var (name, value) in args)
            {
                writer.WritePropertyName(name);
                value.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        return (int) stream.Length;
    }

    /// <summary>
    /// Matches a lowercase letter followed by up to 63 lowercase letters, digits, underscores or
    /// hyphens, so 64 characters at most; \z also rejects a trailing newline.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9_-]{0,63}\z", RegexOptions.CultureInvariant)]
    private static partial Regex AgentNameShape();

    internal static bool IsAgentName(string name) => AgentNameShape().IsMatch(name);

    [GeneratedRegex(@"\Achecks/[a-z0-9_]{1,64}\.py\z", RegexOptions.CultureInvariant)]
    private static partial Regex CheckPathShape();

    /// <summary>
    /// Same as the agent name shape but without hyphens.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9_]{0,63}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ReadNameShape();

    [GeneratedRegex(@"\A[a-f0-9]{40}\z", RegexOptions.CultureInvariant)]
    private static partial Regex CommitShape();

    [GeneratedRegex(@"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ShaShape();
}

/// <summary>
/// What repeats and when. `every` takes only minutes; `once` a local date and time; `daily` a time
/// and optionally one or more weekdays `mon`..`sun`; `monthly` a time and a day `1`..`31`. All but
/// `every` are read in the named time zone.
/// </summary>
public sealed partial record TriggerSchedule(
    string Kind,
    string? At = null,
    int? Minutes = null,
    string? Time = null,
    IReadOnlyList<string>? Days = null,
    int? Day = null,
    string? Timezone = null)
{
    /// <summary>
    /// The order of this list is the order Normalized stores, so ["fri","mon","fri"] becomes
    /// ["mon","fri"]. Because Normalized also drops unknown names and repeats, checking the
    /// normalized copy would accept input that IsValid rejects on the original.
    /// </summary>
    public static readonly IReadOnlyList<string> Weekdays =
        [ "mon", "tue", "wed", "thu", "fri", "sat", "sun" ];

    /// <summary>The stored order is the week's, not the caller's.</summary>
    [JsonIgnore]
    public TriggerSchedule Normalized => Days is null
        ? this
        : this with { Days = Weekdays.Where(d => Days.Contains(d, StringComparer.Ordinal)).ToList() };

    /// <summary>
    /// "every" forbids all fields but Minutes. Other kinds need a known time zone and no Minutes. A
    /// null Days on "daily" means every day, and a list must be non-empty, known and free of
    /// repeats.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Kind == "every"
            ? Minutes is >= 1
            && At is null && Time is null && Days is null && Day is null && Timezone is null
            : TryFindTimeZone(Timezone!, out _) && Minutes is null
            && (Kind switch
            {
                "once" => At is not null && OnceAtShape().IsMatch(At)
                    && Time is null && Days is null && Day is null,
                "monthly" => At is null && Time is not null && TimeShape().IsMatch(Time)
                    && Days is null && Day is >= 1 and <= 31,
                "daily" => At is null && Time is not null && TimeShape().IsMatch(Time)
                    && Day is null
                    && (Days is null
                        || Days.Count > 0 && Days.All(Weekdays.Contains)
                            && Days.Distinct(StringComparer.Ordinal).Count() == Days.Count),
                _ => false
            });

    [GeneratedRegex(@"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}\z", RegexOptions.CultureInvariant)]
    private static partial Regex OnceAtShape();

    /// <summary>
    /// Accepts a 24-hour "HH:mm" from 00:00 to 23:59, so "7:30" and "24:00" fail.
    /// </summary>
    [GeneratedRegex(@"\A([01][0-9]|2[0-3]):[0-5][0-9]\z", RegexOptions.CultureInvariant)]
    private static partial Regex TimeShape();

    internal static bool TryFindTimeZone(string id, [NotNullWhen(true)] out TimeZoneInfo? zone)
    {
        // A null, empty or whitespace id fails here before the system lookup, which is why IsValid
        // can pass Timezone! when the zone is missing.
        if (string.IsNullOrWhiteSpace(id))
        {
            zone = null;
            return false;
        }

        return TimeZoneInfo.TryFindSystemTimeZoneById(id, out zone);
    }
}
