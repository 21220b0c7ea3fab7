using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Valberix.Core;

namespace Valberix.Owner.Vault;

/// <summary>The vault's calls over the owner store: the hub, generation, features, needs and agents
/// the store last read, and the owner reads and writes it sends to the hub.</summary>
public sealed class VaultCalls : IVaultCalls
{
    private readonly OwnerStore store;

    private VaultCalls(OwnerStore store) => this.store = store ?? throw new ArgumentNullException(nameof(store));

    public static IVaultCalls Of(OwnerStore store) => new VaultCalls(store);

    public Uri Hub => store.State.Hub!;

    public string Database => store.State.Fleet?.Db!;

    public bool WritesNow => store.State.CanWrite(Now);

    public IReadOnlyList<string> Features => store.State.Fleet?.UiFeatures ?? [];

    public IReadOnlyList<OwnerNeed> Needs => store.State.Fleet?.Needs ?? [];

    /// <summary>The agents that can hold a secret: the workers and leads.</summary>
    public IReadOnlyList<string> Holders =>
        store.State.Fleet?.Agents.Where(a => a.Role is "worker" or "lead").Select(a => a.Name).ToList() ?? [];

    public DateTimeOffset Now => DateTimeOffset.UtcNow;

    public async Task<OwnerAnswer<JsonDocument>> GetAsync(
        string route, IReadOnlyList<(string Name, string Value)> query, int limit, CancellationToken cancel) =>
        await store.OwnerGetAsync(route, VaultJson.Default.JsonDocument, query, limit, cancel).ConfigureAwait(false)
        ?? OwnerAnswer<JsonDocument>.GenerationChanged;

    public async Task<OwnerAnswer<JsonDocument>> PostAsync<TBody>(
        string route, TBody body, JsonTypeInfo<TBody> type, Guid requestId, CancellationToken cancel) =>
        await store.OwnerPostAsync(route, body, type, VaultJson.Default.JsonDocument, requestId, cancel).ConfigureAwait(false)
        ?? OwnerAnswer<JsonDocument>.GenerationChanged;

    public Task RefreshAsync() => store.RefreshAsync();
}

/// <summary>The calls of one hub and generation: what the form opened on. A read or write once the
/// calls point at another hub or generation is refused before it is sent.</summary>
internal sealed class CallsOfOnePlace(IVaultCalls calls, Uri? hub, string? database) : IVaultCalls
{
    public Uri Hub => calls.Hub;
    public string Database => calls.Database;
    public bool WritesNow => calls.WritesNow;
    public IReadOnlyList<string> Features => calls.Features;
    public IReadOnlyList<OwnerNeed> Needs => calls.Needs;
    public IReadOnlyList<string> Holders => calls.Holders;
    public DateTimeOffset Now => calls.Now;

    public Task<OwnerAnswer<JsonDocument>> GetAsync(
        string route, IReadOnlyList<(string Name, string Value)> query, int limit, CancellationToken cancel)
    {
        Here();
        return calls.GetAsync(route, query, limit, cancel);
    }

    public Task<OwnerAnswer<JsonDocument>> PostAsync<TBody>(
        string route, TBody body, JsonTypeInfo<TBody> type, Guid requestId, CancellationToken cancel)
    {
        Here();
        return calls.PostAsync(route, body, type, requestId, cancel);
    }

    public Task RefreshAsync() => calls.RefreshAsync();

    private void Here()
    {
        if (hub is null || database is null || calls.Hub != hub || calls.Database != database)
            throw new InvalidOperationException("the calls are no longer those of this hub and generation");
    }
}
