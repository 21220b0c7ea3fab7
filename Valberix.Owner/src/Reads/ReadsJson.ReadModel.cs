using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Valberix.Owner.Agents;

namespace Valberix.Owner.Reads;

/// <summary>
/// Source-generated JSON serialization for the owner read-model. Strict
/// required properties (absent → error; explicit nulls accepted only where
/// the annotation is nullable); unknown properties are ignored
/// (unmapped-member skip).
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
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
