/*
 * Holds the state of the form that adds this PC to a hub, and decides when a typed code should be
 * sent. Typed keeps whatever was typed, but asks for a send only when PairingCode.Whole yields a
 * complete code. Answered clears the code on success or keeps the problem on failure. The hub
 * overload then passes the kept code back through Typed.
 */
namespace Valberix.Core;

/// <summary>Add this PC. The pure half: what printed, whether the code pressed itself in, what
/// the desktop form says when it finishes. What it sends is the reader's half.</summary>
public sealed record EnrollForm
{
    public string Code { get; init; } = "";
    public string Sent { get; init; } = "";
    public bool Working { get; init; }
    public string? Problem { get; init; }

    public (EnrollForm Form, bool Send) Typed(string code, Uri hub)
    {
        EnrollForm form = this with { Code = code };
        string? whole = PairingCode.Whole(code, hub);
        // A code equal to Sent is not sent again while Sent stays unchanged, so retyping the same
        // code after a failure returns false.
        if (whole == null || whole == Sent || Working) return (form, false);
        return (form with { Sent = whole, Working = true, Problem = null }, true);
    }

    public EnrollForm Again() => this with { Working = true, Problem = null };

    public EnrollForm Answered(string? problem) => problem == null
        ? this with { Code = "", Working = false, Problem = null }
        : this with { Working = false, Problem = problem };

    public (EnrollForm Form, bool Send) Answered(string? problem, Uri hub)
    {
        EnrollForm form = Answered(problem);
        return problem == null ? (form, false) : form.Typed(form.Code, hub);
    }

    /// <summary>
    /// True only when idle, the typed letters equal the last code sent, and the problem is not a
    /// refused-code message.
    /// </summary>
    public bool ShowsTryAgain =>
        !Working && PairingCode.Letters(Code) is { } letters && letters == Sent && !RefusedCode(Problem);

    public const string Title = "Add this PC";
    public const string Heading = "The code";
    public const string Placeholder = "XXXX-XXXX";
    public const string Footer = "In the Mac app: Settings, Servers, Add device, New code. The code works for ten minutes and once.";

    public static bool RefusedCode(string? words) =>
        words == "This code did not work. Make a new one on your Mac." || (words?.StartsWith("Too many wrong codes", StringComparison.Ordinal) ?? false);
}
