using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using Valberix.Core;
using Valberix.Setup.Install;

namespace Valberix.Setup.RootJobs;

public static partial class OwnerKeyProof
{
    public const string ProofFile = "owner-key.proof";

    /// <summary>The mark the proof program prints before the proof value.</summary>
    internal const string Mark = "valberix-proof:";

    /// <summary>The mark the proof program prints before the machine's network addresses.</summary>
    internal const string AddressMark = "valberix-addresses:";

    /// <summary>
    /// The path the hub named, if it is an absolute path of plain segments, without "." or "..", that ends
    /// in <see cref="ProofFile"/>; otherwise <see langword="null"/>.
    /// </summary>
    public static string? Path(string? said)
    {
        // The length is capped before the pattern runs.
        if (said is null || said.Length > 512 || !PathShape().IsMatch(said))
            return null;
        var links = said.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The pattern lets "." and ".." through as segments, so they are refused here:
        // "/home/u/owner-key.proof" passes, "/home/../owner-key.proof" gives null.
        return links[^1] == ProofFile && !links.Contains("..") && !links.Contains(".") ? said : null;
    }

    /// <summary>
    /// \A and \z, not ^ and $, so a trailing newline does not match.
    /// </summary>
    [GeneratedRegex(@"\A(/[A-Za-z0-9._-]+)+\z", RegexOptions.CultureInvariant)]
    private static partial Regex PathShape();

    /// <summary>
    /// The shell program that reads the proof file as the user who owns it, and prints it after
    /// <see cref="Mark"/> and the machine's addresses after <see cref="AddressMark"/>.
    /// </summary>
    public static string Program(string path)
    {
        var q = InstallPlan.Quote(path);
        // stat -c is the GNU form and stat -f the BSD form; a file owned by root, or whose owner
        // is not found, ends the program with status 1. sudo -n never asks for a password, and
        // head reads at most 64 bytes.
        return "f=" + q + "; u=$(stat -c %u -- \"$f\" 2>/dev/null || stat -f %u -- \"$f\" 2>/dev/null); [ -n \"$u\" ] && [ \"$u\" != 0 ] || exit 1; " +
            "v=$(if [ \"$(id -u)\" = \"$u\" ]; then head -c 64 -- \"$f\"; else sudo -n -u \"#$u\" -- head -c 64 -- \"$f\"; fi 2>/dev/null); " +
            "printf 'valberix-proof:%s\\n' \"$v\"; " +
            // Every address this machine has, from either listing tool; /usr/sbin and /sbin are added
            // for shells whose path lacks them.
            "a=$(PATH=\"$PATH:/usr/sbin:/sbin\"; { ip -o addr 2>/dev/null || ifconfig 2>/dev/null; } | tr '\\n' ' '); " +
            "printf 'valberix-addresses:%s\\n' \"$a\"";
    }

    /// <summary>
    /// The proof value after the last <see cref="Mark"/> in the output, up to the end of its line, if it
    /// has the shape of a proof; otherwise <see langword="null"/>.
    /// </summary>
    public static string? Value(string output)
    {
        // The last mark is taken, so an earlier line that holds the mark gives way to what the
        // program printed last.
        var at = output.LastIndexOf(Mark, StringComparison.Ordinal);
        if (at < 0)
            return null;
        var rest = output[(at + Mark.Length)..];
        var end = rest.IndexOfAny(['\n', '\r', '\v', '\f', '\u0085', '\u2028', '\u2029']);
        var line = end < 0 ? rest : rest[..end];
        return ValueShape().IsMatch(line) ? line : null;
    }

    /// <summary>
    /// Exactly 43 characters of the URL-safe base64 alphabet, with no padding.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9_-]{43}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ValueShape();

    /// <summary>
    /// Proves this machine to the hub: asks the hub where the proof file is, reads it on the machine
    /// through <paramref name="read"/>, makes an owner key and keeps it waiting in the box, sends its digest
    /// with the proof through <paramref name="post"/>, and once the hub registers it, promotes the key and
    /// checks that it reads back.
    /// </summary>
    /// <returns>What failed, or <see langword="null"/> once the key is registered and kept.</returns>
    public static async Task<ProofFailure?> RunAsync(Uri hub, ISecretBox box, Func<IReadOnlyDictionary<string, string>, Task<(int status, byte[] body)>> post, Func<string, Task<string>> read)
    {
        if (OwnerPcKey.Name(hub) is null)
            return ProofFailure.NotKept;

        // The empty request only asks; a failed post, a status other than 200, a body that is not
        // this JSON, a machine already registered, or a refused path all end here.
        if (await Try(() => post(new Dictionary<string, string>())).ConfigureAwait(false) is not { } inPlace
            || inPlace.status != 200 || Answer(inPlace.body, ProofJson.Default.ProofAsked) is not { Registered: false } asked
            || Path(asked.ProofFile) is not { } path)                   // registered, or nothing to look for proof in
            return ProofFailure.NoPath;
        var onPC = await Try(() => read(Program(path))).ConfigureAwait(false);
        // A failed read is taken as empty output and so ends here too.
        if (Value(onPC ?? "") is not { } proof)                         // read, but no proof in it
            return ProofFailure.NoValue;
        string key;
        try
        {
            // The key is kept waiting before anything of it is sent.
            key = OwnerPcKey.Make();
            OwnerPcKey.KeepWaiting(box, hub, key);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return ProofFailure.NotKept;
        }
        // Only the key's digest leaves this machine, never the key.
        var sent = await Try(() => post(new Dictionary<string, string> { ["sha256"] = OwnerPcKey.Digest(key), ["proof"] = proof }))
            .ConfigureAwait(false);
        // No answer differs from a refusal: the hub may or may not have registered the key.
        if (sent is null)
            return ProofFailure.NoAnswer;
        if (sent.Value.status != 200 || Answer(sent.Value.body, ProofJson.Default.ProofRegistered) is not { Registered: true })
            return ProofFailure.Refused;
        // Promote is outside any try, so an exception from it reaches the caller.
        OwnerPcKey.Promote(box, hub, key);
        // The key now kept for the hub must be the one that was registered.
        try
        {
            return OwnerPcKey.Read(box, hub) == key ? null : ProofFailure.NotKept;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return ProofFailure.NotKept;                                // it does not read
        }
    }

    private static async Task<T?> Try<T>(Func<Task<T>> call) where T : class
    {
        try { return await call().ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// A second Try is needed because the tuple is a value type and cannot meet the class
    /// constraint of the first.
    /// </summary>
    private static async Task<(int status, byte[] body)?> Try(Func<Task<(int status, byte[] body)>> call)
    {
        try { return await call().ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    /// <summary>The hub's answer read as <typeparamref name="T"/>, or <see langword="null"/> if it is not that JSON.</summary>
    private static T? Answer<T>(byte[] data, JsonTypeInfo<T> type) where T : class
    {
        // A body of JSON null also gives null.
        try { return JsonSerializer.Deserialize(data, type); }
        catch (JsonException) { return null; }
    }
}

/// <summary>The hub's answer to the first request.</summary>
/// <param name="Registered">Whether the machine is registered already.</param>
/// <param name="ProofFile">Where the proof file is looked for.</param>
public sealed record ProofAsked(bool Registered, string? ProofFile = null);

/// <summary>The hub's answer to the proof.</summary>
/// <param name="Registered">Whether the key was registered.</param>
public sealed record ProofRegistered(bool Registered);
