using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireStandingBody
{
    [JsonPropertyName("base_sha256"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("policy"), JsonConverter(typeof(HubWireDictionaryStringJsonElementFieldConverter)), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public HubWireField<Dictionary<string, JsonElement>> Policy { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("resource"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Resource { get; init; }
}
