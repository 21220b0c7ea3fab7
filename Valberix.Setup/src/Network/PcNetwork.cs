using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Valberix.Core;

namespace Valberix.Setup.Network;

/// <summary>Reads Tailscale's own answers about this PC's network. It only parses the text it is
/// given, and reaches neither the CLI nor the network itself.</summary>
public static partial class PcNetwork
{
    /// <summary>Where Tailscale answers with what to install.
    /// <c>?mode=json</c> asks for the listing as JSON, <c>?os=</c> for Windows only.</summary>
    public static readonly Uri Packages = new("https://pkgs.tailscale.com/stable/?mode=json&os=windows");

    /// <summary>The folder Tailscale publishes its installers in — prefixed onto <see cref="Installer.File"/>.</summary>
    public const string PackagesFolder = "https://pkgs.tailscale.com/stable/";

    /// <summary>The organisation named on the certificate Tailscale's installer is signed with.</summary>
    public const string InstallerOrganisation = "Tailscale Inc.";

    /// <summary>The country named on that certificate.</summary>
    public const string InstallerCountry = "CA";

    /// <summary>Where this PC stands on the network, read from Tailscale's status JSON.</summary>
    public static Standing State(string statusJson, bool installed = true)
    {
        // An absent install wins over whatever the JSON says.
        if (!installed) return new Standing(Step.NotInstalled);
        var root = Root(statusJson ?? "");
        // JSON that does not parse, or that has no BackendState string, reads as not signed in.
        if (root == null || Json.String(Json.At(root, "BackendState")) is not { } backend)
            return new Standing(Step.NotSignedIn);
        var addresses = Json.AllStrings(Json.At(Json.At(root, "Self"), "TailscaleIPs")) ?? [];
        // Only the first address Tailnet.IsPrivateAddress accepts is kept, and the rest are
        // ignored.
        var address = addresses.FirstOrDefault(Tailnet.IsPrivateAddress);
        var tailnet = Json.String(Json.At(Json.At(root, "CurrentTailnet"), "Name"));
        // A Running backend with no private address falls through to NotConnected, not Connected.
        return new Standing(
            backend switch
            {
                "Running" when address != null => Step.Connected,
                "NeedsLogin" or "NoState" => Step.NotSignedIn,
                _ => Step.NotConnected,
            },
            address,
            string.IsNullOrEmpty(tailnet) ? null : tailnet,
            backend);
    }

    /// <summary>Where this PC stands: how far it has got, its private address, the name of its
    /// tailnet, and the backend state Tailscale reported.</summary>
    public sealed record Standing(Step Step, string? Address = null, string? Tailnet = null, string? Says = null)
    {
        public bool IsConnected => Step == Step.Connected;

        /// <summary>What the page shows for it.</summary>
        public (bool On, string Label) Mark => Step switch
        {
            Step.Connected => (true, "On your network"),
            Step.NotInstalled => (false, "Not installed"),
            Step.NotSignedIn => (false, "Not signed in"),
            _ => (false, "Not connected"),
        };
    }

    public enum Step { NotInstalled, NotSignedIn, NotConnected, Connected }

    /// <summary>Every other device on this tailnet: its name in the network, its private address, and whether Tailscale sees it online.</summary>
    public static IReadOnlyList<Device> Devices(string json)
    {
        var peers = new List<Device>();
        var root = Root(json);
        if (root == null || Json.At(root, "Peer") is not JsonObject peerMap) return peers;
        foreach (var (_, node) in peerMap)
        {
            if (node is not JsonObject peer) continue;
            var name = FirstLabel(peer);
            var address = (Json.AllStrings(Json.At(peer, "TailscaleIPs")) ?? [])
                .FirstOrDefault(Tailnet.IsPrivateAddress);
            // Peers with no DNS name or no accepted address are left out of the list.
            if (name.Length == 0 || address == null) continue;
            peers.Add(new Device(name, address, Json.Bool(Json.At(peer, "Online")) == true,
                (Json.String(Json.At(peer, "HostName")) ?? "").ToLowerInvariant()));
        }
        // Ordinal order keeps the list the same on every culture, whatever order the JSON object
        // held.
        return peers.OrderBy(d => d.Name, StringComparer.Ordinal).ToList();
    }

    public sealed record Device(string Name, string Address, bool Online, string Host);

    /// <summary>The devices Tailscale reports, from <c>tailscale … --json</c>'s plain stdout.
    /// <c>null</c> when this PC is not running and online, or no JSON is found in the output.</summary>
    public static IReadOnlyList<Device>? Live(string? output)
    {
        // Output may carry other text before the JSON, so parsing starts at the first brace. When
        // there is no brace at all, the result is null.
        var at = output?.IndexOf('{') ?? -1;
        if (at < 0) return null;
        var document = output![at..];
        var root = Root(document);
        // The peers are returned only when the backend is Running and Self is online. Otherwise
        // the result is null rather than an empty list, so callers can tell an offline PC from one
        // with no peers.
        if (root == null || Json.String(Json.At(root, "BackendState")) != "Running"
            || Json.Bool(Json.At(Json.At(root, "Self"), "Online")) != true) return null;
        return Devices(document);
    }

    /// <summary>This PC's own name in its tailnet — the first label of Tailscale's own
    /// <c>Self.DNSName</c>.</summary>
    public static string? OwnName(string json) => Root(json) is { } root && Json.At(root, "Self") is JsonObject me
        ? ((Json.String(Json.At(me, "DNSName")) ?? "").ToLowerInvariant().Trim('.').Split('.',
            StringSplitOptions.RemoveEmptyEntries)).FirstOrDefault()
        : null;

    /// <summary>The device <paramref name="host"/> is asked for there — a private address, its full
    /// name in the network, or its first label, matched against this PC and its peers. <c>null</c> when
    /// no device matches it, or more than one does.</summary>
    public static string? DeviceOf(string host, string json)
    {
        if (Root(json) is not { } root) return null;
        // An IPv6 host arrives in brackets, as in "[fd7a::1]". It is lowercased because the
        // addresses it is compared with are lowercased too.
        var wanted = host.ToLowerInvariant().Trim('[', ']');
        List<JsonObject> machines = [];
        if (Json.At(root, "Self") is JsonObject self) machines.Add(self);
        if (Json.At(root, "Peer") is JsonObject peers)
            machines.AddRange(peers.Select(p => p.Value).OfType<JsonObject>());
        var matched = new List<string>();
        foreach (var machine in machines)
        {
            var full = (Json.String(Json.At(machine, "DNSName")) ?? "").ToLowerInvariant().Trim('.');
            var name = full.Split('.', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (string.IsNullOrEmpty(name)) continue;
            var addresses = (Json.AllStrings(Json.At(machine, "TailscaleIPs")) ?? [])
                .Select(a => a.ToLowerInvariant());
            if (addresses.Contains(wanted) || wanted == full || wanted == name) matched.Add(name);
        }
        // Two machines that share a first label count as one match, so only matches with different
        // names make the host ambiguous. No match at all also gives null.
        return matched.Distinct().Count() == 1 ? matched[0] : null;
    }

    /// <summary>The private address of the device called <paramref name="name"/> — <c>null</c>
    /// when no such device is there now, or it is not online.
    /// <paramref name="except"/> are addresses to pass over.</summary>
    public static string? Online(string name, string? json, IReadOnlySet<string>? except = null) =>
        json == null ? null
        : Devices(json).FirstOrDefault(d => d.Name == name && d.Online && except?.Contains(d.Address) != true)?.Address;

    /// <summary>What <paramref name="architecture"/> is called, in the MSIs Tailscale publishes —
    /// <c>null</c> where there is none.</summary>
    public static string? Arch(Architecture architecture) => architecture switch
    {
        Architecture.X64 => "amd64",
        Architecture.Arm64 => "arm64",
        _ => null,
    };

    /// <summary>Tailscale's published MSI for <paramref name="arch"/> (<c>amd64</c> or <c>arm64</c>).
    /// <c>null</c> when Tailscale has published none for it, its name does not say which
    /// architecture it is for, or its release is not the one the listing calls current.</summary>
    public static Installer? InstallerFor(string arch, string json)
    {
        if (arch is not ("amd64" or "arm64") || Root(json) is not { } root) return null;
        var file = Json.String(Json.At(Json.At(root, "MSIs"), arch));
        // The file name must name the same architecture as the key it was listed under, so an
        // arm64 file listed under amd64 is refused. For example, "tailscale-setup-1.2.3-amd64.msi"
        // gives release "1.2.3".
        if (file is null || MsiName().Match(file) is not { Success: true } match
            || match.Groups[2].Value != arch) return null;
        var release = match.Groups[1].Value;
        // The release named in the file must be the one the listing calls current, when it names one.
        var latest = Json.String(Json.At(root, "MSIsVersion")) ?? Json.String(Json.At(root, "Version"));
        if (latest is not null && latest != release) return null;
        // The pattern admits no slash or query, so the address is always a single file directly
        // under PackagesFolder.
        return new Installer(release, file, new Uri(PackagesFolder + file));
    }

    /// <summary>The release, the MSI's file name as Tailscale lists it, and the address it is
    /// downloaded from.</summary>
    public sealed record Installer(string Version, string File, Uri Address);

    /// <summary>A file's name as Tailscale publishes it: the release, and whether it is for
    /// 64-bit Intel or Arm.</summary>
    [GeneratedRegex(@"\Atailscale-setup-([0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4})-(amd64|arm64)\.msi\z", RegexOptions.CultureInvariant)]
    private static partial Regex MsiName();

    private static JsonObject? Root(string json) => Json.Parse(json) as JsonObject;

    private static string FirstLabel(JsonObject node) =>
        ((Json.String(Json.At(node, "DNSName")) ?? "").ToLowerInvariant().Trim('.')).Split('.')[0];
}

/// <summary>An answer from the provider's server: its HTTP status, its body and its ETag.</summary>
internal sealed record ProviderAnswer
{
    public ProviderAnswer(int Status, byte[] Body, string? ETag)
    {
        this.Status = Status;
        this.Body = Body;
        this.ETag = ETag;
    }

    public int Status { get; init; }
    /// <summary>
    /// Only 2xx counts, so a 304 Not Modified answer to an ETag is not Ok.
    /// </summary>
    public bool Ok => Status is >= 200 and <= 299;
    public byte[] Body { get; init; }
    public string? ETag { get; init; }
    /// <summary>
    /// The body is decoded again on each read, and a UTF-8 byte-order mark stays in the text as
    /// U+FEFF.
    /// </summary>
    public string Text => System.Text.Encoding.UTF8.GetString(Body);
}

/// <summary>The provider's server could not be reached at all (DNS, TLS, timeout) — as opposed to
/// one that was reached and answered with a status other than success.</summary>
internal sealed class ProviderUnreachableException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Connection settings for the provider's server: no redirects, no cookies, no credentials,
/// no pre-authentication, a 30-second connect timeout and no automatic decompression, so the body
/// is written out as it arrives.</summary>
public static class ProviderHandler
{
    public static HttpMessageHandler Create() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        Credentials = null,
        PreAuthenticate = false,
        ConnectTimeout = TimeSpan.FromSeconds(30),
        AutomaticDecompression = System.Net.DecompressionMethods.None,
    };
}
