namespace Valberix.Core;

/// <summary>
/// A failure in the phone's own voice. The words here are the ones an owner sees, so they end
/// with a full stop and keep their names. <see cref="IsDefinitive"/> splits the two things a
/// sender can know: <c>true</c> means the hub refused the request before any of it was acted
/// on, <c>false</c> means the phone does not know.
/// </summary>
public sealed class HubException : Exception
{
    /// <summary>
    /// The enroll words for a 403 reuse this text.
    /// </summary>
    public const string CodeDidNotWork = "This code did not work. Make a new one on your Mac.";

    public HubErrorKind Kind { get; }
    public int Status { get; }
    public string? Auth { get; }
    public string? HubWords { get; }
    public string? Read { get; }
    public string? Code { get; }

    /// <summary>
    /// Private so the static constructors are the only door, each with its words and its
    /// meaning fixed together.
    /// </summary>
    private HubException(HubErrorKind kind, string message, int status = 0,
        string? auth = null, string? words = null, string? read = null,
        Exception? inner = null, string? code = null) : base(message, inner)
    {
        Kind = kind;
        Status = status;
        Auth = auth;
        HubWords = words;
        Read = read;
        Code = code;
    }

    /// Section 11.15.4's typed discriminator, read with the generation it is stable across:
    /// the code names what was declined, the 409 keeps the per-generation meaning.
    public bool IsGenerationChanged =>
        Kind == HubErrorKind.Refusal && Status == 409 &&
        Code is "hub_changed" or "hub_changed_sending";

    public static HubException InvalidAddress() =>
        new(HubErrorKind.InvalidAddress, "Enter an HTTP or HTTPS hub address without a path or login.");

    /// The error keeps the read and the reason, so the owner sees one message and not a raw
    /// stack.
    public static HubException InvalidResponse(string read, string why, Exception? inner = null) =>
        new(HubErrorKind.InvalidResponse, "The hub's answer does not match the phone's API.", words: why, read: read, inner: inner);

    public static HubException Refusal(int status, string? auth, string message, string? code = null) =>
        new(HubErrorKind.Refusal, auth is null ? "The hub refused it: " + Sentence(message) : AuthWords(auth),
            status, auth, message, code: code);

    public static HubException NoPhoneRoutes() =>
        new(HubErrorKind.NoPhoneRoutes, "This hub does not have the phone's routes yet. The Mac app still works with it.");

    public static HubException NoAnswer(Exception? inner = null) =>
        new(HubErrorKind.NoAnswer, "Your hub did not answer. Check that its server is on.", inner: inner);

    /// <summary>
    /// <c>true</c> when nothing was acted on and a retry sends the same request a second time
    /// — safe with the key already there, and a duplicate, with the owner's warning, without
    /// it. A <c>403</c> enrolled it away, a <c>404</c> came before any validation, a
    /// <c>409</c> is another generation, <c>413</c>, <c>415</c> and <c>422</c> are named
    /// limit failures, <c>429</c> names a wrong-code lock-out that has not ended (Section
    /// 11.14) and <c>503</c> refused the whole hub.
    /// </summary>
    public bool IsDefinitive =>
        Kind == HubErrorKind.NoPhoneRoutes ||
        (Kind == HubErrorKind.Refusal && DefinitiveStatuses.Contains(Status));

    /// <summary>
    /// Any status outside this set, such as 500, leaves IsDefinitive false: the phone does not know
    /// whether the request was acted on.
    /// </summary>
    private static readonly HashSet<int> DefinitiveStatuses = [400, 403, 404, 409, 413, 415, 422, 429, 503];

    /// The words an answer was not sent with, in the phone's voice.
    public string NotSentWords =>
        Kind != HubErrorKind.Refusal || Auth is not null
            ? Message : "Not sent: " + Sentence(HubWords ?? "");

    /// Capitalised with one full stop. Exposed for the test suite, which pins the rule for
    /// the words the hub sends and those the phone writes (§11.12).
    public static string Sentence(string words)
    {
        var s = words.Trim();
        // Empty or blank words give an empty string, with no full stop added.
        if (s.Length == 0) return s;
        // Only the first character is changed. The rest keep their case.
        var sentence = char.ToUpperInvariant(s[0]) + s[1..];
        // "too large" becomes "Too large." and "done!" becomes "Done!".
        return ".!?".Contains(s[^1]) ? sentence : sentence + ".";
    }

    public static string AuthWords(string auth) => auth switch
    {
        "device_not_enrolled" => "This phone is not enrolled. On your Mac press New code, then add this phone in Settings.",
        "device_key_required" => "The hub wants this phone's key and the phone sent none. Add this phone again with a new code.",
        "device_key_mismatch" => "This phone's key is not the one the hub keeps. Add this phone again with a new code.",
        "device_not_allowed" => "The phone may not use that part of the hub. That setup work stays in the Mac app.",
        "key_not_expected" => "This address is the owner's own Mac, which needs no key. Forget this phone's key in Settings.",
        _ => "The hub refused this phone (" + auth + ")."
    };

    /// The enrollment flow's own words for a refusal (§11.14.3): 403 → an unknown phone or a
    /// code that did not work, 429 → the lock-out, and anything else → the error's own words.
    public static string EnrollWords(HubException? error) => error switch
    {
        { Kind: HubErrorKind.Refusal, Status: 403 } => error.HubWords?.Contains("owner device", StringComparison.OrdinalIgnoreCase) == true
            ? "Your hub does not know this phone. Add it on your Mac."
            : CodeDidNotWork,
        { Kind: HubErrorKind.Refusal, Status: 429 } => "Too many wrong codes. Wait an hour, or make a new code.",
        _ => error!.Message
    };
}
