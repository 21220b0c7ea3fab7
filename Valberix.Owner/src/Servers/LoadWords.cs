using System.Globalization;
using System.Text.Json;
namespace Valberix.Owner.Servers;
/// How a host's load is put into words.
public static class LoadWords
{
  /// The share as a whole percent, ties away from zero.
  public static string Percent(double share) =>
      $"{(long)Math.Round(share, MidpointRounding.AwayFromZero)}%";

  /// Used and total bytes in the unit the total reads best in, from
  /// kilobytes up to petabytes, one decimal each; the used count is kept
  /// between zero and the total.
  public static string Used(
      double used, double total, CultureInfo? culture = null)
  {
    var format = culture ?? CultureInfo.CurrentCulture;
    string[] units = ["KB", "MB", "GB", "TB", "PB"];
    double coarse = Math.Max(total, 0) / 1024;
    int at = 0;
    // For example, a 5 GiB total is 5242880 KB, then 5120 MB, then 5 GB, so at is 2. The loop
    // stops at PB.
    while (coarse >= 1024 && at < units.Length - 1) { coarse /= 1024; at++; }
    double scale = Math.Pow(1024, at + 1);
    string Words(double value) => (value / scale).ToString("N1", format);
    double clamped = Math.Min(Math.Max(used, 0), total);
    return $"{Words(clamped)} of {Words(total)} {units[at]} used";
  }

  /// Bytes as whole megabytes below 1000 MB, otherwise as gigabytes with
  /// one decimal.
  public static string Memory(
      double bytes, CultureInfo? culture = null)
  {
    var format = culture ?? CultureInfo.CurrentCulture;
    double megabytes = Math.Max(bytes, 0) / 1024 / 1024;
    // The rounded value decides the unit, so 999.6 MB reads "1.0 GB" rather than "1000 MB".
    double rounded = Math.Round(megabytes, MidpointRounding.AwayFromZero);
    return rounded < 1000
        ? $"{(long)rounded} MB"
        : (megabytes / 1024).ToString("N1", format) + " GB";

  }
};
