/*
 * Generates System.Text.Json metadata at compile time for the agent and team ask, receipt and
 * reading types, so they serialize without runtime reflection. Every listed type shares the
 * options set on the class: snake_case property names, nulls left out on write, and strict checks
 * on input.
 */
using System.Collections.Generic; using System.Text.Json; using System.Text.Json.Serialization; using Valberix.Owner.Reads;
namespace Valberix.Owner.Agents;
// JsonDocument is registered so raw JSON can go through the same context. Metadata mode generates
// only type metadata, not fast-path writers. On reading, a null in a non-nullable property or a
// missing required constructor argument throws, a quoted number such as "5" is rejected, and
// unknown properties are skipped.
[JsonSerializable(typeof(JsonDocument))]
[JsonSerializable(typeof(TeamReading))][JsonSerializable(typeof(TeamLinesAsk))][JsonSerializable(typeof(TeamLinesReceipt))]
[JsonSerializable(typeof(AgentSettingsAsk))][JsonSerializable(typeof(AgentIdentityAsk))][JsonSerializable(typeof(AgentActiveAsk))]
[JsonSerializable(typeof(AgentVaultAsk))][JsonSerializable(typeof(AgentVaultCreateAsk))][JsonSerializable(typeof(AgentRuntimeAsk))][JsonSerializable(typeof(TeamSettingsReceipt))]
[JsonSerializable(typeof(MoveTargets))][JsonSerializable(typeof(AgentMoveAsk))][JsonSerializable(typeof(AgentMoveReceipt))][JsonSerializable(typeof(HubShareReceipt))]
[JsonSerializable(typeof(AgentRenameAsk))][JsonSerializable(typeof(AgentRenameReceipt))][JsonSerializable(typeof(AgentRemovalAsk))][JsonSerializable(typeof(AgentRemovalReceipt))]
[JsonSerializable(typeof(ServerPrepareAsk))][JsonSerializable(typeof(ServerPrepareReceipt))][JsonSerializable(typeof(RuntimeModels))]
[JsonSerializable(typeof(TeamAccount))][JsonSerializable(typeof(TeamLine))]
[JsonSerializable(typeof(TeamLinesInput))][JsonSerializable(typeof(AgentSettingsInput))][JsonSerializable(typeof(AgentIdentityInput))]
[JsonSerializable(typeof(ScreenSettingsInput))][JsonSerializable(typeof(RuntimeSwitch))][JsonSerializable(typeof(AgentBoxes))][JsonSerializable(typeof(VaultGrant))]
[JsonSerializable(typeof(ReportedModel))][JsonSerializable(typeof(MoveTarget))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
 RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, NumberHandling = JsonNumberHandling.Strict,
 UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip, GenerationMode = JsonSourceGenerationMode.Metadata)]
internal sealed partial class AgentsJson : JsonSerializerContext;
