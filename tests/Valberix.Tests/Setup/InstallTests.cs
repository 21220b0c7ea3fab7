using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Setup.Agents;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Install;
using Valberix.Setup.Servers;
using Valberix.Tests.Server;

namespace Valberix.Tests.Setup;

// The first run's own-server path against the server's stand-in (stubs/server) in .ci/run's namespace.
[Collection("Server")]
public sealed class InstallTests : IDisposable
{
    private readonly ServerAtHand server = new();

    public void Dispose() => server.Dispose();

    [Fact]
    public async Task AServerThatWantsAPasswordTakesTheAppKeyOnceAndReadsReady()
    {
        using var store = server.Store();
        var address = $"{server.Login}@{server.Host}:{server.Port}";

        await store.CheckVpsAsync(address);
        Assert.Equal((VpsPhase.Password, ServerCheck.PasswordNeed.Ssh), (store.State.Vps.Phase, store.State.Vps.Need));

        await store.GivePasswordAsync("not-the-password".ToCharArray());
        Assert.Equal(ServerCheck.PasswordRefused(server.Host, server.Login), store.State.Vps.Why);

        await store.VpsAgainAsync();
        await store.GivePasswordAsync(server.Password.ToCharArray());
        Assert.Equal((VpsPhase.Ready, null), (store.State.Vps.Phase, store.State.Vps.Why));

        await store.VpsAgainAsync();
        Assert.Equal(VpsPhase.Ready, store.State.Vps.Phase);
        Assert.Equal("Debian 12 · 4 GB · x86", store.State.Vps.Summary);
    }

    [Fact]
    public async Task AServerReachedByThePasswordLoginInstallsAsRootThroughSudo()
    {
        using var store = await server.ReadyAsync(password: true);
        await ServerAtHand.InstalledAsync(store, store.InstallVps);
        Assert.True(store.State.Install.Checklist!.IsReady);
        // One server: the manager lives on the hub's own server, and the handover asked its sign-in there.
        Assert.True(store.HandedOver!.SignInAsked);
        Assert.True((await OwnerReads.ServersAsync(OwnerReads.Of(server.Owner))).Value!.ServerOf("iris")?.Hub);
    }

    [Fact]
    public async Task TheHubInstallsToReadyIsClaimedAndHandsOverAfterAStoppedRead()
    {
        using var store = await server.ReadyAsync(ServersStep.Two);

        var release = Path.Combine(server.CheckRoot, "etc", "os-release");
        var debian = File.ReadAllText(release);
        File.WriteAllText(release, debian.Replace("ID=debian", "ID=fedora"));
        try
        {
            store.InstallVps();
            await ServerAtHand.Until(() => !store.State.Install.Running);
            Assert.Equal(InstallPlan.HubSystems, store.State.Install.Failure);
            Assert.Equal(["read"], store.State.Install.Steps.Select(s => s.Step));
        }
        finally { File.WriteAllText(release, debian); }
        await ServerAtHand.InstalledAsync(store, store.InstallAgain);

        var hub = new Uri($"http://{server.Tailnet}:{Claim.HubPort}/");
        Assert.Equal(store.State.Install.Planned, store.State.Install.Steps.Select(s => s.Step));
        Assert.All(store.State.Install.Steps, s => Assert.Equal(ProgressState.Done, s.State));
        Assert.True(store.State.Install.Checklist!.IsReady);
        Assert.Equal(hub.ToString(), store.State.Install.ClaimedHub);
        Assert.Equal((hub, HubRole.Owner), (server.Owner.State.Hub, server.Owner.State.Role));
        // The hub as the install said: the manager named in the first run, on no server yet; the first run keeps the
        // record the manager's setup starts from.
        Assert.Equal("iris", store.State.HandedTo);
        var team = (await OwnerReads.TeamAsync(OwnerReads.Of(server.Owner))).Value!;
        Assert.Equal(("iris", null), (team.Manager?.Agent, team.Manager?.Placement));
        Assert.Equal(new ManagerSetupMark(hub, server.Owner.State.Fleet!.Db, "iris", "claude"), ManagerSetupMark.Read(server.Choices));
    }
}

// Setup's ServerOpsModel (a machine's own page: check, restart, update) on the hub the first run installed.
[Collection("Server")]
public sealed class InstallServerOpsTests : IDisposable
{
    private readonly ServerAtHand server = new();

    public void Dispose() => server.Dispose();

    [Fact]
    public async Task CheckUpdateAndRestartRunTheirPlansAndReportEachStep()
    {
        using var store = await server.ReadyAsync();
        await ServerAtHand.InstalledAsync(store, store.InstallVps);
        var ops = new ServerOpsModel("hub", new Uri(store.State.Install.ClaimedHub!), MachineCheckout.Hub, server.Remote, linux: true)
        {
            Host = server.Tailnet, User = "root",
        };
        ops.TypedPort(server.Port.ToString());
        var said = new List<string>();
        ops.Changed += (_, _) => { if ((ops.Updating ?? ops.Restarting) is { } step && !said.Contains(step)) said.Add(step); };

        Assert.True(await ops.CheckAsync());
        Assert.True(ops.Checks!.IsReady);

        Assert.True(await ops.UpdateAsync("iris"));
        Assert.Null(ops.UpdateFailure);
        Assert.Equal(InstallPlan.Update(ops.Target, MachineCheckout.Hub, "iris").Steps.Select(s => s.Says), said.Skip(1));

        said.Clear();
        Assert.True(await ops.RestartAsync());
        Assert.NotNull(ops.RestartedAt);
        Assert.Equal(InstallPlan.Restart(ops.Target, MachineCheckout.Hub).Steps.Select(s => s.Says), said.Skip(1));
        // Back from the restart, the hub runs, still claimed, and its owner's computer still reads it.
        Assert.True(ops.Checks!.IsReady, ops.Checks.Line);
        Assert.NotNull((await OwnerReads.TeamAsync(OwnerReads.Of(server.Owner))).Value);
    }
}
