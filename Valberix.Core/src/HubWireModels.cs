/*
 * Immutable records map snake_case JSON keys to C# properties for System.Text.Json, each a flat
 * data shape with no behavior. Properties marked required must be set in every object initializer
 * and, under System.Text.Json, must be present in incoming JSON. Nullable members tagged
 * WhenWritingNull are left out of written JSON when null instead of being written as null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Valberix.Core;

#region HubWireCapacity
public sealed record HubWireCapacity
{
	[JsonPropertyName("accounts")]
	public required HubWireCapacityAccount[] Accounts { get; init; }
	[JsonPropertyName("agents")]
	public required HubWireCapacityAgent[] Agents { get; init; }
	[JsonPropertyName("db")]
	public required string Db { get; init; }
	[JsonPropertyName("filters")]
	public required Dictionary<string, System.Text.Json.JsonElement> Filters { get; init; }
	[JsonPropertyName("resource_default")]
	[JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public Dictionary<string, System.Text.Json.JsonElement>? ResourceDefault { get; init; }
	/// <summary>
	/// Unlike Filters, this and ResourceDefault may be null, and then both keys are omitted on
	/// write.
	/// </summary>
	[JsonPropertyName("resources")]
	[JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public Dictionary<string, System.Text.Json.JsonElement>[]? Resources { get; init; }
	[JsonPropertyName("stale_after")]
	public required double StaleAfter { get; init; }
	[JsonPropertyName("time")]
	public required double Time { get; init; }
}
#endregion
#region HubWireAttachment
public sealed record HubWireAttachment
{
	[JsonPropertyName("id")]
	public required long Id { get; init; }
	[JsonPropertyName("mime")]
	public required string Mime { get; init; }
	[JsonPropertyName("name")]
	public required string Name { get; init; }
	[JsonPropertyName("ok")]
	public required bool Ok { get; init; }
	[JsonPropertyName("replayed")]
	public required bool Replayed { get; init; }
	/// <summary>
	/// The hash is carried as a plain string; this record performs no length or format check on it.
	/// </summary>
	[JsonPropertyName("sha256")]
	public required string Sha256 { get; init; }
	[JsonPropertyName("size")]
	public required long Size { get; init; }
}
#endregion
#region HubWireAutomaticReleasesBody
public sealed record HubWireAutomaticReleasesBody
{
	[JsonPropertyName("automatic")]
	public required bool Automatic { get; init; }
	[JsonPropertyName("db")]
	public required string Db { get; init; }
	[JsonPropertyName("request_id")]
	public required string RequestId { get; init; }
}
#endregion
#region HubWireBackupQuery
public sealed record HubWireBackupQuery
{
	[JsonPropertyName("db")]
	public required string Db { get; init; }
}
#endregion
#region HubWireBotTokenBody
public sealed record HubWireBotTokenBody
{
	[JsonPropertyName("db")]
	public required string Db { get; init; }
	/// <summary>
	/// Delete and Token are both optional, so a body with neither serializes to only db and
	/// request_id.
	/// </summary>
	[JsonPropertyName("delete")]
	[JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public bool? Delete { get; init; }
	[JsonPropertyName("request_id")]
	public required string RequestId { get; init; }
	[JsonPropertyName("token")]
	[JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public string? Token { get; init; }
}
#endregion
