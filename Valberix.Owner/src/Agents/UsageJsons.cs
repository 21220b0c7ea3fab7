using System.Text.Json.Serialization;
using Valberix.Core;

namespace Valberix.Owner.Agents;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(WireOwnerStateSnapshot))]
[JsonSerializable(typeof(WireOwnerAgentState))]
[JsonSerializable(typeof(WireAgentUsage))]
[JsonSerializable(typeof(TokenUsage))]
[JsonSerializable(typeof(AccountLimits))]
[JsonSerializable(typeof(UsageWindow))]
[JsonSerializable(typeof(ScreenUsage))]
[JsonSerializable(typeof(PreviousUsage))]
[JsonSerializable(typeof(RuntimeLimit))]
[JsonSerializable(typeof(AgentModelAccount))]
[JsonSerializable(typeof(AccountProblem))]
[JsonSerializable(typeof(AccountShares))]
[JsonSerializable(typeof(AccountShare))]
[JsonSerializable(typeof(AccountShareWindow))]
internal sealed partial class UsageJson : JsonSerializerContext;
