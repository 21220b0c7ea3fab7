using System.Text.Json;

namespace Valberix.Owner.Servers;
/// What one verify reading said about how loaded a server is: processor,
/// memory and disk, with the instant the sample was taken.
public sealed record ServerLoad(
  double? CpuPercent, double? MemoryUsed, double? MemoryTotal,
  double? DiskUsed, double? DiskTotal, double? At)
{
  public double? CpuPercent { get; init; } = CpuPercent;
  public double? MemoryUsed { get; init; } = MemoryUsed;
  public double? MemoryTotal { get; init; } = MemoryTotal;
  public double? DiskUsed { get; init; } = DiskUsed;
  public double? DiskTotal { get; init; } = DiskTotal;
  public double? At { get; init; } = At;

  public double? Cpu => CpuPercent is { } raw ? Math.Min(raw, 100d) : null;
  public double? Memory => Share(MemoryUsed, MemoryTotal);
  public double? Disk => Share(DiskUsed, DiskTotal);

  /// The share, rounded with ties away from zero, at which a load counts
  /// as high.
  public const double High = 90;

  /// <summary>
  /// 89.5 rounds to 90 and counts as high, while 89.4 does not.
  /// </summary>
  public static bool IsHigh(double share) =>
      Math.Round(share, MidpointRounding.AwayFromZero) >= High;
  /// Whether this reading was stamped no more than five seconds after `time`
  /// and less than ten minutes before it.
  public bool IsCurrent(double time)
  {
    if (At is { } stampedAt)
    {
      var age = time - stampedAt;
      // A stamp up to five seconds ahead of `time` still counts; an age of exactly 600 seconds
      // does not.
      return age >= -5 && age < 600;
    }
    return false;

  }
  /// <summary>
  /// Null when either value is missing or the total is zero. For example, 3 of 4 gives 75, and the
  /// result is capped at 100.
  /// </summary>
  static double? Share(double? used, double? total) =>
      used is { } u && total is { } t && t > 0 ? Math.Min(u / t * 100, 100) : null;

  /// Reads the carried sample: null when there is none, an empty reading
  /// when it is not an object, otherwise each field as a non-negative number.
  public static ServerLoad? Read(JsonElement? value)
  {
    if (value is not { } element || element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
    {
      return null;
    }
    // A present non-object gives an all-null reading rather than null, so "sent something
    // unreadable" stays distinct from "sent nothing".
    if (element.ValueKind != JsonValueKind.Object) return new ServerLoad(null, null, null, null, null, null);

    return new ServerLoad(
        JsonRead.NonNegativeDouble(element, "cpu_percent"),
        JsonRead.NonNegativeDouble(element, "memory_used"),
        JsonRead.NonNegativeDouble(element, "memory_total"),
        JsonRead.NonNegativeDouble(element, "disk_used"),
        JsonRead.NonNegativeDouble(element, "disk_total"),
        JsonRead.NonNegativeDouble(element, "at"));

  }
};
