/*
 * Declares the JSON shapes exchanged with the hub and the converters that read them. Each record
 * maps its properties to snake_case wire names, and required members make deserialization throw a
 * JsonException when that field is absent. Nested objects whose shape varies are kept as
 * JsonElement dictionaries, so callers can inspect them later without a fixed type. The two
 * optional converters read a nested value against HubWireJsonContext metadata and yield null when
 * it does not match, rather than failing the enclosing object.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>Body after the body-first dispatch for hub-side wire triggers.</summary>
public sealed record HubWireTriggerStateBody
{
    [JsonPropertyName("action")]
    public required string Action { get; init; }
    [JsonPropertyName("base_revision")]
    public required long BaseRevision { get; init; }
    [JsonPropertyName("db")]
    public required string Db { get; init; }
    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}

/// <summary>The hub's current account view for one database.</summary>
public sealed record HubWireTriggers
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
    /// <summary>
    /// Each trigger stays as raw JSON keyed by field name, and an empty array is accepted as an
    /// empty list.
    /// </summary>
    [JsonPropertyName("triggers")]
    public required Dictionary<string, JsonElement>[] Triggers { get; init; }
}

/// <summary>Body after the body-first dispatch of a hub-side machine update.</summary>
public sealed record HubWireUpdateMachineBody
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}

/// <summary>The hub's current locked machine inventory for one database.</summary>
public sealed record HubWireVault
{
    /// <summary>The managed central account's machine, when one is running.</summary>
    [JsonPropertyName("central")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, JsonElement>? Central { get; init; }
    [JsonPropertyName("db")]
    public required string Db { get; init; }
    /// <summary>The fleet realized by the hub, when a machine exists.</summary>
    [JsonPropertyName("fleet")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Fleet { get; init; }
    /// <summary>
    /// Unlike Central and Fleet, Held and Machines carry no ignore condition, so they are written
    /// on every serialization, even when empty.
    /// </summary>
    [JsonPropertyName("held")]
    public required Dictionary<string, JsonElement> Held { get; init; }
    [JsonPropertyName("machines")]
    public required Dictionary<string, JsonElement>[] Machines { get; init; }
}

/// <summary>The body the private-access ceremony sends after its warning clears.</summary>
public sealed record HubWireVaultAccessBody
{
    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }
    [JsonPropertyName("db")]
    public required string Db { get; init; }
    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
    [JsonPropertyName("vault")]
    public required string Vault { get; init; }
}

/// <summary>
/// These empty subclasses each close the generic HubWireFieldConverter over one concrete type, so a
/// named converter type exists for that field type; all their behavior comes from the base.
/// </summary>
internal sealed class HubWireDictionaryStringJsonElementFieldConverter : HubWireFieldConverter<Dictionary<string, JsonElement>>
{
}

internal sealed class HubWireLongFieldConverter : HubWireFieldConverter<long>
{
}

internal sealed class HubWireStringFieldConverter : HubWireFieldConverter<string>
{
}

internal sealed class HubWireAccountProblemOptionalConverter : JsonConverter<HubWireAccountProblem?>
{
    public override HubWireAccountProblem? Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        // ParseValue consumes the complete value, nested objects included, so the outer reader
        // ends past it even if the deserialization below throws; reading straight from the reader
        // could leave it partway through the value.
        using var document = JsonDocument.ParseValue(ref reader);
        // A mismatched shape, such as a missing required field, becomes null instead of aborting
        // the whole payload; exceptions other than JsonException still propagate.
        try { return JsonSerializer.Deserialize(document.RootElement, HubWireJsonContext.Default.HubWireAccountProblem); } catch (JsonException) { return null; }
    }

    /// <summary>
    /// Writing uses the same generated metadata as reading, so the emitted field names are the ones
    /// Read expects.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, HubWireAccountProblem? value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, HubWireJsonContext.Default.HubWireAccountProblem);
}

/// <summary>
/// Follows the same parse-then-deserialize pattern as the account-problem converter, for
/// HubWireModelAccount.
/// </summary>
internal sealed class HubWireModelAccountOptionalConverter : JsonConverter<HubWireModelAccount?>
{
    public override HubWireModelAccount? Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        try { return JsonSerializer.Deserialize(document.RootElement, HubWireJsonContext.Default.HubWireModelAccount); } catch (JsonException) { return null; }
    }

    public override void Write(Utf8JsonWriter writer, HubWireModelAccount? value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, HubWireJsonContext.Default.HubWireModelAccount);
}
