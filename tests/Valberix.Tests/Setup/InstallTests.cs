using Valberix.Core;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Install;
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
        Assert.Equal(VpsPhase.Ready, store.State.Vps.Phase);

        await store.VpsAgainAsync();
        Assert.Equal(VpsPhase.Ready, store.State.Vps.Phase);
        Assert.Equal("Debian 12 · 4 GB · x86", store.State.Vps.Summary);
    }

    [Fact]
    public async Task TheHubInstallsToReadyIsClaimedAndHandsOverAfterAStoppedRead()
    {
        server.TakesTheAppKey();
        using var store = server.Store();
        store.SetUp();
        store.ChooseReports(true);
        store.TypeName("Iris");
        store.ChooseName();
        store.ChooseAi("claude");
        store.MoveSlider(ServersStep.One);
        store.ChooseServers();
        store.ChooseOtherVps();
        await store.CheckVpsAsync($"root@{server.Host}:{server.Port}");
        Assert.Equal(VpsPhase.Ready, store.State.Vps.Phase);

        var release = Path.Combine(server.CheckRoot, "etc", "os-release");
        var debian = File.ReadAllText(release);
        File.WriteAllText(release, debian.Replace("ID=debian", "ID=fedora"));
        store.InstallVps();
        await ServerAtHand.Until(() => !store.State.Install.Running);
        Assert.Equal(InstallPlan.HubSystems, store.State.Install.Failure);
        Assert.Equal(["read"], store.State.Install.Steps.Select(s => s.Step));

        File.WriteAllText(release, debian);
        store.InstallAgain();
        await ServerAtHand.Until(() => store.State.HandedOver || store.State.Install is { Running: false, Failure: not null });
        Assert.Null(store.State.Install.Failure);

        var hub = new Uri($"http://{server.Tailnet}:{Claim.HubPort}/");
        Assert.Equal(store.State.Install.Planned, store.State.Install.Steps.Select(s => s.Step));
        Assert.All(store.State.Install.Steps, s => Assert.Equal(ProgressState.Done, s.State));
        Assert.True(store.State.Install.Checklist!.IsReady);
        Assert.Equal(hub.ToString(), store.State.Install.ClaimedHub);
        Assert.Equal((hub, HubRole.Owner), (server.Owner.State.Hub, server.Owner.State.Role));
        Assert.Equal("manager", store.State.HandedTo);
    }
}
