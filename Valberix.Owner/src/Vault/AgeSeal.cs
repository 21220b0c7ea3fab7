using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC.Rfc7748;

namespace Valberix.Owner.Vault;

/// <summary>A value could not be sealed: the recipient is no age X25519 recipient, or the exchange with it gave nothing.</summary>
public sealed class SealException(string message) : Exception(message);

/// <summary>
/// Seals a secret for the central vault in the age format (age-encryption.org/v1): one X25519
/// recipient stanza, the file key wrapped with ChaCha20-Poly1305 under an HKDF-SHA256 key, the
/// payload in 64 KiB ChaCha20-Poly1305 chunks, the whole in age's ASCII armor.
/// </summary>
public static class AgeSeal
{
    private const string Intro = "age-encryption.org/v1\n";
    private const string StanzaLabel = "age-encryption.org/v1/X25519";
    private const string ArmorBegin = "-----BEGIN AGE ENCRYPTED FILE-----";
    private const string ArmorEnd = "-----END AGE ENCRYPTED FILE-----";
    private const string Bech32 = "qpzry9x8gf2tvdw0s3jn54khce6mua7l";
    private const int Chunk = 64 * 1024;
    private const int Tag = 16;

    /// <summary>The value sealed to the age recipient ("age1…"), armored. <paramref name="random"/> gives
    /// that many random bytes; without it the system's generator is used.</summary>
    public static string Seal(ReadOnlySpan<byte> value, string recipient, Func<int, byte[]>? random = null)
    {
        var to = PublicKeyOf(recipient) ?? throw new SealException("not an age X25519 recipient");
        random ??= RandomNumberGenerator.GetBytes;
        var fileKey = Take(random, 16);
        var secret = Take(random, X25519.ScalarSize);
        var share = new byte[X25519.PointSize];
        var shared = new byte[X25519.PointSize];
        try
        {
            X25519.ScalarMultBase(secret, 0, share, 0);
            if (!X25519.CalculateAgreement(secret, 0, to, 0, shared, 0))
                throw new SealException("the recipient gives no shared secret");
            var wrapKey = Hkdf(shared, [.. share, .. to], StanzaLabel);
            var body = Aead(wrapKey, new byte[12], fileKey);
            var header = new StringBuilder(Intro)
                .Append("-> X25519 ").Append(Unpadded(share)).Append('\n')
                .Append(Unpadded(body)).Append('\n')
                .Append("---").ToString();
            var mac = HMACSHA256.HashData(Hkdf(fileKey, [], "header"), Encoding.ASCII.GetBytes(header));

            var nonce = Take(random, 16);
            var payloadKey = Hkdf(fileKey, nonce, "payload");
            using var file = new MemoryStream();
            file.Write(Encoding.ASCII.GetBytes(header + " " + Unpadded(mac) + "\n"));
            file.Write(nonce);
            var chunks = Chunks(value.Length);
            for (var i = 0; i < chunks; i++)
            {
                var start = i * Chunk;
                var piece = value.Slice(start, Math.Min(Chunk, value.Length - start)).ToArray();
                var chunkNonce = new byte[12];
                for (long n = i, at = 10; at >= 0 && n > 0; at--, n >>= 8) chunkNonce[at] = (byte)n;
                chunkNonce[11] = (byte)(i == chunks - 1 ? 1 : 0);
                try { file.Write(Aead(payloadKey, chunkNonce, piece)); }
                finally { CryptographicOperations.ZeroMemory(piece); }
            }
            return Armor(file.ToArray());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fileKey);
            CryptographicOperations.ZeroMemory(secret);
            CryptographicOperations.ZeroMemory(shared);
        }
    }

    /// <summary>Whether the text is an armored age file with an X25519 stanza and a header MAC.</summary>
    public static bool IsSealed(string? text)
    {
        if (text is null) return false;
        var lines = text.TrimEnd('\n').Split('\n');
        if (lines.Length < 3 || lines[0] != ArmorBegin || lines[^1] != ArmorEnd) return false;
        byte[] file;
        try { file = Convert.FromBase64String(string.Concat(lines[1..^1])); }
        catch (FormatException) { return false; }
        var head = Encoding.ASCII.GetString(file, 0, Math.Min(file.Length, 512));
        var end = head.IndexOf("\n--- ", StringComparison.Ordinal);
        return head.StartsWith(Intro, StringComparison.Ordinal) && end > 0
            && head[..end].Contains("\n-> X25519 ", StringComparison.Ordinal)
            && head.IndexOf('\n', end + 1) is var macEnd and > 0
            && file.Length >= macEnd + 1 + 16 + Tag;
    }

    /// <summary>The 32-byte X25519 key an age recipient ("age1…", bech32) names, or null when the text is none.</summary>
    public static byte[]? PublicKeyOf(string? recipient)
    {
        if (recipient is not { Length: 62 } || !recipient.StartsWith("age1", StringComparison.Ordinal)) return null;
        var data = recipient[4..].Select(c => Bech32.IndexOf(c)).ToArray();
        if (data.Contains(-1)) return null;
        uint check = 1;
        foreach (var v in "age".Select(c => c >> 5).Append(0).Concat("age".Select(c => c & 31)).Concat(data))
        {
            var top = check >> 25;
            check = ((check & 0x1ffffff) << 5) ^ (uint)v;
            uint[] generator = [0x3b6a57b2, 0x26508e6d, 0x1ea119fa, 0x3d4233dd, 0x2a1462b3];
            for (var i = 0; i < 5; i++) if (((top >> i) & 1) != 0) check ^= generator[i];
        }
        if (check != 1) return null;
        var key = new List<byte>();
        int acc = 0, bits = 0;
        foreach (var v in data[..^6])
        {
            acc = (acc << 5) | v;
            bits += 5;
            if (bits >= 8) { bits -= 8; key.Add((byte)(acc >> bits)); }
            acc &= (1 << bits) - 1;
        }
        return bits < 5 && acc == 0 && key.Count == 32 ? [.. key] : null;
    }

    /// <summary>The most bytes a value may have so that its sealed, armored copy is at most
    /// <paramref name="sealedLimit"/> characters.</summary>
    public static int LongestSealed(int sealedLimit)
    {
        var n = sealedLimit;
        while (n > 0 && SealedLength(n) > sealedLimit) n--;
        return n;
    }

    // The header of one X25519 stanza is of fixed size: intro 22, stanza line 54, body line 44, MAC line 48.
    private static int SealedLength(int value)
    {
        var file = 168 + 16 + value + Tag * Chunks(value);
        var base64 = 4 * ((file + 2) / 3);
        return ArmorBegin.Length + 1 + base64 + (base64 + 63) / 64 + ArmorEnd.Length + 1;
    }

    private static int Chunks(int value) => Math.Max(1, (value + Chunk - 1) / Chunk);

    private static byte[] Take(Func<int, byte[]> random, int count)
    {
        var bytes = random(count);
        if (bytes is null || bytes.Length != count) throw new SealException("the random source gave the wrong number of bytes");
        return bytes;
    }

    private static byte[] Hkdf(byte[] key, byte[] salt, string info)
    {
        var hkdf = new HkdfBytesGenerator(new Sha256Digest());
        hkdf.Init(new HkdfParameters(key, salt, Encoding.ASCII.GetBytes(info)));
        var output = new byte[32];
        hkdf.GenerateBytes(output, 0, output.Length);
        return output;
    }

    private static byte[] Aead(byte[] key, byte[] nonce, byte[] plain)
    {
        var cipher = new Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305();
        cipher.Init(true, new AeadParameters(new KeyParameter(key), Tag * 8, nonce));
        var output = new byte[cipher.GetOutputSize(plain.Length)];
        var length = cipher.ProcessBytes(plain, 0, plain.Length, output, 0);
        cipher.DoFinal(output, length);
        return output;
    }

    private static string Unpadded(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=');

    private static string Armor(byte[] file)
    {
        var base64 = Convert.ToBase64String(file);
        var text = new StringBuilder(ArmorBegin).Append('\n');
        for (var i = 0; i < base64.Length; i += 64) text.Append(base64, i, Math.Min(64, base64.Length - i)).Append('\n');
        return text.Append(ArmorEnd).Append('\n').ToString();
    }
}
