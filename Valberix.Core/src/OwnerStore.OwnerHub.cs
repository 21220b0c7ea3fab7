/*
 * Connects this PC to an owner's hub, or claims one, and keeps the owner key that goes with it. It
 * also keeps the list of hubs left behind, signs owner requests and announces this computer to the
 * hub. Switching hub or role, loading the kept JSON files at start, writing them back, and turning
 * each state change into a change event are handled here too. The shared `state` and `keyHold` are
 * changed under `gate`, and `leftGate` guards the left-hubs file. `raising` makes sure only one
 * change event is worked out at a time against `raised` and `raisedView`.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Valberix.Core;

public sealed partial class OwnerStore : IAsyncDisposable
{
    /// <summary>
    /// Saves the given owner's computer as the hub and connects to it as its owner.
    /// </summary>
    public async Task ConnectOwnerAsync(Uri hub)
    {
        // Both checks throw before anything is kept or switched, so a refused call leaves the
        // store as it was.
        if (settings.Box is null)
            throw new InvalidOperationException("the store has no secret box, so this PC is no owner's computer");
        var address = HubClient.Address(hub.ToString());
        // The address must give a name through `OwnerPcKey.Name`; otherwise nothing is kept and
        // the caller gets an `ArgumentException`.
        if (OwnerPcKey.Name(address) is null)
            throw new ArgumentException("the hub of the owner's computer is written as its number", nameof(hub));
        Update(x => x with { AddressError = null, Search = HubSearch.None });
        // Taking the hub off the left list makes `PassesOver` stop returning true for it.
        ForgetLeftHub(address);
        // hub.json is written before switching, so a restart through `Load` comes back to this hub
        // in the owner role.
        Keep("hub.json", JsonSerializer.SerializeToUtf8Bytes(KeptHub.Of(address, HubRole.Owner), CoreJson.Default.KeptHub));
        // Both branches drop the key in hand, because `Use` with the owner role always runs
        // `WithoutOwnerKey`. Reconnecting to the same hub therefore also makes the key be taken up
        // again.
        if (address != State.Hub || State.Role != HubRole.Owner)
            Use(address, HubRole.Owner);
        else
            ForgetOwnerKeyInHand();
        Unlock();
        await RefreshAsync();
    }

    /// <summary>
    /// Claims the owner's computer at the given claim address with the code, then connects
    /// to it. Returns the problem the claim ran into, or null.
    /// </summary>
    public async Task<string?> ClaimAsync(Uri claim, string code, CancellationToken cancel = default)
    {
        var box = settings.Box ?? throw new InvalidOperationException("the store has no secret box, so this PC is no owner's computer");
        // A non-null problem is returned as it is, and nothing is connected or kept.
        var problem = await OwnerPcKey.ClaimAsync(client, box, claim, code, cancel);
        if (problem is not null) return problem;
        await ConnectOwnerAsync(new Uri(claim.GetLeftPart(UriPartial.Authority) + "/"));
        return null;
    }

    /// <summary>
    /// Key for the left-hubs list, made of the lower-case host and the port only, with the path
    /// dropped. For example, "Hub.Local" on 8443 gives "hub.local:8443". Uri.Port fills in the
    /// scheme's default port when none is written.
    /// </summary>
    private static string LeftName(Uri hub) =>
        hub.Host.ToLowerInvariant() + ":" + hub.Port.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads the file on every call. A missing, unreadable or malformed file gives an empty set,
    /// since `Read` returns null for those.
    /// </summary>
    private HashSet<string> LeftHubs() =>
        Read(LeftHubsFile, CoreJson.Default.KeptLeftHubs)?.Hubs.ToHashSet(StringComparer.Ordinal)
        ?? new HashSet<string>(StringComparer.Ordinal);

    internal bool PassesOver(Uri hub) => LeftHubs().Contains(LeftName(hub));

    private void NoteLeftHub(Uri hub)
    {
        // The lock covers the whole read-modify-write, so two notes at the same time cannot
        // overwrite each other's entry.
        lock (leftGate)
        {
            var hubs = LeftHubs();
            // A hub already on the list returns without rewriting the file.
            if (!hubs.Add(LeftName(hub)))
                return;
            // Entries are sorted ordinally, so the same set always writes the same bytes.
            Keep(LeftHubsFile, JsonSerializer.SerializeToUtf8Bytes(
                new KeptLeftHubs(hubs.Order(StringComparer.Ordinal).ToList()), CoreJson.Default.KeptLeftHubs));
        }
    }

    private void ForgetLeftHub(Uri hub)
    {
        lock (leftGate)
        {
            var hubs = LeftHubs();
            // A hub that is not on the list leaves the file untouched.
            if (!hubs.Remove(LeftName(hub)))
                return;
            // Removing the last entry deletes the file instead of writing an empty list;
            // `LeftHubs` reads both the same way.
            if (hubs.Count == 0)
            {
                Remove(LeftHubsFile);
                return;
            }
            Keep(LeftHubsFile, JsonSerializer.SerializeToUtf8Bytes(
                new KeptLeftHubs(hubs.Order(StringComparer.Ordinal).ToList()), CoreJson.Default.KeptLeftHubs));
        }
    }

    private void ForgetOwnerKeyInHand() => Update(WithoutOwnerKey);

    /// <summary>
    /// Has a side effect: it clears `keyHold` while building the new state. It is called from
    /// `Update` lambdas, which run under `gate`, so that write is made under the lock.
    /// </summary>
    private StoreState WithoutOwnerKey(StoreState x)
    {
        keyHold = OwnerKeyHold.Empty;
        return x with { Key = KeyState.Locked, KeyDetail = null };
    }

    /// <summary>
    /// Promotes a waiting owner key to the kept key once the hub has taken it. `keyHold` is read
    /// without the lock here, and the box work is done outside it.
    /// </summary>
    private void KeyTaken(Uri hub)
    {
        var hold = keyHold;
        if (hold.Hand is not KeyHand.Waiting { Value: var waiting } || State.Role != HubRole.Owner || settings.Box is not { } box)
            return;
        try
        {
            // If the box no longer holds this waiting key, or reading back after the promote does
            // not give it, the hold is left as it is.
            if (OwnerPcKey.Waiting(box, hub) != waiting)
                return;
            OwnerPcKey.Promote(box, hub, waiting);
            if (OwnerPcKey.Read(box, hub) != waiting)
                return;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return;
        }
        lock (gate)
        {
            // The hold is only replaced if nobody swapped it during the box work, so a concurrent
            // change wins over this one.
            if (ReferenceEquals(keyHold, hold))
                keyHold = new OwnerKeyHold(new KeyHand.Kept(waiting), null, null);
        }
    }

    /// <summary>
    /// Decides whether an owner-key refusal should be retried with a waiting key. It returns true
    /// only when it has switched the hand to a new waiting key.
    /// </summary>
    private bool OtherOwnerKey(HubException e, Uri hub)
    {
        StoreState seen;
        KeyHand hand;
        lock (gate)
        {
            // State and hand are taken under the lock, then the box is read outside it. Both are
            // checked again under the lock before anything is changed.
            seen = state;
            hand = keyHold.Hand;
        }
        if (seen.Hub != hub || seen.Role != HubRole.Owner || settings.Box is not { } box)
            return false;
        if (e.Auth is not ("owner_key_required" or "owner_key_mismatch"))
            return false;
        string? kept, waiting;
        try
        {
            kept = OwnerPcKey.Read(box, hub);
            waiting = OwnerPcKey.Waiting(box, hub);
        }
        catch (Exception x) when (x is not OutOfMemoryException)
        {
            return false;
        }
        lock (gate)
        {
            var hold = keyHold;
            // If the hub, database, role or hand moved on while the box was read, the answer is
            // dropped.
            if (state.Hub != hub || state.Fleet?.Db != seen.Fleet?.Db || state.Role != HubRole.Owner || hold.Hand != hand)
                return false;
            // The waiting key now in hand was the one refused. The hand falls back to the kept key
            // when there is one that differs, and the refusal time is noted. No retry follows.
            if (hold.Hand is KeyHand.Waiting { Value: var refused })
            {
                keyHold = hold with
                {
                    Hand = kept is not null && kept != refused ? new KeyHand.Kept(kept) : hold.Hand,
                    WaitsRefused = (refused, clock.Uptime),
                };
                return false;
            }
            if (waiting is null || waiting == hold.Hand.Key)
                return false;
            // A waiting key refused before is not tried again until `WaitsRetry` has passed on the
            // uptime clock. For example, if it was refused at 100 s and the wait is 60 s, then at
            // 130 s 30 < 60 gives false, and at 170 s it is tried again.
            if (hold.WaitsRefused is { } before && before.Part == waiting && clock.Uptime - before.Retry < WaitsRetry.TotalSeconds)
                return false;
            keyHold = hold with { Hand = new KeyHand.Waiting(waiting) };
            return true;
        }
    }

    /// <summary>
    /// What owner requests are sent with: the hub, the key, the database and this client's
    /// label; null unless this PC uses its hub as the owner.
    /// </summary>
    public OwnerCall? Call() => State is { Role: HubRole.Owner, Hub: { } hub, Fleet.Db: { } db }
        ? new OwnerCall(hub, key, db, settings.ClientLabel)
        : null;

    /// <summary>
    /// Sends a read to the owner's computer and gives the answer back.
    /// </summary>
    public async Task<OwnerAnswer<T>?> OwnerGetAsync<T>(
        string route, JsonTypeInfo<T> type, IReadOnlyList<(string Name, string Value)>? query = null,
        int limit = HubClient.OwnerReadLimit, CancellationToken cancel = default)
        where T : class
    {
        // The overloads without a call need this PC to be the hub's owner with a known database.
        var call = Call() ?? throw new InvalidOperationException("this PC is not the owner's computer of a hub that it read");
        return Regenerated(await client.OwnerGetAsync(call, route, type, query, limit, cancel));
    }

    /// <inheritdoc cref="OwnerGetAsync{T}(string, JsonTypeInfo{T}, IReadOnlyList{(string, string)}?, int, CancellationToken)"/>
    public async Task<OwnerAnswer<TAnswer>?> OwnerPostAsync<TBody, TAnswer>(
        string route, TBody body, JsonTypeInfo<TBody> bodyType, JsonTypeInfo<TAnswer> answerType,
        Guid? requestId = null, CancellationToken cancel = default)
        where TAnswer : class
    {
        var call = Call() ?? throw new InvalidOperationException("this PC is not the owner's computer of a hub that it read");
        return Regenerated(await client.OwnerPostAsync(call, route, body, bodyType, answerType, requestId, cancel));
    }

    /// <summary>
    /// Same as <see cref="OwnerGetAsync{T}"/>, but sent with a call handed over instead of
    /// this PC's own.
    /// </summary>
    public async Task<OwnerAnswer<T>?> OwnerGetAsync<T>(
        OwnerCall call, string route, JsonTypeInfo<T> type,
        IReadOnlyList<(string Name, string Value)>? query = null,
        int limit = HubClient.OwnerReadLimit, CancellationToken cancel = default)
        where T : class =>
        Regenerated(await client.OwnerGetAsync(call, route, type, query, limit, cancel));

    /// <inheritdoc cref="OwnerGetAsync{T}(OwnerCall, string, JsonTypeInfo{T}, IReadOnlyList{(string, string)}?, int, CancellationToken)"/>
    public async Task<OwnerAnswer<TAnswer>?> OwnerPostAsync<TBody, TAnswer>(
        OwnerCall call, string route, TBody body, JsonTypeInfo<TBody> bodyType,
        JsonTypeInfo<TAnswer> answerType, Guid? requestId = null, CancellationToken cancel = default)
        where TAnswer : class =>
        Regenerated(await client.OwnerPostAsync(call, route, body, bodyType, answerType, requestId, cancel));

    /// <summary>
    /// When the hub reports a changed generation, a refresh is started and not awaited. The answer
    /// is still returned at once.
    /// </summary>
    private OwnerAnswer<T>? Regenerated<T>(OwnerAnswer<T>? answer) where T : class
    {
        if (answer is { IsGenerationChanged: true }) _ = RefreshAsync();
        return answer;
    }

    /// <summary>
    /// Publishes this computer and its commands to its owner's other computers. True when
    /// the hub took it as a Windows computer.
    /// </summary>
    public async Task<bool> SayComputerAsync(CancellationToken cancel = default)
    {
        // Returns false without a request when there is no owner call or the hub does not offer
        // the computer feature.
        if (Call() is not { } call || !State.Offers(ComputerFeature))
            return false;
        // The place is taken before awaiting, so `Said` records what was actually sent, even if
        // the hub or key changes meanwhile.
        var place = (call.Hub, call.Database, call.Key);
        try
        {
            // Duplicates are removed and the list is sorted, so the same set of commands is always
            // sent in the same order.
            var can = settings.Can.Distinct().Order(StringComparer.Ordinal).ToList();
            var computer = await client.ComputerAsync(call, "windows", can, cancel);
            Said(place);
            return computer.Kind == "windows";
        }
        catch (HubException e) when (e.Kind == HubErrorKind.InvalidResponse || (e.Kind == HubErrorKind.Refusal && e.Status < 500))
        {
            // An unreadable answer, or a refusal below status 500, is also marked as said, so
            // `SayComputerIfDueAsync` will not send it again for this place. Other hub errors
            // leave it unsaid, so it is sent again later.
            Said(place);
            return false;
        }
        catch (HubException)
        {
            return false;
        }
    }

    private void Said((Uri, string, string) place)
    {
        lock (gate)
        {
            keyHold = keyHold with { Said = place };
        }
    }

    /// <summary>
    /// Sends the announcement again whenever the hub, the database or the key in hand differs from
    /// what was last said. `keyHold` is read without the lock here.
    /// </summary>
    private async Task SayComputerIfDueAsync(Uri hub, string database)
    {
        var hold = keyHold;
        if (State.Role != HubRole.Owner || hold.Said == (hub, database, hold.Hand.Key))
            return;
        await SayComputerAsync();
    }

    // --- Changing the hub and role ---

    private void Use(Uri? next, HubRole role)
    {
        // The previous hub is taken before the update, so its state folder can be removed
        // afterwards.
        var previous = State.Hub;
        var unlock = false;
        Update(x =>
        {
            // The key is dropped on any role change, and always when switching to owner. In those
            // cases, unlocking follows when the store is in front or the new role is device.
            if (x.Role != role || role == HubRole.Owner)
            {
                x = WithoutOwnerKey(x);
                unlock = x.Front || role == HubRole.Device;
            }
            return x with { Hub = next, Role = role, LastRead = null, ReadError = null };
        });
        // After the switch, the generation is forgotten, the old hub's folder is removed, the
        // request timer is reset, and the legacy snapshot is deleted. The second update then
        // clears everything read from the old hub.
        ForgetGeneration(false);
        if (previous is { } state)
            RemoveStateFolder(state);
        if (unlock)
            Unlock();
        lastRequestTook = 0;
        Remove("snapshot.json");
        Update(x => x with
        {
            Device = null,
            LastRead = null,
            ReadError = null,
            ReadWasRefused = false,
            ReadHeld = false,
            AuthProblem = null,
            OpenChat = null,
            OpenTask = null,
        });
    }

    // --- Reading ---

    /// <summary>
    /// Asks the hub for this PC's own device record and keeps it; a hub that cannot say
    /// leaves no record.
    /// </summary>
    public async Task ReadDeviceAsync()
    {
        // Without a hub and a known database there is nothing to ask, and the kept device record
        // stays as it is.
        if (State is not { Hub: { } hub, Fleet.Db: { } db })
            return;

        try
        {
            var devices = await client.DevicesAsync(hub, key, db);
            Update(x => x with { Device = devices.ThisDevice });
        }
        catch (HubException)
        {
            // Any hub error clears the record instead of keeping one that may be stale.
            Update(x => x with { Device = null });
        }
    }

    // --- Private ---

    private void Load()
    {
        var saved = Read("hub.json", CoreJson.Default.KeptHub);
        Uri? address = null;
        if (saved?.Hub is { } hub)
        {
            // A saved hub that `HubClient.Address` rejects is ignored, which falls back to the
            // device role with no hub.
            try { address = HubClient.Address(hub); }
            catch (HubException) { }
        }
        var role = address is not null && saved is not null ? saved.RoleThere() : HubRole.Device;
        var state = new StoreState
        {
            Hub = address,
            Role = role,
            HasWelcome = settings.Welcome,
            Key = role == HubRole.Owner ? settings.Box is null ? KeyState.InHand : KeyState.Locked : settings.Keys.Has ? KeyState.Locked : KeyState.InHand,
        };
        if (Read("staged.json", CoreJson.Default.KeptStaged) is { } perComposer)
            state = state with
            {
                Staged = perComposer.Composers
                    .Where(p => p.Value.Count > 0)
                    .ToImmutableDictionary(p => p.Key,
                        p => ValueList.Of(p.Value.Select(f => new StagedFile
                        {
                            RequestId = f.RequestId, Name = f.Name, Mime = f.Mime, Size = f.Size,
                            File = f.File, Failure = f.Failure, AppZip = f.AppZip, Place = f.Place,
                        }))),
            };
        if (Read("notifications.json", CoreJson.Default.KeptLedger) is { } notified)
            ledger = new NotificationLedger
            {
                Seen = new Dictionary<string, long>(notified.Seen),
                Warnings = notified.Warnings is null ? null : new Dictionary<string, string>(notified.Warnings),
            };
        if (Read("seen.json", CoreJson.Default.KeptSeen) is { } seen)
            state = state with
            {
                SeenContext = seen.Context,
                Seen = seen.Seen.ToImmutableDictionary(),
            };
        if (Read("drafts.json", CoreJson.Default.KeptDrafts) is { } drafts)
            state = state with
            {
                Drafts = drafts.Agents.ToImmutableDictionary(),
                AnswerDrafts = drafts.Answers
                    .Where(p => long.TryParse(p.Key, out _))
                    .ToImmutableDictionary(p => long.Parse(p.Key, CultureInfo.InvariantCulture), p => p.Value),
            };
        if (address is not null)
        {
            var legacy = Read("snapshot.json", CoreJson.Default.KeptSnapshot);
            // The legacy snapshot is used only when it was saved for this same hub. Any decode,
            // format or JSON failure leaves the state without a fleet.
            if (legacy is not null && legacy.Hub == address.ToString())
            {
                try
                {
                    var raw = Convert.FromBase64String(legacy.Body);
                    var snapshot = HubDecode.Snapshot(raw);
                    etag = legacy.ETag;
                    // The reading mask is set only for a snapshot that has a sequence number and
                    // whose head gives a database and generation.
                    if (snapshot.Seq is not null && ClientStateDB.SnapshotHead(raw) is ({ } db, var generation))
                        readingMask = (db, generation);
                    snapshot = RestoreState(address, snapshot);
                    state = state with
                    {
                        Fleet = snapshot,
                        ScreenDB = stateDB,
                        SnapshotAt = DateTimeOffset.FromUnixTimeMilliseconds((long)(legacy.At * 1000)),
                    };
                }
                catch (Exception e) when (e is HubException or FormatException or JsonException)
                {
                }
            }
        }
        if (address is not null && state.Fleet?.Db is { } blocks)
            endedBlocks = new EndedBlocks(KeptEndedBlocks(address, blocks), blocks);
        else
            ForgetEndedBlocks();
        // Kept chats are used only for the same hub, and for the same database when a fleet was
        // restored.
        if (address is not null && Read("chats.json", CoreJson.Default.KeptChats) is { } chats && chats.Hub == address.ToString() &&
            (state.Fleet is null || state.Fleet.Db == chats.Db))
        {
            // The database is remembered so `KeepChats` can still write it while no fleet is
            // known.
            keptDatabase = chats.Db;
            var pages = ImmutableDictionary<string, ChatPageState>.Empty;
            foreach (var (agent, items) in chats.Chats)
            {
                try
                {
                    pages = pages.SetItem(agent, new ChatPageState
                    {
                        Agent = agent,
                        Items = ValueList.Of(items.Select(HubDecode.Keyed)),
                    });
                }
                catch (HubException)
                {
                }
            }
            state = state with { Chats = pages };
        }
        try
        {
            state = ApplyLoadedOutbox(state, outbox.LoadAll());
        }
        catch (Exception e) when (e is IOException or OutboxException or UnauthorizedAccessException)
        {
            state = state with
            {
                StorageError = "Cannot read the saved request. Sending is blocked.",
                StorageErrorDetail = e.Message,
            };
        }
        lock (gate)
        {
            // `raised` is set to the same state, so the first `Raise` sees no change for what was
            // loaded.
            this.state = raised = state;
        }
        raisedView = StoreView.Of(state, clock.Now, settings.Context ?? ScreenContext.Local);
    }

    private void KeepChats()
    {
        var state = State;
        if (state.Hub is null)
            return;
        // Only the last 40 items per agent are kept, and nothing is written without a hub.
        var chats = state.Chats.ToDictionary(p => p.Key, p => p.Value.Items.TakeLast(40).ToList());
        Keep("chats.json", JsonSerializer.SerializeToUtf8Bytes(
            new KeptChats(state.Hub.ToString(), state.Fleet?.Db ?? keptDatabase, chats), CoreJson.Default.KeptChats));
    }

    /// <summary>
    /// Keeps the drafts, leaving out any that hold a key, taken under the store's own lock.
    /// </summary>
    private void KeepDrafts()
    {
        lock (gate)
        {
            var state = this.state;
            Keep("drafts.json", JsonSerializer.SerializeToUtf8Bytes(new KeptDrafts(
                state.Drafts.Where(x => !state.KeyDrafts.Contains(KeyHold.Chat(x.Key)) && !KeyInText.Contains(x.Value)).ToDictionary(p => p.Key, p => p.Value),
                state.AnswerDrafts.Where(x => !state.KeyDrafts.Contains(KeyHold.Answer(x.Key)) && !KeyInText.Contains(x.Value) && !(state.Presses.TryGetValue(x.Key, out var press) && press.Pressed.Count > 0))
                    .ToDictionary(p => p.Key.ToString(CultureInfo.InvariantCulture), p => p.Value)), CoreJson.Default.KeptDrafts));
        }
    }

    private T? Read<T>(string name, JsonTypeInfo<T> type) where T : class
    {
        try
        {
            var path = Path.Combine(settings.Folder, name);
            // A file holding only JSON null also gives null, the same as a missing file.
            return File.Exists(path) ? JsonSerializer.Deserialize(File.ReadAllBytes(path), type) : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void Keep(string name, byte[] data)
    {
        try
        {
            var path = Path.Combine(settings.Folder, name);
            // The data goes to a ".new" file that is then moved over the old one. A write that
            // fails partway therefore leaves the previous file in place.
            var next = path + ".new";
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
            // On Unix, the new file is created readable and writable by its owner only.
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
            using (var file = new FileStream(next, options))
                file.Write(data);
            File.Move(next, path, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void Remove(string name)
    {
        try
        {
            // `File.Delete` does not throw for a missing file, so removing something never saved
            // is harmless.
            File.Delete(Path.Combine(settings.Folder, name));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Changes the state through the given function and raises the change event when the
    /// result differs. Returns the state's version.
    /// </summary>
    private long Update(Func<StoreState, StoreState> change)
    {
        long version;
        lock (gate)
        {
            // The change function runs under `gate`, so it should be short. `WithoutOwnerKey`
            // depends on this to write `keyHold` under the lock.
            var next = change(state);
            // Returning the same instance counts as no change: the version stays and no event is
            // raised.
            if (ReferenceEquals(next, state))
                return state.Version;
            state = KeyHold.Tidy(next) with { Version = state.Version + 1 };
            version = state.Version;
        }
        // `Raise` is called after `gate` is released.
        Raise();
        return version;
    }

    private void Raise(bool byClock = false)
    {
        lock (raising)
        {
            StoreState current;
            lock (gate)
            {
                current = state;
            }
            // A state older than the one already raised is skipped. Raising the same version again
            // is allowed only when called by the clock, so time-based parts of the view can be
            // recomputed.
            if (current.Version < raised.Version || (current.Version == raised.Version && !byClock))
                return;
            StoreView view;
            StoreChange change;
            try
            {
                view = StoreView.Of(current, clock.Now, settings.Context ?? ScreenContext.Local);
                change = StoreChange.Between(raised, current, raisedView, view);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // If building the view fails, the old view is kept and every part is marked
                // changed, so listeners redraw everything.
                view = raisedView;
                change = StoreChange.Between(raised, current, raisedView, raisedView) with
                {
                    Parts = StoreParts.Pane | StoreParts.Line | StoreParts.Chat | StoreParts.Needs | StoreParts.Board | StoreParts.Task | StoreParts.Settings,
                };
            }
            if (change.Parts == 0)
                return;
            // `raised` and `raisedView` move forward only when there is something to report.
            raised = current;
            raisedView = view;
            try
            {
                Changed?.Invoke(this, change);
            }
            catch (Exception) when (!disposed)
            {
            }
        }
    }
}
