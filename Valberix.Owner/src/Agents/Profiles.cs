/*
 * Declares immutable records for agent profiles, notes, memory lessons, fleet triggers and
 * default-model settings, read and written in snake_case by the profile JSON context. That context
 * requires every constructor parameter without a default to be present in incoming JSON, rejects
 * null for non-nullable ones, and omits null members on write.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Valberix.Owner.Agents;

public sealed record AgentProfile(string Id, string Title, string Description,
    IReadOnlyList<string> Instructions, IReadOnlyList<ProfileSection> Sections,
    IReadOnlyList<string> ForbiddenTerms);

/// <summary>
/// The explicit summary name pins this key regardless of the naming policy; Items and Summary may
/// be absent.
/// </summary>
public sealed record ProfileSection(string Name, string Body, IReadOnlyList<ProfileItem>? Items = null,
    [property: JsonPropertyName("summary")] string? Summary = null);

public sealed record AgentNotes(string Id, IReadOnlyList<string> Notes);

/// <summary>
/// StrengthI and DecayCheckI are strict JSON numbers; a quoted number is rejected.
/// </summary>
public sealed record MemoryLesson(string Id, string Kind, string Text, string Source,
    double StrengthI, double DecayCheckI);
public sealed record AgentMemory(string Id, IReadOnlyList<MemoryLesson> Lessons);

public sealed record TriggerLimits(double MinCdS, double JitterS, double ArmWindowS, double BiasLockS);
/// <summary>
/// Only Mail1, Mail2 and Armed may be null, though like every other member here they must still
/// appear in incoming JSON.
/// </summary>
public sealed record FleetTrigger(
    string Id,
    string Guardian,
    string Phrase,
    bool Mode10s,
    TriggerLimits Limits,
    string? Mail1,
    string? Mail2,
    TriggerArmed? Armed,
    TriggerSchedule Schedule);
public sealed record TriggerArmed(double Interval0S, long FireAtMs, double LockUntilS);
public sealed record TriggerSchedule(string AgentId, string TaskId, int MonotonicIntervalS);
public sealed record TriggerTask(string Id, IReadOnlyList<string> Actions);
public sealed record TriggerSend(string ToAgent, string ChatJid, string Content,
    string? RequireIdentity);
public sealed record TriggerCheckCondition(string Kind, string ToAgent, string ChatJid,
    string Matches);
public sealed record TriggerCheckApproval(string AgentId, string StaleAfter);
public sealed record TriggerCheck(string Kind, int ExpectSends, TriggerCheckCondition Condition,
    string? RequireIdentity, TriggerCheckApproval Approval);
/// <summary>
/// Sha is the only nullable field; the two timestamps are DateTimeOffset values in ISO 8601 text.
/// </summary>
public sealed record TriggerRun(string RunId, DateTimeOffset StartedAt, DateTimeOffset EndedAt,
    int Elapsed, string? Sha);

public sealed record DefaultModelsPage(IReadOnlyList<DefaultModelOption> Options);
public sealed record ModelDefaultSetting(string Model, IReadOnlyList<string> EnabledAgents);
public sealed record DefaultModelOption(string Model, string Label, string Description);
public sealed record RuntimeDefaultModelFact(string Model, IReadOnlyList<string> EnabledAgents,
    string Source, bool Changeable);

public sealed record ProfileList(string Db, string Revision, IReadOnlyList<AgentProfile> Profiles);
/// <summary>
/// Unlike AgentProfile, the three list members here may be null, though their keys must still be
/// present.
/// </summary>
public sealed record ProfileInput(string Agent, string Title, string Description,
    IReadOnlyList<string>? Instructions, IReadOnlyList<ProfileSection>? Sections,
    IReadOnlyList<string>? ForbiddenTerms);

/// <summary>
/// Each answer is a string array, and Proposed must be a non-null profile input.
/// </summary>
public sealed record ProfileSaveAsk(string Task, string? Kind, string? Question,
    IReadOnlyList<string[]>? Answers, ProfileInput Proposed);

public sealed record DefaultModelsSaveAsk(string Task, string? Scope, string? Question,
    IReadOnlyList<string[]>? Answers,
    IReadOnlyList<ModelDefaultSetting>? Proposed);
public sealed record SettingsReceipt(string Status, string? Message = null);
