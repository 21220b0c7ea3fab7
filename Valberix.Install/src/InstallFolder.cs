using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Valberix.Install;

/// <summary>
/// The folder on disk behind what a person sees in the shell: <c>%LOCALAPPDATA%\Programs\Valberix</c>.
/// <code>
/// Valberix.exe           fixed name; the shortcut, startup entry, app registration point here
/// builds\41\                one build's files, named by its number
/// updates\                  staged archives
/// update.log
/// current, previous, next, failed   the pointer files
/// </code>
/// Two Windows mutexes name it for everybody. <c>Local\Valberix.Launcher</c> is the handoff. <c>Local\Valberix.Pointers</c>
/// is the move: every read of the pointers, and every read-and-write step on them, happens under it. Every build's own first
/// good start repoints <c>current</c>.
/// </summary>
public sealed class InstallFolder
{
    /// <summary>
    /// Full path with no trailing separator, so two spellings of one root give the same Builds,
    /// Launcher and pointer paths.
    /// </summary>
    public InstallFolder(string root) => Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));

    /// <summary>The one process allowed to pick a launcher's build or repoint it at a finished job.</summary>
    public const string LauncherGate = @"Local\Valberix.Launcher";

    /// <summary>The one process reading and writing the pointers at a step.</summary>
    public const string PointersGate = @"Local\Valberix.Pointers";

    /// <summary>What a build's EventWaitHandle is called on this machine: the build sets it on its first good start
    /// (<see cref="FirstGoodStart"/>), so a launcher waiting on it hears of the start at once.</summary>
    public static string GoodStartSignal(long build) { return @"Local\Valberix.GoodStart." + Number(build); }

    /// <summary>This machine account's copy, named for the account rather than taken from the running process, because the
    /// current build runs out of a subfolder.</summary>
    public static InstallFolder ForUser() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Valberix"));

    /// <summary>Reads a copy from a build folder the program already has rather than computing the account's (<c>ForUser</c>):
    /// the folder must be <c>builds\&lt;number&gt;</c> under the copy's root, else there is no copy.</summary>
    public static InstallFolder? Holding(string buildFolder)
    {
        // The trailing separator is trimmed so GetFileName yields the number: "...\builds\41\"
        // gives "41", not an empty name.
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(buildFolder));
        // NumberStyles.None rejects signs, spaces and separators, so "+41" or " 41" is no build; 0
        // and below are never build numbers here.
        if (!long.TryParse(Path.GetFileName(folder), NumberStyles.None, CultureInfo.InvariantCulture, out var build) || build < 1) return null;
        var builds = Path.GetDirectoryName(folder);
        // The "builds" match ignores case, so "Builds\41" is accepted too.
        if (builds == null || !Path.GetFileName(builds).Equals("builds", StringComparison.OrdinalIgnoreCase)) return null;
        var root = Path.GetDirectoryName(builds);
        // A builds folder with no parent yields no copy.
        return root is { Length: > 0 } ? new InstallFolder(root) : null;
    }

    public string Root { get; }

    public string Builds => Path.Combine(Root, "builds");

    public string Updates => Path.Combine(Root, "updates");

    public string Launcher => Path.Combine(Root, LauncherName);

    public string LogFile => Path.Combine(Root, "update.log");

    public string BuildFolder(long build) => Path.Combine(Builds, Number(build));

    /// <summary>The App address of a build: because the app moves and the launcher does not, <c>Valberix.exe</c> in the root
    /// cannot name it.</summary>
    public string AppOf(long build) => Path.Combine(BuildFolder(build), AppName);

    public const string AppName = "Valberix.App.exe";

    /// <summary>The launcher's fixed name: the shortcut, the startup entry and the app registration all point at it, while the
    /// build it opens moves.</summary>
    public const string LauncherName = "Valberix.exe";

    /// <summary>What the launcher reads (<c>Valberix.exe</c> in the root: starts the build the pointers name).</summary>
    public long? Current => UnderPointersGate(() => ReadNumber("current"));

    /// <summary>The build before <see cref="Current"/>: where <c>Roll back</c> reads.</summary>
    public long? Previous => UnderPointersGate(() => ReadNumber("previous"));

    /// <summary>The build the launcher hands over to next.</summary>
    public long? Next => UnderPointersGate(() => ReadNumber("next"));

    /// <summary>The builds that bad landings took out of rotation (<see cref="MarkFailed"/>).</summary>
    public IReadOnlySet<long> Failed => UnderPointersGate(ReadFailed);

    /// <summary>The list as one string: one build per line, whole lines only. Written whole (<c>WriteText</c> replaces the file),
    /// so there is no torn tail to read around; an unreadable number is skipped rather than failing the start.</summary>
    private SortedSet<long> ReadFailed()
    {
        var failed = new SortedSet<long>();
        // A missing file reads as no failures. Trim drops a "\r", and blank or unreadable lines
        // fail the parse and are skipped.
        foreach (var line in ReadText("failed")?.Split('\n') ?? [])
            if (long.TryParse(line.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var build) && build > 0) failed.Add(build);
        return failed;
    }

    /// <summary>The three pointers together, from one stretch under the gate.</summary>
    /// <remarks><c>failed</c> is deliberately left out of this shape (<see cref="Pointers"/>); <see cref="ReadState"/> pairs
    /// the two.</remarks>
    public Pointers Read() => UnderPointersGate(ReadPointers);

    /// <summary>Both halves of a step's decision from one stretch under the gate: the pointers and the failed list
    /// (<c>LaunchPlan.PassesTo</c>). Read as two getters it was two stretches, and a repoint landed between them would pair a
    /// pointer read from one moment with a failed list read from another.</summary>
    public PointerState ReadState() => UnderPointersGate(() => new PointerState(ReadPointers(), ReadFailed()));

    private Pointers ReadPointers() => new(ReadNumber("current"), ReadNumber("previous"), ReadNumber("next"));

    /// <summary>Declares a build the one running machines start and roll back to; <paramref name="build"/> becomes
    /// <see cref="Current"/>, the build it takes over from becomes <see cref="Previous"/>, and a staged <see cref="Next"/> at or
    /// below it is dropped (<see cref="Pointers.Promoted"/>).</summary>
    public void SetCurrent(long build) => Move(p => p.Promoted(build));

    /// <summary>Stages the build the updater hands over to from a current running machine.</summary>
    public void SetNext(long build) => Move(p => p.Waiting(build));

    /// <summary>Drops the staged build.</summary>
    public void ClearNext() => Move(p => p with { Next = null });

    /// <summary>A bad landing marks its build failed (<c>failed</c> cuts it out of rotation) and, when it is the staged
    /// <c>next</c>, drops it: the mark and the pointer write are one step under the gate.</summary>
    public void MarkFailed(long build) => Move(p => p.Failed(build), first: () =>
    {
        // Re-read under the gate Move holds, so a mark made by another process since is kept. The
        // SortedSet drops a repeat, so marking twice leaves one line.
        var failed = ReadFailed();
        failed.Add(build);
        // Written in ascending order, each line ended by "\n", as ReadFailed splits it.
        WriteText("failed", string.Concat(failed.Select(b => Number(b) + "\n")));
    });

    /// <summary>A read and a write under the gate as one step: <paramref name="first"/> (the failed list, for <c>MarkFailed</c>)
    /// and then the pointers' new <paramref name="step"/>. Only the pointers that changed are written, <see cref="Previous"/>
    /// first, then <see cref="Current"/>, then <see cref="Next"/>.</summary>
    private void Move(Func<Pointers, Pointers> step, Action? first = null)
    {
        // One gate stretch covers the read and every write, so no other process's step can land
        // between them.
        using var gate = TakePointersGate();
        try
        {
            // The failed list is written before the pointers. A stop between the two leaves the
            // build marked with next still naming it, and LaunchPlan already skips a failed next.
            first?.Invoke();
            var was = ReadPointers();
            var now = step(was);
            // Previous before current: a stop between the two leaves the old current in place
            // rather than a new current whose rollback target is gone.
            if (now.Previous != was.Previous) Point("previous", now.Previous);
            if (now.Current != was.Current) Point("current", now.Current);
            if (now.Next != was.Next) Point("next", now.Next);
        }
        finally { gate.ReleaseMutex(); }
    }

    private void Point(string name, long? build)
    {
        // A null pointer deletes its file; ReadNumber reads a missing file as null, so both mean
        // none.
        if (build is { } b) WriteText(name, Number(b) + "\n");
        else Remove(name);
    }

    /// <summary>One locked stretch over the pointer files for a read.</summary>
    private static T UnderPointersGate<T>(Func<T> read)
    {
        // ReleaseMutex must run on the thread that waited, so the body stays synchronous.
        using var gate = TakePointersGate();
        try { return read(); }
        finally { gate.ReleaseMutex(); }
    }

    /// <summary>A mutex abandoned by a crashed holder is taken over rather than thrown.</summary>
    private static Mutex TakePointersGate()
    {
        // Created without ownership; WaitOne waits without a timeout.
        var gate = new Mutex(false, PointersGate);
        // On AbandonedMutexException the wait has still acquired the mutex, so the caller's
        // ReleaseMutex stays valid.
        try { gate.WaitOne(); } catch (AbandonedMutexException) { }
        return gate;
    }

    /// <summary>This build's first good start: when <see cref="Current"/> is not this build yet, it becomes current (the build
    /// it replaces becomes previous) and the log says so; then a launcher waiting on <see cref="GoodStartSignal"/> is woken.</summary>
    /// <returns>Whether the pointer landed.</returns>
    public bool FirstGoodStart(BuildInfo running, string who)
    {
        var landed = false;
        try
        {
            // The read and SetCurrent are two gate stretches. If another start makes this build
            // current in between, Promoted keeps previous rather than pointing it at the build
            // itself.
            var was = Current;
            if (was != running.Build)
            {
                SetCurrent(running.Build);
                Log(who, $"build {running.Line} had its first good start (its window drew, and the store read its folder): it is current" +
                         (was is { } previous ? $", and build {previous} is previous" : ""));
            }
            // Also true when the build was already current and nothing was written.
            landed = true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log(who, $"build {running.Build} could not write that it is current: {e.Message}");
        }

        // Outside the try above: waking the launcher is not the pointer write, and the launcher hears the start whether or not the
        // write landed.
        try
        {
            // False when no launcher created the event: nobody is waiting, so nothing is set.
            if (EventWaitHandle.TryOpenExisting(GoodStartSignal(running.Build), out var awake))
                using (awake) awake.Set();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log(who, $"build {running.Build} could not tell the launcher of its first good start: {e.Message}");
        }

        return landed;
    }

    /// <summary>Sweeps the root of the temps a cut-off write leaves (<c>*.new</c>) and of launchers renamed aside by
    /// <see cref="PlaceLauncher"/> (<c>*.old</c>), under the pointers gate. A file still in use is left for the next sweep.</summary>
    public void RemoveHalfWritten()
    {
        // EnumerateFiles would throw on a missing root.
        if (!Directory.Exists(Root)) return;   // nothing here

        // Under the gate, no pointer write in Move has its .new twin in flight while the sweep
        // deletes.
        using var gate = TakePointersGate();
        try
        {
            foreach (var path in Directory.EnumerateFiles(Root, "*.new").Concat(Directory.EnumerateFiles(Root, "*.old")))
                try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        finally { gate.ReleaseMutex(); }
    }

    /// <summary>Refreshes the copy's launcher from the named build's folder when the two differ: the file is copied to a
    /// <c>.new</c> name beside the launcher and moved over it, and when the running launcher cannot be replaced it is renamed
    /// aside to a <c>.old</c> name first. Returns whether a replacement landed.</summary>
    public bool PlaceLauncher(long build)
    {
        var place = Path.Combine(BuildFolder(build), LauncherName);
        // && binds tighter than ||. Nothing happens when the build has no launcher, or when the
        // root launcher exists with identical bytes.
        if (!File.Exists(place) || File.Exists(Launcher) && SameBytes(place, Launcher)) return false;

        // A fresh name per call, so two placements never share a temp. The .new suffix lets
        // RemoveHalfWritten sweep a leftover.
        var staged = Launcher + "." + Guid.NewGuid().ToString("N") + ".new";
        try
        {
            File.Copy(place, staged);
            // Overwriting fails while the launcher file is in use. It is then renamed aside to a
            // .old the sweep removes once free.
            try { File.Move(staged, Launcher, overwrite: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                File.Move(Launcher, Launcher + "." + Guid.NewGuid().ToString("N") + ".old");
                File.Move(staged, Launcher);
            }
        }
        finally { if (File.Exists(staged)) File.Delete(staged); }
        return true;
    }

    private static bool SameBytes(string one, string other)
    {
        using var left = File.OpenRead(one);
        using var right = File.OpenRead(other);
        // Lengths are compared first, so files of different size are never hashed.
        return left.Length == right.Length && SHA256.HashData(left).AsSpan().SequenceEqual(SHA256.HashData(right));
    }

    /// <summary>The log the handoff chain keeps (<c>LogFile</c>): lines of the form
    /// <c>&lt;utc timestamp&gt; &lt;who&gt;: &lt;what&gt;</c>, appended as the chain observes each step.</summary>
    public void Log(string who, string line)
    {
        try
        {
            Directory.CreateDirectory(Root);
            // Newlines become spaces so every entry stays one line, which TrimLog's line cut
            // relies on.
            var text = $"{DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)} {who}: {line.Replace('\n', ' ').Replace('\r', ' ')}\r\n";
            // Shared write and delete let several processes append at once, and let TrimLog's
            // replace proceed while one holds it.
            using var file = new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
            file.Write(Encoding.UTF8.GetBytes(text));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The log describes the handoff chain; a locked or full drive never stops the chain itself.
        }
    }

    /// <summary>Drops the oldest part of the log when it has grown past a mebibyte, keeping the newest half mebibyte from a line
    /// boundary. Unreadable files stay a miss: the log is diagnostics only.</summary>
    public void TrimLog()
    {
        try
        {
            var file = new FileInfo(LogFile);
            // Example: a 1,200,000-byte log exceeds 1,048,576 and is trimmed; one at exactly
            // 1,048,576 is kept.
            if (!file.Exists || file.Length <= LogLimit) return;
            var bytes = File.ReadAllBytes(LogFile);
            // Length exceeds LogLimit, which exceeds KeptLog, so the slice start is always
            // positive.
            var kept = bytes.AsSpan(bytes.Length - KeptLog);                      // the newest half mebibyte of the file
            // With no "\n" in the slice, IndexOf gives -1, cut is 0 and the whole slice is kept.
            var cut = kept.IndexOf((byte)'\n') + 1;                   // cut at a line boundary, so no entry is split
            WriteBytes(LogFile, kept[cut..].ToArray());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Diagnostics only.
        }
    }

    /// <summary>The ASCII rendering of a build number the pointer and marker files share.</summary>
    public static string Number(long build) => build.ToString(CultureInfo.InvariantCulture);

    /// <summary>A write that is never partly on disk: the bytes go to a twin's own file first and that one moves onto the real
    /// name, so the file is either what was there before or exactly <paramref name="bytes"/>. The temp name is a GUID's
    /// <c>.new</c>, which <see cref="RemoveHalfWritten"/> sweeps.</summary>
    public static void WriteBytes(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The twin sits beside the target on the same volume, so the move is a rename.
        var twin = path + "." + Guid.NewGuid().ToString("N") + ".new";
        try
        {
            // CreateNew never opens an existing file, so one writer cannot write into another's
            // twin.
            using (var file = new FileStream(twin, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(bytes);             // the content is whole before the link is, so a killed process leaves an orphaned .new, never a torn file behind the real name
                file.Flush(true);              // ...and is on disk before, so a reboot between the two steps does not leave the pointed-at name empty
            }
            // Replaces any existing file in one rename; readers see the old content or the new,
            // never a mix.
            File.Move(twin, path, overwrite: true);
        }
        finally { if (File.Exists(twin)) File.Delete(twin); }
    }

    private void WriteText(string name, string text) => WriteBytes(Path.Combine(Root, name), Encoding.ASCII.GetBytes(text));

    private void Remove(string name) => File.Delete(Path.Combine(Root, name));

    private string? ReadText(string name)
    {
        // Shared ReadWrite and Delete, so an open reader does not block a writer's replace or
        // Remove.
        try { using var reader = new StreamReader(new FileStream(Path.Combine(Root, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.ASCII); return reader.ReadToEnd(); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Trim removes the written "\n". Blank, zero, negative or unparsable content reads as no
    /// build.
    /// </summary>
    private long? ReadNumber(string name) => long.TryParse(ReadText(name)?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var build) && build > 0 ? build : null;

    /// <summary>The pointers together, each read from its own file (<c>current</c>, <c>previous</c>, <c>next</c>), with the
    /// rules a step applies to them.</summary>
    public readonly record struct Pointers(long? Current, long? Previous, long? Next)
    {
        /// <summary>What a start that proved itself leaves: <paramref name="build"/> owns <c>current</c>, the build it replaced
        /// becomes <c>previous</c> (a start of the build already current keeps <c>previous</c>), and a <c>next</c> at or below
        /// <paramref name="build"/> is dropped while a newer one stays staged.</summary>
        public Pointers Promoted(long build) =>
            new(build, Current is { } was && was != build ? was : Previous, Next <= build ? null : Next);

        /// <summary>Stages <paramref name="build"/> as what the machine runs next; the two under it stay as they are.</summary>
        public Pointers Waiting(long build) => this with { Next = build };

        /// <summary>A failed <paramref name="build"/> that is the queued one is dropped from <c>next</c>; any other build leaves
        /// the pointers alone.</summary>
        public Pointers Failed(long build) => Next == build ? this with { Next = null } : this;
    }

    /// <summary>One step's paired read: the pointers and the failed list, from one stretch under the gate, so the two cannot
    /// come from different reads.</summary>
    public readonly record struct PointerState(Pointers Pointers, IReadOnlySet<long> Failed);

    /// <summary>
    /// 512 KiB = 524,288 bytes. It must stay below LogLimit for TrimLog's slice.
    /// </summary>
    private const int KeptLog = 512 * 1024;

    /// <summary>
    /// 1 MiB = 1,048,576 bytes.
    /// </summary>
    private const long LogLimit = 1024 * 1024;
}
