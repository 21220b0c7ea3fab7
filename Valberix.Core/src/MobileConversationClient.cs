using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// An identity card for one Agent as the mobile surface shows it. Machine is
/// the machine id an Agent currently lives on, when known.
/// </summary>
/// <param name="Can">
/// The bodies the Agent's verb is declared on, when the server sent them.
/// </param>
/// <param name="Alive">
/// The liveness words the server composed. Absent — never invented
/// client-side — when the server produced nothing.
/// </param>
/// <param name="RawSpelling">
/// The server's exact spelling, kept verbatim as a <see cref="JsonElement"/>
/// and only readable through <see cref="Spelling"/>.
/// </param>
public sealed record MobileAgent(
    string Name,
    string Role,
    string Runtime,
    long OpenTasks,
    IReadOnlyList<MobileUsageWindow> Usage,
    string? Title = null,
    bool? Active = null,
    bool? DirectChat = null,
    double? LastSeen = null,
    RuntimeLimit? Limit = null,
    MobilePreview? Last = null,
    string? Machine = null,
    double? TurnEndedAfter = null,
    double? WaitsSince = null,
    bool? ChatUndelivered = null,
    IReadOnlyList<string>? Can = null,
    string? Alive = null,
    [property: JsonPropertyName("spelling")] JsonElement? RawSpelling = null)
{
    /// <summary>
    /// This Agent's own words as they were actually spelled, or null when the
    /// server sent no string.
    /// </summary>
    [JsonIgnore]
    public string? Spelling =>
        RawSpelling is { ValueKind: JsonValueKind.String } raw ? raw.GetString() : null;

    /// <summary>
    /// Whether this Agent's helper was seen within the last minute, allowing
    /// up to five seconds ahead of the server clock.
    /// </summary>
    public bool HelperIsRecent(double serverTime) =>
        LastSeen is { } seen && serverTime - seen is >= -5 and < 60;
}

/// <summary>
/// One usage window of an Agent. Every member defaults to null, so a window the server sends with
/// any field left out still yields a record, and readers must treat each value as possibly absent
/// rather than as zero.
/// </summary>
public sealed record MobileUsageWindow(
    string? Label = null,
    double? UsedPercent = null,
    double? ResetsAt = null);

/// <summary>
/// The last message shown under an Agent. Ts, Side and Preview have no defaults and must always be
/// given when building one, while Hand and Runtime stay null when not supplied.
/// </summary>
public sealed record MobilePreview(
    double Ts,
    string Side,
    string Preview,
    string? Hand = null,
    string? Runtime = null);
