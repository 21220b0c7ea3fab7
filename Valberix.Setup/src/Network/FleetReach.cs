using System.Linq;
using System.Text.Json.Nodes;

namespace Valberix.Setup.Network;

/// <summary>
/// The answers the Fleet's tailnet probe brings back, each in words, because the caller is a person. They stand apart from the probe
/// because they are pure: fed the JSON Tailscale printed for this PC, they say whether a device could be this PC, and word the gap
/// that stands between this PC and the server.
/// </summary>
public static class FleetReach
{
    /// <summary>
    /// Whether the device could be this PC. It cannot be when it is locked or has no name, when Tailscale is not running or this PC
    /// is not online, when the device sits on another tailnet than this PC, or when a peer already carries its name or one of its
    /// addresses. `status` is what `tailscale status --json` printed: its `Self` is the PC the Fleet stands on.
    /// </summary>
    public static bool Keeps(JoinedDevice device, string status)
    {
        if (device.Locked || device.Name.Length == 0) return false;
        // Unparsable JSON, any state but Running, a missing Self, or an Online that is absent or
        // false all count as not keeping the device.
        if (Json.Parse(status) is not JsonObject all
            || Json.String(Json.At(all, "BackendState")) != "Running"
            || Json.At(all, "Self") is not JsonObject self
            || Json.Bool(Json.At(self, "Online")) != true)
            return false;
        // The tailnet is everything after the first dot: "pc.example.ts.net" gives
        // "example.ts.net". A name with no dot gives "".
        string tailnet(string name) { int i = name.IndexOf('.'); return i < 0 ? "" : name[(i + 1)..]; }
        // This rejects an empty device tailnet, so two dotless names never count as the same
        // tailnet "".
        if (tailnet(device.Name).Length == 0 || tailnet(Name(self)) != tailnet(device.Name)) return false;
        // A missing or non-object Peer means there are no peers to clash with.
        var peers = Json.At(all, "Peer") is JsonObject p ? p.Select(pair => pair.Value) : [];
        // Name(p) is lower case with no trailing dot, so a clash on name is found only when
        // device.Name is in that form too. A single shared address also rules the device out.
        return !peers.OfType<JsonObject>().Any(p => Name(p) == device.Name
            || Json.Strings(Json.At(p, "TailscaleIPs")).Intersect(device.Addresses).Any());
    }

    /// <summary>
    /// A server the tailnet lists but the policy keeps out of this PC's reach. The words name the policy and, where the person keeps
    /// one, the place they find it, with the ports this PC needs; `hub` adds the hub's port. `place` is the policy the person keeps
    /// already, where there is one.
    /// </summary>
    public static string Hidden(string server, bool hub, PolicyPlace place)
    {
        // A hub also needs its own port, 8765, beside SSH.
        string ports = hub ? "tcp:22, tcp:8765" : "tcp:22";
        // An address takes precedence over Tool, and a null place falls through to the plain
        // wording.
        return (place?.Address) switch
        {
            { } address => $"{server} is on your Tailscale network, but this PC cannot reach it. Change your Tailscale policy in {address} so that this PC reaches tag:valberix on {ports}.",
            _ when place is { Tool: true } => $"{server} is on your Tailscale network, but this PC cannot reach it. Change your Tailscale policy, which another tool keeps, so that this PC reaches tag:valberix on {ports}.",
            _ => $"{server} is on your Tailscale network, but this PC cannot reach it. Change your Tailscale policy so that this PC reaches tag:valberix on {ports}.",
        };
    }

    /// <summary>
    /// A server the tailnet does not show online, so Tailscale is not carrying it. The person checks Tailscale, not the policy.
    /// </summary>
    public static string Unseen(string server) =>
        $"{server} is on your Tailscale network, but Tailscale on this PC does not show it online. Check that Tailscale on this PC is connected to the same network.";

    /// <summary>
    /// A server where SSH does not answer on the port the logins use. The person checks that the server is on and that the policy
    /// lets this PC reach that port. `place` is the policy the person keeps already, where there is one.
    /// </summary>
    public static string Unreached(string server, string port, PolicyPlace place)
    {
        // The policy form of the port: "22" becomes "tcp:22".
        string rule = $"tcp:{port}";
        return (place?.Address) switch
        {
            { } address => $"{server} did not answer SSH on port {port}. Check that the server is on, and that your Tailscale policy in {address} lets this PC reach it on {rule}.",
            _ when place is { Tool: true } => $"{server} did not answer SSH on port {port}. Check that the server is on, and that your Tailscale policy, which another tool keeps, lets this PC reach it on {rule}.",
            _ => $"{server} did not answer SSH on port {port}. Check that the server is on, and that your Tailscale policy lets this PC reach it on {rule}.",
        };
    }

    /// <summary>
    /// The MagicDNS name one device carries, in lower case and without the dot the end of a DNS name ends with.
    /// </summary>
    internal static string Name(JsonNode node) => (Json.String(Json.At(node, "DNSName")) ?? "").ToLowerInvariant().Trim('.');
}
