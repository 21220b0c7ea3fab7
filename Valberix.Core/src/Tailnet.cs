using System.Globalization;
using System.Text.Json;

namespace Valberix.Core;

// The machine list comes from Tailscale, not from guesswork: `tailscale status --json`
// names every peer the user has shared with this machine. Everything here is a pure
// function of that JSON so it can be verified without a network.
public static class Tailnet
{
    public const int HubPort = 8765;

    public static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(2);

    public sealed record Device(string Name, string Address, bool Online);

    public static IReadOnlyList<Device> Devices(string json)
    {
        var list = new List<Device>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("Peer", out var peers) || peers.ValueKind != JsonValueKind.Object)
                return list;
            foreach (var entry in peers.EnumerateObject())
            {
                if (entry.Value.ValueKind != JsonValueKind.Object) continue;
                var name = Name(entry.Value);
                if (name is null) continue;
                string? address = null;
                // Only an address in Tailscale's 100.64.0.0/10 block is kept.
                if (entry.Value.TryGetProperty("TailscaleIPs", out var ips) && ips.ValueKind == JsonValueKind.Array)
                    address = ips.EnumerateArray()
                        .Where(ip => ip.ValueKind == JsonValueKind.String)
                        .Select(ip => ip.GetString()!)
                        .FirstOrDefault(IsPrivateAddress);
                // A peer with no tailnet address is left out, whatever else it reports.
                if (address is null) continue;
                var online = entry.Value.TryGetProperty("Online", out var on)
                    && on.ValueKind == JsonValueKind.True;
                list.Add(new Device(name, address, online));
            }
        }
        catch (JsonException) { return []; }
        // Ordinal name order makes the result independent of the JSON's peer order and of the
        // current culture.
        return [.. list.OrderBy(static d => d.Name, StringComparer.Ordinal)];
    }

    // The first label of a peer's MagicDNS name, lowercased. An empty label is no name.
    static string? Name(JsonElement node)
    {
        if (!node.TryGetProperty("DNSName", out var dns) || dns.ValueKind != JsonValueKind.String)
            return null;
        // Trim drops a trailing root dot, so "Laptop.mesh.example." gives "laptop".
        var label = dns.GetString()!.ToLowerInvariant()
            .Trim('.').Split('.')[0];
        return label.Length > 0 ? label : null;
    }

    // This machine's own name, from the Self entry of the same JSON.
    public static string? OwnName(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("Self", out var self)
                || self.ValueKind != JsonValueKind.Object) return null;
            return Name(self);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// OrderBy is stable, so online peers come first and each group keeps the name order from
    /// Devices. Offline peers are still tried.
    /// </summary>
    public static IReadOnlyList<Uri> Candidates(string json) =>
        [.. Devices(json)
            .OrderBy(static d => d.Online ? 0 : 1)
            .Select(static d => new Uri($"http://{d.Address}:{HubPort}/"))];

    // Only the tailnet block is ever contacted: a public or LAN address in this list
    // would make the tool a stranger's prober, not this user's discovery.
    public static bool IsPrivateAddress(string host)
    {
        var parts = host.Split('.');
        if (parts.Length != 4) return false;
        var octets = new byte[4];
        for (var i = 0; i < 4; i++)
            if (!byte.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out octets[i]))
                return false;
        return octets[0] == 100 && octets[1] is >= 64 and <= 127;
    }

    // Probes every candidate and returns the first address that answers, or none. There
    // is no ordering guarantee between devices, so the first positive answer wins and
    // the rest are cancelled. One failing probe must never stall discovery, so a throw
    // from `answers` counts as "no answer here", while every other candidate keeps
    // being asked.
    public static async Task<Uri?> FindAsync(
        string status,
        Func<Uri, CancellationToken, Task<bool>> answers,
        CancellationToken cancel = default)
    {
        if (status is null) return null;
        var candidates = Candidates(status);
        if (candidates.Count == 0) return null;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        var asked = candidates.Select(async address =>
        {
            // Faults and cancellation are folded into one answer: none of them is a
            // hub, and every other candidate still gets asked.
            try { return await answers(address, stop.Token) ? address : null; }
            catch (Exception e) when (e is not OutOfMemoryException) { return null; }
        }).ToList();
        while (asked.Count > 0)
        {
            var done = await Task.WhenAny(asked);
            asked.Remove(done);
            // Cancelling the linked source tells the remaining probes to stop, and their tasks are
            // not awaited further.
            if (await done is Uri root) { stop.Cancel(); return root; }
        }
        // Every probe turns cancellation into a null answer, so the caller's own cancellation only
        // shows here. It is raised instead of reporting no hub.
        cancel.ThrowIfCancellationRequested();
        return null;
    }
}
