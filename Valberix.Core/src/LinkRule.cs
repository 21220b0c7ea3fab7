using System.Collections.Frozen;
using System.Linq;

namespace Valberix.Core;

/// <summary>
/// What may open off the page, and where.
/// </summary>
public static class LinkRule
{
    /// <summary>The longest canonical address that is handed on.</summary>
    public const int MaxLength = 8192;

    /// <summary>The only schemes ever claimed, listed once.</summary>
    public static readonly IReadOnlyList<string> Schemes =
        [Uri.UriSchemeHttps];

    // Our own network: a name equal to one of these, or ending in one of them,
    // is never a public name.
    public static readonly IReadOnlyList<string> OwnNetwork = [
        "local", "localhost", "localdomain", "internal",
        // A name that only means something on a home or office network.
        "lan", "home.arpa", "intranet", "corp",
        // Tailscale's own names.
        "ts.net",
        "beta.tailscale.net",
    ];

    /// <summary>
    /// The address that is worth trying to open, or null for one that is not.
    /// The canonical form is what is handed on.
    /// </summary>
    public static Uri? Opens(string? address)
    {
        // Anything but an absolute https address with a host and no user part is refused before
        // the host is looked at.
        if (address is null ||
            !Uri.TryCreate(address, UriKind.Absolute, out Uri? uri) ||
            !Schemes.Contains(uri.Scheme) || uri.Host.Length == 0 ||
            uri.UserInfo.Length != 0)
            return null;
        // Building the canonical form can still throw for an address that parsed, so the tail is
        // guarded.
        try
        {
            // The host in its ascii form, so an international name reaches the ascii-only check as
            // its xn-- labels rather than being refused outright.
            string name = uri.IdnHost;
            if (!PublicName(name))
                return null;
            // Handed on as its own ascii form.
            string canonical = new UriBuilder(uri) { Host = name }.Uri.AbsoluteUri;
            // A ceiling on the length of the whole address, and ascii only.
            if (canonical.Length > MaxLength || !canonical.All(char.IsAscii))
                return null;
            return new Uri(canonical);
        }
        catch (Exception e) when (e is UriFormatException or ArgumentException)
        {
            // A recognised address that turns out not to be one.
            return null;
        }
    }

    /// <summary>
    /// Whether a host name counts as a public name: at least two labels, ascii
    /// letters, digits and hyphens only, a top label that starts with a letter,
    /// and outside our own network.
    /// </summary>
    public static bool PublicName(string host)
    {
        // Lowered so the ordinal suffix match against the own-network list ignores case.
        string name = host.ToLowerInvariant();
        // A fully qualified name arrives with its root dot.
        if (name.EndsWith('.'))
            name = name[..^1];
        string[] labels = name.Split('.');
        if (labels.Length >= 2 &&
            // Ascii only, and no empty label.
            labels.All(l => l.Length > 0 &&
                l.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')) &&
            // A number is no name at all, dot or no dot.
            char.IsAsciiLetter(labels[^1][0]) &&
            !OwnNetwork.Any(own => name == own || name.EndsWith("." + own,
                StringComparison.Ordinal)))
            return true;

        return false;
    }
}
