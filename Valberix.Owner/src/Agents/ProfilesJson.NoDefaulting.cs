/*
 * Serializes and deserializes the agent profile, memory, notes, trigger and default-model types
 * with System.Text.Json source-generated metadata, so callers pass this context's type info
 * instead of relying on reflection.
 */
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

// Property names map to lowercase snake_case, and null values are left out on write. On read, a
// null for a non-nullable reference property or a missing required constructor parameter throws,
// numbers given as quoted strings are rejected, and unknown JSON properties are skipped. Metadata
// mode generates type metadata only, with no fast-path serialization code.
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
