using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valberix.Setup.Network;

/// <summary>The tailnet owner policy document as HuJSON: comments, trailing commas and nothing else.</summary>
/// <remarks>Its own reader: it reports where the top level is, hands back a document that parses,
/// and does not interpret a document that does not.</remarks>
public static class FleetPolicy
{
    /// <summary>The tag owner line that the policy must carry.</summary>
    public static readonly string TagLine = "\"tag:valberix\": [\"autogroup:admin\"]";

    /// <summary>Every grant a member must travel on: the owners to the tag, and the tag to itself
    /// on the hub's ports.</summary>
    public static readonly IReadOnlyList<Grant> Grants =
    [
        new(TailscaleApi.Owners, ["tag:valberix"], TailscaleApi.Ports),
        new(["tag:valberix"], ["tag:valberix"], TailscaleApi.HubPorts),
    ];

    /// <summary>One grant in this CLI's own shape, with its policy text.</summary>
    public sealed record Grant(
        IReadOnlyList<string> Src,
        IReadOnlyList<string> Dst,
        IReadOnlyList<string> Ip)
    {
        public string Text =>
            "{\"src\": " + List(Src) + ", \"dst\": " + List(Dst) + ", \"ip\": " + List(Ip) + "}";
        static string List(IReadOnlyList<string> values) =>
            "[" + string.Join(", ", values.Select(v => "\"" + v + "\"")) + "]";
    }

    /// <summary>What a tailnet still needs before a member may run: the tag owner entry and the
    /// grants not yet covered.</summary>
    public sealed record Needs(bool Tag, IReadOnlyList<Grant> Grants)
    {
        public bool IsEmpty => !Tag && Grants.Count == 0;
    }

    /// <summary>What a policy still needs out of <see cref="Grants"/>, or null when its text cannot be
    /// read or names its tag owners twice.</summary>
    public static Needs? NeedsIn(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Never a standardized document while the hazard stands: read the ORIGINAL bytes so a rewrite
        // cannot drop it.
        if (Scan(bytes) is { } found && found.Twice.Contains("tagowners")) return null;
        if (Parsed(bytes) is not { } members) return null;
        return NeedsOf(members);
    }

    /// <summary>The policy text with what it <paramref name="needs"/> written in, its comments and layout kept: the tag
    /// owner line into <c>tagOwners</c> and the missing grants onto the end of <c>grants</c>, each made where absent.
    /// Null when the text is missing, does not parse, names either member twice or holds one of another shape.</summary>
    public static string? Writing(Needs needs, string? text)
    {
        if (text is null) return null;
        var bytes = Encoding.UTF8.GetBytes(text);
        if (Parsed(bytes) is null || Scan(bytes) is not { } found
            || found.Twice.Contains("tagowners") || found.Twice.Contains("grants")) return null;
        var inserts = new List<(int At, string Text)>();
        var members = new List<string>();
        if (needs.Tag)
        {
            if (!found.Members.TryGetValue("tagowners", out var owners)) members.Add("\"tagOwners\": {" + TagLine + "}");
            else if (owners.Opener == '{') inserts.Add((owners.ValueStart, "\n\t\t" + TagLine + ","));
            else return null;
        }
        if (needs.Grants.Count > 0)
        {
            var lines = string.Join(",", needs.Grants.Select(g => "\n\t\t" + g.Text));
            if (!found.Members.TryGetValue("grants", out var grants)) members.Add("\"grants\": [" + lines + "\n\t]");
            else if (grants.Opener == '[') inserts.Add((grants.ValueStart, lines + ","));
            else return null;
        }
        if (members.Count > 0) inserts.Add((found.Root, "\n\t" + string.Join(",\n\t", members) + ","));
        var output = new List<byte>(bytes);
        // From the end backwards, so each place found in the original text still stands where it was.
        foreach (var (at, words) in inserts.OrderByDescending(i => i.At)) output.InsertRange(at, Encoding.UTF8.GetBytes(words));
        var written = output.ToArray();
        return Parsed(written) is null ? null : Encoding.UTF8.GetString(written);
    }

    /// <summary>What a policy's top level lacks: the tag owner entry, and each of <see cref="Grants"/>
    /// that no existing grant covers, unless the policy already allows everything.</summary>
    internal static Needs NeedsOf(Dictionary<string, JsonNode?> policy)
    {
        var root = Lowered(policy);
        var tagOwners = root.TryGetValue("tagowners", out var tags) ? tags as JsonObject : null;
        // A missing tagOwners, or one that is not an object, also means the tag is needed. The tag
        // key is matched case-insensitively.
        var tag = tagOwners is null || !tagOwners.Any(p => p.Key.ToLowerInvariant() == "tag:valberix");
        // An open policy needs no grants, but the tag owner entry is still reported.
        if (AllowsAll(root)) return new(tag, []);
        var existing = Objects(root.GetValueOrDefault("grants"));
        return new(tag, Grants.Where(grant => !existing.Any(other => Covers(other, grant))).ToList());
    }

    /// <summary>Whether a policy's top level is open to everything: neither <c>acls</c> nor
    /// <c>grants</c> is set, an <c>acls</c> rule accepts all sources to all destinations, or a grant
    /// allows all sources, destinations and ports.</summary>
    internal static bool AllowsAll(Dictionary<string, JsonNode?> members)
    {
        var acls = members.GetValueOrDefault("acls");
        var grants = members.GetValueOrDefault("grants");
        // JSON null parses to a null node, so "acls": null counts the same as no acls member at
        // all.
        if (acls is null && grants is null) return true;
        return
            Objects(acls).Any(rule =>
                Json.String(rule.GetValueOrDefault("action"))?.ToLowerInvariant() == "accept"
                // A rule restricted to a protocol or by device posture is not the full section.
                && !rule.ContainsKey("proto")
                && !rule.ContainsKey("srcposture")
                && Strings(rule.GetValueOrDefault("src")).Concat(Strings(rule.GetValueOrDefault("users"))).Contains("*")
                && Strings(rule.GetValueOrDefault("dst")).Concat(Strings(rule.GetValueOrDefault("ports"))).Contains("*:*"))
            || Objects(grants).Any(grant =>
                // A grant with a posture check or a via route does not count as open.
                !grant.ContainsKey("srcposture") && !grant.ContainsKey("via")
                && Strings(grant.GetValueOrDefault("src")).Contains("*")
                && Strings(grant.GetValueOrDefault("dst")).Contains("*")
                && Strings(grant.GetValueOrDefault("ip")).Contains("*"));
    }

    /// <summary>Whether one of a policy's existing grant objects covers one of this CLI's own: its
    /// src and dst contain the grant's or a wildcard, and its ip holds each port, a wildcard, or the
    /// port without its protocol prefix.</summary>
    /// <remarks>A grant that names <c>srcposture</c> or <c>via</c> never covers.</remarks>
    internal static bool Covers(Dictionary<string, JsonNode?> other, Grant grant)
    {
        var src = Strings(other.GetValueOrDefault("src"));
        var dst = Strings(other.GetValueOrDefault("dst"));
        var ip = Strings(other.GetValueOrDefault("ip"));
        // The policy's strings are lowercased, so this CLI's values match only as written in
        // lowercase. port[4..] drops four characters: "tcp:443" would also match "443", and every
        // port must be at least four characters long.
        return !other.ContainsKey("srcposture") && !other.ContainsKey("via")
            && (src.Contains("*") || grant.Src.All(src.Contains))
            && (dst.Contains("*") || grant.Dst.All(dst.Contains))
            && grant.Ip.All(port =>
                ip.Contains("*") || ip.Contains("tcp:*") || ip.Contains(port) || ip.Contains(port[4..]));
    }

    /// <summary>The document's top-level members, read from its standardized copy, or null when it
    /// cannot be standardized or is not an object.</summary>
    internal static Dictionary<string, JsonNode?>? Parsed(byte[] text)
    {
        if (Standardized(text) is not { } clean) return null;
        if (Json.Parse(clean) is not JsonObject root) return null;
        // Case is kept here; NeedsOf folds it through Lowered.
        var dict = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        foreach (var (key, value) in root) dict[key] = value;
        return dict;
    }

    /// <summary>The text with its comments removed and commas dropped only before a '}' or ']',
    /// or null when the document is structurally broken.</summary>
    internal static byte[]? Standardized(byte[] bytes)
    {
        var output = new List<byte>(bytes.Length);
        var comma = false;  // A comma is written with the next token, or dropped before a closer.
        var walked = Walk(bytes, token =>
        {
            switch (token.Kind)
            {
                case TokenKind.String:
                    if (comma) { output.Add((byte)','); comma = false; }
                    for (var i = token.Start; i < token.End; i++) output.Add(bytes[i]);
                    break;
                case TokenKind.Comment:
                    break;  // Write nothing: the comment stream's whole point.
                default:
                    var b = bytes[token.Start];
                    if (b == ',')
                    {
                        // A second comma while one is pending writes the first, so a doubled comma
                        // still fails to parse: "[1,,]" becomes "[1,]", while "[1,]" becomes
                        // "[1]".
                        if (comma) output.Add(b);
                        comma = true;
                    }
                    else if (b == ']' || b == '}')
                    {
                        // Dropping the pending comma here is the trailing-comma rule; whitespace
                        // before the closer does not flush it.
                        comma = false;
                        output.Add(b);
                    }
                    else if (IsSpace(b)) output.Add(b);
                    else
                    {
                        if (comma) { output.Add((byte)','); comma = false; }
                        output.Add(b);
                    }
                    break;
            }
        });
        // A comma still pending at the end has no closer to excuse it and is written back, so
        // "{}," stays invalid.
        if (comma) output.Add((byte)',');
        // A walk that hit an unterminated string or block comment yields null, even though output
        // was partly built.
        return walked ? output.ToArray() : null;
    }

    /// <summary>The top-level members of a document and where the top level begins.</summary>
    internal sealed record Found(
        /// <summary>Just inside the top-level object brace.</summary>
        int Root,
        /// <summary>Every top-level value: name in lowercase, where its value begins, its token.</summary>
        Dictionary<string, (int ValueStart, byte Opener)> Members,
        /// <summary>Top-level names that occur more than once.</summary>
        HashSet<string> Twice);

    /// <summary>One document's top level, found by the same walker that decides whether the
    /// document parses, or null when it is unbalanced or has no top-level object.</summary>
    internal static Found? Scan(byte[] bytes)
    {
        var depth = 0;
        int? root = null;
        var members = new Dictionary<string, (int, byte)>(StringComparer.Ordinal);
        // Names are lowercased before they are compared, so "tagOwners" and "TagOwners" count as a
        // repeat.
        var twice = new HashSet<string>(StringComparer.Ordinal);
        string? key = null, named = null;
        return Walk(bytes, token =>
        {
            switch (token.Kind)
            {
                case TokenKind.String:
                    if (named is not null)
                    {
                        // Only the first occurrence keeps its position; repeats go to twice. For
                        // an object or array value the position is just inside its opener.
                        if (!members.ContainsKey(named)) members[named] = (token.Start + 1, (byte)'"');
                        else twice.Add(named);
                        named = key = null;
                        break;
                    }
                    // Only a string at the top level keeps its name as a possible member key.
                    key = depth == 1
                        ? Encoding.UTF8.GetString(bytes, token.Start + 1, token.End - token.Start - 2)
                            .ToLowerInvariant() : null;
                    break;
                case TokenKind.Comment:
                    break;
                default:
                    var b = bytes[token.Start];
                    // Whitespace leaves key and named untouched, so "\"a\" : 1" is still read as a
                    // member.
                    if (IsSpace(b)) break;
                    if (named is not null)
                    {
                        if (!members.ContainsKey(named)) members[named] = (token.Start + 1, b);
                        else twice.Add(named);
                        named = null;
                    }
                    switch (b)
                    {
                        case (byte)':': named = depth == 1 ? key : null; break;
                        case (byte)'{':
                        case (byte)'[':
                            depth++;
                            // Only the first object opened at the outermost level sets the root.
                            if (depth == 1 && b == '{' && root is null) root = token.Start + 1;
                            break;
                        case (byte)'}':
                        case (byte)']':
                            depth--;
                            break;
                    }
                    // Any other byte drops a pending key, so a string becomes a member name only
                    // when ':' is the next byte that is not whitespace or a comment.
                    key = null;
                    break;
            }
        })
            && depth == 0 && root is { } start
                ? new(start, members, twice)
                : null;
    }

    /// <summary>One piece of a document: a string, a comment, or a single byte.</summary>
    internal readonly record struct Token(TokenKind Kind, int Start, int End);

    internal enum TokenKind { String, Comment, Byte }

    /// <summary>The document walked: strings and both comment kinds are one token each and
    /// everything else is one token per byte. False on an unterminated string or an unterminated
    /// block comment.</summary>
    internal static bool Walk(byte[] bytes, Action<Token> visit)
    {
        for (var i = 0; i < bytes.Length;)
        {
            // Zero past the last byte means a final lone '/' is walked as a plain byte.
            var next = i + 1 < bytes.Length ? bytes[i + 1] : (byte)0;
            if (bytes[i] == '"')
            {
                var end = i + 1;
                while (end < bytes.Length && bytes[end] != '"') end += bytes[end] == '\\' ? 2 : 1;
                if (end >= bytes.Length) return false;
                visit(new(TokenKind.String, i, end + 1));
                i = end + 1;
            }
            else if (bytes[i] == '/' && next == '/')
            {
                while (i < bytes.Length && bytes[i] != '\n') i++;
                // The comment token is empty and stops at the newline, which is then walked as its
                // own byte and kept as whitespace.
                visit(new(TokenKind.Comment, i, i));
            }
            else if (bytes[i] == '/' && next == '*')
            {
                var end = i + 2;
                while (end + 1 < bytes.Length && (bytes[end] != '*' || bytes[end + 1] != '/')) end++;
                if (end + 1 >= bytes.Length) return false;
                visit(new(TokenKind.Comment, i, end + 2));
                i = end + 2;
            }
            else
            {
                visit(new(TokenKind.Byte, i, i + 1));
                i++;
            }
        }
        return true;
    }

    /// <summary>
    /// Exactly the four JSON whitespace bytes; a pending comma stays pending across them.
    /// </summary>
    internal static bool IsSpace(byte b) => b is (byte)' ' or (byte)'\n' or (byte)'\r' or (byte)'\t';

    internal static Dictionary<string, JsonNode?> Lowered(IEnumerable<KeyValuePair<string, JsonNode?>> members)
    {
        var root = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        // When two names differ only in case, TryAdd keeps the first and ignores the rest.
        foreach (var (key, value) in members) root.TryAdd(key.ToLowerInvariant(), value);
        return root;
    }

    internal static List<Dictionary<string, JsonNode?>> Objects(JsonNode? value) =>
        Json.Objects(value).Select(Lowered).ToList();

    internal static List<string> Strings(JsonNode? value) =>
        Json.Strings(value).Select(s => s.ToLowerInvariant()).ToList();
}
