using System.Text.Json.Nodes;
using Valberix.Owner.Reads;
using Valberix.Setup.Agents;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Network;
using Valberix.Stubs.Hub;
using Valberix.Tests.Hub;
using Valberix.Tests.Server;

namespace Valberix.Tests.Setup;

// Setup's AddAgentModel against the hub stand-in, on the store that claimed it (in .ci/run's namespace).
public sealed class InstallAgentTests
{
    [Fact]
    public async Task AnAgentAddedOnAServerReachesTheHubAndIsListedInItsTeam()
    {
        await using var at = await ServerAtHand.ClaimedHubAsync();
        at.Hub.Change(fleet => HubStandIn.List(fleet, "servers").Add(new JsonObject
        {
            ["name"] = "box-7", ["hub"] = false, ["joined"] = true, ["kind"] = "linux", ["address"] = "100.64.0.7",
        }));
        var calls = OwnerReads.Of(at.Store);
        using var add = new AddAgentModel(new AddAgentSettings { Calls = calls, Refresh = at.Store.RefreshAsync });

        await add.ReadAsync();
        add.SetName("Otto");
        add.SelectServer("box-7");
        add.ChoosePlan("codex");
        Assert.True(await add.StartAsync(), add.View.Error);

        var line = (await OwnerReads.TeamAsync(calls)).Value!.LineOf("otto");
        Assert.Equal(("box-7", "codex"), (line?.Placement?.Machine, line?.Placement?.Runtime));
    }
}

// The manager's first setup (ManagerSetup as StoreSource builds it, with its server step) against the hub stand-in,
// whose made server is the server's stand-in at its tailnet address (in .ci/run's namespace).
[Collection("Server")]
public sealed class InstallManagerSetupTests : IDisposable
{
    private readonly ServerAtHand server = new();

    public void Dispose() => server.Dispose();

    private ManagerSetup Setup(HubAtHand at, AgentServerSettings servers) => new(new ManagerSetupSettings
    {
        Calls = OwnerReads.Of(at.Store),
        Fleet = () => at.Store.State.Fleet,
        Hub = () => at.Store.State.Hub,
        Choices = server.Choices,
        Refresh = at.Store.RefreshAsync,
        Fresh = ManagerSetupSettings.InFront(() => at.Store.State, () => DateTimeOffset.UtcNow),
        CanWrite = () => at.Store.State.CanWrite(DateTimeOffset.UtcNow),
        Server = servers,
    }, ManagerSetupMark.Shown(at.Store.State, server.Choices)!);

    [Fact]
    public async Task NamingTheManagerRenamesItOnTheHubAndItsServerStepPlacesIt()
    {
        // A hub just installed: its manager on no server yet, and no server free for it.
        await using var at = await ServerAtHand.ClaimedHubAsync();
        at.Store.SetFront(true);
        await at.Store.RefreshAsync();
        // The server the first run made for the manager: online on this PC's tailnet, taking this PC's key.
        server.TakesTheAppKey();
        File.WriteAllText(Path.Combine(server.State, "tailscale", "name"), "box-9\n");
        var status = $$"""{"BackendState": "Running", "Self": {"Online": true}, "Peer": {"n1": {"DNSName": "box-9.tail.ts.net.", "HostName": "box-9", "TailscaleIPs": ["{{server.Tailnet}}"], "Online": true} } }""";
        new ManagerSetupMark(at.Hub.Address, at.Hub.Db, "manager", "claude", null, new FirstRunServer("box-9", server.Tailnet)).KeepChanged(server.Choices);
        var servers = new AgentServerSettings
        {
            Box = server.Box, Remote = server.Remote, Records = new SetupRecords(server.Folder),
            Tailscale = new FleetNet(new TailscaleApi(new SocketsHttpHandler(), server.Box)),
            Cloud = provider => CloudServers.For(provider, new SocketsHttpHandler(), server.Box),
            Status = _ => Task.FromResult(status),
        };
        var calls = OwnerReads.Of(at.Store);

        using (var naming = Setup(at, servers))
        {
            naming.TypeName("Iris");
            await naming.TakeNameAsync();
        }
        Assert.Equal("iris", (await OwnerReads.TeamAsync(calls)).Value!.Manager?.Agent);

        await at.Store.RefreshAsync();
        using var setup = Setup(at, servers);
        using var run = new CancellationTokenSource();
        var running = setup.RunAsync(run.Token);
        await ServerAtHand.Until(() => Placed(at) == "box-9" || setup.Server!.Now.Install.Failure is not null);
        run.Cancel();
        await running;
        Assert.Null(setup.Server!.Now.Install.Failure);
        Assert.Equal("box-9", Placed(at));
    }

    [Fact]
    public async Task TheManagerWithNoServerMakesOneAtAProviderThatJoinsTheHubAndIsPlacedOnIt()
    {
        await using var at = await ServerAtHand.ClaimedHubAsync();
        at.Store.SetFront(true);
        await at.Store.RefreshAsync();
        using var walk = new CloudWalk();
        server.TakesTheAppKey();
        // The server the provider makes is this one: the tailnet address and name its start-up script joins with are the
        // server's stand-in's.
        walk.Cloud.Starts = script =>
        {
            walk.Tailnet.Run(script);
            var made = walk.Tailnet.Devices[^1];
            File.WriteAllText(Path.Combine(server.State, "tailscale", "ip"), made["addresses"]![0] + "\n");
            File.WriteAllText(Path.Combine(server.State, "tailscale", "name"), made["hostname"] + "\n");
        };
        new ManagerSetupMark(at.Hub.Address, at.Hub.Db, "manager", "claude").KeepChanged(server.Choices);
        using var setup = Setup(at, new AgentServerSettings
        {
            Box = server.Box, Remote = server.Remote, Records = walk.Records,
            Tailscale = walk.Tailscale, Cloud = walk.CloudOf, Status = walk.StatusAsync,
        });
        // What ManagerSetupPage does with the screen's controls: it opens the setup, presses a card or button by its id,
        // and sends the key and token pastes to the server step.
        async Task PressAsync(string id)
        {
            await ServerAtHand.Until(() => ManagerSetupScreens.Of(setup.View).Controls.Any(c => c.Id == id));
            await setup.PressAsync(id);
        }
        setup.Visit();
        using var run = new CancellationTokenSource();
        var running = setup.RunAsync(run.Token);

        await PressAsync("add-machine-way-linux");
        await PressAsync("add-server-cloud-hetzner");
        Assert.Contains(ManagerSetupScreens.Of(setup.View).Controls, c => c.Id == "add-server-tailscale-key");
        await setup.Server!.SendKeyAsync(walk.Tailnet.NewAccessToken());
        Assert.Contains(ManagerSetupScreens.Of(setup.View).Controls, c => c.Id == "add-server-cloud-token");
        await setup.Server.SendTokenAsync(walk.Cloud["hetzner"].NewToken());
        await PressAsync("cloud-choice-new");
        await PressAsync("cloud-choice-press");
        await ServerAtHand.Until(() => Placed(at, "manager") is not null || setup.Server.Now.Install.Failure is not null);
        run.Cancel();
        await running;

        Assert.Null(setup.Server.Now.Install.Failure);
        string name = walk.Records.Builds.All().Single().Name;
        Assert.Equal(name, Placed(at, "manager"));
        lock (at.Hub.Gate)
            Assert.Contains(HubStandIn.List(at.Hub.Fleet, "servers").OfType<JsonObject>(), s => (string?)s["name"] == name && (bool)s["joined"]!);
    }

    private static string? Placed(HubAtHand at, string agent = "iris")
    {
        lock (at.Hub.Gate)
            return (string?)HubStandIn.List(at.Hub.Fleet["team"]!.AsObject(), "lines").OfType<JsonObject>()
                .FirstOrDefault(l => (string?)l["agent"] == agent)?["placement"]?["machine"];
    }
}
