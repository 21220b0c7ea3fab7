/*
 * Declares a System.Text.Json serializer context whose metadata for the agent and team request,
 * receipt and input types is generated at compile time, so they can be serialized without
 * reflection-based metadata. Each JsonSerializable attribute adds one root type, and the options
 * below apply to every type listed.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Agents;

// Property names are written in lowercase snake_case, so a property named DisplayName becomes
// display_name. Null values are omitted when writing. Reads reject null for non-nullable members
// and missing required constructor parameters, reject numbers sent as JSON strings, and skip
// unknown properties. Metadata mode generates only type metadata, not fast-path writers.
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
[JsonSerializable(typeof(TeamLinesAsk))]
[JsonSerializable(typeof(TeamLinesReceipt))]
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
