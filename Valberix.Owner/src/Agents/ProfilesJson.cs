/*
 * Supplies compile-time System.Text.Json metadata for the agent profile, memory, notes, trigger
 * and default-model settings types, so they can be read and written without reflection by passing
 * this context (or its per-type properties) to JsonSerializer calls.
 */
#nullable enable
using System.Text.Json.Serialization;
using Valberix.Core.Agent;
using Valberix.Core.Memory;
using Valberix.Core.ModelManagement;
using Valberix.Core.Setup;
using Valberix.Core.Triggers;

namespace Valberix.Owner.Agents;

// Property names become lower snake_case and null values are omitted when writing. When reading, a
// JSON null for a non-nullable member, a missing non-optional constructor parameter, or a number
// written as a string fails with an exception. Unknown JSON properties are ignored. Metadata mode
// generates type metadata only, not fast-path serializers.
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
