/*
 * Immutable record of optional text fields, a nullable long and two read-only lists; the lists
 * default to empty arrays, so callers can read Count without checking for null.
 */
namespace Valberix.Core.Members;

public sealed record SharedLinkDevices
{
    public string? Code { get; init; }

    public string? Letters { get; init; }

    public long? Until { get; init; }

    public IReadOnlyList<SharedDeviceAsk> Asks { get; init; } = Array.Empty<SharedDeviceAsk>();

    public string? Ended { get; init; }

    public string? Confirm { get; init; }

    public string? JoinRefused { get; init; }

    public IReadOnlyList<SharedDeviceAdded> Added { get; init; } = Array.Empty<SharedDeviceAdded>();

    /// <summary>
    /// Letters and Confirm show only as kept or none, never their text, and the lists show only as
    /// counts.
    /// </summary>
    public override string ToString() =>
        $"SharedLinkDevices(code: {Code ?? "none"}, letters: {(Letters is null ? "none" : "kept")}, asks: {Asks.Count}, ended: {Ended ?? "none"}, "
        + $"confirm: {(Confirm is null ? "none" : "kept")}, joinRefused: {JoinRefused ?? "none"}, added: {Added.Count})";
}
