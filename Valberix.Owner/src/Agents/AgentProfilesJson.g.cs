namespace Valberix.Owner.Agents
{
    using global::System.Text.Json.Serialization;

    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(
        PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        GenerationMode = JsonSourceGenerationMode.Metadata
    )]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(ProfileList))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(AgentProfile))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(ProfileSection))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(ProfileInput))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(ProfileSaveAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(ProfileReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(AgentMemory))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(MemoryLesson))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(AgentNotes))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(NoteVersion))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(TriggerList))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(TriggerLimits))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(FleetTrigger))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(TriggerArmed))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(TriggerSchedule))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(TriggerTask))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(TriggerSend))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(TriggerCheck))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(TriggerCheckCondition))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(TriggerCheckApproval))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(TriggerRun))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(DefaultModelsPage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(ModelDefaultSetting))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(DefaultModelOption))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(RuntimeDefaultModelFact))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(DefaultModelsSaveAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(SettingsReceipt))]
    internal sealed partial class ProfilesJson : JsonSerializerContext
    {
    }
}
