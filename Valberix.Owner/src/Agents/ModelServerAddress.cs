using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Valberix.Owner.Agents;

/// <summary>
/// The wording of the refusals a model account or a server check can give, with the
/// names of the provider, the agent or the model filled in where they are known.
/// </summary>
public static class ModelAccountWords
{
    /// <summary>The words for a model name not on the provider's listing.</summary>
    public static string NoSuchModel(string model, Reads.ModelProvider provider)
        => provider == Reads.ModelProvider.Own
            ? "Your model server has no model named " + model + "."
            : Reads.ModelProviders.Label(provider) + " has no model named " + model + ".";

    /// <summary>
    /// The words for a server check's refusal code; null for an unknown code, or for
    /// not_offered when the provider, model or agent name is missing.
    /// </summary>
    public static string Check(string code, System.Collections.Generic.IReadOnlyDictionary<string, string> names = null)
    {
        // Here too, a name key that is present with a null value counts as missing.
        return code switch
        {
            "no_answer" => "This server does not answer.",
            "open_server" => "This server answers with no key, and more than one agent can reach it.",
            "no_tool_call" => "No model here passed a tool call.",
            "small_context" => "Its context is smaller than 64,000 tokens.",
            "no_key" => "The vault gave no key for this account.",
            "key_refused" => "The provider refused the key.",
            "not_offered" => names != null
                && names.TryGetValue("provider", out var provider) && provider != null
                && names.TryGetValue("model", out var model) && model != null
                && names.TryGetValue("agent", out var agent) && agent != null
                ? provider + " has no model named " + model + ". Delete " + agent
                  + ", then add it again with another model."
                : null,
            _ => null,
        };
    }
}

/// <summary>
/// Where a model account's server is: accepted or a named reason, never repaired.
/// An address is http:// or https:// with a host, optional port and optional path,
/// nothing else, and a plain http:// is taken only over Tailscale or this machine.
/// </summary>
public static partial class ModelServerAddress
{
    /// <summary>The longest address accepted.</summary>
    public const int Most = 200;

    /// <summary>
    /// The address as written back (lower-cased scheme and host, no trailing slash,
    /// /v1 when there is no path) or the reason it is refused. Trimmed at the ends only.
    /// </summary>
    public static ModelServerAddressResult Check(string typed)
    {
        var address = Valberix.Owner.Vault.FoundationText.Trim(typed);
        var refusal = ModelServerAddressResult.Fail(new ModelAccountRefusal("address"));
        // The length is checked after trimming, so spaces around a 200-character address are
        // allowed.
        if (address.Length > Most || address.Length == 0) return refusal;
        // "Printable ASCII, no spaces, no # ? @ \ — checked before anything is parsed."
        if (address.Any(c => (uint)(c - 0x21) > 0x5D || c is '#' or '?' or '@' or '\\')) return refusal;

        var colon = address.IndexOf("://", StringComparison.Ordinal);
        // A "://" at the very start leaves no scheme, and a missing one gives -1. Both are
        // refused.
        if (colon <= 0) return refusal;
        var scheme = address[..colon].ToLowerInvariant();
        if (scheme != "http" && scheme != "https") return refusal;

        var rest = address[(colon + 3)..];
        var slash = rest.IndexOf('/');
        var authority = slash < 0 ? rest : rest[..slash];
        var path = slash < 0 ? "" : rest[slash..];
        if (authority.Length == 0 || !PathShape().IsMatch(path)) return refusal;

        string host;
        string port;
        bool bracketed;
        if (authority[0] == '[')
        {
            var close = authority.IndexOf(']');
            if (close < 0) return refusal;
            // The host is lower-cased before the IPv6 check, which takes only lower-case hex
            // digits. Without this, "[::A]" would be refused.
            host = authority[1..close].ToLowerInvariant();
            if (host.Length == 0 || !host.Contains(':')) return refusal;   // "[]" and "[host]" both refused
            var after = authority[(close + 1)..];
            // "[::1]" with nothing after it has no port. Anything after ']' other than a colon,
            // such as "[::1]x", is refused.
            if (after.Length == 0) { port = null; }
            else if (after[0] == ':') port = after[1..];
            else return refusal;
            bracketed = true;
        }
        else
        {
            if (authority.IndexOfAny(['[', ']']) >= 0) return refusal;
            var portColon = authority.IndexOf(':');
            if (portColon < 0) { host = authority.ToLowerInvariant(); port = null; }
            else
            {
                // A second colon means an unbracketed IPv6 literal or a stray colon. Either is
                // refused, because IPv6 must be bracketed here.
                if (authority.IndexOf(':', portColon + 1) >= 0) return refusal;
                host = authority[..portColon].ToLowerInvariant();
                port = authority[(portColon + 1)..];
            }
            if (host.Length == 0) return refusal;
            bracketed = false;
        }

        int? writtenPort = null;
        if (port is { Length: > 0 })
        {
            // ASCII digits only; NumberStyles.None also refuses a sign or space, and a
            // number too large for an int is refused, not repaired.
            if (port.AsSpan().IndexOfAnyExcept("0123456789") >= 0
                || !int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out var p)
                || p is <= 0 or > 65535) return refusal;
            // The port is written back from this number, so leading zeros are dropped: ":0080"
            // becomes ":80".
            writtenPort = p;
        }

        // Only an unbracketed host can parse here, because a bracketed one holds a colon and fails
        // the digit test. This value also decides the loopback and Tailscale tests below.
        var v4 = TryParseIPv4(host);
        if (bracketed)
        {
            if (!TryParseIPv6(host, out _)) return refusal;
        }
        else if (!v4.HasValue && !HostShape().IsMatch(host)) return refusal;

        // Plain http reaches only Tailscale or the agent's own machine.
        if (scheme == "http" && !IsLoopbackHost(host, v4)
            && !host.EndsWith(".ts.net", StringComparison.Ordinal)
            && !(v4.HasValue && IsTailscale(v4.Value)))
            return ModelServerAddressResult.Fail(new ModelAccountRefusal("plain_http"));

        var written = (bracketed ? "[" + host + "]" : host)
                    + (writtenPort is { } wp ? ":" + wp.ToString(CultureInfo.InvariantCulture) : "");
        var cleanPath = path.TrimEnd('/');
        var result = scheme + "://" + written + (cleanPath.Length == 0 ? "/v1" : cleanPath);
        // The result is measured again because "/v1" is added after the first length check. A
        // 199-character address with no path comes out at 202 characters and is refused.
        return result.Length <= Most ? ModelServerAddressResult.Ok(result) : refusal;
    }

    // Loopback host: localhost, 127.0.0.0/8, ::1, bracketed or not. No DNS. An
    // IPv4-mapped ::ffff: host is not loopback.
    public static bool IsLoopback(string host)
    {
        var lowerHost = host.ToLowerInvariant();
        if (lowerHost.Length >= 2 && lowerHost[0] == '[' && lowerHost[^1] == ']')
        {
            var inner = lowerHost[1..^1];
            if (!inner.Contains(':') || inner.IndexOfAny(['[', ']']) >= 0) return false;
            lowerHost = inner;
        }
        return IsLoopbackHost(lowerHost, TryParseIPv4(lowerHost));
    }

    /// <summary>
    /// The lower-cased host of an address, without brackets or user info; null when
    /// the scheme, host or port cannot be read.
    /// </summary>
    public static string Host(string address)
    {
        var colon = address.IndexOf("://", StringComparison.Ordinal);
        if (colon <= 0 || !SchemeShape().IsMatch(address[..colon])) return null;

        var rest = address[(colon + 3)..];
        // Unlike Check, this reader takes any well-formed scheme, and the authority also stops at
        // a query or a fragment.
        var end = rest.AsSpan().IndexOfAny('/', '?', '#');
        var authority = end < 0 ? rest : rest[..end];
        foreach (var c in authority)
            if (c <= ' ' || c >= 127 || c == '\\') return null;

        var at = authority.LastIndexOf('@');
        if (at >= 0) authority = authority[(at + 1)..];
        if (authority.Length == 0) return null;

        string host;
        string port;
        if (authority[0] == '[')
        {
            var close = authority.IndexOf(']');
            // This refuses both a missing ']' and an empty "[]".
            if (close <= 1) return null;
            host = authority[1..close].ToLowerInvariant();
            if (host.IndexOfAny(['[', ']']) >= 0 || !TryParseIPv6(host, out _)) return null;
            var after = authority[(close + 1)..];
            if (after.Length == 0) port = null;
            else if (after[0] == ':') port = after[1..];
            else return null;
        }
        else
        {
            if (authority.IndexOfAny(['[', ']']) >= 0) return null;
            var portColon = authority.IndexOf(':');
            if (portColon < 0) { host = authority.ToLowerInvariant(); port = null; }
            else
            {
                if (authority.IndexOf(':', portColon + 1) >= 0) return null;
                host = authority[..portColon].ToLowerInvariant();
                port = authority[(portColon + 1)..];
            }
        }
        if (host.Length == 0) return null;

        if (port is { Length: > 0 }
            && (port.AsSpan().IndexOfAnyExcept("0123456789") >= 0
                || !int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                || number is <= 0 or > 65535)) return null;
        return host;
    }

    private static bool IsLoopbackHost(string lowerHost, (int A, int B, int C, int D)? v4)
    {
        if (lowerHost == "localhost") return true;
        // An IPv4 host is judged by its first number alone: every 127.x.y.z is loopback, and no
        // other IPv4 address is.
        if (v4.HasValue) return v4.Value.A == 127;
        return TryParseIPv6(lowerHost, out var ip) && IPAddress.IPv6Loopback.Equals(ip);
    }

    /// <summary>Tailscale's address range, 100.64.0.0/10.</summary>
    private static bool IsTailscale((int A, int B, int C, int D) v4) => v4.A == 100 && v4.B is >= 64 and <= 127;

    private static (int A, int B, int C, int D)? TryParseIPv4(string host)
    {
        var parts = host.Split('.');
        // There must be exactly four dotted parts, so "1.2.3" and "1.2.3.4.5" are not IPv4 here.
        if (parts.Length != 4) return null;
        Span<int> values = stackalloc int[4];
        for (var i = 0; i < 4; i++)
        {
            var part = parts[i];
            // 1-3 ASCII digits, no leading zero (so none octal), each of 0 to 255.
            if (part.Length is 0 or > 3
                || (part.Length > 1 && part[0] == '0')
                || part.AsSpan().IndexOfAnyExcept("0123456789") >= 0
                || !int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                || value > 255) return null;
            values[i] = value;
        }
        return (values[0], values[1], values[2], values[3]);
    }

    /// <summary>
    /// An IPv6 literal of lower-case hex digits, colons and dots, as IPAddress.TryParse
    /// reads it; a dotted tail must itself be a plain IPv4 address.
    /// </summary>
    private static bool TryParseIPv6(string lowerHost, out IPAddress ip)
    {
        ip = null;
        // A literal (a colon), from ASCII hex digits, colons and dots, reaches
        // IPAddress.TryParse; that decides everything else.
        if (lowerHost.Length == 0 || !lowerHost.Contains(':')
            || lowerHost.AsSpan().IndexOfAnyExcept("0123456789abcdef:.") >= 0) return false;
        if (lowerHost.Contains('.'))
        {
            // A dotted tail on an IPv6 literal is refused unless it parses as IPv4.
            var colon = lowerHost.LastIndexOf(':');
            if (colon < 0 || TryParseIPv4(lowerHost[(colon + 1)..]) is null) return false;
        }
        // The family test stops anything IPAddress.TryParse reads as IPv4 from counting as IPv6.
        return IPAddress.TryParse(lowerHost, out ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
    }

    /// <summary>
    /// A scheme: ASCII letter, then letters, digits, plus, hyphen, period.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z][A-Za-z0-9+\-.]*\z", RegexOptions.CultureInvariant)]
    private static partial Regex SchemeShape();
    /// <summary>
    /// A path: '/'-led segments of unreserved characters, with an optional trailing slash.
    /// </summary>
    [GeneratedRegex(@"\A(?:/[A-Za-z0-9._~-]+)*/?\z", RegexOptions.CultureInvariant)]
    private static partial Regex PathShape();
    /// <summary>
    /// A host: DNS labels, alphanumeric at each end.
    /// </summary>
    [GeneratedRegex(@"\A[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?(?:\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)*\z", RegexOptions.CultureInvariant)]
    private static partial Regex HostShape();
}

/// <summary>
/// A refusal code with the names its sentence may need. Two refusals are equal when their codes and
/// names match ordinally, whatever the order of the names.
/// </summary>
public sealed class ModelAccountRefusal : IEquatable<ModelAccountRefusal>
{
    public string Code { get; }
    public IReadOnlyDictionary<string, string> Names { get; }

    public ModelAccountRefusal(string code, IReadOnlyDictionary<string, string> names = null)
    {
        Code = code ?? throw new ArgumentNullException(nameof(code));
        // The names are copied into a new ordinal dictionary, so later changes to the caller's
        // dictionary never reach this refusal. A null or empty one shares a single empty instance.
        Names = names is { Count: > 0 }
            ? new Dictionary<string, string>(names, StringComparer.Ordinal)
            : EmptyNames;
    }

    private static readonly IReadOnlyDictionary<string, string> EmptyNames =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// The sentence for this refusal's code and names; null when the code has none or
    /// a name it needs is missing.
    /// </summary>
    public string Words => Sentence(Code, Names);

    /// <summary>
    /// The sentence for a refusal code, with the server, agent or provider named where
    /// the code needs them; null for an unknown code or when a needed name is missing.
    /// </summary>
    public static string Sentence(string code, IReadOnlyDictionary<string, string> names = null)
    {
        // A key that is present with a null value counts as missing, so a code that needs it gives
        // null.
        string Name(string key) => names is not null && names.TryGetValue(key, out var value) ? value : null;
        string key;
        // A code whose names are missing fails its when clause and falls through to null.
        return code switch
        {
            "plain_http" => "Plain http works only over Tailscale or on the agent's own server. Use that machine's Tailscale address, or https.",
            "address" => "Write the address as http:// or https://, then the host, and a port and a path if it has them.",
            "pooled" => "The fleet manager may give this key. Set it to You alone in Settings › Secrets, then save again.",
            "placement" => "Valberix no longer has this key or address. Start again from Add agent.",
            "open" when (key = Name("server")) is not null =>
                key + " has an agent on a model server with no key, so it takes no other agent. Choose another server.",
            "change" when Name("agent") is { } agent && Name("provider") is { } provider =>
                agent + " stays on " + provider + ". For another AI, add a new agent.",
            "change_server" when Name("agent") is { } agent =>
                agent + " stays on its model server. For another AI, add a new agent.",
            "mac" when Name("server") is { } server && Name("provider") is { } provider =>
                server + " is a Mac. An agent on " + provider + " needs a Linux server: choose another one.",
            "older" when (key = Name("server")) is not null =>
                key + " runs an older Valberix that cannot do this yet. It updates itself when it has no job; then try again.",
            _ => null,
        };
    }

    public bool Equals(ModelAccountRefusal other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // With equal counts, finding every key with an equal value means both name sets are the
        // same, in any order.
        if (!string.Equals(Code, other.Code, StringComparison.Ordinal) || Names.Count != other.Names.Count) return false;
        foreach (var (key, value) in Names)
            if (!other.Names.TryGetValue(key, out var theirs) || !string.Equals(value, theirs, StringComparison.Ordinal)) return false;
        return true;
    }

    public override bool Equals(object obj) => obj is ModelAccountRefusal other && Equals(other);

    /// <summary>
    /// Entry hashes are combined with XOR, so the order in which the dictionary yields its entries
    /// does not change the hash. This matches Equals, which ignores order.
    /// </summary>
    public override int GetHashCode()
    {
        var nameHash = 0;
        foreach (var (key, value) in Names)
            nameHash ^= System.HashCode.Combine(StringComparer.Ordinal.GetHashCode(key),
                value is null ? 0 : StringComparer.Ordinal.GetHashCode(value));
        return System.HashCode.Combine(StringComparer.Ordinal.GetHashCode(Code), Names.Count, nameHash);
    }

    /// <summary>
    /// object.Equals deals with null on either side: two nulls are equal, and one null is unequal.
    /// </summary>
    public static bool operator ==(ModelAccountRefusal left, ModelAccountRefusal right) => Equals(left, right);
    public static bool operator !=(ModelAccountRefusal left, ModelAccountRefusal right) => !Equals(left, right);
    /// <summary>
    /// This shows how many names there are, not their values.
    /// </summary>
    public override string ToString() => $"ModelAccountRefusal {{ Code = {Code}, NamesCount = {Names.Count} }}";
}
