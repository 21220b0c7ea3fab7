using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Valberix.Core;

namespace Valberix.Owner.Agents;

/// <summary>
/// One AOT-safe / trimming-safe serializer context for the agent proxy's wire DTOs
/// (the snapshot, <see cref="WireOwnerAgentState"/>, <see cref="WireAgentUsage"/> and the types they reference).
/// Every <em>type info</em>, not just the top-level type, is needed at runtime.
/// </summary>
/// <remarks>
/// <para><strong>Invariant:</strong> <see cref="JsonKnownNamingPolicy.SnakeCaseLower"/> + <see cref="JsonIgnoreCondition.WhenWritingNull"/>.
/// Clients decode these fields from snake_case with absent/null treated as default, and unknown
/// members are skipped when reading. Changing either policy is a wire break. *Every* type
/// reachable from the serialized graph must be listed below (nested ones included).</para></remarks>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
// The snapshot and state root types first, then every type they reference (nested included), so
// every serializer a trimmed/AOT app needs has source-generated metadata - a missing one
// throws `NotSupportedException` at runtime, not at compile time.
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
