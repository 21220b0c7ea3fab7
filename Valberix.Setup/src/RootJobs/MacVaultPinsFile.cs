using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Setup.RootJobs;

/// <summary>
/// The keys Macs are committed to, on this root's disk — so what the root wraps goes to the same Mac every
/// time. The record is kept per hub and fleet, one key per Mac, and every write is read back to make sure
/// the key was kept.
/// </summary>
public sealed class MacVaultPinsFile(string path) : IMacVaultPins
{
  /// <summary>One reader or writer of the record at a time in this process.</summary>
  private static readonly object Gate = new();

  /// <summary>The file's name.</summary>
  public const string FileName = "mac-vault-pins.json";

  /// <summary>Far more than hubs, fleets, and Macs are; not a way to make the root read without bound.</summary>
  public const int LargestFile = 1 << 20;

  /// <summary>The key recorded for this fleet's Mac, if there is one.</summary>
  public string? Record(Uri hub, string fleet, string machine)
  {
    lock (Gate)
    {
      if (!Read().TryGetValue(Name(hub, fleet), out Dictionary<string, string>? macs)
          || !macs.TryGetValue(machine, out string? key))
      {
        return null;
      }

      // A record that is not a key gives no key back — the root would then wrap nothing for that Mac.
      return AgeRecipient.IsValid(key) ? key : null;
    }
  }

  /// <summary>This key was just named for this Mac: write it down.</summary>
  public void Signed(string recipient, string machine, Uri hub, string fleet)
  {
    // A bad key is refused before anything is read or locked, so it never reaches the file.
    if (!AgeRecipient.IsValid(recipient))
    {
      throw new ArgumentException("not a vault key", nameof(recipient));
    }

    lock (Gate)
    {
      // Reading, changing and writing all happen under the one lock, so two threads signing at
      // once cannot each write over the other's key.
      Dictionary<string, Dictionary<string, string>> table = Read();
      if (!table.TryGetValue(Name(hub, fleet), out Dictionary<string, string>? macs))
      {
        table[Name(hub, fleet)] = macs = new Dictionary<string, string>(StringComparer.Ordinal);
      }

      // Already this key: nothing changed, so nothing is written (and the file keeps its date).
      if (macs.GetValueOrDefault(machine) == recipient)
      {
        return;
      }

      // Any earlier key for this Mac is replaced.
      macs[machine] = recipient;

      RecordFiles.Write(path,
        JsonSerializer.SerializeToUtf8Bytes(table, MacPinsJson.Default.DictionaryStringDictionaryStringString));

      // What the next process reads is the key that is now committed.
      if (Read().GetValueOrDefault(Name(hub, fleet))?.GetValueOrDefault(machine) != recipient)
      {
        throw new InvalidDataException("the record of Mac servers did not keep the key");
      }
    }
  }

  /// <summary>
  /// The table's key is the hub's absolute URI, a bar, then the fleet, so a fleet named "blue" is
  /// stored under the hub's full URI followed by "|blue"; the same fleet name under two hubs never
  /// shares a record.
  /// </summary>
  private static string Name(Uri hub, string fleet) => hub.AbsoluteUri + "|" + fleet;

  /// <summary>
  /// The record, through a read that will not give back more than a megabyte
  /// (<see cref="RecordFiles.ReadStrict" />) and gives an empty record when there is no file.
  /// </summary>
  private Dictionary<string, Dictionary<string, string>> Read()
  {
    // Null means there is no file, which reads as an empty record.
    byte[]? bytes = RecordFiles.ReadStrict(path, LargestFile);
    if (bytes is null)
    {
      // Ordinal: hub, fleet and Mac names match only when they are exactly the same, case
      // included.
      return new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
    }

    try
    {
      // Hubs or Macs whose value is JSON null are dropped here, so callers never meet a null map
      // or a null key.
      return (JsonSerializer.Deserialize(bytes, MacPinsJson.Default.DictionaryStringDictionaryStringString)
                ?? throw new InvalidDataException("the record of Mac servers is null"))
        .Where(e => e.Value is not null)
        .Select(e => new KeyValuePair<string, Dictionary<string, string>>(
          e.Key,
          new Dictionary<string, string>(e.Value.Where(m => m.Value is not null), StringComparer.Ordinal)))
        .ToDictionary(e => e.Key, e => e.Value, StringComparer.Ordinal);
    }
    catch (JsonException reason)
    {
      // A file that is not a record of this shape is reported as unreadable.
      throw new InvalidDataException("the record of Mac servers does not read", reason);
    }
  }
}

/// <summary>The record's JSON: hub and fleet, then one key per Mac.</summary>
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(Dictionary<string, Dictionary<string, string>>))]
internal sealed partial class MacPinsJson : JsonSerializerContext;
