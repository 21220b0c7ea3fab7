using System.Text.Json;
using Valberix.Setup.Install;

namespace Valberix.Setup.Cloud;

/// <summary>The file under which the servers created earlier are recorded per hub, name and id, plus the servers a later look has already confirmed (swept) under the same id.</summary>
public sealed class MadeServers {
    /// <summary>One file in the application folder, next to the other files.</summary>
    public const string FileName = "made-servers.json";

    private readonly string file;
    private readonly Action<string>? log;
    private readonly Func<string, byte[]> readFile;
    private bool told;
    /// <summary>
    /// Static, so every instance in the process, for any folder, takes the same lock; two instances
    /// on one file cannot interleave their read-modify-write.
    /// </summary>
    private static readonly object Gate = new();
    public MadeServers(string appFolder, Action<string>? log = null) : this(appFolder, log, ChoiceStoreFiles.ReadBounded) { }

    internal MadeServers(string appFolder, Action<string>? log, Func<string, byte[]> readFile) {
        // The path is made absolute once, so a later change of current directory does not move the
        // file.
        file = System.IO.Path.Combine(System.IO.Path.GetFullPath(appFolder), FileName);
        this.log = log;
        this.readFile = readFile;
    }

    public string Path => file;

    /// <summary>Records the server as made, with its id unknown.</summary>
    public void Note(string name, Uri hub) => Note(name, null, hub);

    /// <summary>Records the server as made, with its id when the id is known (empty means unknown).</summary>
    public void Note(string name, string? id, Uri hub) {
        var key = name.Trim().ToLowerInvariant();
        if (key.Length == 0) return;
        var given = id ?? "";
        var who = ChoiceStoreFiles.HubKey(hub);
        lock (Gate) {
            // An unreadable file returns null and nothing is written, so a corrupt file is never
            // replaced by a record holding only this server.
            if (Read() is not var (all, firm)) return;  // unreadable: nothing is written
            if (!all.TryGetValue(who, out var kept)) { kept = new Dictionary<string, string>(StringComparer.Ordinal); all[who] = kept; }
            kept[key] = given;
            // A sweep holds only while the kept id equals the swept id. With swept "web" as "42",
            // noting "web" as "43" or with no id drops the sweep; noting "42" again keeps it.
            if (firm.TryGetValue(who, out var swept) && swept.TryGetValue(key, out var seen) && (given.Length == 0 || seen != given)) {
                swept.Remove(key);  // a sweep under another or an unknown id no longer holds
                // A hub with no swept servers left is removed, so no empty set is written.
                if (swept.Count == 0) firm!.Remove(who);
            }
            Write((all, firm));
        }
    }

    /// <summary>The servers made in the hub's record, names lowercased and id where known (empty when unknown). Empty when none were or the record is unreadable, so the read never fails.</summary>
    public IReadOnlyDictionary<string, string> Kept(Uri hub) {
        var key = ChoiceStoreFiles.HubKey(hub);
        lock (Gate) return Read() is var (all, _) && all.TryGetValue(key, out var kept)
            ? new Dictionary<string, string>(kept, StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>The kept servers not swept under their recorded id: those with an unknown id, and those whose swept id is missing or differs.</summary>
    public IReadOnlyDictionary<string, string> Unswept(Uri hub) {
        var key = ChoiceStoreFiles.HubKey(hub);
        lock (Gate) {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (Read() is not var (all, firm) || !all.TryGetValue(key, out var kept)) return result;
            firm.TryGetValue(key, out var swept);
            // A kept server with an unknown id is always unswept, because a sweep can never
            // confirm an empty id.
            foreach (var (name, id) in kept) if (id.Length == 0 || swept == null || !swept.TryGetValue(name, out var number) || number != id) result[name] = id;
            return result;
        }
    }

    /// <summary>Records the found servers as swept when their id matches the kept one. A find with no id is left out, and nothing is written when nothing is new.</summary>
    public void Sweep(IReadOnlyDictionary<string, string> made, Uri hub) {
        if (made.Count == 0) return;
        var key = ChoiceStoreFiles.HubKey(hub);
        lock (Gate) {
            if (Read() is not var (all, firm) || !all.TryGetValue(key, out var kept)) return;
            var changed = false;
            foreach (var (name, number) in made) {
                // A find with no id cannot match a kept id, so it never counts as a sweep.
                if (number.Length == 0) continue;
                var built = name.ToLowerInvariant();
                // Only servers already kept under this same id are swept. A kept entry with an
                // unknown id never matches here, since the found id is non-empty.
                if (!kept.TryGetValue(built, out var known) || known != number) continue;
                if (!firm.TryGetValue(key, out var swept)) { swept = new(StringComparer.Ordinal); firm[key] = swept; }
                // An entry already swept under the same id is not counted as a change, so a repeat
                // sweep writes nothing.
                if (swept.TryGetValue(built, out var recorded) && recorded == number) continue;
                swept[built] = number;
                changed = true;
            }
            if (changed) Write((all, firm));
        }
    }

    /// <summary>Removes the hub from the record, both sets.</summary>
    public void Forget(Uri hub) {
        var key = ChoiceStoreFiles.HubKey(hub);
        lock (Gate) {
            if (Read() is not var (all, firm)) return;
            // The non-short-circuit | removes the hub from both sets even when the first removal
            // succeeds.
            if (all.Remove(key) | firm.Remove(key)) Write((all, firm));
        }
    }

    /// <summary>The server ids of the builds on this hub that carry the hub use tag.</summary>
    public static HashSet<string> HubsOwn(Uri hub, IEnumerable<BuildRecord> builds) {
        var tag = CloudServers.Use(CloudServerUse.Hub);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var build in builds) if (build.Use == tag && !string.IsNullOrEmpty(build.ServerId) && ChoiceStoreFiles.SameHub(build.Hub, hub)) ids.Add(build.ServerId!);
        return ids;
    }

    /// <summary>Whether the server is a kept one: known by name, and either no id is recorded or the recorded id matches.</summary>
    public static bool Holds(CloudExisting server, IReadOnlyDictionary<string, string> kept) =>
        kept.TryGetValue(server.Name.ToLowerInvariant(), out var id) && (id.Length == 0 || id == server.Id);

    private (Dictionary<string, Dictionary<string, string>> Kept, Dictionary<string, Dictionary<string, string>> Firm)? Read() {
        var bytes = ChoiceStoreFiles.ReadBytes(file, readFile, Fault);
        if (bytes == null) return null;
        var kept = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        var firm = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        // Zero bytes read as an empty record, not as a fault.
        if (bytes.Length == 0) { told = false; return (kept, firm); }
        try {
            var file = JsonSerializer.Deserialize(bytes, CloudChoiceJson.Default.MadeServersFile);
            // A null document or a null inner value rejects the whole file, so callers change
            // nothing.
            if (file == null || !CopyMap(file.Kept, kept) || !CopyMap(file.Swept, firm)) { Fault("corrupt json"); return null; }
            // A good read re-arms the log, so the next failure is reported once again.
            told = false;
            return (kept, firm);
        } catch (JsonException) {
            Fault("corrupt json");
            return null;
        }
    }

    /// <summary>Copies a file map into shape, names lowercased and ids kept as written; a map with a missing value is not a form made by this build.</summary>
    private static bool CopyMap(Dictionary<string, Dictionary<string, string>>? source, Dictionary<string, Dictionary<string, string>> target) {
        if (source == null) return true;
        foreach (var (hub, sets) in source) {
            if (sets == null) return false;
            var copy = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (build, number) in sets) {
                if (number == null) return false;
                // Empty names are dropped. Names that differ only by case collapse into one entry,
                // and the last one read wins.
                if (build.Length > 0) copy[build.ToLowerInvariant()] = number;
            }
            // Hubs left with no entries are dropped, so an empty set never reaches the callers.
            if (copy.Count > 0) target[hub] = copy;
        }
        return true;
    }

    private static Dictionary<string, Dictionary<string, string>> ToFileMap(Dictionary<string, Dictionary<string, string>> source) {
        var map = new Dictionary<string, Dictionary<string, string>>(source.Count, StringComparer.Ordinal);
        foreach (var (key, sets) in source) {
            var copy = new Dictionary<string, string>(sets.Count, StringComparer.Ordinal);
            foreach (var (build, number) in sets) copy[build] = number;
            map[key] = copy;
        }
        return map;
    }

    private void Write((Dictionary<string, Dictionary<string, string>> Kept, Dictionary<string, Dictionary<string, string>> Firm) data) {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new MadeServersFile { Kept = ToFileMap(data.Kept), Swept = ToFileMap(data.Firm) }, CloudChoiceJson.Default.MadeServersFile);
        ChoiceStoreFiles.WriteBytes(file, bytes,
            why => Tell("made servers were not written (" + why + "): the file stays as it was"));
    }

    private void Fault(string why) => Tell("made servers do not read now (" + why + "): nothing in them changes");

    /// <summary>
    /// Only the first failure since the last good read is logged. An exception from the logger,
    /// other than running out of memory, is swallowed, so logging cannot fail a record operation.
    /// </summary>
    private void Tell(string line) {
        if (told) return;
        told = true;
        try { log?.Invoke(line); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }
}
