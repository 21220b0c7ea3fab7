using System.Text.Json.Serialization;

namespace Valberix.Owner.Servers;

// Source-generated metadata for the JSON this family reads and writes.
// SnakeCaseLower matches the wire contract (snake_case keys).
// WhenWritingNull keeps optional fields (windows, ReadAt) off the
// wire instead of spelling every sample out as an explicit null.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata
)]
[JsonSerializable(typeof(FleetHealth))]
[JsonSerializable(typeof(CapacityReport))]
[JsonSerializable(typeof(VerifyCheck[]))]
[JsonSerializable(typeof(RemoveServerAsk))]
[JsonSerializable(typeof(ServerRemoveReceipt))]
[JsonSerializable(typeof(KeepShapeAsk))]
[JsonSerializable(typeof(FleetShapeReceipt))]
[JsonSerializable(typeof(MachineCommandAsk))]
[JsonSerializable(typeof(MachineUpdateReceipt))]
[JsonSerializable(typeof(ManagerStartReceipt))]
internal sealed partial class ServersJson : JsonSerializerContext;
