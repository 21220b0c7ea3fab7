using Microsoft.Win32.SafeHandles;
using Org.BouncyCastle.Math.EC.Rfc8032;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Numerics;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>Reads and decodes the image attachments a page shows, one at a time and off the caller's thread, in the order they were asked for. Each answer is remembered until <see cref="Generation"/> names something new.</summary>
/// <typeparam name="T">The decoded form of a picture.</typeparam>
public sealed class PictureLoads<T> where T : class
{
    readonly Func<MessageAttachment, Task<byte[]>> read;
    readonly Func<byte[], Task<T>> decode;
    readonly Action changed;
    readonly object gate = new();
    readonly Dictionary<(long, string), Load> loads = new();
    readonly Queue<(long Id, string Sha256)> line = new();
    (long Id, string Sha256)? running;

    /// <param name="changed">Called after a load has finished and its answer is recorded, so the page can ask again.</param>
    public PictureLoads(Func<MessageAttachment, Task<byte[]>> read, Func<byte[], Task<T>> decode, Action changed)
    {
        this.read = read;
        this.decode = decode;
        this.changed = changed;
    }

    static (long, string) Key(MessageAttachment file) => (file.Id, file.Sha256);

    /// <summary>What the remembered answers are about, in the caller's terms.</summary>
    string? generation;

    /// <summary>Advanced by <see cref="Generation"/>. A load started under an earlier value drops its answer.</summary>
    long epoch;

    /// <summary>Says what the remembered answers are about, forgetting them and the waiting requests when that is something new. A load already running is not stopped; its answer is dropped when it arrives.</summary>
    public void Generation(string key)
    {
        lock (gate)
        {
            if (key == generation) return;
            generation = key;
            epoch++;
            loads.Clear();
            line.Clear();
            // A load that is still running keeps going, but clearing running lets the next request
            // start at once, so an old and a new load can overlap.
            running = null;
        }
    }

    /// <summary>The decoded picture, or null for a file that is not an image, while it is loading, or when it failed. The first call for a file asks for it.</summary>
    public T? Of(MessageAttachment file)
    {
        if (!file.IsImage) return null;
        lock (gate)
        {
            if (loads.TryGetValue(Key(file), out var load))
                return load is Load.Loaded loaded ? loaded.Picture : null;
            Ask(file);
            return null;
        }
    }

    /// <summary>Whether a load of <paramref name="file"/> is waiting or running.</summary>
    public bool Reads(MessageAttachment file)
    {
        lock (gate) return loads.GetValueOrDefault(Key(file)) is Load.Waiting or Load.Running;
    }

    /// <summary>Whether the last load of <paramref name="file"/> failed to read or decode.</summary>
    public bool Failed(MessageAttachment file)
    {
        lock (gate) return loads.GetValueOrDefault(Key(file)) is Load.Failed;
    }

    /// <summary>Forgets the answer for <paramref name="file"/> and asks for it again, unless a load of it is already waiting or running.</summary>
    public void Again(MessageAttachment file)
    {
        if (!file.IsImage) return;
        lock (gate)
        {
            var load = loads.GetValueOrDefault(Key(file));
            // Asking again while a load is pending would queue a second load of the same file.
            if (load is Load.Waiting or Load.Running) return;
            loads.Remove(Key(file));
            Ask(file);
        }
    }

    /// <summary>The tile with <c>Reading</c> set to whether its file is being loaded.</summary>
    public FileTile Mark(FileTile tile) => tile with { Reading = Reads(tile.File) };

    public OptionsModel Mark(OptionsModel options) => options.Pictures.Count != 0
        ? options with { Pictures = ValueList.Of(options.Pictures.Select(p => Mark(p))) } : options;

    /// <summary>Waits until no load is running and none is waiting.</summary>
    internal async Task IdleAsync()
    {
        while (true)
        {
            Task in_flight;
            lock (gate)
            {
                // A finishing load starts the next one and replaces pump, so the loop waits again
                // until nothing is running or queued.
                if (running is null && line.Count == 0) return;
                in_flight = pump;
            }
            await in_flight;
        }
    }

    /// <summary>The load last started.</summary>
    Task pump = Task.CompletedTask;

    void Ask(MessageAttachment file)
    {
        loads[Key(file)] = new Load.Waiting(file);
        line.Enqueue(Key(file));
        Start();
    }

    void Start()
    {
        // Only one load runs at a time; the rest stay queued until LoadAsync calls Start again.
        if (running is not null) return;
        while (line.TryDequeue(out var key))
        {
            // A queued key whose entry is no longer Waiting is skipped rather than loaded.
            if (loads.GetValueOrDefault(key) is not Load.Waiting waiting) continue;
            loads[key] = Load.Running.Instance;
            running = key;
            pump = LoadAsync(waiting.File, epoch);
            return;
        }
    }

    async Task LoadAsync(MessageAttachment file, long started)
    {
        // Returns to the caller at once, so read and decode never run inside the lock that Start
        // is called under, and Start can record the task in pump.
        await Task.Yield();
        T? picture = null;
        try { picture = await decode(await read(file)); }
        catch (Exception) { /* A failed read or decode leaves no picture, which is recorded as a failure. */ }
        lock (gate)
        {
            // A load started before the last Generation change leaves running, the queue and the
            // table alone, and changed is not called for it.
            if (started != epoch) return;
            // A decode that returns null counts as a failure, like an exception.
            loads[Key(file)] = picture is { } p ? new Load.Loaded(p) : Load.Failed.Instance;
            running = null;
            Start();
        }
        // Called outside the lock, so the page's handler does not run while other threads wait on
        // gate.
        changed();
    }

    /// <summary>What is known about one file's picture — absent from the table until it is asked for.</summary>
    abstract record Load
    {
        /// <summary>
        /// The private constructor keeps the cases to the records nested here.
        /// </summary>
        private Load() { }

        public sealed record Waiting(MessageAttachment File) : Load;
        public sealed record Running : Load
        {
            public static readonly Running Instance = new();
        }
        public sealed record Loaded(T Picture) : Load;
        public sealed record Failed : Load
        {
            public static readonly Failed Instance = new();
        }
    }
}

/// <summary>A release that could not be trusted.</summary>
public sealed class ReleaseUntrusted(string says) : Exception(says);

/// <summary>Ed25519 signature checks on BouncyCastle's RFC 8032 implementation.</summary>
public static class Ed25519Check
{
    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        // Keys or signatures of the wrong length answer false instead of reaching the library.
        if (publicKey.Length != Ed25519.PublicKeySize || signature.Length != Ed25519.SignatureSize) return false;
        if (!Ed25519.ValidatePublicKeyFull(publicKey)) return false; // Not a valid, canonically encoded point.
        return Ed25519.Verify(signature, publicKey, message);
    }

    /// <param name="keys">The candidate public keys, tried in order.</param>
    public static bool SignedByAny(IEnumerable<byte[]> keys, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        // No keys means no match, so the result is false.
        foreach (var key in keys)
            if (Verify(key, message, signature)) return true;
        return false;
    }
}

/// <summary>Reads the list of keys a release may be signed with: one base64 key per line, blank lines and lines starting with '#' skipped.</summary>
public static class ReleaseKeys
{
    public const int Most = 4;

    /// <returns>The decoded keys in the order written, or the empty collection when there are none, more than <see cref="Most"/>, or any line is not a 32-byte key.</returns>
    public static IReadOnlyList<byte[]> Parse(string text)
    {
        var entries = new List<string>();
        // Trim also strips the '\r' of CRLF lines, and null text counts as no lines.
        foreach (var line in (text ?? "").Split('\n'))
        {
            var key = line.Trim();
            if (key.Length > 0 && key[0] != '#') entries.Add(key);
        }
        // Five key lines, or none, give the empty list and not a partial one.
        if (entries.Count is > Most or 0) return [];
        var keys = new List<byte[]>();
        foreach (var key in entries)
        {
            // A single bad line rejects the whole list.
            if (!TryBase64(key, out var bytes) || bytes.Length != 32) return [];
            keys.Add(bytes);
        }
        return keys;
    }

    /// <remarks>The alphabet and the padding are checked first, since the converter skips whitespace that a key line must not hold.</remarks>
    static bool TryBase64(string text, out byte[] bytes)
    {
        bytes = [];
        // A 32-byte key is 44 characters, ending in one '='.
        if (text.Length % 4 != 0) return false;
        foreach (var c in text)
            if (!(c is >= 'A' and <= 'Z' || c is >= 'a' and <= 'z' || c is >= '0' and <= '9' or '+' or '/' or '='))
                return false;
        try { bytes = Convert.FromBase64String(text); return true; }
        catch (FormatException) { return false; }
    }
}
