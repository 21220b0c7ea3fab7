/*
 * Defines the records for agent profiles, profile sections, save receipts, notes and note
 * revisions, plus a source-generated System.Text.Json context that registers these and further
 * profile, memory, trigger and default-model types. All of them are read and written with one set
 * of options: snake_case names, nulls left out on write, strict numbers, and unknown members
 * skipped.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

internal sealed record ProfileList(
    string? Section,
    string? Text,
    IReadOnlyList<AgentProfile>? Profiles);

internal sealed record AgentProfile(
    IReadOnlyList<ProfileSection>? Sections);

/// <summary>The sections of one profile as submitted for saving.</summary>
internal sealed record ProfileInput(IReadOnlyList<ProfileSection> Sections)
{
    /// <summary>
    /// Counts UTF-16 characters, not bytes, in section names and texts together; e.g. ("Goals",
    /// "Ship it") gives 5 + 7 = 12.
    /// </summary>
    [JsonIgnore] public int WireSize => Sections.Sum(s => s.Section.Length + s.Text.Length);

    /// <summary>
    /// Every section needs a non-blank name; an empty Sections list counts as valid, since All is
    /// true on no elements.
    /// </summary>
    [JsonIgnore] public bool IsValid => Sections.All(s => !string.IsNullOrWhiteSpace(s.Section));
}

internal sealed record ProfileSection(string Section, string Text);

/// <summary>
/// These explicit names take precedence over the context's naming policy.
/// </summary>
internal sealed record ProfileReceipt(
    [property: JsonPropertyName("ask_kind")] string AskKind,
    [property: JsonPropertyName("change")] string Change,
    [property: JsonPropertyName("defaults_count")] long DefaultsCount);

// One revision of the agent's notes: the text an overwrite displaced. `Why`, `By`,
// `At`, `Task` and `DutyCase` are null when not recorded.
internal sealed record NoteVersion(int Revision, string Text, string? Why = null,
    string? By = null, double? At = null, long? Task = null, long? DutyCase = null)
{
    /// <summary>
    /// HashCode.Combine is seeded per process, so Id differs between runs and is only meaningful
    /// within one process. The uint-to-int cast keeps the hash bits unchanged.
    /// </summary>
    [JsonIgnore] public int Id { get; } = unchecked((int)((uint)HashCode.Combine(Revision, Text)));
}

/// <summary>
/// The snake_case policy renames both the PascalCase and camelCase parameters, e.g. unitName
/// becomes unit_name.
/// </summary>
internal sealed record AgentNotes(
    string? Text,
    bool hide,
    bool writable,
    bool defaultWritable,
    bool shared,
    string? unitName,
    bool ubitExec,
    string? crossProviderIntent,
    string? sessionIsolation,
    string? scope,
    string? sealWhy,
    bool largestWins,
    int EffectiveDepth);

// Strict number handling rejects numbers written as JSON strings. Metadata mode generates type
// metadata only, not fast-path serialization code.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true,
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
internal sealed partial class ProfilesJson : JsonSerializerContext;
