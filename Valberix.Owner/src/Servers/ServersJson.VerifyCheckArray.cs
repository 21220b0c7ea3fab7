/*
 * Source-generated System.Text.Json context that supplies compile-time metadata for the server
 * types registered below, so callers can pass its generated type info to JsonSerializer instead of
 * relying on reflection.
 */
namespace Valberix.Owner.Servers
{
    // These options apply to every registered type. A property named ServerCount would be written
    // as server_count, and null values are left out when writing. Reading fails when a
    // non-nullable property gets null, when a required constructor parameter is missing, or when a
    // number arrives quoted like "5". Unknown JSON properties are skipped. Metadata mode generates
    // type metadata only, and VerifyCheck[] is registered separately so a bare array of checks can
    // be read or written.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.Strict, UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip, GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Servers.FleetHealth))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Servers.CapacityReport))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Servers.VerifyCheck[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Servers.RemoveServerAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Servers.ServerRemoveReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Servers.KeepShapeAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Servers.FleetShapeReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Servers.MachineCommandAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Servers.MachineUpdateReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Servers.ManagerStartReceipt))]
    internal sealed partial class ServersJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
