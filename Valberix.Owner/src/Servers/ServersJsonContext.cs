using System.Text.Json.Serialization;
using Valberix.Core;

namespace Valberix.Owner.Servers;

/// <summary>
/// Source-generated JSON metadata for the wire bodies of the /v1/servers routes:
/// the fleet reports (health, capacity, verify), the fleet-shape asks and receipts,
/// and the machine-update and manager-start receipts. Metadata-only generation keeps
/// serialization free of the reflection path, so it stays usable under Native AOT.
/// </summary>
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
