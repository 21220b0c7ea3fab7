using System.Globalization;

namespace Valberix.Setup.RootJobs;

/// <summary>A browser job's full <c>want</c> map: the display rows, the table, each user's
/// uid, the broker, and the worker with its id.</summary>
/// <remarks>An immutable record with value equality, so a comparison of whole wants takes in
/// every field.</remarks>
public sealed record BrowserWant(IReadOnlyList<BrowserPorts> Rows, string Table,
    IReadOnlyDictionary<string, long> Uids, long? Broker, string Worker, long WorkerId)
{
    /// <summary>One display-row user and that user's uid, or <c>-1</c> when the uid is
    /// missing.</summary>
    private string Each(BrowserPorts r) =>
        r.User + " " + Number(Uids.TryGetValue(r.User, out var held) ? held : -1);

    /// <summary>This pin set's own digest: the first sixteen characters of
    /// <see cref="Browser.Hash"/> over the ports, table, policy, users, broker (<c>-</c> when
    /// there is none), worker and worker id.</summary>
    public string Digest
    {
        get
        {
            // Users follow row order, as in "alice 1001,bob -1", so reordering the rows alone
            // changes the digest.
            var users = string.Join(",", Rows.Select(Each));
            // The field order is fixed, so changing it or adding a field changes every digest and
            // each earlier want would read as changed. "-" cannot match the text of any number.
            var material = string.Join('\n', Browser.PortsText(Rows), Table, Browser.PolicyText, users,
                Broker is { } broker ? Number(broker) : "-", Worker, Number(WorkerId));
            return Browser.Hash(material)[..16];
        }
    }

    /// <summary>The decimal number as text, in the invariant culture.</summary>
    internal static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);
}
