namespace Valberix.Owner.Reads;

using System.Text;
using System.Text.Unicode;

/// <summary>The lane's own in-band request to the person: kind and purpose, plus url, code or command when the agent knows them.</summary>
public sealed record JobPrompt(string Kind, string Purpose, string? Url = null, string? Code = null, string? Command = null)
{
    /// <summary>A browser-door prompt's sign-in URL, proven safe, with its journey pinned to the origin the door's own <see cref="Purpose"/> answers for. Today the only door's only trusted origin is <c>auth.openai.com</c> (the codex login).</summary>
    public Uri? SignInUrl => Kind == "open_url" && Purpose == "codex_login" && Url is { } u ? SignInLinks.Of(u, ["auth.openai.com"]) : null;

    /// <summary>A terminal prompt's ready terminal line, proven safe (non-empty, ≤ 1,000 UTF-8 bytes, no control character) under its own purpose.</summary>
    public string? TerminalCommand => Kind == "terminal" && Purpose == "claude_login" && Command is { Length: > 0 } c && Encoding.UTF8.GetByteCount(c) <= 1000
        && !c.Any(char.IsControl) ? c : null;

    /// <summary>The device-code prompt's own code, if it has the device-code shape.</summary>
    public string? DeviceCode => Code is { } c && ServerNames.DeviceCode().IsMatch(c) ? c : null;

    /// <summary>
    /// Replaces the record's generated ToString, which would print every member. Only Kind and
    /// Purpose appear, so logging a prompt leaves out its Url, Code and Command. New members stay
    /// out of the text unless added here.
    /// </summary>
    public override string ToString() => $"JobPrompt {{ Kind = {Kind}, Purpose = {Purpose} }}";
}
