using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Remote;
using Valberix.Setup.Install;

namespace Valberix.Setup.RootJobs;

/// <summary>
/// Records which key fingerprint is known to be in place on each machine. A mark is the hub, the
/// machine and its address; the fingerprint is what is kept for it. A machine with no address yet
/// is marked with an empty address.
/// </summary>
public sealed class AccessMarks
{
    readonly Dictionary<string, string> fingerprints;

    public AccessMarks(Dictionary<string, string> all) { fingerprints = all; }

    public IReadOnlyDictionary<string, string> All => fingerprints;

    public AccessMarks() : this(new(StringComparer.Ordinal)) { }

    /// <summary>
    /// A null address becomes empty, so an unaddressed machine still has one stable mark.
    /// </summary>
    public static string Name(string machine, string address, Uri hub) =>
        $"{hub.AbsoluteUri} {machine} {address ?? ""}";

    /// <summary>True when this machine at this address already carries this exact key.</summary>
    public bool InPlace(string machine, string address, Uri hub, string fingerprint) =>
        fingerprints.TryGetValue(Name(machine, address, hub), out string? got) && got == fingerprint;

    /// <summary>
    /// Records this machine at this address as carrying this fingerprint, and forgets any earlier
    /// address it had under the same hub.
    /// </summary>
    public void Keep(string fingerprint, string machine, string address, Uri hub)
    {
        string prefix = hub.AbsoluteUri + " " + machine + " ";
        // The keys are copied first because the dictionary cannot change while it is being
        // enumerated. The prefix ends in a space, so machine "a" never clears the marks of machine
        // "ab".
        foreach (string old in fingerprints.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            fingerprints.Remove(old);
        fingerprints[Name(machine, address, hub)] = fingerprint;
    }
}

/// <summary>
/// Puts the fleet's access key in every container's root account. The line is only ever added,
/// so any key already in the file keeps working.
/// </summary>
public sealed partial class AccessLine
{
    readonly RootRecords records;
    public static readonly TimeSpan RunLimit = TimeSpan.FromSeconds(60);

    public AccessLine(RootRecords records)
    {
        this.records = records;
        tries = new Dictionary<string, JobTries>(StringComparer.Ordinal);
    }

    /// <summary>The word the program prints once the line reads back from the file.</summary>
    public const string InPlaceWord = "valberix-owner-access-in-place";
    public const string RootKeys = "/root/.ssh/authorized_keys";
    public const double Every = 900;

    readonly Dictionary<string, JobTries> tries;

    /// <summary>
    /// A shell program that creates the file if needed, appends the line when it is not there yet
    /// (first ending the file with a newline if it lacks one), and prints the in-place word when
    /// the line is then found in the file. <paramref name="file"/> overrides the file.
    /// </summary>
    public static string Program(string publicLine, string file = RootKeys)
    {
        if (!IsAccessLine(publicLine))
            throw new ArgumentException("This is not a line of the fleet's access key.", nameof(publicLine));
        string line = InstallPlan.Quote(publicLine);
        string target = InstallPlan.Quote(file);
        // umask 077 keeps a newly created directory and file readable only by root. grep -qxF
        // matches the whole line as fixed text, so a partial or regex match never counts. If the
        // last byte is not a newline, one is added first so the new key is not joined onto the
        // last one. The second grep prints the word only if the line actually reads back.
        return $"f={target}; umask 077; mkdir -p \"$(dirname \"$f\")\"; touch \"$f\"; "
            + $"grep -qxF {line} \"$f\" || {{ [ -z \"$(tail -c1 \"$f\")\" ] || echo >> \"$f\"; "
            + $"printf '%s\\n' {line} >> \"$f\"; }}; grep -qxF {line} \"$f\" && echo {InPlaceWord}";
    }

    public static bool IsInPlace(string output) => RootJob.Lines(output).Any(l => l == InPlaceWord);

    /// <summary>
    /// Only an ed25519 line carrying the fleet's comment, whose key data is canonical base64 and
    /// holds the ed25519 key type followed by a 32-byte key.
    /// </summary>
    public static bool IsAccessLine(string text) =>
        text is not null && AccessLineShape().IsMatch(text) && Blob(text) is not null;

    /// <summary>The same form sshd shows for a key, so a key can be recognised from the output.</summary>
    public static string Fingerprint(string publicLine) =>
        IsAccessLine(publicLine)
            ? "SHA256:" + Convert.ToBase64String(
                System.Security.Cryptography.SHA256.HashData(Blob(publicLine)!)).TrimEnd('=')
            : throw new ArgumentException("This is not a line of the fleet's access key.", nameof(publicLine));

    static byte[]? Blob(string line)
    {
        string[] fields = line.Split(' ');
        if (fields.Length != 3) return null;
        byte[] blob;
        try { blob = Convert.FromBase64String(fields[1]); } catch (FormatException) { return null; }
        // The round trip rejects base64 that decodes but isn't in its canonical form, so a key has
        // only one accepted spelling. The blob must be exactly 51 bytes: a 19-byte head plus the
        // 32-byte key.
        return Convert.ToBase64String(blob) == fields[1]
            && blob.Length == KeyHead.Length + 32 && blob.AsSpan().StartsWith(KeyHead)
            ? blob : null;
    }

    /// <summary>
    /// The SSH wire form is a 4-byte big-endian length (11), then "ssh-ed25519", then a length of
    /// 32 for the key bytes.
    /// </summary>
    static readonly byte[] KeyHead = new byte[]
    {
        0, 0, 0, 11,
    }.Concat(System.Text.Encoding.ASCII.GetBytes("ssh-ed25519")).Concat(new byte[] { 0, 0, 0, 32 })
        .ToArray();

    [System.Text.RegularExpressions.GeneratedRegex(
        @"\Assh-ed25519 [A-Za-z0-9+/]+=* valberix-owner-access\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex AccessLineShape();

    /// <summary>
    /// One round over the hub and every Linux container. A machine already marked as carrying this
    /// key is skipped, as is one whose last failed try is not yet due again. A successful write is
    /// marked; a failure is recorded for a later try.
    /// </summary>
    public async Task RoundAsync(Uri hub, IReadOnlyList<ServerEntry> servers, string publicLine,
        ServerRecords connections, string tailscaleStatus,
        Func<InstallTarget, string, TimeSpan, Task<string>> run, double now,
        CancellationToken cancel = default)
    {
        string program = Program(publicLine, RootKeys);
        string fingerprint = Fingerprint(publicLine);

        // The hub is included whatever its kind.
        foreach (ServerEntry server in servers.Where(s => s.Hub || s.Kind == "linux"))
        {
            // Cancellation is checked only between machines, never during a run.
            if (cancel.IsCancellationRequested) return;
            string mark = AccessMarks.Name(server.Name, server.Address, hub);
            // The mark holds the fingerprint, so a new key or a new address makes the machine run
            // again.
            if (records.Marks().InPlace(server.Name, server.Address, hub, fingerprint)) continue;
            // Failed tries are held only in memory and are keyed by mark, so a new address starts
            // with no backoff.
            if (tries.TryGetValue(mark, out JobTries? was) && !was.IsDue(now)) continue;
            try
            {
                InstallTarget target = await connections.RootConnectionAsync(server, tailscaleStatus).ConfigureAwait(false);
                string output = await run(target, program, RunLimit).ConfigureAwait(false);
                // Output without the word is treated as a failure and goes through the same retry
                // path.
                if (!IsInPlace(output)) throw new InvalidOperationException("the line is not in the file");
                // Marks are read again after the awaited run rather than reusing the ones read
                // before it.
                AccessMarks marks = records.Marks();
                marks.Keep(fingerprint, server.Name, server.Address, hub);
                records.KeepMarks(marks);
                tries.Remove(mark);
            }
            catch (Exception cause) when (cause is not OutOfMemoryException)
            {
                tries[mark] = JobTries.Failed(tries.GetValueOrDefault(mark), now, RootJob.Describe(cause));
            }
        }
    }
}

/// <summary>What the browser is shown about one agent: its name and what it can do.</summary>
public sealed record BrowserAgent(string Name, IReadOnlyList<string> Can)
{
    /// <summary>
    /// A missing list becomes empty, so the browser never receives null.
    /// </summary>
    public static BrowserAgent Of(MobileAgent agent) => new(agent.Name, agent.Can ?? Array.Empty<string>());
}

public sealed record BrowserTask(string Owner, string State, bool? Works)
{
    public static BrowserTask Of(MobileTaskHead task) => new(task.Owner, task.State, task.Works);
}

public sealed record BrowserPorts(string User, long Devtools, long Screen);

/// <summary>Each agent's account, its user and its uid, by agent name.</summary>
public sealed record AgentUsers(
    IReadOnlyDictionary<string, AgentUsers.Entry> Users)
{
    /// <summary>
    /// Reads the entries from a JSON object. Null when there is no value; an empty set when the
    /// value is not an object.
    /// </summary>
    public static AgentUsers? Read(JsonElement? value)
    {
        if (value is not { } element || element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;
        var users = new Dictionary<string, Entry>(StringComparer.Ordinal);
        // A value that is not an object yields an empty set rather than null.
        if (element.ValueKind == JsonValueKind.Object)
        foreach (JsonProperty entry in element.EnumerateObject())
            users[entry.Name] = new(
                BrowserParts.Text(RootServer.Member(entry.Value, "user")),
                BrowserParts.Whole(RootServer.Member(entry.Value, "uid")));
        return new(users);
    }

    public sealed record Entry(string? User, long? Uid);
}
