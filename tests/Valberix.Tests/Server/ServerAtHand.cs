using System.Diagnostics;
using Valberix.Core;
using Valberix.Remote;
using Valberix.Setup.Install;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Network;
using Valberix.Stubs.Hub;
using Valberix.Tests.Hub;

namespace Valberix.Tests.Server;

/// <summary>
/// The server the installer sets up: .ci/run's sshd in its network namespace, seen through the server's stand-in
/// (stubs/server: VALBERIX_SERVER holds its tailnet node, units and service users' homes; VALBERIX_CHECK_ROOT the
/// files the read step looks at). The tests that use it share one machine's /root and units, so they run one at a
/// time (the "Server" collection). Also the first run's store as the app builds it (StoreSource.FirstRun).
/// </summary>
public sealed class ServerAtHand : IDisposable
{
    public string Host { get; }
    public int Port { get; }
    public string Login { get; } = Need("VALBERIX_TEST_SSH_LOGIN");
    public string Password { get; } = Need("VALBERIX_TEST_SSH_PASSWORD");
    public string State { get; } = Need("VALBERIX_SERVER");
    public string CheckRoot { get; } = Need("VALBERIX_CHECK_ROOT");
    /// <summary>This server's own address on the tailnet, one of 100.64.0.0/10 (all local in the namespace).</summary>
    public string Tailnet { get; } = $"100.{Random.Shared.Next(64, 128)}.{Random.Shared.Next(256)}.{Random.Shared.Next(1, 255)}";
    public string Folder { get; } = Directory.CreateTempSubdirectory("valberix-server-").FullName;
    public MemorySecretBox Box { get; } = new();
    public MemoryChoices Choices { get; } = new();
    public OwnerStore Owner { get; }
    public HostKeys HostKeys { get; }
    public SshRemote Remote { get; }

    public ServerAtHand()
    {
        Need("VALBERIX_TEST_NETNS");
        var address = Need("VALBERIX_TEST_SSH");
        Host = address[..address.LastIndexOf(':')];
        Port = int.Parse(address[(Host.Length + 1)..]);
        Owner = new OwnerStore(new StoreSettings { Folder = Path.Combine(Folder, "store"), Keys = new MemoryKeyStore(), Box = Box });
        HostKeys = new HostKeys(Folder);
        Remote = new SshRemote(HostKeys, () => Box.Read("app-ssh-key"));
        // The server is on the tailnet already, at its own address.
        Directory.CreateDirectory(Path.Combine(State, "tailscale"));
        File.WriteAllText(Path.Combine(State, "tailscale", "ip"), Tailnet + "\n");
    }

    private static string Need(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set: run the tests through .ci/run, which starts the sshd, the server's stand-in and the network namespace they need.");

    public SetupStore Store() => new(new SetupSettings
    {
        Owner = Owner,
        Box = Box,
        Remote = Remote,
        HostKeys = HostKeys,
        Records = new SetupRecords(Folder),
        Tailscale = new FleetNet(new TailscaleApi(new SocketsHttpHandler(), Box)),
        Cloud = provider => CloudServers.For(provider, new SocketsHttpHandler(), Box),
        Status = _ => Task.FromResult(""),
        Choices = Choices,
    });

    /// <summary>
    /// The hub stand-in in-process at a tailnet address (the namespace's) as the kit installs one (HubStandIn.Installed:
    /// its server hub-box, the manager "manager" of claude on no server), claimed by a store with a box as the first
    /// run claims one (OwnerStore.ClaimAsync with the one-time code the hub was given), so the store is its owner's computer.
    /// </summary>
    public static async Task<HubAtHand> ClaimedHubAsync()
    {
        Need("VALBERIX_TEST_NETNS");
        var address = $"100.{Random.Shared.Next(64, 128)}.{Random.Shared.Next(256)}.{Random.Shared.Next(1, 255)}";
        var hub = HubStandIn.Start(address, Claim.HubPort, fleet: HubStandIn.Installed("hub-box", address, "manager", "claude", "ABCDEFGHJKMN"));
        var at = await HubAtHand.StartAsync(hub, enroll: false, settings: s => s with { Box = new MemorySecretBox() });
        Assert.Null(await at.Store.ClaimAsync(new Uri(hub.Address, "claim"), "ABCD-EFGH-JKMN"));
        await at.Until(s => s.Role == HubRole.Owner && s.Fleet is not null);
        return at;
    }

    /// <summary>Root on this server takes this PC's app key (made here as the store would make it).</summary>
    public void TakesTheAppKey()
    {
        var made = AppSshKey.Make();
        Box.Write("app-ssh-key", made.PrivateKey);
        File.AppendAllText(Need("VALBERIX_TEST_SSH_AUTHKEYS"), made.PublicLine + "\n");
    }

    /// <summary>The first run walked to its VPS page, with this server checked and Ready (one server, the hub's, or
    /// the servers chosen): as root, which takes the app key, or as the login with its password, which may sudo.</summary>
    public async Task<SetupStore> ReadyAsync(ServersStep servers = ServersStep.One, bool password = false)
    {
        if (!password) TakesTheAppKey();
        var store = Store();
        store.SetUp();
        store.ChooseReports(true);
        store.TypeName("Iris");
        store.ChooseName();
        store.ChooseAi("claude");
        store.MoveSlider(servers);
        store.ChooseServers();
        store.ChooseOtherVps();
        await store.CheckVpsAsync($"{(password ? Login : "root")}@{Host}:{Port}");
        if (password) await store.GivePasswordAsync(Password.ToCharArray());
        Assert.Equal(VpsPhase.Ready, store.State.Vps.Phase);
        return store;
    }

    /// <summary>Installs (or installs again) until the first run has handed over, or stopped.</summary>
    public static async Task InstalledAsync(SetupStore store, Action install)
    {
        install();
        await Until(() => store.State.HandedOver || store.State.Install is { Running: false, Failure: not null });
        Assert.Null(store.State.Install.Failure);
    }

    /// <summary>Waits (up to two minutes) until the condition holds.</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 1200 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    public void Dispose()
    {
        // The units the kit started stop, and the server's state goes with them.
        var units = Path.Combine(State, "systemd");
        foreach (var pid in Directory.Exists(units) ? Directory.EnumerateFiles(units, "*.pid").Select(File.ReadAllText) : [])
            Process.Start(new ProcessStartInfo("kill", ["-TERM", "--", "-" + pid.Trim()]) { RedirectStandardError = true })!.WaitForExit();
        foreach (var part in new[] { "tailscale", "systemd", "home" })
            if (Directory.Exists(Path.Combine(State, part))) Directory.Delete(Path.Combine(State, part), true);
        Owner.DisposeAsync().AsTask().Wait();
        Directory.Delete(Folder, true);
    }
}

[CollectionDefinition("Server")]
public sealed class ServerCollection;
