/*
 * Declares a System.Text.Json source-generated serializer context for the agent profile, memory,
 * notes, trigger and default-model settings types. The class body is empty because the source
 * generator fills in this partial class with type metadata for each type listed in a
 * JsonSerializable attribute. Callers hand that metadata to JsonSerializer instead of relying on
 * runtime reflection. One set of options, set on the class, applies to every listed type,
 * including types reached only as members of another listed type.
 */
namespace Valberix.Owner.Agents;

// These options govern every listed type, so changing one changes the JSON for all of them.
// Property names are written and read in lower snake case: a property named MaxRuns becomes
// max_runs. Null values are left out when writing. When reading, a null for a non-nullable member
// fails. A missing required constructor parameter also fails. Numbers must be plain JSON numbers,
// so a quoted "5" is rejected. Unknown JSON properties are skipped. Metadata mode generates
// metadata only. A type serialized directly through this context needs its own JsonSerializable
// entry below.
[global::System.Text.Json.Serialization.JsonSourceGenerationOptions(global::System.Text.Json.Serialization.JsonSerializerDefaults.General, GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata, PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.Strict, UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip)]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.ProfileList))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.AgentProfile))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.ProfileSection))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.ProfileInput))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.ProfileSaveAsk))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.ProfileReceipt))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.AgentMemory))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.MemoryLesson))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.AgentNotes))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.NoteVersion))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.TriggerList))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.TriggerLimits))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.FleetTrigger))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.TriggerArmed))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.TriggerSchedule))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.TriggerTask))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.TriggerSend))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.TriggerCheck))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.TriggerCheckCondition))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.TriggerCheckApproval))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.TriggerRun))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.DefaultModelsPage))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.ModelDefaultSetting))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.DefaultModelOption))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.RuntimeDefaultModelFact))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.DefaultModelsSaveAsk))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Agents.SettingsReceipt))]
internal sealed partial class ProfilesJson : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
