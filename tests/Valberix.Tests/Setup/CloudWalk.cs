using Valberix.Core;
using Valberix.Remote;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Install;
using Valberix.Setup.Network;
using Valberix.Stubs.Cloud;
using Valberix.Stubs.Tailscale;

namespace Valberix.Tests.Setup;

/// <summary>The first run as the app builds it (StoreSource), over the cloud providers' and Tailscale's stand-ins.</summary>
internal sealed class CloudWalk : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("valberix-cloud-").FullName;

    public CloudWalk()
    {
        Tailnet = new TailnetStandIn(Path.Combine(folder, "tailscale-status.json"));
        Cloud.Starts = Tailnet.Run;
        Records = new SetupRecords(folder);
        Keys = new HostKeys(folder);
        Remote = new SshRemote(Keys, () => Box.Read("app-ssh-key"));
    }

    public CloudStandIn Cloud { get; } = new();

    public TailnetStandIn Tailnet { get; }

    public MemorySecretBox Box { get; } = new();

    public SetupRecords Records { get; }

    public HostKeys Keys { get; }

    public SshRemote Remote { get; }

    public FleetNet Tailscale => new(new TailscaleApi(Tailnet, Box));

    public ICloud CloudOf(CloudProvider provider) => CloudServers.For(provider, Cloud, Box);

    public Task<string> StatusAsync(CancellationToken cancel) => File.ReadAllTextAsync(Tailnet.StatusFile, cancel);

    // A write the store had under way as the test ended may still land in the folder: then it stays in the temp folder.
    public void Dispose() { try { Directory.Delete(folder, recursive: true); } catch (IOException) { } }

    public SetupStore Store() => new(new SetupSettings
    {
        Owner = new OwnerStore(new StoreSettings { Folder = Path.Combine(folder, "store"), Keys = new MemoryKeyStore() }),
        Box = Box,
        Remote = Remote,
        HostKeys = Keys,
        Records = Records,
        Tailscale = Tailscale,
        Cloud = CloudOf,
        Status = StatusAsync,
    });

    /// <summary>A store walked to the first run's Key page, one server chosen.</summary>
    public SetupStore AtKey()
    {
        SetupStore store = Store();
        store.SetUp();
        store.ChooseReports(false);
        store.TypeName("Iris");
        store.ChooseName();
        store.ChooseAi("claude");
        store.MoveSlider(ServersStep.One);
        store.ChooseServers();
        return store;
    }

    /// <summary>A store on a provider's token page, the fleet's Tailscale key held.</summary>
    public async Task<SetupStore> AtTokenAsync(CloudProvider provider)
    {
        SetupStore store = AtKey();
        await store.SendKeyAsync(Tailnet.NewAccessToken());
        store.ChooseProvider(provider);
        Assert.Equal(SetupPage.Token, store.State.Page);
        return store;
    }

    /// <summary>The hub's server built with a token of the provider: the token, and the server's tailnet address.</summary>
    public async Task<(string Token, string Address)> BuiltAsync(SetupStore store, CloudProvider provider)
    {
        string token = Cloud[provider.Raw()].NewToken();
        await store.SendTokenAsync(token);
        store.ChooseOffer(store.State.Cloud!.Choices[^1]);
        Assert.True(store.MakeFleet());
        await Until(() => store.State.HubBuilt);
        string name = Records.Builds.All().Single().Name;
        return (token, Tailnet.Devices.Single(d => d["hostname"]!.ToString() == name)["addresses"]![0]!.ToString());
    }

    public static async Task Until(Func<bool> done)
    {
        for (var waited = 0; !done(); waited += 20)
        {
            Assert.True(waited < 30_000, "waited 30 s in vain");
            await Task.Delay(20);
        }
    }
}
