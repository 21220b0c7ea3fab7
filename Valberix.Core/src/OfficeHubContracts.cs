/*
 * Records carry JSON bodies for hub requests and replies, each property mapped to a fixed
 * lowercase wire name through JsonPropertyName. Required properties must be set when a record is
 * built in C#, and System.Text.Json also expects them to be present when reading. Optional
 * properties are left out of written JSON when they are null or default. Conversation listings
 * keep each entry as a dictionary of raw JsonElement values rather than as a typed record.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireCompanyBody
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Name is read and written through HubWireStringFieldConverter and is dropped from output when
    /// it equals the default of HubWireField&lt;string&gt;; Png below is handled the same way.
    /// </summary>
    [JsonPropertyName("name")]
    [JsonConverter(typeof(HubWireStringFieldConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public HubWireField<string> Name { get; init; }

    [JsonPropertyName("png")]
    [JsonConverter(typeof(HubWireStringFieldConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public HubWireField<string> Png { get; init; }

    /// <summary>
    /// Unlike Png, Png128 is a plain string and is omitted only when null.
    /// </summary>
    [JsonPropertyName("png128")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Png128 { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}

public sealed record HubWireConfirmBackupBody
{
    [JsonPropertyName("bytes")]
    public required long Bytes { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Keyed is nullable so that leaving it unset omits the key entirely, which differs from
    /// sending false.
    /// </summary>
    [JsonPropertyName("keyed")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Keyed { get; init; }

    [JsonPropertyName("maker")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Maker { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("sha256")]
    public required string Sha256 { get; init; }
}

public sealed record HubWireControlConversationBody
{
    [JsonPropertyName("action")]
    public required string Action { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}

public sealed record HubWireControlTaskBody
{
    [JsonPropertyName("action")]
    public required string Action { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("note")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Note { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}

public sealed record HubWireConversation
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Each item keeps its fields as raw JsonElement values keyed by name, so readers pick out
    /// fields without a fixed schema.
    /// </summary>
    [JsonPropertyName("items")]
    public required Dictionary<string, JsonElement>[] Items { get; init; }

    [JsonPropertyName("more")]
    public required bool More { get; init; }
}

public sealed record HubWireConversations
{
    [JsonPropertyName("conversations")]
    public required Dictionary<string, JsonElement>[] Conversations { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }
}
