using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireStateWindowQuery
{
    [JsonPropertyName("tasks"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Tasks { get; init; }
}
