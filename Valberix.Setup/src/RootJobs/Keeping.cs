using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Valberix.Core;

namespace Valberix.Setup.RootJobs;

/// <summary>
/// The central vault's recovery key of one fleet, kept in this PC's secret box: 32 bytes of an X25519 identity, made
/// once and read back after. The hub is set to accept its public half, the age recipient.
/// </summary>
public sealed record RecoveryKeeping(string Recipient)
{
    /// <summary>The box name the fleet's recovery key is kept under.</summary>
    public static string BoxName(string fleet) => "vault-recovery/" + fleet;

    /// <summary>The kept key of <paramref name="fleet"/>, made now where the box holds none (from
    /// <paramref name="random"/> when given, the system's generator otherwise).</summary>
    public static RecoveryKeeping Kept(ISecretBox box, string fleet, Func<int, byte[]>? random)
    {
        var key = KeptBytes(box, BoxName(fleet), random);
        var pub = new X25519PrivateKeyParameters(key).GeneratePublicKey().GetEncoded();
        return new RecoveryKeeping(Bech32.Encode("age", pub));
    }

    /// <summary>The 32 bytes under the name, or new ones written there first. A value of another length is no key and
    /// is replaced.</summary>
    internal static byte[] KeptBytes(ISecretBox box, string name, Func<int, byte[]>? random)
    {
        if (box.Read(name) is { Length: 32 } held) return held;
        var made = random?.Invoke(32) ?? RandomNumberGenerator.GetBytes(32);
        if (made.Length != 32) throw new ArgumentException("a key is 32 bytes", nameof(random));
        box.Write(name, made);
        return made;
    }
}

/// <summary>
/// The fleet's access key of one fleet, kept in this PC's secret box: an Ed25519 key whose public line the access
/// round puts into every container's root account, under the fleet's comment.
/// </summary>
public sealed record OwnerAccessKeeping(string PublicLine)
{
    /// <summary>The comment the fleet's access line carries.</summary>
    public const string Comment = "valberix-owner-access";

    /// <summary>The box name the fleet's access key is kept under.</summary>
    public static string BoxName(string fleet) => "owner-access/" + fleet;

    /// <summary>The kept key of <paramref name="fleet"/>, made now where the box holds none.</summary>
    public static OwnerAccessKeeping Kept(ISecretBox box, string fleet, Func<int, byte[]>? random)
    {
        var seed = RecoveryKeeping.KeptBytes(box, BoxName(fleet), random);
        // The ssh-wire blob of an Ed25519 key from its 32 bytes, as the app's own SSH key makes it.
        var blob = Valberix.Remote.AppSshKey.PublicBlob(seed);
        return new OwnerAccessKeeping("ssh-ed25519 " + Convert.ToBase64String(blob) + " " + Comment);
    }
}

/// <summary>Bech32 text (BIP 173) of bytes under a prefix, the form an age recipient takes.</summary>
internal static class Bech32
{
    private const string Alphabet = "qpzry9x8gf2tvdw0s3jn54khce6mua7l";

    public static string Encode(string prefix, byte[] data)
    {
        var words = new List<int>();
        int acc = 0, bits = 0;
        foreach (var b in data)
        {
            acc = (acc << 8) | b;
            bits += 8;
            while (bits >= 5) { bits -= 5; words.Add((acc >> bits) & 31); }
        }
        if (bits > 0) words.Add((acc << (5 - bits)) & 31);
        var values = prefix.Select(c => c >> 5).Append(0).Concat(prefix.Select(c => c & 31)).Concat(words)
            .Concat(Enumerable.Repeat(0, 6)).ToList();
        uint mod = AgeRecipient.Polymod(values) ^ 1;
        var text = new StringBuilder(prefix).Append('1');
        foreach (var w in words) text.Append(Alphabet[w]);
        for (int i = 0; i < 6; i++) text.Append(Alphabet[(int)((mod >> (5 * (5 - i))) & 31)]);
        return text.ToString();
    }
}
