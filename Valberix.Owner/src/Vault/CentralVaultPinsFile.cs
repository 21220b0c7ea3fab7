using System.Text.Json;

namespace Valberix.Owner.Vault;

/// <summary>The central vault's key this PC pinned for each hub and fleet, kept in a small file:
/// one age recipient under the hub's address, a bar, and the fleet.</summary>
public sealed class CentralVaultPinsFile(string path) : ICentralVaultPins
{
    /// <summary>One reader or writer of the file at a time in this process.</summary>
    private static readonly object Gate = new();

    /// <summary>The pinned recipient, or null when none is pinned; a file that does not read
    /// throws <see cref="InvalidDataException"/>.</summary>
    public string? Recipient(Uri hub, string fleet)
    {
        lock (Gate) return Read().GetValueOrDefault(Name(hub, fleet));
    }

    /// <summary>Pins the recipient for the hub and fleet. Where another key is pinned already, only a
    /// set-up of the vault replaces it; otherwise nothing is pinned and the words say why.</summary>
    public string? Pin(string recipient, Uri hub, string fleet, bool setUp)
    {
        if (AgeSeal.PublicKeyOf(recipient) is null) throw new ArgumentException("not a vault key", nameof(recipient));
        lock (Gate)
        {
            var pins = Read();
            var was = pins.GetValueOrDefault(Name(hub, fleet));
            if (was == recipient) return null;
            if (was is not null && !setUp) return VaultPlan.OtherKey;
            pins[Name(hub, fleet)] = recipient;
            KeptFile.Write(path, JsonSerializer.SerializeToUtf8Bytes(pins, VaultJson.Default.DictionaryStringString));
            return Read().GetValueOrDefault(Name(hub, fleet)) == recipient ? null : "The pin of the vault key was not kept.";
        }
    }

    /// <summary>Forgets every pin kept for the hub, whatever its fleet.</summary>
    public void Forget(Uri hub)
    {
        lock (Gate)
        {
            var pins = Read();
            var gone = pins.Keys.Where(k => k.StartsWith(hub.AbsoluteUri + "|", StringComparison.Ordinal)).ToList();
            if (gone.Count == 0) return;
            foreach (var name in gone) pins.Remove(name);
            KeptFile.Write(path, JsonSerializer.SerializeToUtf8Bytes(pins, VaultJson.Default.DictionaryStringString));
        }
    }

    private static string Name(Uri hub, string fleet) => hub.AbsoluteUri + "|" + fleet;

    private Dictionary<string, string> Read()
    {
        if (!File.Exists(path)) return new(StringComparer.Ordinal);
        try
        {
            return new(JsonSerializer.Deserialize(File.ReadAllBytes(path), VaultJson.Default.DictionaryStringString)
                ?? throw new InvalidDataException("the vault pins are null"), StringComparer.Ordinal);
        }
        catch (JsonException reason) { throw new InvalidDataException("the vault pins do not read", reason); }
    }
}

/// <summary>How the vault's small files are written: to a new file beside them, flushed, then moved
/// over the name, so a reader never sees half a file.</summary>
internal static class KeptFile
{
    public static void Write(string path, byte[] bytes)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(dir);
        var temp = Path.Combine(dir, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".new");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
