/*
 * Declares a source-generated System.Text.Json context that supplies serialization metadata for
 * agent profiles, memory, notes, triggers and default-model settings, so callers can pass its
 * typed info instead of relying on runtime reflection.
 */
using System.Text.Json.Serialization;
using Valberix.Core.Json;
using Valberix.Core.Secrets;
using Valberix.Owner.Agents.Configure;
using Valberix.Owner.PrivateResources;

namespace Valberix.Owner.Agents
{
    // Metadata mode generates type metadata only, not fast-path writers. A property named
    // DefaultModel maps to default_model, and null values are left out when writing. Unknown
    // incoming fields are skipped. A number sent as a quoted string is rejected. During
    // deserialization, a null for a non-nullable property throws, and so does a missing required
    // constructor parameter.
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip, NumberHandling = JsonNumberHandling.Strict, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true)]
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
}
