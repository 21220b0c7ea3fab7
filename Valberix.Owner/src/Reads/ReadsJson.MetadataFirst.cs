using System.Text.Json;
using System.Text.Json.Serialization;
using Valberix.Owner.Agents;

namespace Valberix.Owner.Reads;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    GenerationMode = JsonSourceGenerationMode.Metadata,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip)]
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
public sealed partial class ReadsJson : JsonSerializerContext
{
}
