using System.Text.Json;
using System.Text.Json.Serialization;
using Valberix.Owner.Agents;

namespace Valberix.Owner.Reads;

/// <summary>
/// the listings' own serialization rule: the hub phrases them in snake case, a null is only
/// taken where the type allows it, required constructor parameters must be there, and numbers
/// are read strictly — so the model's own validation stays the only one. A member this
/// program does not use is skipped on the wire: the other side's phrasing never fails the tree.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata,
    NumberHandling = JsonNumberHandling.Strict)]
[JsonSerializable(typeof(ServerList))]
[JsonSerializable(typeof(MachineList))]
[JsonSerializable(typeof(TeamReading))]
[JsonSerializable(typeof(ServerJob))]
[JsonSerializable(typeof(MachineStatus))]
[JsonSerializable(typeof(MachineVerification))]
[JsonSerializable(typeof(JoinAsk))]
[JsonSerializable(typeof(JoinCode))]
[JsonSerializable(typeof(MoveAsk))]
[JsonSerializable(typeof(MoveReceipt))]
[JsonSerializable(typeof(RenameAsk))]
[JsonSerializable(typeof(RespellAsk))]
[JsonSerializable(typeof(RenameReceipt))]
[JsonSerializable(typeof(SignInAsk))]
[JsonSerializable(typeof(SignInCode))]
[JsonSerializable(typeof(MachineReceipt))]
[JsonSerializable(typeof(CheckAsk))]
[JsonSerializable(typeof(CheckReceipt))]
[JsonSerializable(typeof(ActivationAsk))]
[JsonSerializable(typeof(ActivationReceipt))]
[JsonSerializable(typeof(AgentAsk))]
[JsonSerializable(typeof(AccountAgentAsk))]
[JsonSerializable(typeof(ServerAgentReceipt))]
public sealed partial class ReadsJson : JsonSerializerContext;
