using System.Text.Json;
using Valberix.Core;

namespace Valberix.Owner.Servers;

/// The checks a verify run reported about one server, in the canonical
/// order of their ids.
///
/// A check this client has never heard of is kept after the known ones, in
/// the order it was reported.
public sealed record VerifyChecklist
{
  public VerifyChecklist(IEnumerable<VerifyCheck> checks, double? readAt = null)
  {
    Checks = Ordered(checks);
    ReadAt = readAt;
  }
  public IReadOnlyList<VerifyCheck> Checks { get; }
  public double? ReadAt { get; }
  public static VerifyChecklist? Found(VerifyChecklist? checklist, bool lookedNow)
      => lookedNow ? checklist : null;
  public bool IsReady
  {
    // An empty checklist is never ready.
    get { return Checks.Count > 0 && !Checks.Any(c => c.Failed); }
  }
  public IReadOnlyList<VerifyCheck> Failing
  {
    get { return Checks.Where(c => c.Failed).ToList(); }
  }
  public bool OnlyNeedsSignIn
  {
    // False when nothing failed, so a ready server never reads as only needing sign-in.
    get { return Failing.Count > 0 && Failing.All(c => c.Check == SignInCheck); }
  }
  public IReadOnlyList<VerifyCheck> Warning
  {
    get { return Checks.Where(c => c.Warned).ToList(); }
  }
  public IReadOnlyList<VerifyCheck> Said
  {
    get
    {
      // Every check that did not pass comes first, then the passed ones about the owner's machine.
      return Checks.Where(c => !c.Passed).Concat(
        Checks.Where(c => c.Passed && AboutHisMachine.Contains(c.Check))).ToList();
    }
  }
  public int OurOwnPassed
  {
    get
    {
      // The passed checks left out of Said.
      return Checks.Count(c => c.Passed && !AboutHisMachine.Contains(c.Check));
    }
  }
  /// The one line every assessment carries.
  public string Line
  {
    get
    {
      // The empty case must come first: IsReady is false for no checks, and the join would then
      // give a bare "NOT READY: ".
      return Checks.Count == 0 ? "Not checked" :
          IsReady ? ReadyLine :
          "NOT READY: " + string.Join(", ", Failing.Select(c => c.Check));

    }
  }
  /// The assessment's one plain line.
  public string Summary
  {
    get
    {
      if (Checks.Count == 0) return "This server has not been checked yet.";

      // This comes before the general failure branch so a lone sign-in failure gets its own words.
      if (OnlyNeedsSignIn)
        return "This server is in your fleet. It is not signed in to your " +
            "provider yet, which is your own next step: no installer can do " +
            "it for you.";

      var failing = Failing;
      if (failing.Count > 0)
      {
        string names = string.Join(", ", failing.Select(c => c.Title));
        return failing.Count == 1 ?
            $"{names} failed. Its fix is below." :
            $"{failing.Count} checks failed: {names}.";
      }

      var warning = Warning;
      if (warning.Count > 0)
        return warning.Count == 1 ?
            "Ready, with 1 warning." : $"Ready, with {warning.Count} warnings.";

      return "Ready. Every check of this server passed.";

    }
  }
  /// Strict: a body over 64 KiB, a null or invalid element, a repeated id or
  /// more than 32 checks is refused rather than repaired. The canonical id
  /// order is imposed on top.
  public static VerifyChecklist Decode(
      ReadOnlySpan<byte> data, double? readAt = null)
  {
    // The length is refused before any parsing, so an oversized body is never deserialized.
    if (data.Length > 65536)
      throw HubException.InvalidResponse("verify", "checklist exceeds 64 KiB");
    VerifyCheck[] raw;
    try
    {
      raw = JsonSerializer.Deserialize(data, ServersJson.Default.VerifyCheckArray)
          ?? throw HubException.InvalidResponse(
              "verify", "checklist decoded as null");
    }
    catch (JsonException fault)
    {
      throw HubException.InvalidResponse("verify", fault.Message, fault);
    }
    // The null test must come before reading a.Check, or a null element would throw outside this
    // guard. Ids are compared ordinally, so "Disk" and "disk" count as different.
    if (raw.Length > Limit
        || raw.Any(a => a == null)
        || raw.Select(a => a.Check).Distinct(StringComparer.Ordinal).Count()
            != raw.Length
        || !raw.All(a => a.IsValid))
    {
      throw HubException.InvalidResponse(
          "verify", "checklist contains invalid or duplicate checks");
    }
    return new VerifyChecklist(raw, readAt);
  }
  /// Whether `output` may hold a checklist: it carries a "check" key or is
  /// nothing but "[]", and before its last ']' some '[' opens an empty array
  /// or an object.
  public static bool HoldsList(string output)
  {
    if (!output.Contains("\"check\"", StringComparison.Ordinal)
        && string.Concat(output.Where(c => !char.IsWhiteSpace(c))) != "[]")
    {
      return false;
    }
    // Only brackets before the last ']' can open the list. Text without any ']' never holds one.
    int scan = output.LastIndexOf(']');
    if (scan < 0) return false;
    int start = 0;
    while (start < scan)
    {
      int bracket = output.IndexOf('[', start);
      if (bracket < 0 || bracket >= scan) break;
      int next = bracket + 1;
      while (next < output.Length && char.IsWhiteSpace(output[next])) next++;
      if (next < output.Length && (output[next] == ']' || output[next] == '{'))
      {
        return true;
      }
      start = bracket + 1;
    }
    return false;
  }
  /// The checklist in the latest array of `output` that still decodes
  /// strictly, ending at its last ']'; null when none does or when the
  /// output is longer than 256 KiB.
  public static VerifyChecklist? Read(string output, double? readAt = null)
  {
    if (output.Length > 262144) return null;
    int last = output.LastIndexOf(']');
    if (last < 0) return null;
    // Every bracket that opens an empty array or an object, in scan order;
    // the newest one that still decodes wins.
    var opens = new List<int>();
    int start = 0;
    while (start < last)
    {
      int bracket = output.IndexOf('[', start);
      if (bracket < 0 || bracket >= last) break;
      int next = bracket + 1;
      while (next < output.Length && char.IsWhiteSpace(output[next])) next++;
      if (next < output.Length && (output[next] == ']' || output[next] == '{'))
      {
        opens.Add(bracket);
      }
      start = bracket + 1;
    }
    // Newest candidate first, so a checklist printed later wins over an earlier one. A candidate
    // whose slice fails to decode falls back to the bracket before it.
    for (int i = opens.Count - 1; i >= 0; i--)
    {
      try
      {
        // Every candidate slice runs from its own '[' through the same last ']'.
        return Decode(
            System.Text.Encoding.UTF8.GetBytes(
                output[opens[i]..(last + 1)]), readAt);
      }
      catch (HubException) { continue; }
    }
    return null;

  }
  /// The heading each check id is shown under.
  public static string Title(string id)
  {
    return id switch
    {
      "services" => "Services",
      "hub_answers" => "The hub answers",
      "owner_claimed" => "Your own address",
      "tailnet" => "Private network",
      "firewall" => "Firewall",
      "clock" => "Clock",
      "disk" => "Disk space",
      "runtime_installed" => "Provider installed",
      SignInCheck => "Signed in",
      "desktop" => "This Mac's desktop",
      "selftest" => "Self-test",
      "version" => "Revision",
      "team" => "The team file",
      _ => AgentBook.Capitalized(id.Replace('_', ' ')),
    };
  }
  /// The id of the check that the server is signed in to its provider.
  public const string SignInCheck = "runtime_signed_in";

  /// The line a ready checklist carries.
  public const string ReadyLine = "READY";

  /// The most checks a checklist may hold.
  const int Limit = 32;

  /// Every known check id, in canonical order.
  public static readonly IReadOnlyList<string> Ids =
      ["services", "hub_answers", "owner_claimed", "tailnet", "firewall",
       "clock", "disk", "runtime_installed", "runtime_signed_in", "desktop",
       "selftest", "version", "team"];

  /// The checks that are about the owner's own machine.
  public static readonly IReadOnlyList<string> AboutHisMachine =
      ["services", "tailnet", "firewall", "clock", "disk",
       "runtime_installed", "runtime_signed_in"];

  /// Equal when the read instant and every check, in order, match.
  public bool Equals(VerifyChecklist? other)
  {
    // Written out because Checks is a list, which default record equality would compare by
    // reference.
    return other is not null
        && Nullable.Equals(ReadAt, other.ReadAt)
        && Checks.SequenceEqual(other.Checks);
  }
  public override int GetHashCode()
  {
    var hash = new HashCode();
    hash.Add(ReadAt);
    foreach (var check in Checks) hash.Add(check);
    return hash.ToHashCode();
  }
  /// Known ids keep the canonical order, unknown ids follow in their
  /// source order.
  static List<VerifyCheck> Ordered(IEnumerable<VerifyCheck> checks)
  {
    var place = new Dictionary<string, int>(StringComparer.Ordinal);
    for (int i = 0; i < Ids.Count; i++) place[Ids[i]] = i;
    // OrderBy is stable, so equal ranks keep source order. Known ids rank by their index in Ids (0
    // to 12), while an unknown id ranks Ids.Count + its offset. For example, an unknown check at
    // offset 2 ranks 15, after every known one.
    return checks.Select((check, offset) => (check, offset))
        .OrderBy(item => place.TryGetValue(item.check.Check, out var rank)
            ? rank : Ids.Count + item.offset)
        .Select(item => item.check)
        .ToList();
  }
};
