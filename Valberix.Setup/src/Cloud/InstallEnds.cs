using System.Text.Json;
using Valberix.Owner.Reads;

namespace Valberix.Setup.Cloud;

/// <summary>The file under which ended installs are recorded per hub, by server name with the address the server had.</summary>
public sealed class InstallEnds {
    /// <summary>One file in the application folder, next to the other files.</summary>
    public const string FileName = "install-ends.json";

    private readonly string file;
    private readonly Action<string>? log;
    private readonly Func<string, byte[]> readFile;
    private bool told;
    /// <summary>
    /// Static, so every instance in the process takes the same lock around its read-modify-write.
    /// </summary>
    private static readonly object Gate = new();
    public InstallEnds(string appFolder, Action<string>? log = null) : this(appFolder, log, ChoiceStoreFiles.ReadBounded) { }

    internal InstallEnds(string appFolder, Action<string>? log, Func<string, byte[]> readFile) {
        file = System.IO.Path.Combine(System.IO.Path.GetFullPath(appFolder), FileName);
        this.log = log;
        this.readFile = readFile;
    }

    public string Path => file;

    /// <summary>Records the server as ended at the address, replacing an earlier address. A blank name or address is not recorded.</summary>
    public void Note(string server, string address, Uri hub) {
        var key = server.Trim().ToLowerInvariant();
        // A blank name or address is ignored. The address is trimmed before it is stored.
        if (key.Length == 0 || string.IsNullOrWhiteSpace(address)) return;
        var who = ChoiceStoreFiles.HubKey(hub);
        lock (Gate) {
            // An unreadable file returns null and nothing is written, so a corrupt file is not
            // overwritten.
            if (Read() is not { } all) return;
            if (!all.TryGetValue(who, out var map)) {
                map = new Dictionary<string, string>(StringComparer.Ordinal);
                all[who] = map;
            }
            map[key] = address.Trim();
            Write(all);
        }
    }

    /// <summary>The servers with their addresses from this hub's record; empty when none were or the record is unreadable.</summary>
    public IReadOnlyDictionary<string, string> Ended(Uri hub) {
        var key = ChoiceStoreFiles.HubKey(hub);
        lock (Gate) return Read() is { } all && all.TryGetValue(key, out var map)
            ? new Dictionary<string, string>(map, StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>Removes the hub from the record.</summary>
    public void Forget(Uri hub) {
        var key = ChoiceStoreFiles.HubKey(hub);
        lock (Gate) {
            if (Read() is not { } all) return;
            if (all.Remove(key)) Write(all);
        }
    }

    /// <summary>The lowercased names of the servers that are ended at their current address, either by the record or by hubMark; a server with no address is not considered.</summary>
    public static HashSet<string> Finished(IEnumerable<ServerEntry> servers, IReadOnlyDictionary<string, string> ended, Func<ServerEntry, string?>? hubMark = null) {
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var server in servers) {
            // Without this skip, a hubMark returning null would match a server whose address is
            // null.
            if (string.IsNullOrEmpty(server.Address)) continue;
            var key = server.Name.ToLowerInvariant();
            // Only the exact current address counts. With "web" ended at "a" and now at "b", "web"
            // is not finished unless hubMark returns "b".
            if ((ended.TryGetValue(key, out var address) && address == server.Address) || hubMark?.Invoke(server) == server.Address) result.Add(key);
        }
        return result;
    }

    private Dictionary<string, Dictionary<string, string>>? Read() {
        var bytes = ChoiceStoreFiles.ReadBytes(file, readFile, Fault);
        if (bytes == null) return null;
        var all = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        // Zero bytes read as an empty record, and the log is re-armed.
        if (bytes.Length == 0) { told = false; return all; }
        try {
            var file = JsonSerializer.Deserialize(bytes, CloudChoiceJson.Default.InstallEndsFile);
            if (file == null) { Fault("corrupt json"); return null; }
            if (file.Ended is { } ended)
                foreach (var (hub, comps) in ended) {
                    // A null inner value rejects the whole file, so callers change nothing.
                    if (comps == null) { Fault("corrupt json"); return null; }
                    var map = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var (name, addr) in comps) {
                        if (addr == null) { Fault("corrupt json"); return null; }
                        // Empty names or addresses are dropped. Names that differ only by case
                        // collapse, and the last one read wins.
                        if (!string.IsNullOrEmpty(name) && addr.Length > 0) map[name.ToLowerInvariant()] = addr;
                    }
                    if (map.Count > 0) all[hub] = map;
                }
            // A good read re-arms the log for the next failure.
            told = false;
            return all;
        } catch (JsonException) {
            Fault("corrupt json");
            return null;
        }
    }

    private void Write(Dictionary<string, Dictionary<string, string>> all) {
        var copy = new Dictionary<string, Dictionary<string, string>>(all.Count, StringComparer.Ordinal);
        foreach (var (hub, map) in all) {
            var comps = new Dictionary<string, string>(map.Count, StringComparer.Ordinal);
            foreach (var (name, addr) in map) comps[name] = addr;
            copy[hub] = comps;
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new InstallEndsFile { Ended = copy }, CloudChoiceJson.Default.InstallEndsFile);
        ChoiceStoreFiles.WriteBytes(file, bytes,
            why => Tell("ended installs were not written (" + why + "): the file stays as it was"));
    }

    private void Fault(string why) => Tell("ended installs do not read now (" + why + "): nothing in them changes");

    /// <summary>
    /// Logs only the first failure since the last good read. A logger exception, other than running
    /// out of memory, is swallowed.
    /// </summary>
    private void Tell(string line) {
        if (told) return;
        told = true;
        try { log?.Invoke(line); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }
}
