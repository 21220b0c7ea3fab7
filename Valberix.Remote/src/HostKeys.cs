using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Valberix.Remote;

/// <summary>
/// The host keys the user has chosen to trust, kept in one JSON file in the
/// given folder. A key is stored under the host as given; the port is part of
/// the name only when it is the owner's, otherwise port 22 is used.
///
/// The file is read afresh on every lookup and rewritten whole through a
/// temporary file. Nothing in it is a secret. It is separate from OpenSSH's
/// known_hosts.
/// </summary>
public sealed class HostKeys
{
    public const string FileName = "known-hosts.json";

    // Serialises within the process: two dispatches against the same box
    // never race over whether it is trusted. Keyed by the path.
    private static readonly ConcurrentDictionary<string, object> Locks =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly object gate;

    public HostKeys(string folder)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        // A full path, so relative and absolute spellings of one folder reach the same lock.
        Path = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, FileName));
        // Every instance for the same full path shares one lock object, so separate HostKeys over
        // one folder still serialise.
        gate = Locks.GetOrAdd(Path, static _ => new object());
    }

    public string Path { get; }

    /// <summary>"ssh-ed25519 AAAA..." as last held for this host and port, or null.</summary>
    public string? Find(string host, int port)
    {
        lock (gate)
        {
            return Read() is { } hosts && hosts.TryGetValue(Name(host, port), out var line)
                ? line
                : null;
        }
    }

    /// <summary>Forgets one host's key.</summary>
    public void Forget(string host, int port)
    {
        lock (gate)
        {
            // A file that can't be read can't be edited either.
            if (Read() is not { } hosts || !hosts.Remove(Name(host, port)))
            {
                return;
            }

            Write(hosts);
        }
    }

    /// <summary>Forgets every host by deleting the file.</summary>
    public void ForgetAll()
    {
        lock (gate)
        {
            // Deleting a file that doesn't exist is not an error, so forgetting everything twice
            // does no harm.
            File.Delete(Path);
        }
    }

    /// <summary>Trusted as last held for this target, or null; see <see cref="Name"/>.</summary>
    public string? Find(RemoteTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        return Find(target.Host, target.PortIsOwners ? target.Port : 22);
    }

    internal HostKeyVerdict Check(RemoteTarget target, byte[] blob, HostKeyRule rule)
    {
        ArgumentNullException.ThrowIfNull(target);

        var line = Line(blob);
        if (line is null)
        {
            // A blob that can't be kept as a line can't be trusted either.
            return HostKeyVerdict.Changed;
        }

        // Same name as Find(target) uses, so a remembered key is the one Find returns. For
        // example, host "Box" on port 2222 given for another host is stored as "[box]:22".
        var name = Name(target.Host, target.PortIsOwners ? target.Port : 22);

        lock (gate)
        {
            // A file that exists but can't be read answers Changed, never Unknown. Writing from an
            // empty set here would replace every entry it couldn't see.
            if (Read() is not { } hosts)
            {
                return HostKeyVerdict.Changed;
            }

            if (hosts.TryGetValue(name, out var seen))
            {
                // The whole line has to match ordinally: key type and base64 both.
                return string.Equals(seen, line, StringComparison.Ordinal)
                    ? HostKeyVerdict.Trusted
                    : HostKeyVerdict.Changed;
            }

            // First use is remembered only when asked for and only when the port is the host's
            // own. A key seen through a port given for another host stays Unknown and is never
            // written.
            if (rule != HostKeyRule.TakeNew || !target.PortIsOwners)
            {
                return HostKeyVerdict.Unknown;
            }

            // Added before the write. If the write fails, this dictionary is simply dropped.
            hosts[name] = line;
            try
            {
                Write(hosts);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Not remembered, so not trusted either.
                return HostKeyVerdict.Unknown;
            }

            return HostKeyVerdict.Trusted;
        }
    }

    /// <summary>
    /// The name a host and port are stored under: the host in lower case in
    /// brackets, then a colon and the port.
    /// </summary>
    internal static string Name(string host, int port) =>
        $"[{host.ToLowerInvariant()}]:{port.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// The key type named at the start of an ssh-wire blob, or null when the
    /// blob doesn't start with a printable ASCII name of 1 to 64 bytes.
    /// </summary>
    internal static string? KeyType(ReadOnlySpan<byte> blob)
    {
        if (blob.Length < 4)
        {
            return null;
        }

        var length = BinaryPrimitives.ReadUInt32BigEndian(blob);
        // Zero and over 64 are refused, and the name must fit after the 4-byte prefix; a 15-byte
        // blob allows at most 11.
        if (length is > 64 or 0 || length > blob.Length - 4)
        {
            return null;
        }

        var type = blob.Slice(4, (int)length);
        foreach (var character in type)
        {
            // Printable ASCII only, with no space or control byte, so the type can't split the
            // "type base64" line.
            if (character is < 33 or > 126)
            {
                return null;
            }
        }

        return Encoding.ASCII.GetString(type);
    }

    /// <summary>
    /// A blob as the line kept in the file: its key type, a space, and the blob
    /// in base64. Null for an empty blob, one over 16384 bytes, or one whose
    /// key type can't be read.
    /// </summary>
    internal static string? Line(byte[]? blob) =>
        blob is { Length: > 0 and <= 16384 } && KeyType(blob) is { } type
            ? type + " " + Convert.ToBase64String(blob)
            : null;

    // Null for a file that exists and can't be read or doesn't hold what is
    // expected: that's not "unknown", it's not being able to look.
    private Dictionary<string, string>? Read()
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(Path);
        }
        catch (FileNotFoundException)
        {
            // No file or no folder yet means nothing is trusted: an empty set, distinct from null.
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (DirectoryNotFoundException)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(bytes);

            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("hosts", out var element) ||
                element.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var hosts = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var row in element.EnumerateObject())
            {
                // Names written by Name always start with '['. Any other row makes the whole file
                // unreadable instead of being skipped.
                if (row.Value.ValueKind != JsonValueKind.String || !row.Name.StartsWith('['))
                {
                    return null;
                }

                var value = row.Value.GetString()!;
                var space = value.IndexOf(' ');
                // A value needs a non-empty type before its first space.
                if (space <= 0)
                {
                    return null;
                }

                byte[] blob;
                try
                {
                    blob = Convert.FromBase64String(value[(space + 1)..]);
                }
                catch (FormatException)
                {
                    return null;
                }

                // The type in front has to be the one the blob itself names.
                if (Line(blob) != value)
                {
                    return null;
                }

                hosts[row.Name] = value;
            }

            return hosts;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Called under the gate. Writes to a uniquely named temporary file first,
    // then moves it over the real one.
    private void Write(Dictionary<string, string> hosts)
    {
        var folder = System.IO.Path.GetDirectoryName(Path)!;
        Directory.CreateDirectory(folder);

        using var temp = new MemoryStream();
        using (var writer = new Utf8JsonWriter(temp, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", 1);
            writer.WriteStartObject("hosts");

            var names = new List<string>(hosts.Keys);
            // Sorted ordinally, so the same set always writes the same bytes.
            names.Sort(StringComparer.Ordinal);
            foreach (var name in names)
            {
                writer.WriteString(name, hosts[name]);
            }

            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        // A trailing newline, as text files end.
        temp.WriteByte((byte)'\n');

        // A unique name beside the real file, so the move stays in one folder.
        var attempt = System.IO.Path.Combine(
            folder, FileName + "." + Guid.NewGuid().ToString("N") + ".new");

        try
        {
            using (var stream = new FileStream(
                attempt, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                temp.Position = 0;
                temp.CopyTo(stream);
                // On disk before it replaces the real file.
                stream.Flush(flushToDisk: true);
            }

            File.Move(attempt, Path, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move this name no longer exists. After a failure it removes
                // the leftover, and a failed delete is ignored so the original exception still
                // propagates.
                File.Delete(attempt);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
