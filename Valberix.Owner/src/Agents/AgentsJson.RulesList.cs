/*
 * Source-generated System.Text.Json context for the agent request, receipt and reading records, so
 * their metadata is built at compile time rather than by reflection. Callers pass this context's
 * type info to serialize or read the records. A type absent from the JsonSerializable list has no
 * metadata here.
 */
using System.Text.Json.Serialization;
using Valberix.Owner.Agents.Vault;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Agents;

// Names are written in lower snake case and nulls are omitted on write. Reading fails on a null
// for a non-nullable member, on a missing required constructor parameter, or on a number given as
// a string. Unknown JSON members are skipped.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, NumberHandling = JsonNumberHandling.Strict, UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip, GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(System.Text.Json.JsonDocument))]
[JsonSerializable(typeof(Valberix.Owner.Reads.TeamReading))]
[JsonSerializable(typeof(Valberix.Owner.Reads.TeamLine))]
[JsonSerializable(typeof(TeamLinesAsk))]
[JsonSerializable(typeof(TeamLinesInput))]
[JsonSerializable(typeof(TeamLinesReceipt))]
[JsonSerializable(typeof(AgentSettingsAsk))]
[JsonSerializable(typeof(AgentSettingsInput))]
[JsonSerializable(typeof(AgentIdentityAsk))]
[JsonSerializable(typeof(AgentIdentityInput))]
[JsonSerializable(typeof(AgentActiveAsk))]
[JsonSerializable(typeof(AgentVaultAsk))]
[JsonSerializable(typeof(AgentVaultCreateAsk))]
[JsonSerializable(typeof(AgentRuntimeAsk))]
[JsonSerializable(typeof(ScreenSettingsInput))]
[JsonSerializable(typeof(RuntimeSwitch))]
[JsonSerializable(typeof(AgentBoxes))]
[JsonSerializable(typeof(VaultGrant))]
[JsonSerializable(typeof(ReportedModel))]
[JsonSerializable(typeof(TeamSettingsReceipt))]
[JsonSerializable(typeof(RuntimeModels))]
[JsonSerializable(typeof(MoveTargets))]
[JsonSerializable(typeof(MoveTarget))]
[JsonSerializable(typeof(AgentMoveAsk))]
[JsonSerializable(typeof(AgentMoveReceipt))]
[JsonSerializable(typeof(HubShareReceipt))]
[JsonSerializable(typeof(AgentRenameAsk))]
[JsonSerializable(typeof(AgentRenameReceipt))]
[JsonSerializable(typeof(AgentRemovalAsk))]
[JsonSerializable(typeof(AgentRemovalReceipt))]
[JsonSerializable(typeof(ServerPrepareAsk))]
[JsonSerializable(typeof(ServerPrepareReceipt))]
[JsonSerializable(typeof(TeamAccount))]
internal sealed partial class AgentsJson : JsonSerializerContext;
