using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Valberix.Setup.FirstRun;

/// <summary>A folder's records of one kind, read with one type's rules.</summary>
/// <remarks>
/// Records are cached after the first read. What could not be saved is tried
/// again on the next write.
/// </remarks>
public sealed class KeptRecords<T> where T : class, IKeptRecord<T> {
    /// <summary>
    /// Files larger than this are not read.
    /// </summary>
    public const int LargestFile = 64 * 1024;

    private readonly string folder;

    private readonly string launch;

    private readonly int keeps;

    private readonly JsonTypeInfo<T> type;

    private System.Collections.Generic.Dictionary<System.Guid, T>? records;

    /// <summary>Changes made through this instance, adopted external ones not among them.</summary>
    private int counted;

    private readonly object gate = new object();

    private readonly HashSet<System.Guid> unsaved = new HashSet<System.Guid>();

    /// <param name="launch">This launch's id, defaulting to the process's.</param>
    /// <param name="keeps">Past this many records the newest ones are kept.</param>
    public KeptRecords(string folder, JsonTypeInfo<T> type, string? launch = null, int keeps = 40) {
        this.folder = System.IO.Path.GetFullPath(folder);
        this.type = type;
        this.launch = launch ?? AppLaunch.Id;
        // A keeps of zero or less becomes 1.
        this.keeps = System.Math.Max(1, keeps);
    }

    /// <summary>Raised after a record was changed or removed through this instance.</summary>
    public event System.EventHandler? Changed;

    public string Launch => launch;

    /// <summary>
    /// Every change made through this instance.
    /// </summary>
    public int Changes {
        get {
            lock (gate) {
                return counted;
            }
        }
    }

    /// <summary>
    /// Served from memory once read; another app's records written after the
    /// first read do not appear.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<T> All() {
        lock (gate) {

        return Sorted(Loaded().Values).Select(Read).ToList();

        }
    }

    public void Write(T @record) {
        bool counts;

        lock (gate) {

        var all = Loaded();
        counts = !all.TryGetValue(@record.Id, out var previous) || !object.Equals(previous, @record);
        // An unchanged record still goes on while saves are pending, so they get retried. With
        // nothing pending, it returns without raising the event.
        if (!counts && unsaved.Count == 0) {
            return;
        }
        all[@record.Id] = @record;
        // Past keeps, newest first, older records are dropped, but never a running record of this
        // launch, so the count can stay above keeps. ToList copies first because the loop changes
        // the dictionary.
        foreach (var overflow in Sorted(all.Values).Skip(keeps).Where(r => !r.Runs || r.Launch != launch).ToList()) {
            // The record just written survives even when it sorts past the limit.
            if (overflow.Id == @record.Id) {
                continue;
            }
            all.Remove(overflow.Id);
            unsaved.Remove(overflow.Id);
            TryDelete(FileOf(overflow.Id));
        }
        if (counts) {
            counted++;
            unsaved.Add(@record.Id);
        }
        // Ids trimmed away are dropped. The rest leave the set only once their file is saved;
        // otherwise they wait for the next write.
        foreach (var id in unsaved.ToList()) {
            if (!all.TryGetValue(id, out var raw) || Save(raw)) {
                unsaved.Remove(id);
            }
        }

        }
        // The event runs after the lock is released, so handlers do not hold gate.
        if (counts) {
            Changed?.Invoke(this, System.EventArgs.Empty);
        }
    }

    /// <summary>Reads one record under this instance's lock and writes its change.</summary>
    /// <returns>The record after the method, null if there was none.</returns>
    public T? Update(System.Guid id, System.Func<T, T> change) {
        lock (gate) {

        if (!Loaded().TryGetValue(id, out var found)) {
            return null;
        }
        // change receives the Read form, so another launch's running record arrives cut off and is
        // written back that way. Write runs under the same lock, so no other change comes between the
        // read and the write, and its Changed is raised while this lock is held.
        var updated = change(Read(found));
        Write(updated);
        return updated;

        }
    }

    /// <summary>Removes the records that match.</summary>
    public void Remove(System.Func<T, bool> matches) {
        bool removed;

        lock (gate) {

        var all = Loaded();
        var chosen = all.Values.Where(r => matches(Read(r))).ToList();
        foreach (var found in chosen) {
            all.Remove(found.Id);
            unsaved.Remove(found.Id);
            TryDelete(FileOf(found.Id));
        }
        removed = chosen.Count > 0;
        if (removed) {
            counted++;
        }

        }

        if (removed) {
            Changed?.Invoke(this, System.EventArgs.Empty);
        }
    }

    /// <summary>A running record of another launch is returned cut off.</summary>
    private T Read(T @record) => @record.Runs && @record.Launch != launch ? @record.CutOff() : @record;

    /// <summary>
    /// Sorts newest Began first. Equal times fall back to the id text, so the order comes out the
    /// same every time.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<T> Sorted(System.Collections.Generic.IEnumerable<T> all) =>
        all.OrderByDescending(r => r.Began).ThenBy(r => r.Id.ToString("D"), System.StringComparer.Ordinal);

    private string FileOf(System.Guid id) => System.IO.Path.Combine(folder, id.ToString("D") + ".json");

    private Dictionary<System.Guid, T> Loaded() {
        if (records != null) {
            return records;
        }
        var loaded = new Dictionary<System.Guid, T>();
        if (System.IO.Directory.Exists(folder)) {
            foreach (var path in System.IO.Directory.EnumerateFiles(folder, "*.json")) {
                var bytes = Bytes(path);
                if (bytes == null) {
                    continue;
                }
                T? parsed;
                try {
                    parsed = JsonSerializer.Deserialize(bytes, type);
                } catch (JsonException) {
                    continue;
                }
                // A file whose name does not match the id inside it is skipped.
                if (parsed != null && System.IO.Path.GetFileName(path) == parsed.Id.ToString("D") + ".json") {
                    loaded[parsed.Id] = parsed;
                }
            }
        }
        // The cache is set even when the folder is missing, so from then on files appear only
        // through this instance.
        records = loaded;
        return loaded;
    }

    /// <summary>
    /// Reads a file of at most <see cref="LargestFile"/> bytes; links, devices
    /// and larger files are not returned.
    /// </summary>
    /// <remarks>Every failure gives <see langword="null"/>.</remarks>
    internal static byte[]? Bytes(string path) {
        try {
            var info = new System.IO.FileInfo(path);
            if (!info.Exists || info.LinkTarget != null
                || (info.Attributes & (System.IO.FileAttributes.Directory | System.IO.FileAttributes.Device | System.IO.FileAttributes.ReparsePoint)) != 0) {
                return null;
            }
            using var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            // One byte past the limit is read so that an oversize file shows. The buffer is 65,537
            // bytes, and a file of exactly 65,536 bytes is still returned.
            var bytes = new byte[LargestFile + 1];
            var read = 0;
            // Read can return fewer bytes than asked, so this loops until the buffer is full or
            // the stream ends.
            while (read < bytes.Length) {
                var next = stream.Read(bytes, read, bytes.Length - read);
                if (next == 0) {
                    break;
                }
                read += next;
            }
            return read > LargestFile ? null : bytes[..read];
        } catch (System.IO.IOException) {
            return null;
        } catch (System.UnauthorizedAccessException) {
            return null;
        }
    }

    /// <remarks>
    /// Outside Windows the folder is made 0700 and the file 0600.
    /// </remarks>
    private bool Save(T @record) {
        try {
            if (System.OperatingSystem.IsWindows()) {
                System.IO.Directory.CreateDirectory(folder);
            } else {
                System.IO.Directory.CreateDirectory(folder, System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.UserWrite | System.IO.UnixFileMode.UserExecute);
            }
            var finished = FileOf(@record.Id);
            // The leading dot and the ".new" suffix keep the staged file out of the "*.json" scan.
            var staged = System.IO.Path.Combine(folder, "." + System.IO.Path.GetFileName(finished) + ".new");
            var access = new System.IO.FileStreamOptions { Mode = System.IO.FileMode.Create, Access = System.IO.FileAccess.Write };
            if (!System.OperatingSystem.IsWindows()) {
                access.UnixCreateMode = System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.UserWrite;
            }
            using (var stream = new System.IO.FileStream(staged, access)) {
                JsonSerializer.Serialize(stream, @record, type);
                // The staged file has to reach the disk before it replaces the
                // old one, or a crash could leave a torn document.
                stream.Flush(flushToDisk: true);
            }
            // Renaming within one folder replaces the finished file in one step, so a reader sees
            // either the old document or the new one.
            System.IO.File.Move(staged, finished, overwrite: true);
            return true;
        } catch (System.IO.IOException) {
            // After a failed save the id stays in unsaved for the next write, and a staged file
            // may be left behind.
            return false;
        } catch (System.UnauthorizedAccessException) {
            return false;
        }
    }

    /// <summary>Deletes a file, ignoring failures.</summary>
    private static void TryDelete(string path) {
        try {
            System.IO.File.Delete(path);
        } catch (System.IO.IOException) {
        } catch (System.UnauthorizedAccessException) {
        }
    }
}

/// <summary>Reads and writes a time as Unix milliseconds.</summary>
public sealed class MillisecondsConverter : JsonConverter<System.DateTimeOffset> {
    public override System.DateTimeOffset Read(
        ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options) => System.DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64());

    /// <summary>
    /// Precision below a millisecond and the offset are dropped, and Read gives back offset zero.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, System.DateTimeOffset value, JsonSerializerOptions options) => writer.WriteNumberValue(value.ToUnixTimeMilliseconds());
}
