namespace Valberix.Setup.Agents;

/// <summary>The part of a sign-in page that belongs to the sign-in and not to the wizard holding it: which provider the
/// page gives a sign-in for, what the page says about itself, and what the panel's one line reads.</summary>
public static class SignIn
{
    /// <summary>The provider a runtime signs in to, as the wizard names it. Any other runtime is shown with its first
    /// letter raised.</summary>
    public static string? ProviderName(string? runtime) => runtime switch {
        "claude" => "Claude Code",
        "codex" => "Codex",
        "grok" => "Grok Build",
        _ => runtime is { Length: > 0 } r ? char.ToUpperInvariant(r[0]) + r[1..].ToLowerInvariant() : runtime,
    };

    /// <summary>The steps when the page shows a code and the owner pastes it back, in the order the owner meets them.
    /// The page is written as the address it is opened at.</summary>
    public static IReadOnlyList<string> PasteSteps(Uri page) => [
        $"Open [the sign-in page]({page.OriginalString})",
        "Sign in, then copy the code it shows",
    ];

    /// <summary>The steps when the owner enters a code shown here, in the same words as <see cref="PasteSteps"/>.</summary>
    public static IReadOnlyList<string> DeviceCodeSteps(Uri page) => [
        $"Open [the sign-in page]({page.OriginalString})",
        "Sign in, then enter this code",
    ];

    /// <summary>One provider's line as its sign-in panel reads — working while it is brought up, then what
    /// <see cref="Valberix.Owner.Reads.MachineStatus"/> reads back. <paramref name="alreadySaid"/> keeps the line from
    /// repeating that the server is signed out. Refusal, and what is read out of the page, are not here: those are
    /// <see cref="Page"/>'s.</summary>
    public static SignInLine? Line(Valberix.Owner.Reads.MachineStatus machine, bool working, bool alreadySaid = false, string? provider = null) {
        // Working reads before the signed-out test: signing out clears these files, so the test alone turns "Signing in…"
        // into "Not signed in on this server." on the very next reading.
        if (working) return new("Working…", false);
        // An explicit provider wins over the machine's own sign-in runtime. With neither, there is
        // no line.
        if ((provider ?? machine.SignInRuntime) is not { } p) return null;
        Valberix.Owner.Reads.MachineLogin? state = machine.LoginOf(p);
        // An open login shows its own summary before the signed-out test, and it is never flagged
        // as a failure.
        if (state?.IsOpen == true) return new(state.Summary, false);
        // If the machine is not signed out of this provider, there is nothing to report.
        if (!machine.SignedOut(p)) return null;
        // A failed login shows only once the server is signed out, and this is the only line
        // flagged true.
        if (state?.IsFailure == true) return new(state.Summary, true);
        // alreadySaid drops only this plain line; a failure line above still shows.
        return alreadySaid ? null : new("Not signed in on this server.", false);
    }

    /// <summary>One provider's page: a job waiting on the owner is read first, an open login on the machine otherwise.
    /// <paramref name="sentFrom"/> passes on to <see cref="Valberix.Owner.Reads.MachineLogin.CodeOnItsWay"/>.</summary>
    public static SignInPage Page(string provider, Valberix.Owner.Reads.ServerJob? job, Valberix.Owner.Reads.MachineStatus? machine, double? sentFrom, string? refusal) {
        // Never null here: a non-null provider comes back named or with its first letter raised,
        // and an empty one gives an empty name.
        string name = ProviderName(provider)!;
        string signing = $"Signing in to {name}";
        // Only a job in the needs_owner state lends its prompt; a job in any other state is
        // ignored.
        Valberix.Owner.Reads.JobPrompt? owed = job?.State == "needs_owner" ? job.Prompt : null;
        Valberix.Owner.Reads.MachineLogin? state = machine?.LoginOf(provider) is { IsOpen: true } open ? open : null;
        // The link and the code each prefer the job's prompt and fall back to the open login
        // separately, so they can come from different sources.
        Uri? page = owed?.SignInUrl ?? state?.SignInUrl;
        string? device = owed?.DeviceCode ?? state?.DeviceCode;
        // This is tested before the link. While a code is on its way or the login is signing_in,
        // the page waits and shows no link, even when one is known.
        if (state?.CodeOnItsWay(sentFrom) == true || state?.State == "signing_in")
            return new(signing, true, null, [], false, null, refusal);
        if (page != null) {
            // Paste steps appear only when the open login waits for a code. A link from the job
            // alone gets device-code steps, and a paste page never shows the device code.
            bool asks = state?.WaitsForCode == true;
            return new($"Sign in to {name}", false, page, asks ? PasteSteps(page) : DeviceCodeSteps(page), asks,
                ShownCode: asks ? null : device, Refusal: refusal);
        }
        // With no link, an open login that is signing out says so and anything else reads as
        // starting; both wait on the server.
        return new(state?.IsSigningOut == true ? $"Signing out of {name}" : "Starting the sign-in",
            true, null, [], false, null, refusal);
    }
}

/// <summary>What a sign-in page says about itself, without the wording: its heading, whether it is waiting on the
/// server, the page the browser is sent to and the steps there, whether the owner pastes a code back or is shown one,
/// and the refusal to show.</summary>
public sealed record SignInPage(string Title, bool Waits, Uri? Link, IReadOnlyList<string> Steps,
    bool AsksCode, string? ShownCode, string? Refusal)
{
    public const string CodePlaceholder = "Paste the code";

    /// <summary>Leaves the link and the shown code out, so neither ends up where the page is printed.</summary>
    public override string ToString() =>
        $"SignInPage {{ Title = {Title}, Waits = {Waits}, Link = {(Link is null ? "none" : "(not shown)")}, AsksCode = {AsksCode}, "
        + $"ShownCode = {(ShownCode is null ? "none" : "(not shown)")} }}";
}
