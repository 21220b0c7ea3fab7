using System.Text.Json.Nodes;
using Valberix.Owner.Reads;
using Valberix.Setup.Agents;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Install;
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

// The manager's first setup (ManagerSetup as StoreSource builds it, with its server step) from the record the first run
// kept, against the hub it installed on the server's stand-in (hub.sh's program, over HTTP), whose made server is the
// server's stand-in again at the tailnet address the provider's start-up script gives it (in .ci/run's namespace).
[Collection("Server")]
public sealed class InstallManagerSetupTests : IDisposable
{
    private readonly ServerAtHand server = new();

    public void Dispose() => server.Dispose();

    private ManagerSetup Setup(AgentServerSettings servers) => new(new ManagerSetupSettings
    {
        Calls = OwnerReads.Of(server.Owner),
        Fleet = () => server.Owner.State.Fleet,
        Hub = () => server.Owner.State.Hub,
        Choices = server.Choices,
        Refresh = server.Owner.RefreshAsync,
        Fresh = ManagerSetupSettings.InFront(() => server.Owner.State, () => DateTimeOffset.UtcNow),
        CanWrite = () => server.Owner.State.CanWrite(DateTimeOffset.UtcNow),
        Server = servers,
    }, ManagerSetupMark.Shown(server.Owner.State, server.Choices)!);

    [Fact]
    public async Task TheManagerIsRenamedPlacedOnAServerMadeAtAProviderSignedInCheckedTurnedOnAndItsSetupEnds()
    {
        // The first run on an own VPS with two servers: the hub installed, claimed and handed over to its manager.
        using var first = await server.ReadyAsync(ServersStep.Two);
        await ServerAtHand.InstalledAsync(first, first.InstallVps);
        server.Owner.SetFront(true);
        var calls = OwnerReads.Of(server.Owner);
        using var walk = new CloudWalk();
        // The server the provider makes is this one: the tailnet address and name its start-up script joins with are the
        // server's stand-in's.
        walk.Cloud.Starts = script =>
        {
            walk.Tailnet.Run(script);
            var made = walk.Tailnet.Devices[^1];
            File.WriteAllText(Path.Combine(server.State, "tailscale", "ip"), made["addresses"]![0] + "\n");
            File.WriteAllText(Path.Combine(server.State, "tailscale", "name"), made["hostname"] + "\n");
        };
        var servers = new AgentServerSettings
        {
            Box = server.Box, Remote = server.Remote, Records = walk.Records,
            Tailscale = walk.Tailscale, Cloud = walk.CloudOf, Status = walk.StatusAsync,
        };

        using (var naming = Setup(servers))
        {
            naming.TypeName("Ada");
            await naming.TakeNameAsync();
        }
        Assert.Equal("ada", (await OwnerReads.TeamAsync(calls)).Value!.Manager?.Agent);

        await server.Owner.RefreshAsync();
        using var setup = Setup(servers);
        // What ManagerSetupPage does with the screen's controls: it opens the setup, presses a card or button it draws by
        // its id, and sends the key, token and code pastes to the setup.
        IReadOnlyList<SetupControl> Drawn() => ManagerSetupScreens.Of(setup.View) is { Drawn: true } screen ? screen.Controls : [];
        async Task PressAsync(string id)
        {
            await ServerAtHand.Until(() => Drawn().Any(c => c.Id == id));
            await setup.PressAsync(id);
        }
        setup.Visit();
        using var run = new CancellationTokenSource();
        var running = setup.RunAsync(run.Token);

        await PressAsync("add-machine-way-linux");
        await PressAsync("add-server-cloud-hetzner");
        Assert.Contains(Drawn(), c => c.Id == "add-server-tailscale-key");
        await setup.Server!.SendKeyAsync(walk.Tailnet.NewAccessToken());
        Assert.Contains(Drawn(), c => c.Id == "add-server-cloud-token");
        await setup.Server.SendTokenAsync(walk.Cloud["hetzner"].NewToken());
        await PressAsync("cloud-choice-new");
        await PressAsync("cloud-choice-press");

        // Placed on the server it made, the manager signs in to its provider: the link, then the code it gives.
        await PressAsync("agent-setup-provider-claude");
        run.Cancel();
        await running;
        Assert.Null(setup.Server.Now.Install.Failure);
        Assert.Equal(walk.Records.Builds.All().Single().Name, (await OwnerReads.TeamAsync(calls)).Value!.Manager?.Placement?.Machine);
        Assert.True(setup.TakesCode);
        Assert.Equal("claude.ai", setup.View.SignIn!.Link!.Host);
        Assert.True(await setup.SendCodeAsync("AB12-CD34"));
        Assert.True(setup.View.SignIn!.Waits);

        // Signed in (the code read on its way, then done): the setup has its server checked, then turns the manager on.
        await setup.StepAsync();
        Assert.Equal(AgentSetupPage.Activate, setup.View.Page!.Kind);
        await setup.StepAsync();
        Assert.Null(setup.View.Refusal);
        Assert.True((await OwnerReads.TeamAsync(calls)).Value!.Manager!.Active);

        // On and signed in, the manager's daemon runs its session: the first setup ends, and its kept record goes.
        await setup.StepAsync();
        Assert.True(setup.View.Ended);
        Assert.Null(ManagerSetupMark.Read(server.Choices));
    }
}
