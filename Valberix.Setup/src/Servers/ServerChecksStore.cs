/*
 * Keeps one verification checklist per machine-and-hub pair in a single JSON file under the app
 * folder. Every public call takes a lock that is shared by all stores on the same full path. It
 * reads the whole file through ReadAll, changes the dictionary in memory and writes it back whole,
 * so stores in one process do not lose each other's edits. When the file cannot be read, ReadAll
 * returns null and changing calls leave the file alone. A missing, oversized or unparsable file
 * reads as empty, so the next write replaces it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Valberix.Owner.Reads;
using Valberix.Setup.Install;
using Valberix.Setup.RootJobs;

namespace Valberix.Setup.Servers;

public sealed partial class ServerChecksStore
{
    public const string FileName = "server-checks.json";
    /// <summary>
    /// The size is checked on the file's length and again on the bytes actually read. A file over 4
    /// MiB reads as empty rather than failing.
    /// </summary>
    public const int LargestFile = 4 * 1024 * 1024;
    public const int Tries = 5;
    public static readonly TimeSpan RetryWait = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// One lock object per full path, matched case-insensitively and shared by every instance in
    /// the process, so their read-modify-write cycles on one file run one at a time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase);

    private readonly string file;
    private readonly object gate;
    private readonly Action<string>? log;
    private readonly Func<double> now;
    private readonly Func<string, byte[]> readFile;
    /// <summary>
    /// Set once a failure line is logged, so repeated failures log only once. Each successful read
    /// clears it.
    /// </summary>
    private bool told;

    public ServerChecksStore(string appFolder, Action<string>? log = null, Func<double>? now = null)
        : this(appFolder, log, now, File.ReadAllBytes)
    {
    }

    internal ServerChecksStore(string appFolder, Action<string>? log, Func<double>? now, Func<string, byte[]> readFile)
    {
        ArgumentException.ThrowIfNullOrEmpty(appFolder);
        // The folder is made absolute first, so a relative and an absolute form of one folder
        // reach the same gate.
        file = System.IO.Path.Combine(System.IO.Path.GetFullPath(appFolder), FileName);
        gate = Gates.GetOrAdd(file, _ => new object());
        this.log = log;
        // The default clock gives Unix seconds with a millisecond fraction, e.g. 2500 ms gives
        // 2.5.
        this.now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);
        this.readFile = readFile;
    }

    public string Path => file;

    public static string Key(string machine, Uri hub)
    {
        ArgumentNullException.ThrowIfNull(hub);
        // The hub comes first, so every key for one hub starts with Key("", hub), which Clear(Uri)
        // matches as a prefix.
        return hub.AbsoluteUri + "|" + machine;
    }

    /// `null` when nothing is kept for the pair, or the kept read is not fit for Check (a date that is not a date, a check named twice).
    public VerifyChecklist? Read(string machine, Uri hub)
    {
        ArgumentNullException.ThrowIfNull(hub);
        if (!IsName(machine)) return null;
        lock (gate)
        {
            var all = ReadAll();
            // An entry that fails Valid is answered as null, the same as an absent one, but it
            // stays in the file.
            return all?.GetValueOrDefault(Key(machine, hub)) is { } kept ? Valid(kept) : null;
        }
    }

    /// Only a valid list is kept: every check is valid and named once; a read without a finite time is stamped now.
    public void Save(VerifyChecklist checklist, string machine, Uri hub)
    {
        ArgumentNullException.ThrowIfNull(checklist);
        ArgumentNullException.ThrowIfNull(hub);
        if (!IsName(machine) || !IsValidChecks(checklist.Checks)) return;
        // A missing or non-finite ReadAt is replaced by the clock. If the clock itself is not
        // finite, nothing is saved.
        var at = checklist.ReadAt is { } moment && double.IsFinite(moment) ? moment : now();
        if (!double.IsFinite(at)) return;
        lock (gate)
        {
            var all = ReadAll();
            if (all is null) return;
            // The checks are spread into a new collection, so the kept entry does not share the
            // caller's list.
            all[Key(machine, hub)] = new KeptChecklist([.. checklist.Checks], at);
            Write(all);
        }
    }

    /// The machine was renamed: what it was kept for follows it.
    public void Move(string oldName, string newName, Uri hub)
    {
        ArgumentNullException.ThrowIfNull(hub);
        // Renaming a machine to the same name does nothing.
        if (!IsName(oldName) || !IsName(newName) || string.Equals(oldName, newName, StringComparison.Ordinal)) return;
        lock (gate)
        {
            var all = ReadAll();
            if (all is null) return;
            var from = Key(oldName, hub);
            var to = Key(newName, hub);
            // Only a valid entry moves. It never replaces a valid entry already kept under the new
            // name, but an invalid one there is overwritten.
            if (!all.TryGetValue(from, out var kept) || Valid(kept) is null) return;
            if (Valid(all.GetValueOrDefault(to)) is not null) return;
            all.Remove(from);
            all[to] = kept;
            Write(all);
        }
    }

    public void Clear(string machine, Uri hub)
    {
        ArgumentNullException.ThrowIfNull(hub);
        if (!IsName(machine)) return;
        lock (gate)
        {
            var all = ReadAll();
            if (all is null) return;
            // An absent key means no write, so an unchanged file is not rewritten.
            if (!all.Remove(Key(machine, hub))) return;
            Write(all);
        }
    }

    public void Clear(Uri hub)
    {
        ArgumentNullException.ThrowIfNull(hub);
        lock (gate)
        {
            var all = ReadAll();
            if (all is null) return;
            var prefix = Key("", hub);
            var gone = all.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            if (gone.Count == 0) return;
            foreach (var k in gone) all.Remove(k);
            Write(all);
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            var all = ReadAll();
            // An empty store is not rewritten.
            if (all is null || all.Count == 0) return;
            all.Clear();
            Write(all);
        }
    }

    private static bool IsName(string? machine)
        => !string.IsNullOrEmpty(machine) && (ServerNames.IsServer(machine) || ServerNames.IsMachine(machine));

    private static bool IsValidChecks(IReadOnlyList<VerifyCheck>? checks)
        => checks is { Count: <= 32 }
           && checks.All(c => c is not null && c.Check is not null && c.State is not null && c.Says is not null && c.IsValid)
           && checks.Select(c => c.Check).Distinct(StringComparer.Ordinal).Count() == checks.Count;

    private static VerifyChecklist? Valid(KeptChecklist? kept)
        => kept is null || !double.IsFinite(kept.ReadAt) || !IsValidChecks(kept.Checks)
            ? null
            : new VerifyChecklist(kept.Checks, kept.ReadAt);

    private Dictionary<string, KeptChecklist>? ReadAll()
    {
        byte[] bytes;
        try
        {
            var info = new FileInfo(file);
            // A link, directory, device or reparse point at the path counts as a fault, so it is
            // neither read nor overwritten. Attributes of -1 mean the path does not exist, which
            // then reads as an empty store.
            if (info.LinkTarget is not null) return Fault("no regular file");
            var attributes = info.Attributes;
            if (attributes != (FileAttributes)(-1) && (attributes & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
                return Fault("no regular file");
            if (!info.Exists) return Good(new(StringComparer.Ordinal));
            if (info.Length > LargestFile) return Good(new(StringComparer.Ordinal));
            bytes = Retried(() => readFile(file));
            if (bytes.Length > LargestFile) return Good(new(StringComparer.Ordinal));
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only I/O, access and unsupported-path errors become a logged fault. Other exceptions
            // reach the caller.
            return Fault($"{ex.GetType().Name} 0x{ex.HResult:X8}");
        }
        var all = new Dictionary<string, KeptChecklist>(StringComparer.Ordinal);
        try
        {
            var read = JsonSerializer.Deserialize(bytes, ServerChecksJson.Default.DictionaryStringKeptChecklist);
            // Null entries in the JSON are dropped. Malformed JSON leaves the store empty.
            if (read is not null) foreach (var (key, kept) in read) if (kept is not null) all[key] = kept;
        }
        catch (JsonException) { all.Clear(); }
        return Good(all);
    }

    private Dictionary<string, KeptChecklist>? Good(Dictionary<string, KeptChecklist> all)
    {
        told = false;
        return all;
    }

    private Dictionary<string, KeptChecklist>? Fault(string why)
    {
        Tell($"the server checklists do not read now ({why}): nothing in them changes");
        return null;
    }

    private void Tell(string line)
    {
        if (told) return;
        told = true;
        // Exceptions from the log callback are swallowed, except out-of-memory, so logging cannot
        // break a store call.
        try { log?.Invoke(line); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    private void Write(Dictionary<string, KeptChecklist> all)
    {
        try
        {
            // An I/O or access failure is logged and the in-memory change is lost. The caller is
            // not told.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(all, ServerChecksJson.Default.DictionaryStringKeptChecklist);
            Retried(() => { RecordFiles.Write(file, bytes); return true; });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Tell($"the server checklists were not written ({ex.GetType().Name} 0x{ex.HResult:X8}): the file stays as it was");
        }
    }
}
