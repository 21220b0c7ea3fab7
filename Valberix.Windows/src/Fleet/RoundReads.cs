using System.Text.Json;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Owner.Vault;
using Valberix.Setup.RootJobs;

namespace Valberix.Windows.Fleet;

// A round's reads of one generation. GET /ui/servers and GET /ui/machines are read together with their
// raw rows. The standby address comes from GET /ui/vault, which is the hub's own identity. The vault
// reading is made once per round.
internal sealed class RoundReads
{
    private IVaultCalls calls;
    private string generation;
    /// <summary>
    /// Holds the first caller's task, so every later caller in the round shares its result or its
    /// failure.
    /// </summary>
    private Task<Valberix.Owner.Vault.VaultReading?>? vault;

    public RoundReads(IVaultCalls calls, string generation)
    {
        this.calls = calls;
        this.generation = generation;
    }

    // The list and the rows over its machines of one answer: the raw answer, read once.
    public async Task<(ServerList servers, IReadOnlyList<RootServer> rows)> ServersAsync(CancellationToken cancel)
    {
        // A fresh RawCalls per call keeps Last tied to this one answer.
        var raw = new RawCalls(calls, generation);
        var list = (await OwnerReads.ServersAsync(raw, cancel).ConfigureAwait(false)).Value
            ?? throw new OperationCanceledException("the hub's generation changed");
        // Rows are paired with the list by position, so a count mismatch would pair the wrong row
        // with a server.
        if (raw.Last is not { } root || !root.TryGetProperty("servers", out var rows)
            || rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() != list.Servers.Count)
        {
            throw HubException.InvalidResponse("GET /ui/servers", "the rows are not the list's", null);
        }

        return (list, list.Servers.Select((server, i) => RootServer.Of(server, rows[i])).ToList());
    }

    // The machines' addresses and ssh targets, or null when they cannot be had. Never cached.
    public async Task<IReadOnlyList<MachineAccess>?> MachinesAsync(CancellationToken cancel)
    {
        try
        {
            // Every failure here yields null, a cancellation and a changed generation included.
            var raw = new RawCalls(calls, generation);
            var list = (await OwnerReads.MachinesAsync(raw, cancel).ConfigureAwait(false)).Value;
            return list is not null && raw.Last is { } root ? Access(list, root) : null;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return null;
        }
    }

    // A row that does not match the list, or an access entry of the wrong shape, makes the whole
    // answer null. A port outside the int range is read as no port.
    internal static IReadOnlyList<MachineAccess>? Access(MachineList list, JsonElement root)
    {
        if (!root.TryGetProperty("machines", out var rows) || rows.ValueKind != JsonValueKind.Array
            || rows.GetArrayLength() != list.Machines.Count)
            return null;
        var access = new List<MachineAccess>();
        for (var i = 0; i < list.Machines.Count; i++)
        {
            var machine = list.Machines[i];
            string? user = null;
            int? port = null;
            // A missing or null access entry still lists the machine, with no user and no port.
            if (rows[i].TryGetProperty("access", out var own) && own.ValueKind != JsonValueKind.Null)
            {
                if (own.ValueKind != JsonValueKind.Object) return null;
                if (own.TryGetProperty("ssh", out var ssh) && ssh.ValueKind != JsonValueKind.Null)
                {
                    if (ssh.ValueKind != JsonValueKind.Object
                        || !ssh.TryGetProperty("user", out var u) || u.ValueKind != JsonValueKind.String
                        || !ssh.TryGetProperty("port", out var p) || p.ValueKind != JsonValueKind.Number
                        || !p.TryGetInt64(out var wide))
                        return null;
                    user = u.GetString();
                    // A value that fits an int passes through unchecked. 70000 stays 70000, and
                    // 5000000000 becomes no port.
                    port = wide >= int.MinValue && wide <= int.MaxValue ? (int)wide : null;
                }
            }

            access.Add(new MachineAccess(machine.Machine, machine.Address, user, port));
        }

        return access;
    }

    public Task<VaultReading?> VaultAsync(CancellationToken cancel) =>
        vault ??= ReadVaultAsync(cancel);

    // A reading of another generation is refused.
    private async Task<VaultReading?> ReadVaultAsync(CancellationToken cancel)
    {
        var answer = await VaultRoutes.ReadingAsync(calls, cancel).ConfigureAwait(false);
        // A null answer passes through; only a reading that names a different db is refused.
        return answer is not null && answer.Db != generation
            ? throw HubException.InvalidResponse("GET /ui/vault", "the reading is of another generation", null)
            : answer;
    }

    // The standby address is the vault's own identity. It is null when the reading holds none.
    public async Task<OwnServer?> OwnAsync(CancellationToken cancel)
    {
        // Unlike MachinesAsync, an absent reading is an error here, not null.
        var hub = (await VaultAsync(cancel).ConfigureAwait(false)
                   ?? throw new InvalidOperationException("the hub serves no GET /ui/vault")).Hub;
        return hub is null ? null
            : new OwnServer(hub.Machine, hub.Address, hub.User,
                hub.Port is { } port && port is >= int.MinValue and <= int.MaxValue ? (int)port : null);
    }

    // The list's own read, with the raw answer kept for the rows. A round never posts.
    private sealed class RawCalls : OwnerReads.ICalls
    {
        private IVaultCalls source;
        private string db;

        public RawCalls(IVaultCalls source, string db) { this.source = source; this.db = db; }

        public JsonElement? Last { get; private set; }
        public string Database => db;

        public async Task<OwnerAnswer<T>> GetAsync<T>(
            string route, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, int limit,
            CancellationToken cancel) where T : class
        {
            var answer = (await source.GetAsync(route, null, limit, cancel).ConfigureAwait(false)).Value;
            // A null value means the generation moved, and it is reported as such, not as an
            // error.
            if (answer is null) return OwnerAnswer<T>.GenerationChanged;
            using (answer)
            {
                // Cloned because the document is disposed when the using ends, while Last must
                // outlive it.
                Last = answer.RootElement.Clone();
                return new OwnerAnswer<T>(
                    JsonSerializer.Deserialize<T>(answer.RootElement, type)
                    ?? throw HubException.InvalidResponse("GET /" + route, "the answer is null", null));
            }
        }

        public Task<OwnerAnswer<TAnswer>> PostAsync<TBody, TAnswer>(
            string route, TBody body,
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<TBody> bodyType,
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<TAnswer> answerType,
            Guid? requestId, CancellationToken cancel) where TAnswer : class =>
            throw new InvalidOperationException("a root round only reads");
    }
}
