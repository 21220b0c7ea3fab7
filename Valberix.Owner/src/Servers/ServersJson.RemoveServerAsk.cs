/*
 * Declares a source-generated System.Text.Json context for the server request and receipt types.
 * Property names become lower snake case, nulls are left out when writing, quoted numbers are
 * rejected, and unknown JSON members are skipped. Reads must supply non-null values for
 * non-nullable members and every required constructor parameter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Owner.Servers;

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

/// <summary>
/// Under the context's naming policy, BaseSha256 is read and written as "base_sha256".
/// </summary>
public sealed record RemoveServerAsk(string BaseSha256);
