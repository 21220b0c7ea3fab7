/*
 * Records describing a health warning and an integrity result, with optional fields defaulting to
 * null.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Valberix.Core;

namespace Valberix.Owner.Servers;

public sealed record HealthWarning(string Kind, string Detail, string? Fix = null, string? Agent = null)
{
    /// <summary>
    /// Excluded from JSON, so DefaultAction stays false after deserializing unless code sets it.
    /// </summary>
    [JsonIgnore]
    public bool DefaultAction { get; init; }
}

public sealed record HealthIntegrity(string? Result = null, double? At = null);
