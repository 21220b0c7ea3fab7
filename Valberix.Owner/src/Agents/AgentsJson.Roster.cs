using System.Text.Json;
using System.Text.Json.Serialization;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Agents;

// The compile-time JSON schema of the agent roster. The records the
// collaborators exchange are serialized by the source-generated
// AgentsJson.Default instead of by reflection.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, NumberHandling = JsonNumberHandling.Strict, UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip, GenerationMode = JsonSourceGenerationMode.Metadata)]
// One context per surface, AgentsJson.Default. This one types the team reading
// and the agent verbs' receipts and asks; JsonElement rides the team reading's
// account.
[JsonSerializable(typeof(JsonDocument))]
[JsonSerializable(typeof(TeamReading))]
[JsonSerializable(typeof(TeamLinesAsk))]
[JsonSerializable(typeof(TeamLinesReceipt))]
[JsonSerializable(typeof(AgentSettingsAsk))]
[JsonSerializable(typeof(AgentIdentityAsk))]
[JsonSerializable(typeof(AgentActiveAsk))]
[JsonSerializable(typeof(AgentVaultAsk))]
[JsonSerializable(typeof(AgentVaultCreateAsk))]
[JsonSerializable(typeof(AgentRuntimeAsk))]
[JsonSerializable(typeof(TeamSettingsReceipt))]
[JsonSerializable(typeof(MoveTargets))]
[JsonSerializable(typeof(AgentMoveAsk))]
[JsonSerializable(typeof(AgentMoveReceipt))]
[JsonSerializable(typeof(HubShareReceipt))]
[JsonSerializable(typeof(AgentRenameAsk))]
[JsonSerializable(typeof(AgentRenameReceipt))]
[JsonSerializable(typeof(AgentRemovalAsk))]
[JsonSerializable(typeof(AgentRemovalReceipt))]
[JsonSerializable(typeof(ServerPrepareAsk))]
[JsonSerializable(typeof(ServerPrepareReceipt))]
[JsonSerializable(typeof(RuntimeModels))]
[JsonSerializable(typeof(TeamAccount))]
[JsonSerializable(typeof(TeamLine))]
[JsonSerializable(typeof(TeamLinesInput))]
[JsonSerializable(typeof(AgentSettingsInput))]
[JsonSerializable(typeof(AgentIdentityInput))]
[JsonSerializable(typeof(ScreenSettingsInput))]
[JsonSerializable(typeof(RuntimeSwitch))]
[JsonSerializable(typeof(AgentBoxes))]
[JsonSerializable(typeof(VaultGrant))]
[JsonSerializable(typeof(ReportedModel))]
[JsonSerializable(typeof(MoveTarget))]
internal sealed partial class AgentsJson : JsonSerializerContext {}
