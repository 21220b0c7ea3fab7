namespace Valberix.Setup.Install;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Valberix.Core;

/// <summary>
/// One check and how it stands. ok, warn and fail are tools' words the screen turns into
/// something a person could say; <c>Says</c> is the whole of what one reads,
/// and the fix is one command or one sentence.
/// </summary>
public sealed partial record VerifyCheck(string Check, string State, string Says, string? Fix = null, string? Command = null) {
    /// <summary>
    /// These three are mutually exclusive, and a state outside them is none of them. IsValid keeps
    /// such a record out of anything Decode returns.
    /// </summary>
    public bool Failed => State == "fail";
    public bool Warned => State == "warn";
    public bool Passed => State == "ok";

    /// <summary>
    /// Whether this record is one the remote's own verifier could give: a known shape of
    /// identifier, a known state, and text of a sensible length.
    /// </summary>
    public bool IsValid => Id().IsMatch(Check) && (State is "ok" or "warn" or "fail") && Says.Length > 0 && Characters(Says) <= 300
                           && (Fix == null || Fix.Length > 0 && Characters(Fix) <= 300)
                           // A verifier never calls what passed broken, so one that does is garbage.
                           && (!Passed || Fix == null);

    /// <summary>The check's own name. An identifier the screen does not know is shown as a sentence, not as <c>_</c>.</summary>
    public string Title => VerifyChecklist.Title(Check);

    /// <summary>
    /// This counts text elements rather than UTF-16 code units, so the 300 limit is measured in
    /// characters a reader sees, and a combined emoji counts once.
    /// </summary>
    private static int Characters(string text) => new StringInfo(text).LengthInTextElements;

    /// <summary>The identifier shape the checks use.</summary>
    [GeneratedRegex("\\A[a-z][a-z0-9_]{0,30}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex Id();
}

/// <summary>
/// A server's checklist, read either from the bytes of a JSON array (<see cref="Decode" />)
/// or from whatever text a server said back (<see cref="Read" />).
/// <para>
/// The known checks keep each one their place, whatever order the server said them in,
/// and a check this Mac was built before simply arrives after them in the order the
/// remote said.
/// </para>
/// </summary>
public sealed class VerifyChecklist {
    /// <summary>More checks than this in one reading is a fault, not a long answer.</summary>
    internal const int Limit = 32;

    /// <summary>The checks the product names, in the order it runs them.</summary>
    public static readonly IReadOnlyList<string> Ids = ["services", "hub_answers", "owner_claimed", "tailnet", "firewall", "clock", "disk", "runtime_installed", "runtime_signed_in", "desktop", "selftest", "version", "team"];

    /// <summary>The place of each known check in <see cref="Ids" />.</summary>
    private static readonly Dictionary<string, int> Place = Ids.Select(((string id, int at) => (id, at))).ToDictionary(x => x.id, x => x.at);

    /// <summary>The check that says whether somebody has signed in.</summary>
    public const string SignInCheck = "runtime_signed_in";

    /// <summary>The one line <c>verify --format line</c> answers <c>READY</c> with.</summary>
    public const string ReadyLine = "READY";

    /// <summary>The checks, known ones in their own order, then the rest in the order the remote gave them.</summary>
    public IReadOnlyList<VerifyCheck> Checks {
        get;
    }

    /// <summary>When the answer was read, as Unix seconds, if known.</summary>
    public double? ReadAt {
        get;
    }

    /// <summary>
    /// The constructor checks nothing itself. Only Decode rejects duplicate, invalid or too many
    /// checks.
    /// </summary>
    public VerifyChecklist(IEnumerable<VerifyCheck> checks, double? readAt = null) {
        var given = checks.ToList();
        // Known checks sort by their place in Ids and unknown ones by Ids.Count plus their offset
        // in the input, so the unknown ones always follow the known ones and keep the remote's
        // order. OrderBy is stable. For example, [disk, zz, services] becomes services (0), disk
        // (6), zz (14).
        Checks = given.Select(((VerifyCheck check, int offset) => (check, offset))).OrderBy(x => Place.TryGetValue(x.check.Check, out int slot) ? slot : Ids.Count + x.offset).Select(x => x.check).ToList();
        this.ReadAt = readAt;
    }

    /// <summary>Every check answered and none broken.</summary>
    public bool IsReady => Checks.Count > 0 && !Checks.Any(c => c.Failed);

    /// <summary>The checks that failed, in order.</summary>
    public IReadOnlyList<VerifyCheck> Failing => Checks.Where(c => c.Failed).ToList();

    /// <summary>
    /// Whether the only thing missing is somebody signing in — which is not something an
    /// installer gets wrong and so is not shown as a number to fix.
    /// </summary>
    public bool OnlyNeedsSignIn => Failing.Count > 0 && Failing.All(c => c.Check == SignInCheck);

    /// <summary>The checks that answered with a warning.</summary>
    public IReadOnlyList<VerifyCheck> Warning => Checks.Where(c => c.Warned).ToList();

    /// <summary>
    /// What a person looking at a finished install should hear: everything that did not
    /// pass, and what passed that is about his own computer rather than this project's own
    /// machinery.
    /// </summary>
    public IReadOnlyList<VerifyCheck> Said => [.. Checks.Where(c => !c.Passed), .. Checks.Where(c => c.Passed && AboutHisMachine.Contains(c.Check))];

    /// <summary>What our own machinery passed, said once rather than listed.</summary>
    public int OurOwnPassed => Checks.Count(c => c.Passed && !AboutHisMachine.Contains(c.Check));

    /// <summary>What <c>verify --format line</c> says: <c>READY</c>, or the failing checks prefixed with <c>NOT READY:</c>.</summary>
    public string Line {
        get {
            // Without this, an empty checklist would read "NOT READY: " with no names, because
            // IsReady is false when there are no checks.
            if(Checks.Count == 0) {
                return "Not checked";
            }
            // Raw identifiers, not titles, so the line stays machine-readable.
            return IsReady ? ReadyLine : $"NOT READY: {string.Join(", ", Failing.Select(c => c.Check))}";
        }
    }

    /// <summary>One sentence on the checklist as a whole.</summary>
    public string Summary {
        get {
            if(Checks.Count == 0) {
                return "This server has not been checked yet.";
            }
            // This comes before the general failure sentence so that a missing sign-in alone is
            // not presented as a fault. Any warnings are not mentioned in this case.
            if(OnlyNeedsSignIn) {
                return "This server is in your fleet. It is not signed in to your provider yet, which is your own next step: no installer can do it for you.";
            }
            IReadOnlyList<VerifyCheck> fails = Failing;
            if(fails.Count > 0) {
                string names = string.Join(", ", fails.Select(c => c.Title));
                // A single failure is named by its title, and several are counted as well.
                return fails.Count == 1 ? $"{names} failed. Its fix is below." : $"{fails.Count} checks failed: {names}.";
            }
            IReadOnlyList<VerifyCheck> warns = Warning;
            if(warns.Count > 0) {
                return warns.Count == 1 ? "Ready, with 1 warning." : $"Ready, with {warns.Count} warnings.";
            }
            return "Ready. Every check of this server passed.";
        }
    }

    /// <summary>
    /// A checklist out of one JSON array of checks, with no envelope around it.
    /// Returns <c>null</c> for anything that is not exactly a checklist: too large, not
    /// JSON, too many checks, a check reported twice, or a check that is not valid.
    /// </summary>
    public static VerifyChecklist? Decode(byte[] data, double? readAt = null) {
        // The size is checked in bytes before any parsing.
        if(data.Length > 65536) {
            return null; // A checklist never comes near this; one that big never was a checklist.
        }
        List<VerifyCheck>? parsed;
        try {
            // A JSON null literal deserializes to null and is rejected below rather than throwing.
            parsed = System.Text.Json.JsonSerializer.Deserialize(data, InstallJson.Default.ListVerifyCheck);
        } catch(System.Text.Json.JsonException) {
            return null;
        }
        // The count limit is tested before the duplicate scan. An empty array passes and gives a
        // checklist with no checks, which is never ready.
        if(parsed == null || parsed.Count > Limit || parsed.Select(a => a.Check).Distinct().Count() != parsed.Count || !parsed.All(a => a.IsValid)) {
            return null;
        }
        return new VerifyChecklist(parsed, readAt);
    }

    /// <summary>
    /// Whether the output holds a JSON array that is actually being offered as the answer:
    /// one whose first element is an object or which is empty, found past anything a banner
    /// might prefix the line with. The output must also mention <c>"check"</c> or be an
    /// empty array, so an error body that happens to hold brackets is not taken for it.
    /// </summary>
    public static bool HoldsList(string output) {
        // With the whitespace removed, the output equals "[]" only when the whole output is an
        // empty array and nothing else.
        if(!output.Contains("\"check\"", StringComparison.Ordinal) && string.Concat(output.Where(c => !char.IsWhiteSpace(c))) != "[]") {
            return false; // One that holds no check and is not an empty answer is not this program's list.
        }
        int end = output.LastIndexOf(']');
        if(end < 0) {
            return false;
        }
        // Only openings before the last closing bracket count, matching the spans Read would try.
        for(int open = output.IndexOf('['); open >= 0 && open < end; open = output.IndexOf('[', open + 1)) {
            char? next = FirstAfterSpace(output, open + 1);
            if(next is ']' or '{') {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A checklist out of whatever text a server said back: every place an array of
    /// objects (or an empty array) opens is tried against the last closing bracket, the
    /// latest first, and the first one that decodes is the answer.
    /// </summary>
    public static VerifyChecklist? Read(string output, double? readAt = null) {
        // Past this size the answer was garbage, not a checklist worth walking.
        if(output.Length > 262144) {
            // This limit is in UTF-16 characters, and Decode still applies its own byte limit to
            // each slice.
            return null;
        }
        int end = output.LastIndexOf(']');
        if(end < 0) {
            return null;
        }
        var opens = new List<int>();
        // The loop ends when no further opening bracket exists. Only openings followed by an
        // object or an immediate close are kept, so a banner such as "[info]" is never tried.
        for(int open = output.IndexOf('['); open >= 0; open = open + 1 < output.Length ? output.IndexOf('[', open + 1) : -1) {
            char? next = FirstAfterSpace(output, open + 1);
            if(next is ']' or '{') {
                opens.Add(open);
            }
        }
        // The latest opening bracket is tried first, so the array nearest the end wins over
        // anything earlier in the output. Earlier openings are tried only if a later span fails to
        // decode.
        for(int slot = opens.Count - 1; slot >= 0; slot--) {
            // An opening at or past the last closing bracket cannot enclose a span.
            if(opens[slot] >= end) {
                continue;
            }
            // The slice includes the closing bracket at end. Decode then applies every size, count
            // and validity rule to this span.
            VerifyChecklist? found = Decode(Encoding.UTF8.GetBytes(output[opens[slot]..(end + 1)]), readAt);
            if(found != null) {
                return found;
            }
        }
        return null;
    }

    /// <summary>The first character past any whitespace, or <c>null</c> if the text ends first.</summary>
    private static char? FirstAfterSpace(string text, int from) {
        // This returns null when from equals the text length, as it does for a bracket at the very
        // end.
        for(int at = from; at < text.Length; at++) {
            if(!char.IsWhiteSpace(text[at])) {
                return text[at];
            }
        }
        return null;
    }

    /// <summary>What a check is called, and <c>_</c> nowhere: a check this tool does not know is shown as a sentence rather than as an identifier.</summary>
    public static string Title(string id) => id switch {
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

    /// <summary>What is true of one person's computer rather than of how this project built it, so it is said rather than counted. Every other check that passes stays in <see cref="OurOwnPassed" />.</summary>
    public static readonly IReadOnlyList<string> AboutHisMachine = ["services", "tailnet", "firewall", "clock", "disk", "runtime_installed", "runtime_signed_in"];
}
