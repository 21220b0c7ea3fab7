using System.Text.Json;
namespace Valberix.Owner.Vault;
/// <summary>Where each fleet's grant clock was last read to: a small file, one entry per fleet.</summary>
public sealed class GrantClockFile : IGrantClockRecord
{
    string path;
    readonly object gate = new();
    public GrantClockFile(string path) => this.path = path;

    /// <summary>
    /// Every call rereads the file; nothing is cached between calls.
    /// </summary>
    public long? Last(string fleet) { lock (gate) return Read().TryGetValue(fleet, out var at) ? at : null; }

    public void Keep(string fleet, long at) {
        lock (gate) {
            var map = Read();
            // The whole map is written back, so other fleets' entries survive.
            map[fleet] = at;
            KeptFile.Write(path, JsonSerializer.SerializeToUtf8Bytes(map, VaultJson.Default.DictionaryStringInt64));
        }
    }

    Dictionary<string, long> Read() {
        if (!File.Exists(path)) return [];
        // An unparsable file reads as empty, so every fleet's next number falls back to the hub's
        // clock.
        try { return JsonSerializer.Deserialize(File.ReadAllBytes(path), VaultJson.Default.DictionaryStringInt64) ?? []; }
        catch (JsonException) { return []; }
    }
}

/// <summary>The one thing the owner's key must not do: sign the same number twice. Every fleet's grant
/// clock, handed out one at a time even with two signers at once, and never behind the clock
/// the last grant already used (a number behind it would be the very same number twice).</summary>
public static class GrantClock
{
    /// <summary>How far ahead of the hub's clock the kept number may be, before it is treated as a mistake
    /// and set back.</summary>
    public const long Ahead = 23 * 60 * 60;

    /// <summary>
    /// Static, so Next runs one at a time across every record and instance in the process.
    /// </summary>
    static readonly object Gate = new();

    /// <summary>The next number for this fleet: one past its own last number, or the hub's clock when
    /// none is held, it is behind the hub's clock, or it is too far ahead of it.</summary>
    public static long Next(string fleet, long now, IGrantClockRecord record)
    {
        lock (Gate) {
            var last = record.Last(fleet) ?? 0;
            // With now = 1000: last 1000 gives 1001, and last 999 gives 1000. Last at or beyond
            // 1000 + 82800 gives 1000. The unsigned compare sends an overflowing difference to the
            // reset branch, and last < MaxValue keeps last + 1 from wrapping.
            var next = last >= now && last < long.MaxValue && (ulong)(last - now) < (ulong)Ahead ? last + 1 : now;
            // The number is kept before it is returned, so a later failed send still uses it up.
            record.Keep(fleet, next);
            return next;
        }
    }
}
