using System.Text.RegularExpressions;

namespace Valberix.Setup.Network;

/// <summary>
/// The sign-in to make a fleet's key with: an oauth client's id and its secret.
///
/// When stored, the id's line comes above the secret's.
/// </summary>
public sealed partial class FleetClient
{
    public string Id { get; }

    /// <summary>What is signed in with; it is never shown.</summary>
    internal string Secret { get; }

    private FleetClient(string id, string secret)
    {
        Id = id;
        Secret = secret;
    }

    /// <summary>The sign-in made of an id and a secret, or none when either is not of its shape.</summary>
    public static FleetClient? Of(string? id, string? secret)
    {
        // Both shapes must hold, or the result is null rather than an exception. The secret starts
        // with tskey-client-, has at most 256 characters, and holds only ASCII letters, digits and
        // hyphens. Neither shape allows '\n', so Stored always splits back into exactly two lines.
        if (!IsId(id) || secret == null || !secret.StartsWith("tskey-client-", StringComparison.Ordinal)
           || secret.Length > 256 || !Plain().IsMatch(secret))
            return null;
        return new FleetClient(id!, secret);
    }

    /// <summary>The sign-in as it was stored, or none.</summary>
    public static FleetClient? Of(byte[]? stored)
    {
        // Only '\n' splits, so a stored "\r\n" leaves '\r' on the id, which IdShape rejects. A
        // trailing line break makes three lines and so gives null.
        if (stored == null)
            return null;
        string[] lines = System.Text.Encoding.UTF8.GetString(stored).Split('\n');
        return lines.Length == 2 ? Of(lines[0], lines[1]) : null;
    }

    /// <summary>The id's line above the secret's, as they are stored.</summary>
    internal byte[] Stored { get { return System.Text.Encoding.UTF8.GetBytes(Id + "\n" + Secret); } }

    /// <summary>True for anything an oauth client's id can be.</summary>
    public static bool IsId(string? id)
    {
        return id != null && IdShape().IsMatch(id);
    }

    /// <summary>The id, and no reading of the secret at all.</summary>
    public override string ToString() { return "FleetClient(" + Id + ", secret not shown)"; }

    /// <summary>
    /// \A and \z pin the whole string, and unlike $, \z lets no trailing line break through.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9-]+\z", RegexOptions.CultureInvariant)]
    internal static partial Regex Plain();

    /// <summary>
    /// The id is 4 to 64 ASCII letters or digits, and unlike the secret it takes no hyphen.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9]{4,64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex IdShape();
}

/// <summary>
/// What making a fleet's key found and did.
///
/// <see cref="LinesToAdd"/> is what the policy still lacks, and <see cref="Place"/>
/// is where that policy is kept.
/// </summary>
public sealed record FleetKeySetup(bool KeyMade, bool WrotePolicy,
                                   string? LinesToAdd, PolicyPlace? Place)
{
    /// <summary>What to ask the tailnet's owner, or none.</summary>
    public string? Asks { get { return LinesToAdd == null ? null : Place!.TagAsk; } }
}

/// <summary>
/// Where a fleet's policy is kept: in the tailnet's own policy file, or in the
/// file of a tool that keeps it, with a link to that tool when one is known.
///
/// <see cref="Tool"/> false is the tailnet's own file, and <see cref="Link"/> is
/// then none.
/// </summary>
public sealed partial record PolicyPlace
{
    public bool Tool { get; }

    public Uri? Link { get; }

    private PolicyPlace(bool tool, Uri? link)
    {
        Tool = tool;
        Link = link;
    }

    /// <summary>The tailnet's own policy file.</summary>
    public static readonly PolicyPlace Tailscale = new(false, null);

    /// <summary>A tool's own file; the link is kept only when it is https.</summary>
    public static PolicyPlace OfTool(Uri? link)
    {
        // Uri gives the scheme in lower case, so HTTPS passes too. Http or any other scheme keeps
        // the place a tool's but drops its link.
        return new PolicyPlace(true, link != null && link.Scheme == "https" ? link : null);
    }

    /// <summary>Where a tool's policy is, to read out, or none.</summary>
    public string? Address
    {
        get
        {
            if (!Tool || Link == null || string.IsNullOrEmpty(Link.Host))
                return null;
            string path = Link.AbsolutePath;
            // Only one trailing slash is cut, so a path "/a/b/" reads as "/a/b".
            if (path.EndsWith('/'))
                path = path[..^1];
            // The port is shown only when it is not the scheme's default, e.g. 8443 gives
            // "host:8443/a/b" and 443 gives "host/a/b". Query and fragment are never part of it.
            string address = Link.Host + (Link.IsDefaultPort ? "" : ":" + Link.Port) + path;
            // AbsolutePath is escaped, so a space shows as %20, which the shape rejects. An
            // address that is too long or odd-shaped gives null, and TagAsk then uses its wording
            // without an address.
            return address.Length <= 80 && AddressShape().IsMatch(address) ? address : null;
        }
    }

    /// <summary>What to ask the tailnet's owner for, when the policy lacks the fleet's tag.</summary>
    public string TagAsk
    {
        get
        {
            if (!Tool)
                return "Your Tailscale policy has no tag:valberix"
                    + ". Add this line to tagOwners on the Access controls page of Tailscale,"
                    + " then paste a key again.";
            string? address = Address;
            return address == null
                ? "Your Tailscale policy has no tag:valberix"
                    + ". Add this line to tagOwners in the file of the tool that keeps your policy,"
                    + " then paste a key again."
                : "Your Tailscale policy has no tag:valberix"
                    + ". Add this line to tagOwners in " + address
                    + ", then paste a key again.";
        }
    }

    /// <summary>How it is kept: the tailnet's, or the tool's and its link.</summary>
    public string Kept { get { return Tool ? "tool" + (Link == null ? "" : " " + Link.OriginalString) : "tailscale"; } }

    /// <summary>None for anything that is not kept this way.</summary>
    public static PolicyPlace? FromKept(string? value)
    {
        if (value == null)
            return null;
        if (value == "tailscale")
            return Tailscale;
        if (value != "tool" && !value.StartsWith("tool ", StringComparison.Ordinal))
            return null;
        // This reads back what Kept writes. The text after "tool " is parsed again, and a link
        // that is not absolute or not https gives a tool with no link rather than null.
        return OfTool(value.Length > 5 && Uri.TryCreate(value[5..], UriKind.Absolute, out Uri? link) ? link : null);
    }

    public override string ToString() { return Kept; }

    /// <summary>A host, an optional port and a path, shown as they stand.</summary>
    [GeneratedRegex(@"\A[A-Za-z0-9.-]+(:[0-9]+)?(/[A-Za-z0-9._~/-]*)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex AddressShape();
}

/// <summary>
/// One device of the tailnet, as its administration interface reported it.
///
/// External is that the device belongs to another tailnet and has been shared in.
/// </summary>
public sealed record FleetDevice(string Id, string Hostname, string? Name,
                                 IReadOnlyList<string> Addresses, IReadOnlyList<string> Tags,
                                 DateTimeOffset? Created, bool Authorized,
                                 bool External, bool Connected);

/// <summary>What the tailnet reported of a device that was made on this PC's word.</summary>
public sealed record JoinedDevice(string Name, IReadOnlyList<string> Addresses,
                                  bool Locked = false);

/// <summary>
/// What the tailnet did not allow, and in what words it was put.
/// </summary>
public sealed class FleetKeyException : Exception
{
    public FleetKeyException(FleetKeyFailure failure, string? says = null) : base(Words(failure, says))
    {
        Failure = failure;
        Says = says;
    }

    public FleetKeyFailure Failure { get; }

    /// <summary>The words the tailnet gave, or null when it gave none.</summary>
    public string? Says { get; }

    public static string Words(FleetKeyFailure failure, string? says)
    {
        switch (failure)
        {
            case FleetKeyFailure.NotAnAccessToken:
                return "This is not a Tailscale API access token. Make one on Tailscale's Keys page: it starts with tskey-api-.";
            case FleetKeyFailure.TokenNotAccepted:
                return "Tailscale did not accept this access token: it has expired or it was revoked."
                    + " Make a new one on Tailscale's Keys page and paste it.";
            case FleetKeyFailure.RoleCannotWrite:
                return "Your role in Tailscale cannot make this change. Use an access token of an Owner or an Admin of the tailnet.";
            case FleetKeyFailure.RateLimited:
                return "Tailscale asks this PC to wait. Try again in a minute.";
            case FleetKeyFailure.Unreachable:
                return "Tailscale could not be reached. Check this PC's connection to the internet.";
            case FleetKeyFailure.Refused:
                // A null says is joined as empty, leaving "Tailscale refused: " with nothing after
                // it.
                return "Tailscale refused: " + says;
            case FleetKeyFailure.NotUnderstood:
                return "Tailscale answered something this app does not understand.";
            case FleetKeyFailure.PolicyChangedMeanwhile:
                return "Your Tailscale policy file changed while this app was adding to it. Try again.";
            case FleetKeyFailure.NoFleetKey:
                return "This PC has no key to your Tailscale network yet. Connect Tailscale first.";
            case FleetKeyFailure.FleetKeyEnded:
                return "Tailscale no longer accepts this PC's key to your network: it was ended in Tailscale. Connect Tailscale again.";
            default:
                return "Tailscale answered something this app does not understand.";
        }
    }
}
