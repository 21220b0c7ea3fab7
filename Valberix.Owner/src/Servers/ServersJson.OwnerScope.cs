using System.Text.Json.Serialization;

namespace Valberix.Owner.Servers;

// <summary>
// Owner-scope JSON contract for every API shape this product emits.
// Canonical casing (snake) + omit-null, strict numbers, nullable annotations
// and required constructor parameters respected.
// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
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
