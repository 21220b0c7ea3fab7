using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

/// <summary>
/// JSON source-generation context for the owner's usage, limits and
/// account-share records. Each <c>[JsonSerializable]</c> attribute
/// registers a compile-time-generated type info.
/// </summary>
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
[JsonSerializable(typeof(UsageWindow))]
[JsonSerializable(typeof(AccountLimits))]
[JsonSerializable(typeof(TokenUsage))]
[JsonSerializable(typeof(ScreenUsage))]
[JsonSerializable(typeof(PreviousUsage))]
[JsonSerializable(typeof(Valberix.Core.RuntimeLimit))]
[JsonSerializable(typeof(AgentModelAccount))]
[JsonSerializable(typeof(AccountProblem))]
[JsonSerializable(typeof(AccountShares))]
[JsonSerializable(typeof(AccountShare))]
[JsonSerializable(typeof(AccountShareWindow))]
internal sealed partial class UsageJson : JsonSerializerContext;
