/*
 * Provides System.Text.Json metadata, generated at compile time, for the agent profile, memory,
 * notes, trigger and default-model types, so callers can serialize and read them by passing this
 * context or its type-info properties to JsonSerializer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

// Property names are written in lowercase snake case, so DefaultModel becomes default_model. Null
// values are left out when writing. Reading fails on a null for a non-nullable member, a missing
// required constructor parameter or a number sent as a quoted string, and it skips unknown
// properties. Metadata mode generates type metadata only, with no fast-path serializer.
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
internal sealed partial class ProfilesJson : JsonSerializerContext;
