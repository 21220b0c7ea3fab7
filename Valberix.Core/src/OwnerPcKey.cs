using System.Security.Cryptography;
using System.Text;

namespace Valberix.Core;

/// <summary>
/// The key that makes this PC the owner's computer of one hub. It is kept in the secret box under
/// the hub's number: first waiting, while the hub has not yet taken it, then kept once the hub has.
/// Only its SHA-256 digest is ever sent; the key itself is the bearer of the owner calls.
/// </summary>
public static class OwnerPcKey
{
    /// <summary>Whether the host is on the claim network, the tailnet's 100.64.0.0/10 block.</summary>
    public static bool IsClaimAddress(string host) => Tailnet.IsPrivateAddress(host);

    /// <summary>The name the key of this hub is kept under, or null when the hub is not written as its number.</summary>
    public static string? Name(Uri hub) =>
        hub.IsAbsoluteUri && hub.HostNameType == UriHostNameType.IPv4
            ? "owner-pc/" + hub.Host + "-" + hub.Port.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".key"
            : null;

    /// <summary>A new key: 32 random bytes in URL-safe base64 without padding.</summary>
    public static string Make() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The key's SHA-256 in lower-case hex: what the hub registers.</summary>
    public static string Digest(string key) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)));

    /// <summary>The key the hub has taken, or null.</summary>
    public static string? Read(ISecretBox box, Uri hub) => Text(box.Read(Kept(hub)));

    /// <summary>The key sent but not yet taken, or null.</summary>
    public static string? Waiting(ISecretBox box, Uri hub) => Text(box.Read(WaitingName(hub)));

    /// <summary>Keeps a key as waiting for this hub, in place of any waiting before.</summary>
    public static void KeepWaiting(ISecretBox box, Uri hub, string key) =>
        box.Write(WaitingName(hub), Encoding.UTF8.GetBytes(key));

    /// <summary>The hub took the key: it is kept, and no longer waiting.</summary>
    public static void Promote(ISecretBox box, Uri hub, string key)
    {
        box.Write(Kept(hub), Encoding.UTF8.GetBytes(key));
        if (Waiting(box, hub) == key) box.Remove(WaitingName(hub));
    }

    /// <summary>
    /// Claims the hub at the claim address with the typed code: a waiting key (the one already
    /// waiting, else a new one) is named to the hub by its digest, and kept once the hub says it
    /// kept it. Returns the problem in the owner's words, or null.
    /// </summary>
    public static async Task<string?> ClaimAsync(HubClient http, ISecretBox box, Uri claim, string code,
        CancellationToken cancel = default)
    {
        var hub = new Uri(claim.GetLeftPart(UriPartial.Authority) + "/");
        if (Name(hub) is null) return "The claim address does not name the hub by its number.";
        string key;
        try
        {
            // A key made on the spot never passes over one another claim keeps waiting.
            box.WriteNew(WaitingName(hub), Encoding.UTF8.GetBytes(Make()));
            key = Waiting(box, hub) ?? throw new IOException("the waiting key does not read back");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return "This PC could not keep its owner key.";
        }
        ClaimAnswer answer;
        try { answer = await http.ClaimAsync(claim, code, Digest(key), cancel); }
        catch (HubException e) { return e.Message; }
        if (answer.Status is < 200 or >= 300)
            return answer.Body.Length > 0 ? answer.Body : "The hub refused the code (" + answer.Status + ").";
        if (!answer.KeyKept) return "The hub took the code but did not keep this PC's key.";
        try
        {
            Promote(box, hub, key);
            return Read(box, hub) == key ? null : "This PC could not keep its owner key.";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return "This PC could not keep its owner key.";
        }
    }

    static string Kept(Uri hub) => Name(hub) ?? throw new ArgumentException("the hub is not written as its number", nameof(hub));

    static string WaitingName(Uri hub) => Kept(hub)[..^".key".Length] + ".waiting";

    static string? Text(byte[]? bytes) => bytes is null ? null : Encoding.UTF8.GetString(bytes);
}
