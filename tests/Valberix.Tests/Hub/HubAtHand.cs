using Valberix.Core;
using Valberix.Stubs.Hub;

namespace Valberix.Tests.Hub;

/// <summary>
/// The hub stand-in started in-process, and an OwnerStore joined to it as the app joins one
/// (StoreSource: the store's settings, then ConnectAsync with the hub's address and EnrollAsync
/// with a one-time code the hub gave). Shared by the tests that need a hub.
/// </summary>
public sealed class HubAtHand : IAsyncDisposable
{
    public required HubStandIn Hub { get; init; }
    public required OwnerStore Store { get; init; }
    public required StoreSettings Settings { get; init; }
    public required MemoryKeyStore Keys { get; init; }

    /// <summary>
    /// A stand-in on a free port of 127.0.0.1 (or the one given), and a store in a fresh folder connected to it
    /// (unless not <paramref name="connect"/>); <paramref name="enroll"/> adds the store's PC with a new code so its
    /// reads carry a device key.
    /// <paramref name="settings"/> changes the store's settings before it is made (a Box, a clock...).
    /// </summary>
    public static async Task<HubAtHand> StartAsync(HubStandIn? hub = null, bool enroll = true,
        Func<StoreSettings, StoreSettings>? settings = null, bool connect = true)
    {
        hub ??= HubStandIn.Start();
        var keys = new MemoryKeyStore();
        var made = new StoreSettings
        {
            Folder = Path.Combine(Path.GetTempPath(), "valberix-hub-" + Guid.NewGuid().ToString("N")),
            Keys = keys,
            ClientLabel = "valberix-windows/1/tests",
        };
        made = settings?.Invoke(made) ?? made;
        var store = new OwnerStore(made);
        var at = new HubAtHand { Hub = hub, Store = store, Settings = made, Keys = keys };
        if (!connect) return at;
        Assert.Null(await store.ConnectAsync(hub.Address.ToString()));
        if (enroll)
        {
            Assert.Null(await store.EnrollAsync(hub.NewCode()));
            await at.Until(s => s.Fleet is not null);
        }
        return at;
    }

    /// <summary>Waits (up to 10 s) until the store's state fits.</summary>
    public async Task Until(Func<StoreState, bool> done)
    {
        for (var i = 0; i < 200 && !done(Store.State); i++) await Task.Delay(50);
        Assert.True(done(Store.State));
    }

    public async ValueTask DisposeAsync()
    {
        await Store.DisposeAsync();
        Hub.Dispose();
        // A read that was under way as the store ended may still keep a file: the folder goes once it is done.
        for (var i = 0; Directory.Exists(Settings.Folder); i++)
        {
            try { Directory.Delete(Settings.Folder, true); }
            catch (IOException) when (i < 20) { await Task.Delay(100); }
        }
    }
}
