/*
 * Rename outcome read from JSON, where the was and agent fields map to OldName and Name. Was and
 * Agent mirror these without being serialized.
 */
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

public sealed record AgentRenameReceipt(
    bool Ok,
    string RequestId,
    [property: JsonPropertyName("was")] string OldName,
    [property: JsonPropertyName("agent")] string Name,
    string Revision,
    string Sha256,
    string? Server = null,
    long? Job = null,
    string? Spelling = null)
{
    [JsonIgnore] public string Was => OldName;
    [JsonIgnore] public string Agent => Name;
}
