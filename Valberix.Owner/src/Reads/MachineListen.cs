namespace Valberix.Owner.Reads;

using System.Collections.Immutable;
using System.Text.RegularExpressions;

/// <summary>
/// One of the owner's own computers being signed in to a coding agent (<see cref="Runtimes"/>). Sign-in is machine-local
/// state — the provider's own files in the account the runtime runs on — and only that machine may read or write
/// it. So the Console never touches it; it files a request with the daemon that row names, and that daemon carries it out:
///
/// <code>
/// POST /api/daemon/signin   { "runtime": "claude" | "codex", "replace": true }       60/tenant/min
/// POST /api/daemon/signin/code   { "code": "AB12-CD34" }                              120/tenant/min
///
/// claude   claude auth login --claudeai   → "Login method: claude.ai"   (never a platform.claude.com account)
/// codex    codex login                    → "Logged in using ChatGPT"    (never a Platform/API-key login)
/// </code>
///
/// <para>
/// A sign-in with an owner-side step (<see cref="MachineLogin.WaitsForOwner"/>) takes the code at
/// <c>POST /api/daemon/signin/code</c>; a sign-in with nothing for them to do must refuse it. The daemon enforces that half.
/// </para>
/// </summary>
public sealed partial record MachineLogin(
    long Id,
    string Runtime,
    string State,
    double StartedAt,
    double UpdatedAt,
    bool WantsCode,

    string? Detail = null,
    string? Url = null,
    string? ShowsCode = null,
    bool? TimedOut = null)
{
    public const string Feature = "machine_signin";

    /// <summary>Every runtime the daemon can sign in — the coding agents.</summary>
    public static readonly IReadOnlyList<string> Runtimes = ["claude", "codex"];

    /// <summary>
    /// The hosts the sign-in's own launch URL may point at, per runtime. The sign-in itself is the provider's own tool
    /// (Claude: <c>claude auth login --claudeai</c>; Codex: <c>codex login</c>).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Hosts = new Dictionary<string, IReadOnlyList<string>>
    {
        ["claude"] = ["claude.ai", "claude.com", "console.anthropic.com"],
        ["codex"] = ["auth.openai.com"],
    };

    /// <summary>Whether the daemon can sign in this runtime.</summary>
    public static bool CanSignIn(string runtime) => Runtimes.Contains(runtime);

    /// <summary>
    /// The device code, trimmed; <c>null</c> when it is not a code at all.
    /// </summary>
    public static string? CodeOf(string given)
    {
        // Surrounding whitespace is dropped before matching, and the trimmed copy is what gets
        // returned: " AB12-CD34 " gives "AB12-CD34".
        var code = given.Trim();
        // The pattern needs a letter or digit first and then 3 to 200 more characters, so 4 to 201
        // in all. "AB1" is too short and yields null.
        return LoginCode().IsMatch(code) ? code : null;
    }

    /// <summary>What a device code looks like.</summary>
    [GeneratedRegex(@"\A[A-Za-z0-9][A-Za-z0-9._#-]{3,200}\z", RegexOptions.CultureInvariant)]
    private static partial Regex LoginCode();

    /// <summary>The link to open while the owner is needed, checked against this runtime's <see cref="Hosts"/>; else <c>null</c>.</summary>
    public Uri? SignInUrl => State == "needs_owner" && Url is { } url && Hosts.TryGetValue(Runtime, out var hosts)
        ? SignInLinks.Of(url, hosts)
        : null;

    /// <summary>Ended unsuccessfully — and not because it timed out.</summary>
    public bool IsFailure => State == "failed" && TimedOut != true;

    /// <summary>
    /// Why it failed: the daemon's own <see cref="Detail"/>, minus a trailing "Start the sign-in again."-style nudge.
    /// </summary>
    public string? Reason
    {
        get
        {
            // A timed-out attempt is also in state "failed", but IsFailure excludes it, so it has
            // no Reason.
            if (!IsFailure)
            {
                return null;
            }

            // A missing Detail falls back to the generic line, which ends in none of the nudges
            // below and so passes through unchanged.
            var text = (Detail ?? "The sign-in did not finish.").Trim();
            // Each nudge is tried once, in this order. "Disk full. Try again. Start it again."
            // loses "Start it again." and then "Try again.", leaving "Disk full.". The reverse
            // pairing keeps "Start it again.".
            foreach (var tail in new[] { "Start the sign-in again.", "Start it again.", "Try again." })
            {
                if (text.EndsWith(tail, StringComparison.Ordinal))
                {
                    // Trimming again drops the space left before the stripped nudge, so it never
                    // reaches the next EndsWith check or the owner.
                    text = text[..^tail.Length].Trim();
                }
            }

            // A Detail that was nothing but a nudge strips to empty and gets the generic line
            // instead.
            return text.Length > 0 ? text : "The sign-in did not finish.";
        }
    }

    /// <summary>The device code to type on that page, when the daemon could read one out of it — else <c>null</c> and the page is enough.</summary>
    public string? DeviceCode => ShowsCode is { } code && CodeOf(code) is not null ? code : null;

    /// <summary>Still working on that machine (signing out counts).</summary>
    public bool IsOpen => State is "signing_out" or "starting" or "needs_owner" or "signing_in";

    /// <summary>
    /// Whether this attempt is still waiting and its <see cref="UpdatedAt"/> equals <paramref name="sentFrom"/>.
    /// </summary>
    public bool CodeOnItsWay(double? sentFrom) => State == "needs_owner" && UpdatedAt == sentFrom;

    public bool IsSigningOut => State == "signing_out";

    /// <summary>The owner's move — the link, then the pasted code when there is one.</summary>
    public bool WaitsForOwner => State == "needs_owner" && SignInUrl is not null;

    /// <summary>Whether the owner must paste a code back.</summary>
    public bool WaitsForCode => WaitsForOwner && WantsCode;

    /// <summary>Exactly one line for the owner, whatever the attempt is doing.</summary>
    public string Summary => State switch
    {
        "signing_out" => "Signing out of the account it used…",
        "starting" => "Starting the sign-in on that server…",
        "needs_owner" when WantsCode =>
            "Open the link, then paste the code it gives you.",
        "needs_owner" =>
            DeviceCode is { } code
                ? $"Open the link and enter {code} there."
                : "Open the link to finish the sign-in.",
        "signing_in" => "The code went to the server…",
        "done" => Detail ?? "Signed in.",
        _ => Detail ?? "The sign-in did not finish.",
    };

    /// <summary>
    /// This replaces the generated record ToString, which would print every member, including Url,
    /// ShowsCode and Detail. Only Id, Runtime and State appear.
    /// </summary>
    public override string ToString()
    {
        return $"MachineLogin {{ Id = {Id}, Runtime = {Runtime}, State = {State} }}";
    }
}

/// <summary>A sign-in request for that machine's daemon.</summary>
/// <param name="Replace">End whatever that machine's daemon is trying right now first.</param>
public sealed record SignInAsk(string Runtime, bool Replace);

/// <summary>
/// The code the provider's page showed, never echoed back.
/// </summary>
public sealed record SignInCode(string Code)
{
    /// <summary>
    /// The generated record ToString would print Code; this one never includes it.
    /// </summary>
    public override string ToString()
    {
        return "SignInCode { code not shown }";
    }
}

/// <summary>A request sent.</summary>
public sealed record MachineReceipt(
    bool Ok,
    string RequestId,
    string? Agent = null);
