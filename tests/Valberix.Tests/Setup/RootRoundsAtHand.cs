using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Valberix.Core;
using Valberix.Owner.Vault;
using Valberix.Remote;
using Valberix.Setup.Install;
using Valberix.Setup.RootJobs;
using Valberix.Stubs.Hub;
using Valberix.Tests.Hub;
using Valberix.Windows.Fleet;

namespace Valberix.Tests.Setup;

/// <summary>
/// What the root rounds meet, built as 007's RootRoundWork builds one round: the hub stand-in at a tailnet address of
/// .ci/run's namespace (port 8765) holding its own machine at that address and a member at another, both this
/// machine's sshd on port 22 (the server stand-in's commands first on its sessions' PATH); an OwnerStore joined to it
/// as the owner's computer (the vault's calls); this PC's box with the app's SSH key that sshd takes and the host keys the owner's check of
/// each server recorded; the Tailscale status the test writes (the file VALBERIX_TAILSCALE_STATUS names); and the
/// round's reads (RoundReads), records (ServerRecords, KeptConnections) and root calls (RootCall over SshRemote).
/// </summary>
internal sealed class RootRoundsAtHand : IAsyncDisposable
{
    public const string HubMachine = "hub-box", Member = "box-1";

    public required HubAtHand At { get; init; }
    public required string Folder { get; init; }
    public required string HubAddress { get; init; }
    public required string MemberAddress { get; init; }
    public required MemorySecretBox Box { get; init; }
    public required SshRemote Remote { get; init; }
    public OwnerKeysAtHand OwnerKeys { get; } = new();
    public RootRecords Records => new(Folder);
    public Uri Hub => At.Hub.Address;
    public IVaultCalls Calls => VaultCalls.Of(At.Store).Held();
    public static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>The tests here need .ci/run's namespace (100.64.0.0/10 local, its sshd on port 22 there).</summary>
    public static async Task<RootRoundsAtHand> StartAsync(bool memberNamed = true)
    {
        if (Environment.GetEnvironmentVariable("VALBERIX_TEST_NETNS") != "1" || Environment.GetEnvironmentVariable("VALBERIX_TEST_SSH_AUTHKEYS") is not { } keys)
            throw new InvalidOperationException("The root rounds run over SSH at tailnet addresses: run the tests through bash .ci/run (its namespace and its sshd).");
        string Address() => $"100.{Random.Shared.Next(64, 128)}.{Random.Shared.Next(0, 256)}.{Random.Shared.Next(1, 255)}";
        var (hubAddress, memberAddress) = (Address(), Address());
        var folder = Directory.CreateTempSubdirectory("valberix-rounds-").FullName;
        var box = new MemorySecretBox();
        var made = AppSshKey.Make();
        box.Write(AppSshKey.BoxName, made.PrivateKey);
        File.AppendAllText(keys, made.PublicLine + "\n");
        var hub = HubStandIn.Start(hubAddress, 8765);
        hub.Change(fleet => Seed(fleet, hubAddress, memberAddress));
        // This PC as the owner's computer, as its claim of the hub left it: its owner key kept, and held by the hub.
        var key = OwnerPcKey.Make();
        OwnerPcKey.Promote(box, hub.Address, key);
        hub.Change(fleet => HubStandIn.List(fleet, "devices").Add(new JsonObject { ["device"] = "owner-pc", ["kind"] = "windows", ["key"] = key }));
        var at = await HubAtHand.StartAsync(hub, enroll: false, settings: s => s with { Box = box });
        await at.Store.ConnectOwnerAsync(hub.Address);
        await at.Until(s => s.Role == HubRole.Owner && s.Fleet is not null);
        var world = new RootRoundsAtHand
        {
            At = at, Folder = folder, HubAddress = hubAddress, MemberAddress = memberAddress, Box = box,
            Remote = new SshRemote(new HostKeys(folder), () => box.Read(AppSshKey.BoxName)),
        };
        // The owner's check of each server took its host key (ServerCheck's first use); the rounds then ask for it.
        foreach (var address in new[] { hubAddress, memberAddress })
            Assert.Null((await world.Remote.RunAsync(new RemoteCall(new RemoteTarget(address, 22, "root"), "true", null,
                new RemoteLogin.AppKey(), HostKeyRule.TakeNew, RemoteCall.ConnectTimeout))).Failure);
        File.WriteAllText(world.StatusFile, Status((HubMachine, hubAddress), memberNamed ? (Member, memberAddress) : ("box-9", memberAddress)));
        return world;
    }

    /// <summary>The fleet: the hub's machine (its hardening record, faulty, claimed two hours ago) and a joined member
    /// whose browser-and-shell agent's parts are missing, each with root's SSH login on port 22; the manager on the hub's
    /// machine, the member's agent on the member; a vault of the fleet's own id whose member reports some broker key.</summary>
    private static void Seed(JsonObject fleet, string hubAddress, string memberAddress)
    {
        var now = Now();
        JsonNode Ssh() => JsonNode.Parse("""{ "ssh": { "user": "root", "port": 22 } }""")!;
        fleet["servers"] = new JsonArray(
            new JsonObject
            {
                ["name"] = HubMachine, ["hub"] = true, ["joined"] = true, ["kind"] = "linux", ["address"] = hubAddress, ["user"] = "root",
                ["os"] = new JsonObject { ["name"] = "Debian GNU/Linux 12" }, ["access"] = Ssh(),
                ["hardening"] = new JsonObject { ["ssh_keys_only"] = false, ["npm_rule"] = false, ["at"] = now, ["claimed_at"] = now - 7200 },
            },
            new JsonObject
            {
                ["name"] = Member, ["hub"] = false, ["joined"] = true, ["kind"] = "linux", ["address"] = memberAddress, ["user"] = "root",
                ["os"] = new JsonObject { ["name"] = "Debian GNU/Linux 12" }, ["access"] = Ssh(),
                ["reading"] = new JsonObject
                {
                    ["source"] = "server", ["os"] = new JsonObject { ["name"] = "Debian GNU/Linux 12" }, ["runtimes"] = new JsonObject(),
                    ["reported_at"] = now, ["stale"] = false, ["user"] = "fleet",
                    ["security"] = new JsonObject { ["ssh_keys_only"] = true, ["npm_rule"] = true },
                },
                ["browser"] = JsonNode.Parse("""{ "state": "missing", "missing": ["google-chrome-stable"], "files": {}, "ports": [], "worker": 990, "broker": 991 }"""),
                ["agent_users"] = JsonNode.Parse("""{ "scout": { "user": "fleet-scout", "uid": 2001 } }"""),
            });
        fleet["team"] = JsonNode.Parse("""
            { "lines": [
                { "agent": "manager", "role": "manager", "placement": { "machine": "hub-box", "runtime": "claude" } },
                { "agent": "scout", "role": "worker", "reports_to": "manager", "placement": { "machine": "box-1", "runtime": "claude" } } ] }
            """);
        HubStandIn.List(fleet, "agents").Add(JsonNode.Parse("""
            { "name": "scout", "role": "worker", "runtime": "claude", "open_tasks": 0, "usage": [], "active": true, "can": ["browser", "shell"] }
            """));
        fleet["vault"] = new JsonObject
        {
            ["fleet"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
            ["machines"] = new JsonArray(new JsonObject
            {
                ["machine"] = Member, ["carrier"] = "broker",
                ["broker_recipient"] = RecoveryKeeping.Kept(new MemorySecretBox(), "0000000000000000", null).Recipient,
            }),
        };
    }

    /// <summary>`tailscale status --json` of this PC: itself, and each machine named at its address.</summary>
    private static string Status(params (string Name, string Address)[] peers) => new JsonObject
    {
        ["Self"] = new JsonObject { ["DNSName"] = "this-pc.tail0.ts.net.", ["TailscaleIPs"] = new JsonArray("100.64.0.254") },
        ["Peer"] = new JsonObject(peers.Select(p => KeyValuePair.Create("nodekey:" + p.Name, (JsonNode?)new JsonObject
        {
            ["ID"] = "n-" + p.Name, ["DNSName"] = p.Name + ".tail0.ts.net.", ["OS"] = "linux", ["TailscaleIPs"] = new JsonArray(p.Address),
        }))),
    }.ToJsonString();

    public string StatusFile => Path.Combine(Folder, "tailscale-status.json");

    /// <summary>The status as the app's PcTailscale reads its stand-in file.</summary>
    public string Tailnet => File.ReadAllText(StatusFile).Trim();

    /// <summary>The round's reads of the hub's generation, as RootRoundWork makes them.</summary>
    public RoundReads Reads() => new(Calls, Calls.Database);

    /// <summary>The round's records: the machine list, the hub's own login, the kept connections.</summary>
    public ServerRecords Servers(RoundReads reads)
    {
        var kept = new KeptConnections(Folder);
        return new ServerRecords(() => reads.MachinesAsync(default), () => reads.OwnAsync(default)!, server => kept.Of(server, Hub));
    }

    /// <summary>A program run as root over the app's key, with the host key on record (RootCall).</summary>
    public Task<string> RunAsync(InstallTarget target, string program, TimeSpan limit) =>
        RootCall.RunAsync(Remote, target, program, limit, Runs.Root, default);

    public async ValueTask DisposeAsync()
    {
        await Remote.DisposeAsync();
        await At.DisposeAsync();
        Directory.Delete(Folder, recursive: true);
    }
}

/// <summary>The owner's keys of this PC for the tests: a P-256 key per fleet made in software (the app keeps its own
/// in the TPM through 007's OwnerKeys), signing as the app's do (DER ECDSA over SHA-256, in Base64).</summary>
internal sealed class OwnerKeysAtHand : IOwnerKeyStore
{
    private readonly Dictionary<string, Key> keys = new();

    public OwnerKeyLook Look(string fleet) =>
        keys.TryGetValue(fleet, out var key) ? new(OwnerKeyFound.Held, key) : new(OwnerKeyFound.None);

    public IOwnerKey Make(string fleet) => keys[fleet] = new Key();

    private sealed class Key : IOwnerKey
    {
        private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        public string PublicKey => key.ExportParameters(false).Q is var q ? Convert.ToBase64String([4, .. q.X!, .. q.Y!]) : "";

        public string Sign(string statement) => Convert.ToBase64String(
            key.SignData(Encoding.UTF8.GetBytes(statement), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }
}
