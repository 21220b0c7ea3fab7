using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Valberix.Core;

namespace Valberix.Owner.Vault;

public enum SecretKind
{
    Login,
    ApiKey,
}

public static class SecretKinds
{
    /// <summary>
    /// Any kind other than ApiKey, including default(SecretKind), is spelled "login".
    /// </summary>
    public static string Word(this SecretKind kind) => kind switch
    {
        SecretKind.ApiKey => "api_key",
        _ => "login",
    };
}

/// <summary>
/// One secret the owner adds, before it becomes a line in the central
/// vault: a login — an address, a user name, a password, and optionally an
/// authenticator seed — or an API key — an optional service address, the
/// key, and the VARIABLE NAME it is read under. The title is the site's
/// host and the user name ("example.com · you@example.com") or the
/// variable name alone.
/// </summary>
public sealed partial class LoginSecret
{
    public SecretKind Kind { get; set; }
    /// <summary>The address (login), or an API key's service address.</summary>
    public string Url { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>The authenticator seed (login only).</summary>
    public string Totp { get; set; } = "";
    /// <summary>The variable's name (API key only).</summary>
    public string Env { get; set; } = "";

    /// <summary>
    /// Caps titles and variable names. VariableShape's {0,59} after a first letter gives the same
    /// 60.
    /// </summary>
    public const int MaxLabel = 60;
    public const int MaxCatalog = 256;

    /// <summary>
    /// The most bytes a value may have so that its sealed copy still fits
    /// 16 KiB (<see cref="AgeSeal.LongestSealed"/>).
    /// </summary>
    public static readonly int MaxValueBytes =
        AgeSeal.LongestSealed(16384);

    public const string NoUserName = "Give the user name.";
    public const string NoPassword = "Give the password.";
    public const string NoAddress =
        "Give an address that starts with http:// or https://, with a host and no user name.";
    public const string NoSeed =
        "The authenticator seed can have only the letters A to Z and the digits 2 to 7, or be an otpauth:// address with such a secret.";
    public const string NoKey = "Give the key.";
    public const string NoServiceAddress =
        "Give a service address that starts with http:// or https://, with a host and no user name, or no address.";
    public const string NoFingerprint =
        "The central vault takes a value only with a fingerprint, and this one has none: it has fewer than 8 characters or holds white space. Nothing was sent.";
    public const string ProviderLogin =
        "This address is an AI provider's own sign-in site, and Valberix Vault keeps no login for it: you sign in there with your own account. Nothing was sent.";
    public const string ProviderKey =
        "This service address is an AI provider's own sign-in site, and Valberix Vault takes no key with it. Give the address of the service's API, or no service address. Nothing was sent.";

    public static string NoVariable(int most) =>
        $"Give a variable name of 1 to {most} characters: the letters A to Z, the digits and _, with a letter first.";

    /// <summary>A key under a name that a session sets itself is refused.</summary>
    public static string ReservedName(string name) =>
        $"{name} is a name that a session sets itself. Give another name.";

    public static string TooLong(int most) =>
        $"This secret is too long: a vault's sealed copy takes at most {most} bytes.";

    /// <summary>
    /// The password is never trimmed, so edge spaces stay part of the value. Env is uppercased, so
    /// "my_key" is checked as "MY_KEY".
    /// </summary>
    private (string Name, string Url, string Totp, string Env) Trimmed =>
        (FoundationText.Trim(Username), FoundationText.Trim(Url),
         FoundationText.Trim(Totp), FoundationText.Trim(Env).ToUpperInvariant());

    /// <summary>"example.com · you@example.com" (the site's host, in lower
    /// case, and the user name), or the variable name alone, capped at
    /// <see cref="MaxLabel"/> runes, a broken host counting as its own
    /// text.</summary>
    public string Title
    {
        get
        {
            var t = Trimmed;
            if (Kind != SecretKind.Login)
            {
                return t.Env;
            }
            // When there is no address or no authority, the raw address text stands in for the
            // host.
            string whole =
                (WebAddress.Parse(t.Url)?.Host?.ToLowerInvariant() ?? t.Url)
                + " · " + t.Name;
            // Counting runes keeps a surrogate pair whole. With 70 runes, the first 59 plus "…"
            // make 60.
            var runes = whole.EnumerateRunes().ToList();
            return runes.Count <= MaxLabel
                ? whole
                : string.Concat(runes.Take(MaxLabel - 1).Select(r => r.ToString())) + "…";
        }
    }

    /// <summary>The variable's name, trimmed and in upper case; null for a
    /// login.</summary>
    public string Variable => Kind == SecretKind.ApiKey ? Trimmed.Env : null;

    /// <summary>The service address's origin: https, its ASCII host and its
    /// port — or null for a login, an address that is no address, a scheme
    /// other than https, or a host beyond ASCII.</summary>
    public string TableAddress
    {
        get
        {
            string url = Trimmed.Url;
            return Kind == SecretKind.ApiKey && IsAddress(url)
                && WebAddress.Parse(url) is { Scheme: "https" } address
                && address.AsciiHost is { } host
                    ? "https://" + host + (address.Port is { } port ? ":" + port : "")
                    : null;
        }
    }

    /// <summary>Why this secret cannot be stored, or null when it can.</summary>
    public string Problem
    {
        get
        {
            var t = Trimmed;
            switch (Kind)
            {
                case SecretKind.Login:
                    if (t.Name.Length == 0) return NoUserName;
                    // The untrimmed password is tested, so a password of only spaces counts as
                    // given.
                    if (Password.Length == 0) return NoPassword;
                    if (!IsAddress(t.Url)) return NoAddress;
                    if (t.Totp.Length > 0 && !IsSeed(t.Totp)) return NoSeed;
                    break;
                case SecretKind.ApiKey:
                    // Shape is checked before the reserved list, so a misshapen name gets the
                    // shape message.
                    if (!IsVariable(t.Env)) return NoVariable(MaxLabel);
                    if (IsReserved(t.Env)) return ReservedName(t.Env);
                    if (Password.Length == 0) return NoKey;
                    if (t.Url.Length > 0 && !IsAddress(t.Url)) return NoServiceAddress;
                    break;
            }
            byte[] line;
            try { line = Line(t); }
            catch (ArgumentException) { return TooLong(MaxValueBytes); }
            try
            {
                return line.Length <= MaxValueBytes ? null : TooLong(MaxValueBytes);
            }
            finally
            {
                // The line holds the password, so it is zeroed whichever way the check ends.
                CryptographicOperations.ZeroMemory(line);
            }
        }
    }

    /// <summary>
    /// Why this secret must not be sent to the central vault, or null when
    /// it may be sent (or when <see cref="Problem"/> already refuses it): a
    /// value without a printable fingerprint is refused, and so is an
    /// address on an AI provider's own sign-in site
    /// (<see cref="ProviderSites"/>).
    /// </summary>
    public string VaultProblem
    {
        get
        {
            // Null here does not mean sendable; callers must check Problem first.
            if (Problem is not null) return null;
            byte[] value = Value();
            try
            {
                if (SecretFingerprint.Printable(value).Count == 0) return NoFingerprint;
            }
            finally { CryptographicOperations.ZeroMemory(value); }
            string address = Trimmed.Url;
            if (address.Length > 0
                && WebAddress.Parse(address)?.Host is { } host
                && ProviderSites.Contains(host))
            {
                // Any kind other than Login gets the key message.
                return Kind != SecretKind.Login ? ProviderKey : ProviderLogin;
            }
            return null;
        }
    }

    /// <summary>
    /// The secret's value in the exact shape the vault expects: password,
    /// the seed when there is one, the address when there is one, the user
    /// name — with sorted keys. An API key stores an empty user name. Only a
    /// secret whose <see cref="Problem"/> is null has a value.
    /// </summary>
    public byte[] Value()
    {
        // Value builds the line only after Problem passes.
        if (Problem is not null) throw new InvalidOperationException("this secret has a problem");
        return Line(Trimmed);
    }

    // The JSON is assembled by hand, its keys sorted.
    private byte[] Line((string Name, string Url, string Totp, string Env) t)
    {
        // Keys come in sorted order: password, totp, url, username. An API key "k" with no address
        // gives {"password":"k","username":""}.
        var line = new StringBuilder($"{{\"password\":{CanonicalJson.Quote(Password)}");
        if (Kind == SecretKind.Login && t.Totp.Length > 0)
        {
            // The seed is stored trimmed but otherwise as typed; an otpauth address is kept whole.
            line.Append($",\"totp\":{CanonicalJson.Quote(t.Totp)}");
        }
        if (Kind == SecretKind.Login || t.Url.Length > 0)
        {
            // A login always has a url here, because Problem demands an address; an API key has
            // one only when it was given.
            line.Append($",\"url\":{CanonicalJson.Quote(t.Url)}");
        }
        line.Append($",\"username\":{CanonicalJson.Quote(Kind == SecretKind.Login ? t.Name : "")}");
        line.Append('}');
        return Encoding.UTF8.GetBytes(line.ToString());
    }

    /// <summary>
    /// A web address: an https or http scheme and a host, with no user
    /// name. The split is <see cref="WebAddress"/>'s.
    /// </summary>
    internal static bool IsAddress(string text)
    {
        if (WebAddress.Parse(text) is { Scheme: "https" or "http", Host.Length: > 0 } address
            && !address.HasUser)
        {
            return true;
        }
        return false;
    }

    public static bool IsVariable(string text) => VariableShape().IsMatch(text);

    public static bool IsReserved(string text) => ReservedShape().IsMatch(text);

    /// <summary>
    /// The authenticator seed, uppercased, white space, dashes and "="
    /// dropped, then RFC 4648 base32: a non-empty run of A to Z and 2 to 7,
    /// or an otpauth:// address whose secret is such a run.
    /// </summary>
    internal static bool IsSeed(string value)
    {
        string text = value;
        if (value.StartsWith("otpauth://", StringComparison.Ordinal))
        {
            // The fragment is dropped before the query is read.
            string body = value.Split('#', 2)[0];
            int query = body.IndexOf('?');
            text = "";
            // Only the first "secret" pair counts. With no query, or no such pair, the text stays
            // "" and the seed is refused.
            foreach (var pair in query < 0 ? [] : body[(query + 1)..].Split('&'))
            {
                var parts = pair.Split('=', 2);
                // Names are decoded, so "secre%74" also matches.
                if (Decoded(parts[0]) == "secret")
                {
                    text = parts.Length > 1 ? Decoded(parts[1]) : "";
                    break;
                }
            }
        }
        // Uppercasing accepts lower-case seeds. White space, '-' (45) and '=' (61) are dropped, so
        // "ab-cd 23==" is read as "ABCD23".
        var letters = text.ToUpperInvariant().EnumerateRunes()
            .Where(r => !SecretFingerprint.IsWhitespace(r) && r.Value is not (45 or 61))
            .ToList();
        // 65–90 are A–Z and 50–55 are '2'–'7'. A text that is empty after dropping is refused.
        return letters.Count > 0 && letters.All(r => r.Value is >= 65 and <= 90 or >= 50 and <= 55);
    }

    /// <summary>
    /// '+' is read as a space, as in form encoding; IsSeed then drops that space.
    /// </summary>
    private static string Decoded(string part) => Uri.UnescapeDataString(part.Replace('+', ' '));

    /// <summary>
    /// Input is already uppercased, so only upper case needs matching: 1 to 60 characters, with a
    /// letter first.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"\A[A-Z][A-Z0-9_]{0,59}\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex VariableShape();

    /// <summary>
    /// The names a session sets itself: the container prefixes and the
    /// fixed list.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"\A(?:(?:FLEET|BWS|LD|DYLD|ANTHROPIC|CLAUDE|CODEX)_[A-Z0-9_]*|PATH|HOME|SHELL|USER|LOGNAME|TMPDIR|TERM|PWD|IFS|ENV|BASH_ENV|ZDOTDIR|NODE_OPTIONS|PYTHONPATH|PYTHONHOME)\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ReservedShape();
}
