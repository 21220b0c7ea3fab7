using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valberix.Owner.Reads;
using Valberix.Setup.Install;

namespace Valberix.Setup.RootJobs;

/// <summary>
/// The SSH connections that reached a server or the hub, kept per hub in a JSON file in the app folder,
/// so that the next connection does not have to ask again. Entries are keyed by the hub and the name the
/// server had when it was kept.
/// </summary>
public sealed partial class KeptConnections
{
    public const string FileName = "kept-connections.json";

    /// <summary>
    /// The key under which the hub's own connection is kept until the hub's server name is known.
    /// </summary>
    public const string HubMark = "@hub";

    /// <summary>The biggest kept-connections file this reads.</summary>
    public const int LargestFile = 1 << 20;

    /// <summary>How many times a read or a write is tried.</summary>
    public const int Tries = 5;

    /// <summary>The wait between two tries.</summary>
    public static readonly TimeSpan RetryWait = TimeSpan.FromMilliseconds(200);

    // One gate for every reading and writing of the file.
    private static readonly object Gate = new();

    private readonly string file;
    private readonly Action<string>? log;
    private readonly Func<string, byte[]> readFile;

    /// <summary>
    /// Set once a problem with the file has been told, so that it is told once until the file reads again.
    /// </summary>
    private bool told;

    /// <param name="appFolder">The folder the kept connections file is written in.</param>
    public KeptConnections(string appFolder, Action<string>? log = null)
        : this(appFolder, log, File.ReadAllBytes)
    {
    }

    /// <summary>Lets tests stand in for the reading of the file.</summary>
    internal KeptConnections(string appFolder, Action<string>? log, Func<string, byte[]> readFile)
    {
        // The folder is made absolute once, so a later change of the working directory does not
        // move the file.
        this.file = System.IO.Path.Combine(System.IO.Path.GetFullPath(appFolder), FileName);
        this.log = log;
        this.readFile = readFile;
    }

    public string Path => file;

    /// <summary>Keeps the connection that reached a machine, under the hub and the machine's name.</summary>
    public void Remember(InstallTarget reached, string machine, Uri hub)
    {
        if (!reached.IsValid || !IsName(machine))
            return;
        lock (Gate)
        {
            // A null read means the file exists but could not be read; writing then would replace
            // contents never seen, so nothing is written.
            var all = Read();
            if (all is null)
                return;                                                 // the file did not read; it is left as it was
            // An entry already kept under the same hub and name is replaced.
            all[ConnectionName(machine, hub)] = new KeptConnection(reached.Host, reached.User, reached.Port, reached.PortGivenFor);
            Write(all);
        }
    }

    /// <summary>The connection kept for a machine under a hub, if any.</summary>
    public InstallTarget? Target(string machine, Uri hub)
    {
        lock (Gate)
        {
            var all = Read();
            // Entries are checked again on every read, since the file may have been edited by
            // hand.
            return all is null ? null : Valid(all.GetValueOrDefault(ConnectionName(machine, hub)));
        }
    }

    /// <summary>
    /// The connection kept for a server. For the hub's own server, a connection kept under
    /// <see cref="HubMark"/> that binds to it is moved under the server's name and given back.
    /// </summary>
    public InstallTarget? Of(ServerEntry server, Uri hub)
    {
        lock (Gate)
        {
            var all = Read();
            if (all is null)
                return null;
            // Of can write the file while looking up a connection: the hub mark's entry is moved
            // at most once, then found by name.
            var byName = Valid(all.GetValueOrDefault(ConnectionName(server.Name, hub)));
            if (server.Hub && IsName(server.Name))
            {
                var byHub = Valid(all.GetValueOrDefault(ConnectionName(HubMark, hub)));
                // When something is already kept under the name, the hub mark's entry is taken
                // only if its host is the same, so a kept connection is never swapped for one to
                // another host.
                if (byHub is not null && Binds(byHub, server, hub, byName is not null)
                    && (byName is null || string.Equals(byName.Host, byHub.Host, StringComparison.OrdinalIgnoreCase)))
                {
                    // Moved under the server's name, and the hub mark's entry removed.
                    all[ConnectionName(server.Name, hub)] = all[ConnectionName(HubMark, hub)];
                    all.Remove(ConnectionName(HubMark, hub));
                    Write(all);
                    return byHub;
                }
            }
            return byName;
        }
    }

    /// <summary>Removes every connection kept under a hub.</summary>
    public void Forget(Uri hub)
    {
        lock (Gate)
        {
            var all = Read();
            if (all is null)
                return;
            // Keys are the hub's AbsoluteUri, a bar, then the name, so an empty name gives the
            // prefix that every key of this hub starts with.
            var prefix = ConnectionName("", hub);
            var gone = all.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            // With nothing to remove, the file is not rewritten.
            if (gone.Count == 0)
                return;
            foreach (var key in gone)
                all.Remove(key);
            Write(all);
        }
    }

    /// <summary>
    /// Moves kept connections to the new names of servers that were renamed, where the listing makes the
    /// rename unambiguous.
    /// </summary>
    public void FollowRenames(Uri hub, IReadOnlyList<ServerEntry> list)
    {
        lock (Gate)
        {
            var all = Read();
            if (all is null)
                return;
            var prefix = ConnectionName("", hub);
            // The hub mark's entry is left out, since it has no server name to be renamed from.
            var before = all.Where(e => e.Key.StartsWith(prefix, StringComparison.Ordinal) && e.Key.Length > prefix.Length
                && e.Key[prefix.Length..] != HubMark).ToDictionary(e => e.Key[prefix.Length..], e => e.Value.Host, StringComparer.Ordinal);
            var now = new Dictionary<string, string>(StringComparer.Ordinal);
            // A name listed twice keeps its first address; a server without an address is given
            // "", which Renames never matches.
            foreach (var server in list)
                now.TryAdd(server.Name, server.Address ?? "");
            var follows = Renames(before, now);
            if (follows.Count == 0)
                return;
            // A new name is never a name that was kept before, and an old name is never listed
            // now, so the order of the moves does not matter.
            foreach (var (was, became) in follows)
            {
                all[ConnectionName(became, hub)] = all[ConnectionName(was, hub)];
                all.Remove(ConnectionName(was, hub));
            }
            Write(all);
        }
    }

    /// <summary>
    /// The renames from one listing to the next: a name that is gone, whose address alone it had, and
    /// that address now held by exactly one name that was not there before.
    /// </summary>
    internal static Dictionary<string, string> Renames(IReadOnlyDictionary<string, string> before, IReadOnlyDictionary<string, string> after)
    {
        // Every listed address maps to the names that hold it now; an empty address never takes
        // part.
        var gave = after.Where(e => e.Value.Length > 0).GroupBy(e => e.Value, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(e => e.Key).ToList(), StringComparer.Ordinal);
        // Only names missing from the new listing are grouped, by the address they had.
        var was = before.Where(e => !after.ContainsKey(e.Key) && e.Value.Length > 0).GroupBy(e => e.Value, StringComparer.Ordinal);
        var follows = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var gone in was)
        {
            if (gone.Count() != 1 || !gave.TryGetValue(gone.Key, out var owners) || owners.Count != 1 || before.ContainsKey(owners[0]))
                continue;                                               // the address was shared, is not listed now, or its name was there before
            follows[gone.Single().Key] = owners[0];
        }
        return follows;
    }

    private static string ConnectionName(string machine, Uri hub) => hub.AbsoluteUri + "|" + machine;

    /// <summary>
    /// Whether a kept connection belongs to a server: by the server's listed address, or, for a server
    /// without one and with nothing kept under its name, by the hub's own host.
    /// </summary>
    private static bool Binds(InstallTarget own, ServerEntry server, Uri hub, bool nameHolds)
    {
        var address = server.Address;
        // A listed address decides alone; the hub's host counts only for a server listed without
        // an address.
        return address is { Length: > 0 }
            ? string.Equals(own.Host, address, StringComparison.OrdinalIgnoreCase)
            : !nameHolds && string.Equals(own.Host, hub.DnsSafeHost, StringComparison.OrdinalIgnoreCase);
    }

    // Only the hub mark, a server name or a machine name is kept.
    private static bool IsName(string machine) =>
        machine == HubMark || ServerNames.IsServer(machine) || ServerNames.IsMachine(machine);

    // A file edited by hand is checked the way a target is before anything of it is offered.
    private static InstallTarget? Valid(KeptConnection? kept)
    {
        if (kept is null || kept.Host is null || kept.User is null)
            return null;
        var target = new InstallTarget(kept.Host, kept.User, kept.Port, kept.User != "root") { PortGivenFor = kept.PortGivenFor };
        if (!target.IsValid)
            return null;
        var given = kept.PortGivenFor;
        // A PortGivenFor host must itself pass as a target with the same user and port, or the
        // whole entry is dropped.
        return given is null || new InstallTarget(given, kept.User, kept.Port, false).IsValid ? target : null;
    }

    /// <summary>
    /// Reads the file. No file, a file too big, or one that is not the right JSON is read as empty; a file
    /// that cannot be read, or is no regular file, gives <see langword="null"/> and is told about once.
    /// </summary>
    private Dictionary<string, KeptConnection>? Read()
    {
        byte[] data;
        try
        {
            var info = new FileInfo(file);
            if (!info.Exists)
                return Good(new Dictionary<string, KeptConnection>(StringComparer.Ordinal));
            // Links, folders and devices are refused rather than followed, and count as a file
            // that does not read.
            if (info.LinkTarget is not null || (info.Attributes & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
                return Fault("no regular file");
            // A file over LargestFile reads as empty, so the next write replaces it with only what
            // is kept from then on.
            if (info.Length > LargestFile)
                return Good(new Dictionary<string, KeptConnection>(StringComparer.Ordinal));
            data = Retried(() => readFile(file));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only the exception's type and code are told.
            return Fault($"{ex.GetType().Name} 0x{ex.HResult:X8}");
        }

        var all = new Dictionary<string, KeptConnection>(StringComparer.Ordinal);
        try
        {
            var read = JsonSerializer.Deserialize(data, KeptJson.Default.DictionaryStringKeptConnection);
            if (read is not null)
                foreach (var (name, entry) in read)
                    // null entries are dropped
                    if (entry is not null)
                        all[name] = entry;
        }
        catch (JsonException)
        {
            // A file that is not this JSON reads as empty too, and is overwritten by the next
            // write.
            all.Clear();
        }

        return Good(all);
    }

    /// <summary>A file that read: a later problem is told again.</summary>
    private Dictionary<string, KeptConnection>? Good(Dictionary<string, KeptConnection> all)
    {
        told = false;
        return all;
    }

    private Dictionary<string, KeptConnection>? Fault(string why)
    {
        Tell("the kept connections do not read now (" + why + "): nothing in them changes");
        return null;
    }

    private void Tell(string line)
    {
        if (told)
            return;
        // Told is set before the log is called, so a log that throws still counts as told, and its
        // exception never stops a read or a write.
        told = true;
        try
        {
            log?.Invoke(line);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }

    /// <summary>Writes the file; a failure is told once and leaves the file as it was.</summary>
    private void Write(Dictionary<string, KeptConnection> all)
    {
        byte[] bytes;
        try
        {
            bytes = JsonSerializer.SerializeToUtf8Bytes(all, KeptJson.Default.DictionaryStringKeptConnection);
            Retried(() =>
            {
                RecordFiles.Write(file, bytes);
                return true;
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Tell($"the kept connections were not written ({ex.GetType().Name} 0x{ex.HResult:X8}): the file stays as it was");
        }
    }
}

/// <summary>
/// How a record file is written and read: written to a new file next to it, flushed, and only then moved
/// over the name, so a reader never sees a half-written file.
/// </summary>
internal static class RecordFiles
{
    /// <summary>
    /// Runs a read or a write of a file up to <paramref name="tries"/> times, <paramref name="wait"/> apart, while it fails
    /// for a passing reason (the file held open by another program); the last failure is thrown.
    /// </summary>
    public static T Retried<T>(Func<T> work, int tries, TimeSpan wait)
    {
        for (int tried = 1; ; tried++)
        {
            try
            {
                return work();
            }
            catch (IOException ex) when (tried < tries && ex is not (FileNotFoundException or DirectoryNotFoundException or PathTooLongException))
            {
                Thread.Sleep(wait);
            }
        }
    }

    /// <summary>Writes the bytes over the file at the path, through a temporary file in the same folder.</summary>
    public static void Write(string path, byte[] bytes)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // Outside Windows the folder is created for the user alone.
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(dir);
        else
            Directory.CreateDirectory(dir, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        // The temporary file is hidden, has a unique name, and sits in the same folder, so the
        // move is a rename within one folder.
        var temp = Path.Combine(dir, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".new");
        // CreateNew fails on any existing file at that name rather than opening it.
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
        try
        {
            using (var stream = new FileStream(temp, options))
            {
                stream.Write(bytes);
                stream.Flush(true);                                     // to the device, before the file takes the name
            }
            // A reader sees either the old file or the new one whole.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a good move the temporary file is gone; after a failure it is removed here,
            // and the exception still reaches the caller.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>
    /// Reads a record file that must be a regular file no bigger than <paramref name="largest"/>; no file
    /// gives <see langword="null"/>, anything else that is wrong throws <see cref="InvalidDataException"/>.
    /// </summary>
    public static byte[]? ReadStrict(string path, int largest)
    {
        FileInfo info;
        try
        {
            info = new FileInfo(path);
            if (!info.Exists)
                return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Any problem reading the record becomes InvalidDataException, so callers catch a
            // single exception type.
            throw new InvalidDataException("the record file cannot be read", ex);
        }
        if (info.LinkTarget is not null || info.Length > largest
            || (info.Attributes & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
            throw new InvalidDataException("the record file is not a regular file of its size");
        try
        {
            return File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException("the record file cannot be read", ex);
        }
    }
}
