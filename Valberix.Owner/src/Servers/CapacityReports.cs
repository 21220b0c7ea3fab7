using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Owner.Servers;

/// <summary>One `routes.&lt;name&gt;` entry; mirrors the fields the dashboard's
/// per-account model note reads (<c>CapacityRouteState</c>).</summary>
public sealed record CapacityRoute(
    string Route, bool Stale, string State,
    string? Runtime = null, string? Group = null,
    double? ReadAt = null, string? Reason = null,
    double? Until = null, double? RetryAt = null,
    // The manager also writes an unformatted account email per route (and a
    // per-entry read timestamp); the JSON property name is the contract.
    [property: JsonPropertyName("account_email")]
    string? RawAccountEmail = null,
    double? AccountEmailReadAt = null)
{
    /// <summary>The read-safe form of <see cref="RawAccountEmail" />, as
    /// produced by <c>CapacityReport.ReportedEmail</c>. It is never written
    /// back when serialized.</summary>
    [JsonIgnore]
    public string? AccountEmail => CapacityReport.ReportedEmail(RawAccountEmail);
}

/// <summary>The decoded `~/.hermes/manager/capacity/current_hold.json`. `Task`
/// names the fanout task id the hold is attributed to.</summary>
public sealed record CapacityHold(
    string? Reason = null, double? Until = null, double? RetryAt = null,
    long? Task = null, string? Route = null);

/// <summary>The decoded
/// `~/.hermes/manager/capacity/current_membership.json`.</summary>
public sealed record CapacityMembership(string? Project, string? Role);

/// <summary>The decoded `~/.hermes/manager/capacity/workload.json`:
/// `tasks.open.total` plus the candidate owned task ids.</summary>
public sealed record CapacityWorkload(long Open, IReadOnlyList<long>? Tasks = null);
