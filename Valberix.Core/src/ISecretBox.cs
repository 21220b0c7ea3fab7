using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Valberix.Core;

/// <summary>
/// A small private store the app keeps for itself, and nothing else.
///
/// Writing under a name that is already there replaces what is kept behind it. Reading states
/// <c>null</c> rather than raising when there is nothing to read.
/// </summary>
public interface ISecretBox
{
    byte[]? Read(string name);

    void Write(string name, byte[] value);

    void Remove(string name);

    /// <summary>
    /// Keeps <paramref name="value"/> under <paramref name="name"/> when there is nothing there
    /// now, and does not touch a value already kept. True when this call kept it.
    /// <para>
    /// This is what keeps a value made on the spot — a key, a password — from passing over one
    /// another instance making at the same time. <see cref="Read"/> and then <see cref="Write"/>
    /// is not that: two instances can both find nothing and both write, and the one that wrote
    /// second would hand each of them a different answer. A write that will not overwrite is the
    /// whole point here.
    /// </para>
    /// <para>
    /// The default reads first and so still races; an implementation that can write without
    /// overwriting should. Callers reach for this method, not for the two steps beside it.
    /// </para>
    /// </summary>
    public bool WriteNew(string name, byte[] value)
    {
        // Only reading failures are caught. The ArgumentException from a bad name, and any failure
        // of Write, reach the caller.
        try
        {
            // A value found is left as it is. It is only read to learn that it is there, so it is
            // wiped rather than handed back.
            byte[]? existing = Read(name);
            if (existing is not null)
            {
                // The copy is wiped before false is returned, so the found value never leaves this
                // method.
                CryptographicOperations.ZeroMemory(existing);
                return false;
            }
        }
        catch (Exception error) when (
            error is CryptographicException or IOException or UnauthorizedAccessException)
        {
            // Unreadable is not the same as absent: overwriting it would destroy what is kept
            // merely because it could not be read.
            return false;
        }

        Write(name, value);
        return true;
    }
}

/// <summary>
/// The names a <see cref="ISecretBox"/> accepts, kept to a small portable alphabet so the same
/// name means the same item in every store.
///
/// A name is one or more pieces joined by "/". Each piece starts with a small letter, a digit,
/// an underscore or a dash, may hold full stops after that, and is at most 100 characters long;
/// the whole name is at most 200.
/// </summary>
public static partial class SecretNames
{
    /// <summary>True when it is the name of something a store keeps.</summary>
    public static bool IsName(string name) => name.Length <= 200 && Name().IsMatch(name);

    /// <summary>
    /// A piece cannot start with a full stop, so no piece is "." or "..", and no name can be the
    /// name of a temporary file, since those all start with one. \A and \z are used rather than ^
    /// and $ so that a trailing line feed is refused. "keys/device.v2" passes; ".x", "a//b" and
    /// "a/" do not.
    /// </summary>
    [GeneratedRegex(@"\A[a-z0-9_-][a-z0-9._-]{0,99}(/[a-z0-9_-][a-z0-9._-]{0,99})*\z", RegexOptions.CultureInvariant)]
    private static partial Regex Name();

    internal static string Checked(string name) =>
        IsName(name) ? name : throw new ArgumentException(
            "not the name of a secret: small letters, digits, '.', '_', '-' and '/'", nameof(name));
}

/// <summary>
/// The store for tests and for a session held in memory: nothing survives the process, so it
/// cannot be what keeps a value between runs.
/// </summary>
public sealed class MemorySecretBox : ISecretBox
{
    readonly Dictionary<string, byte[]> values = new(StringComparer.Ordinal);
    readonly object gate = new();

    public byte[]? Read(string name)
    {
        // The array is copied on the way out and on the way in, so a caller that wipes or changes
        // its array never touches what is kept. A name that fails the check raises
        // ArgumentException.
        lock (gate)
            return values.TryGetValue(SecretNames.Checked(name), out byte[]? kept) ? (byte[])kept.Clone() : null;
    }

    public void Write(string name, byte[] value)
    {
        lock (gate)
            values[SecretNames.Checked(name)] = (byte[])value.Clone();
    }

    public void Remove(string name)
    {
        lock (gate)
            values.Remove(SecretNames.Checked(name));
    }

    /// <summary>Takes the lock once: the read and the write that follows are one action, not two.</summary>
    public bool WriteNew(string name, byte[] value)
    {
        // TryAdd leaves a kept value alone and returns false.
        lock (gate)
            return values.TryAdd(SecretNames.Checked(name), (byte[])value.Clone());
    }
}

/// <summary>
/// The store that keeps each value as a file under a folder, sealed by an
/// <see cref="IKeyProtection"/> together with its name.
///
/// Each "/" in a name is a folder of its own. On systems other than Windows the folders are
/// created for the owner alone and the files are readable and writable by the owner alone. A value
/// that is not there reads as nothing kept rather than failing.
/// </summary>
public sealed class FileSecretBox : ISecretBox
{
    /// <summary>Written ahead of every value together with its name, so a file that is not the
    /// value of that name is refused when it is read.</summary>
    static readonly byte[] Mark = Encoding.ASCII.GetBytes("valberix-secret-box/1\n");

    readonly IKeyProtection protection;

    /// <param name="folder">The folder the values are kept under.</param>
    /// <param name="protection">What seals each value before it is written and opens it when it is read.</param>
    public FileSecretBox(string folder, IKeyProtection protection)
    {
        this.protection = protection;
        // Absolute, so the folder reads the same however it was reached.
        Folder = Path.GetFullPath(folder);
        FilesOf = Directory.EnumerateFiles;
    }

    /// <summary>The folder, as an absolute path.</summary>
    public string Folder { get; }

    /// <summary>Lists the files in a folder; a test can put another listing in its place.</summary>
    internal Func<string, IEnumerable<string>> FilesOf { get; init; }

    string PathOf(string name)
    {
        // The name is checked before it is split, so every piece is a plain, non-empty name
        // without separators, and the path stays under Folder.
        string[] entry = SecretNames.Checked(name).Split('/');

        // Folder comes first, then the pieces, so "a/b" gives [Folder, "a", "b"].
        string[] parts = new string[1 + entry.Length];
        int j = 0;
        parts[j++] = Folder;
        ((ReadOnlySpan<string>)entry).CopyTo(parts.AsSpan(j, entry.Length));
        j += entry.Length;

        return Path.Combine(parts);
    }

    public byte[]? Read(string name)
    {
        string path = PathOf(name);
        if (!File.Exists(path))
            return null;

        byte[] stored = protection.Unprotect(File.ReadAllBytes(path));
        try
        {
            byte[] head = Head(name);
            // A file moved or copied under another name still opens but fails here, since its head
            // carries the name it was written for.
            if (stored.Length < head.Length
                || !stored.AsSpan(0, head.Length).SequenceEqual(head))
            {
                throw new CryptographicException(
                    "the kept value of " + name + " is not the value of that name");
            }
            // The range copies the value out before the finally wipes the opened contents; the
            // wipe also runs when the head does not match.
            return stored[head.Length..];
        }
        finally
        {
            CryptographicOperations.ZeroMemory(stored);
        }
    }

    public void Write(string name, byte[] value)
    {
        string path = PathOf(name);
        Place(path, Seal(name, value), Temporary(path), overwrite: true);
    }

    public bool WriteNew(string name, byte[] value)
    {
        string path = PathOf(name);
        // This is only a shortcut; another writer can still arrive after it.
        if (File.Exists(path))
            return false;

        // A temporary file of its own, so two writers at the same time never share one.
        string holder = Path.Combine(Path.GetDirectoryName(path)!, NewTemporaryName(Path.GetFileName(path)));
        try
        {
            // With overwrite false the move raises IOException when the name already exists. That
            // is what keeps two writers apart; the check above does not.
            Place(path, Seal(name, value), holder, overwrite: false);
            return true;
        }
        catch (IOException) when (File.Exists(path))
        {
            // Another writer got there first: its value is kept and is not overwritten.
            return false;
        }
        finally
        {
            // Whichever way it ended, the temporary file is not left behind.
            if (File.Exists(holder))
                File.Delete(holder);
        }
    }

    byte[] Seal(string name, byte[] value)
    {
        byte[] head = Head(name);
        byte[] contents = new byte[head.Length + value.Length];
        try
        {
            head.CopyTo(contents, 0);
            value.CopyTo(contents, head.Length);
            return protection.Protect(contents);
        }
        finally
        {
            // The unsealed contents are wiped even when Protect raises.
            CryptographicOperations.ZeroMemory(contents);
        }
    }

    /// <summary>
    /// Writes the sealed value to a temporary file and then moves it over the value's name, so the
    /// name never holds a value that is only partly written.
    /// </summary>
    static void Place(string path, byte[] stored, string temporary, bool overwrite)
    {
        string? folder = Path.GetDirectoryName(path);
        if (folder is not null)
            CreateFolder(folder);

        // Create truncates a temporary file that a stopped writer left behind.
        var options = new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write
        };

        // Outside Windows the file is readable and writable by its owner alone.
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

        using (var stream = new FileStream(temporary, options))
        {
            stream.Write(stored);
            // The bytes reach the disk before the move, so a stop after the move cannot leave a
            // name over a short file.
            stream.Flush(flushToDisk: true);
        }

        // The move comes last, so the name only ever points to a whole file.
        File.Move(temporary, path, overwrite);
    }

    public void Remove(string name)
    {
        string path = PathOf(name);
        try
        {
            // File.Delete on a missing file does not raise; only a missing folder does.
            File.Delete(path);
        }
        catch (DirectoryNotFoundException)
        {
            // Missing the folder too: nothing is kept and there is nothing here to take away.
            return;
        }

        // Then what a writer that was stopped left behind: only the temporary files of this name,
        // everything else under the store is left.
        var left = new List<string> { Temporary(path) };
        try
        {
            string? folder = Path.GetDirectoryName(path);
            if (folder is not null && Directory.Exists(folder))
            {
                foreach (string file in FilesOf(folder))
                {
                    // Only the file name is compared, so files of other names in the same folder
                    // stay.
                    if (IsNewTemporary(Path.GetFileName(path), Path.GetFileName(file)))
                        left.Add(file);
                }
            }
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException)
        {
            // Only those left: the value itself is gone, and is the part that matters.
        }

        foreach (string file in left)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception error) when (
                error is IOException or UnauthorizedAccessException)
            {
                // The value itself is gone; a temporary file that stays is not a failure.
            }
        }
    }

    /// <summary>
    /// A temporary file name for the value's file name, with four random bytes in hexadecimal so
    /// two writers at once do not share one.
    /// </summary>
    internal static string NewTemporaryName(string fileName) =>
        NewTemporaryName(fileName, RandomNumberGenerator.GetBytes(4));

    /// <summary>
    /// Four bytes give eight upper-case hexadecimal characters, matching what IsNewTemporary
    /// accepts. For "key", the bytes 0A 1B 2C 3D give ".key.T0A1B2C3D.new".
    /// </summary>
    internal static string NewTemporaryName(string fileName, ReadOnlySpan<byte> random) =>
        "." + fileName + ".T" + Convert.ToHexString(random) + ".new";

    /// <summary>
    /// True when it is a file <see cref="NewTemporaryName"/> could have produced for
    /// <paramref name="fileName"/>.
    /// </summary>
    internal static bool IsNewTemporary(string fileName, string candidate)
    {
        string prefix = "." + fileName + ".T";
        // For "key" the prefix ".key.T" is 6 characters, so a match is 18 long, as in
        // ".key.T0A1B2C3D.new"; the 4 counts ".new". The plain ".key.new" has no ".T" and is not
        // matched here.
        return candidate.Length == prefix.Length + 8 + 4
            && candidate.StartsWith(prefix, StringComparison.Ordinal)
            && candidate.EndsWith(".new", StringComparison.Ordinal)
            // And the eight characters after the prefix are hexadecimal digits, as
            // NewTemporaryName writes them, not just anything of that length.
            && candidate.AsSpan(prefix.Length, 8).IndexOfAnyExcept("0123456789ABCDEF") < 0;
    }

    /// <summary>The temporary file a plain write uses, named by the value's name.</summary>
    static string Temporary(string path) =>
        Path.Combine(Path.GetDirectoryName(path)!, "." + Path.GetFileName(path) + ".new");

    /// <summary>What every kept value starts with: the mark, the name and a line feed.</summary>
    static byte[] Head(string name)
    {
        byte[] entry = Encoding.ASCII.GetBytes(name);
        int iEntry = 0;

        // The extra byte is the closing line feed. The mark is 22 bytes, so the name "a/b" gives a
        // head of 26.
        byte[] head = new byte[1 + (Mark.Length + entry.Length)];
        ((ReadOnlySpan<byte>)Mark).CopyTo(head.AsSpan(iEntry, Mark.Length));
        iEntry += Mark.Length;
        ((ReadOnlySpan<byte>)entry).CopyTo(head.AsSpan(iEntry, entry.Length));
        iEntry += entry.Length;

        head[iEntry] = (byte)'\n';

        return head;
    }

    static void CreateFolder(string path)
    {
        // On Windows the folder is created with what it inherits.
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(path);
            return;
        }

        // Elsewhere it is for its owner alone.
        Directory.CreateDirectory(path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
