using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

using Valberix.Owner.Reads;

namespace Valberix.Owner.Agents;

/// <summary>
/// System.Text.Json metadata for the team reading and the agent request and
/// receipt bodies named below.
/// </summary>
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

/// <summary>Exact body for lines.Replace.v1.</summary>
internal sealed record TeamLinesAsk(
    string BaseSha256,
    IReadOnlyList<ReportingLinePosition> Lines);

/// <summary>Exact body for agent model/effort/can/screen settings.Update.v1.</summary>
internal sealed record AgentSettingsAsk(
    string BaseSha256,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? Model,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? Effort,
    IReadOnlyList<string> Can,
    ScreenSettingsInput? Screen = null);

/// <summary>Exact body for agent identity title/expertise/account Replace.v1.</summary>
internal sealed record AgentIdentityAsk(
    string BaseSha256,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? Title,
    IReadOnlyList<string> Expertise,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? Account);

/// <summary>Exact body for agent active.Toggle.v1.</summary>
internal sealed record AgentActiveAsk(string BaseSha256, bool Active);
