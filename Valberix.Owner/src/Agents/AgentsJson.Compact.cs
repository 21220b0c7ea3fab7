/*
 * Declares a System.Text.Json source-generated serializer context that supplies compile-time type
 * metadata for JsonDocument and each type listed in the attributes. Code can pass
 * AgentsJson.Default, or one of its generated type-info properties, to JsonSerializer so these
 * types are handled without runtime reflection, and all of them share the options set once on the
 * class.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Agents;

// Property names are written in snake case, so a property named AgentId maps to "agent_id". Null
// values are omitted on write. Numbers given as JSON strings are rejected. Null for a non-nullable
// member, or a missing required constructor parameter, fails deserialization. Unknown JSON members
// are ignored.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, NumberHandling = JsonNumberHandling.Strict, UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip, GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(System.Text.Json.JsonDocument))][JsonSerializable(typeof(TeamReading))][JsonSerializable(typeof(TeamLinesAsk))][JsonSerializable(typeof(TeamLinesReceipt))][JsonSerializable(typeof(AgentSettingsAsk))][JsonSerializable(typeof(AgentIdentityAsk))][JsonSerializable(typeof(AgentActiveAsk))]
[JsonSerializable(typeof(AgentVaultAsk))][JsonSerializable(typeof(AgentVaultCreateAsk))][JsonSerializable(typeof(AgentRuntimeAsk))][JsonSerializable(typeof(TeamSettingsReceipt))][JsonSerializable(typeof(MoveTargets))][JsonSerializable(typeof(AgentMoveAsk))]
[JsonSerializable(typeof(AgentMoveReceipt))][JsonSerializable(typeof(HubShareReceipt))][JsonSerializable(typeof(AgentRenameAsk))][JsonSerializable(typeof(AgentRenameReceipt))][JsonSerializable(typeof(AgentRemovalAsk))][JsonSerializable(typeof(AgentRemovalReceipt))]
[JsonSerializable(typeof(ServerPrepareAsk))][JsonSerializable(typeof(ServerPrepareReceipt))][JsonSerializable(typeof(RuntimeModels))][JsonSerializable(typeof(TeamAccount))][JsonSerializable(typeof(TeamLine))][JsonSerializable(typeof(TeamLinesInput))]
[JsonSerializable(typeof(AgentSettingsInput))][JsonSerializable(typeof(AgentIdentityInput))][JsonSerializable(typeof(ScreenSettingsInput))]
[JsonSerializable(typeof(RuntimeSwitch))][JsonSerializable(typeof(AgentBoxes))][JsonSerializable(typeof(VaultGrant))][JsonSerializable(typeof(ReportedModel))][JsonSerializable(typeof(MoveTarget))]
sealed partial class AgentsJson : JsonSerializerContext;
