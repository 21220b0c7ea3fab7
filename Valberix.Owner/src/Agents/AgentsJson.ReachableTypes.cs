/*
 * Declares a source-generated System.Text.Json context that supplies compile-time metadata for the
 * agent ask, receipt and settings types, so they can be serialized without runtime reflection. A
 * type passed to JsonSerializer with this context must be listed here or be reachable through a
 * listed type's members.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using Valberix.Owner.Reads;

namespace Valberix.Owner.Agents;

// These options apply to every listed type: names become lower snake_case (RequestId becomes
// request_id), nulls are omitted on write, and missing or null values for non-nullable properties
// or required constructor parameters fail. Numbers sent as JSON strings are rejected, unknown
// properties are skipped, and Metadata mode generates type info only.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict, UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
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
internal sealed partial class AgentsJson : JsonSerializerContext;
