namespace Valberix.Owner.Servers
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(
        PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.Strict,
        UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip,
        GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Servers.FleetHealth))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Servers.CapacityReport))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Servers.VerifyCheck[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Servers.RemoveServerAsk))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Servers.ServerRemoveReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Servers.KeepShapeAsk))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Servers.FleetShapeReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Servers.MachineCommandAsk))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Servers.MachineUpdateReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Servers.ManagerStartReceipt))]
    internal sealed partial class ServersJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
