using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;

namespace Valberix.Remote;

/// <summary>
/// The app's own SSH key: 32 random bytes used as an Ed25519 private key.
/// Its public half is derived from them whenever it is needed, in
/// authorized_keys format.
/// </summary>
public static class AppSshKey
{
    public const string BoxName = "app-ssh-key";

    /// <summary>The comment written at the end of the public line.</summary>
    public const string Comment = "valberix";

    public const int Length = 32;

    /// <param name="PrivateKey">The 32 private key bytes.</param>
    /// <param name="PublicLine">authorized_keys format, prefix and comment both.</param>
    public readonly record struct Made(byte[] PrivateKey, string PublicLine);

    /// <summary>
    /// 32 random bytes as a new private key, together with the public line
    /// derived from them.
    /// </summary>
    public static Made Make()
    {
        // Any 32 random bytes serve as an Ed25519 private key, so no further generation step is
        // needed.
        var privateKey = RandomNumberGenerator.GetBytes(Length);
        return new Made(privateKey, PublicLine(privateKey));
    }

    /// <summary>
    /// authorized_keys format, prefix and comment both. Reproducible from the
    /// private key every time, so only the private half needs keeping.
    /// </summary>
    public static string PublicLine(System.ReadOnlySpan<byte> privateKey) =>
        "ssh-ed25519 " + Convert.ToBase64String(PublicBlob(privateKey)) + " valberix";

    /// <summary>
    /// The ssh-wire encoding (RFC 8709, RFC 4253 §6.6): the key type, then the
    /// 32 raw public key bytes, each preceded by its length.
    /// </summary>
    internal static byte[] PublicBlob(System.ReadOnlySpan<byte> privateKey)
    {
        // Any other length can't be this key; refused before deriving anything from it.
        if (privateKey.Length != Length)
        {
            throw new System.ArgumentException("The app's SSH key is 32 bytes.", nameof(privateKey));
        }

        // GeneratePublicKey, not GenerateKeyPair: derived from the given bytes, no RNG.
        var raw = new Ed25519PrivateKeyParameters(privateKey).GeneratePublicKey().GetEncoded();
        var type = Encoding.ASCII.GetBytes("ssh-ed25519");
        // For Ed25519 this is 4 + 11 + 4 + 32 = 51 bytes, which base64 turns into 68 characters in
        // the public line.
        var blob = new byte[4 + type.Length + 4 + raw.Length];

        // Each length is a big-endian uint32, as ssh-wire requires: the type name goes at offset
        // 4, the key length at 15 and the key at 19.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(blob, (uint)type.Length);
        type.CopyTo(blob, 4);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(blob.AsSpan(4 + type.Length),
            (uint)raw.Length);
        raw.CopyTo(blob, 8 + type.Length);

        return blob;
    }
}
