// Source-generated System.Text.Json context for the owner's read/control DTOs.

using System.Text.Json;
using System.Text.Json.Serialization;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Agents;

// Every type listed here gets the same options. Properties use lower snake_case names, so a
// property named DisplayName maps to display_name. Null values are left out when writing. Reading
// rejects null for non-nullable members and rejects missing required constructor parameters.
// Numbers must be JSON numbers, not quoted strings, and unknown JSON properties are skipped
// instead of failing. Metadata mode generates only type metadata, so no generated fast-path
// serializer is used. A type must be listed here to be serialized through this context.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(JsonDocument))]
[JsonSerializable(typeof(TeamReading))]
[JsonSerializable(typeof(TeamLine))]
[JsonSerializable(typeof(TeamLinesInput))]
[JsonSerializable(typeof(TeamLinesAsk))]
[JsonSerializable(typeof(TeamLinesReceipt))]
[JsonSerializable(typeof(AgentSettingsInput))]
[JsonSerializable(typeof(AgentIdentityInput))]
[JsonSerializable(typeof(AgentIdentityAsk))]
[JsonSerializable(typeof(ScreenSettingsInput))]
[JsonSerializable(typeof(AgentActiveAsk))]
[JsonSerializable(typeof(AgentSettingsAsk))]
[JsonSerializable(typeof(AgentVaultAsk))]
[JsonSerializable(typeof(VaultGrant))]
[JsonSerializable(typeof(AgentVaultCreateAsk))]
[JsonSerializable(typeof(AgentRuntimeAsk))]
[JsonSerializable(typeof(RuntimeSwitch))]
[JsonSerializable(typeof(AgentBoxes))]
[JsonSerializable(typeof(TeamSettingsReceipt))]
[JsonSerializable(typeof(ReportedModel))]
[JsonSerializable(typeof(MoveTarget))]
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
[JsonSerializable(typeof(TeamAccount))]
[JsonSerializable(typeof(RuntimeModels))]
internal sealed partial class AgentsJson : JsonSerializerContext
{
}
