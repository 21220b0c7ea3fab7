/*
 * Declares the immutable records exchanged as JSON for agent profiles and their sections, memory
 * lessons, notes, triggers with their schedules and runs, and per-agent default model settings,
 * plus a source-generated serializer context covering them. The context writes snake_case names
 * and drops null values on write. On read it accepts numbers only as JSON numbers, skips unknown
 * members, and enforces nullable annotations and required constructor parameters. TriggerSchedule
 * is the only record with logic: it can strip itself to the fields its Kind uses and report
 * whether it is already in that form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Valberix.Core;

namespace Valberix.Owner.Agents;

/// <summary>
/// Init-only properties fix a profile once it is deserialized or built with an object initializer;
/// absent JSON values leave strings null, numbers zero and flags false.
/// </summary>
public sealed class AgentProfile
{
    public string? DisplayName { get; init; }
    public string? Subtitle { get; init; }
    public string? Personality { get; init; }
    public string? SystemPrompt { get; init; }
    public int Position { get; init; }
    public string? Beliefs { get; init; }
    public string? Lineage { get; init; }
    public bool Helper { get; init; }
    public bool Mailbox { get; init; }
    public string? Picture { get; init; }
    public string? Folder { get; init; }
    public string? Oneness { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a profile with no shared_zones member still has a non-null
    /// list; because nullable annotations are respected, an explicit JSON null here fails
    /// deserialization instead of being stored.
    /// </summary>
    public string[] SharedZones { get; init; } = [];
}

public sealed record ProfileSection(string Id, string Key, string Title, string Body,
    string[] Lines, string? Path, bool BlankFirst, int Sequence)
{
    /// <summary>
    /// Kept out of JSON, and yields a value only when BlankFirst is set and Body is blank: with
    /// BlankFirst true and an empty Body it returns that empty Body, while a non-blank Body or
    /// BlankFirst false gives null.
    /// </summary>
    [JsonIgnore]
    public string? Question => BlankFirst && string.IsNullOrWhiteSpace(Body) ? Body : null;
}
public sealed record ProfileInput(string Id, string Text, int Sequence);
/// <summary>
/// Under the snake_case policy ExpectedLedgerLen is read and written as expected_ledger_len; the
/// two nullable ints may be absent in input and are left out of output when null.
/// </summary>
public sealed record ProfileSaveAsk(long Id, ProfileInput[] Replacements, int? ExpectedLedgerLen,
    int? Position);
/// <summary>
/// Null members are omitted when written, so a receipt carries only the fields that were set.
/// </summary>
public sealed record ProfileReceipt(bool Saved, bool Existed, string? AgentId, string? Path,
    long? EventId, string? Body, string[]? ParseErrors, string? Title, string[]? Errors);
public sealed record AgentMemory(MemoryLesson[] Lessons);
public sealed record MemoryLesson(string Cite, string Title, string Detail);
public sealed record AgentNotes(string Tab, string? Group, string Title, string? Path,
    string Body, int Length, int Version, bool BlankFirst, string[]? BodyErrors);
public sealed record NoteVersion(string Subject, string Body, int Revision);
public sealed record TriggerList(TriggerArmed[] Armed, TriggerLimits Limits, TriggerRun[] Runs,
    string? Error);
public sealed record TriggerLimits(int MaxArmed, int Daily, int Concurrent, string FloorQuiet,
    int? Quiet, string At);
/// <summary>
/// Strict number handling means At, Due and the other numeric fields must arrive as JSON numbers; a
/// quoted number fails to parse.
/// </summary>
public sealed record FleetTrigger(long Id, string Kind, string Reference, string? Owner, double At,
    double? Due, double? Quiet, double? After, string Recurring, string State, int Attempts,
    double? RetryAt, string? Error, int Pulled, int Success, string? Last);
public sealed record TriggerArmed(long Id, string Kind, string Reference, string Recurring);
public sealed partial record TriggerSchedule(string Kind, string? At = null, int? Minutes = null,
    string? Time = null, IReadOnlyList<string>? Days = null, int? Day = null, string? Timezone = null)
{
    /// <summary>The schedule keeping only the fields its Kind uses, with time and zone normalized.</summary>
    [JsonIgnore]
    public TriggerSchedule Normalized => new(Kind, Kind is "after" or "every" ? At : null,
        Kind is "every" ? Minutes : null, Kind is "daily" or "weekly" ? NormalizeTime(Time) : null,
        Kind == "weekly" ? CalendarSchedule.CanonicalDays(Days) : null,
        Kind is "weekly" or "monthly" ? Day : null, NormalizeZone(Timezone));
    /// <summary>
    /// Valid only when the schedule already equals its normalized form. Days is copied into the
    /// normalized copy first because record equality compares the list by reference, and the lists
    /// are then compared element by element. For example, Kind every with a Time set is invalid,
    /// since Normalized drops Time for that Kind.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => Normalized is var n && n with { Days = Days } == this
        && (n.Days is null ? Days is null : Days is not null && n.Days.SequenceEqual(Days));
}
public sealed record TriggerTask(long? Task, bool? CheckNow, int? Attempts, double? RetryAt);
public sealed record TriggerSend(string? Send, string? Value);
public sealed record TriggerCheck(TriggerCheckCondition? Condition, TriggerCheckApproval? Approval,
    double? Quiet);
public sealed record TriggerCheckCondition(string? Url, string? Path);
public sealed record TriggerCheckApproval(string? Title, string? Note, string? Importance,
    IReadOnlyList<string>? Routing, FormattedPrompt? Prompt);
/// <summary>
/// Each parameter without a default, Id through Created, must be present when reading because
/// required constructor parameters are enforced; the defaulted ones may be missing and then stay
/// null.
/// </summary>
public sealed record TriggerRun(long Id, double Due, bool Manual, int Revision, string State,
    double Created, string? Reason = null, long? Task = null, bool? CheckNow = null,
    int? Attempts = null, double? RetryAt = null, double? Value = null, string? Summary = null,
    string? Error = null, string? Detail = null, double? Finished = null, long? EventId = null,
    long? ParentTask = null);
public sealed record DefaultModelsPage(ModelDefaultSetting[] Settings);
public sealed record ModelDefaultSetting(string? Agent, DefaultModelOption[] Options, double? Due,
    string[]? Fresh, string? Saved, long? EventId, string? Title, string[]? Errors);
public sealed record DefaultModelOption(string? Model, string? Description);
public sealed record DefaultModelsSaveAsk(DefaultModelOption[] Replacements, double? Due);
public sealed record SettingsReceipt(bool Saved, long? EventId, string? Title, string[]? Errors);
public sealed record RuntimeDefaultModelFact(string Runtime, string Model);

/// <summary>Generated JSON metadata for agent profiles, notes, triggers and model defaults.</summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(ProfileList))]
[JsonSerializable(typeof(AgentProfile))]
[JsonSerializable(typeof(ProfileSection))]
[JsonSerializable(typeof(ProfileInput))]
[JsonSerializable(typeof(ProfileSaveAsk))]
[JsonSerializable(typeof(ProfileReceipt))]
[JsonSerializable(typeof(AgentMemory))]
[JsonSerializable(typeof(MemoryLesson))]
[JsonSerializable(typeof(AgentNotes))]
[JsonSerializable(typeof(NoteVersion))]
[JsonSerializable(typeof(TriggerList))]
[JsonSerializable(typeof(TriggerLimits))]
[JsonSerializable(typeof(FleetTrigger))]
[JsonSerializable(typeof(TriggerArmed))]
[JsonSerializable(typeof(TriggerSchedule))]
[JsonSerializable(typeof(TriggerTask))]
[JsonSerializable(typeof(TriggerSend))]
[JsonSerializable(typeof(TriggerCheck))]
[JsonSerializable(typeof(TriggerCheckCondition))]
[JsonSerializable(typeof(TriggerCheckApproval))]
[JsonSerializable(typeof(TriggerRun))]
[JsonSerializable(typeof(DefaultModelsPage))]
[JsonSerializable(typeof(ModelDefaultSetting))]
[JsonSerializable(typeof(DefaultModelOption))]
[JsonSerializable(typeof(RuntimeDefaultModelFact))]
[JsonSerializable(typeof(DefaultModelsSaveAsk))]
[JsonSerializable(typeof(SettingsReceipt))]
internal sealed partial class ProfilesJson : JsonSerializerContext
{
}
