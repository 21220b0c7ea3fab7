using Valberix.Owner.Reads;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
namespace Valberix.Owner.Agents
{
    /// <summary>
    /// Source-generated JSON serialization context for the Agents (Team) backend.
    /// Naming policy: <see cref="JsonKnownNamingPolicy.SnakeCaseLower"/>.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.Strict, UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip, GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.JsonDocument))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.TeamReading))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.TeamLinesAsk))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.TeamLinesReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.AgentSettingsAsk))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.AgentIdentityAsk))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.AgentActiveAsk))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.AgentVaultAsk))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.AgentVaultCreateAsk))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.AgentRuntimeAsk))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.TeamSettingsReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.MoveTargets))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.AgentMoveAsk))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.AgentMoveReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.HubShareReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.AgentRenameAsk))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.AgentRenameReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.AgentRemovalAsk))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.AgentRemovalReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.ServerPrepareAsk))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.ServerPrepareReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.RuntimeModels))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.TeamAccount))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Reads.TeamLine))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.TeamLinesInput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.AgentSettingsInput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.AgentIdentityInput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.ScreenSettingsInput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.RuntimeSwitch))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.AgentBoxes))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.VaultGrant))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.ReportedModel))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Valberix.Owner.Agents.MoveTarget))]
    internal sealed partial class AgentsJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
