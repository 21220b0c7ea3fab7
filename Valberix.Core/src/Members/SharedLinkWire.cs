using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using ChaCha20Poly1305 = Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305;

namespace Valberix.Core.Members;

/// <summary>
/// The wire's small rules, which are the same on both sides. Bytes where the message travels;
/// characters where a person types.
/// </summary>
public static class SharedLinkWire
{
    /// <summary>Every sealed message is a whole number of these, so the size says nothing about the words.</summary>
    public const int PadStep = 256;

    /// <summary>Twelve nonce bytes plus the tag.</summary>
    public const int SealBytes = 28;

    /// <summary>The most a sealed message may be, on either side.</summary>
    public const int SealedMost = 20_480;

    /// <summary>How deep a message may nest.</summary>
    public const int DepthMost = 32;

    /// <summary>What the screen accepts within a line.</summary>
    public const int TextMost = 4_000;

    /// <summary>The largest integer that survives a pass through JSON unchanged.</summary>
    public const long NMost = (1L << 53) - 1;

    /// <summary>Domain separation. Fixed; changing it is changing the version.</summary>
    public static ReadOnlySpan<byte> Label => "fz-link/1 "u8;

    /// <summary>Unpadded URL-safe base64: the shape of an invite key.</summary>
    public static string B64u(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>The bytes, or null. Anything that would not round-trip is refused.</summary>
    public static byte[]? Unb64u(string text, int length = DepthMost)
    {
        // Only the URL-safe alphabet is accepted. A '=', '+' or '/' in the text is refused here
        // instead of being left to the decoder.
        if (!text.All(c => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_')) return null;
        var standard = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding the decoder needs. A length of 43 gets one '=' and 42 gets two. A
        // length of 41 gets three, which the decoder then refuses.
        standard += new string('=', (4 - standard.Length % 4) % 4);
        var bytes = new byte[standard.Length];
        // The decoded length must match exactly. With the default of 32 bytes, that means a
        // 43-character text.
        if (!Convert.TryFromBase64String(standard, bytes, out var written) || written != length) return null;
        var taken = bytes[..written];
        // Re-encoding and comparing refuses any text whose unused trailing bits are not zero, so
        // each byte string has exactly one accepted spelling.
        return B64u(taken) == text ? taken : null;
    }

    /// <summary>Ordinary base64, which may end in padding.</summary>
    public static byte[]? Unbase64(string text)
    {
        // Decoded bytes are never more than the characters of the text, so this buffer always
        // fits.
        var bytes = new byte[text.Length];
        if (!Convert.TryFromBase64String(text, bytes, out var written)) return null;
        var taken = bytes[..written];
        // This uses the same round-trip rule as Unb64u: one accepted spelling per byte string,
        // with its padding.
        return Convert.ToBase64String(taken) == text ? taken : null;
    }

    /// <summary>Lower-case hex.</summary>
    public static string Hex(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(data);

    /// <summary>A fleet id is sixteen lower-case hex characters, or it is not one.</summary>
    public static string? FleetId(string? text) =>
        text is not null && text.Length == 16 && text.All(IsLowerHex) ? text : null;

    public static bool IsBox(string text) => text.Length == DepthMost && text.All(IsLowerHex);

    private static bool IsLowerHex(char c) => c is (>= '0' and <= '9') or (>= 'a' and <= 'f');

    public static byte[] Hkdf(byte[] salt, byte[] ikm, byte[] info, int length) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, length, salt, info);

    /// <summary>Diffie–Hellman over the curve both sides implement. Null where theirs refuses the key.</summary>
    public static byte[]? Shared(byte[] privateKey, byte[] publicKey)
    {
        if (privateKey.Length != DepthMost || publicKey.Length != DepthMost) return null;
        var agreed = new byte[DepthMost];
        try
        {
            new X25519PrivateKeyParameters(privateKey).GenerateSecret(new X25519PublicKeyParameters(publicKey), agreed, 0);
        }
        catch (InvalidOperationException)
        {
            return null;
        }

        // An all-zero agreement, which a low-order public key yields, is refused. The comparison
        // takes the same time whatever the bytes are.
        return CryptographicOperations.FixedTimeEquals(agreed, new byte[DepthMost]) ? null : agreed;
    }

    /// <summary>The curve's public half, which is what a page is sent. Null for a key that will not do.</summary>
    public static byte[]? PublicKey(byte[] privateKey) =>
        privateKey.Length == DepthMost ? new X25519PrivateKeyParameters(privateKey).GeneratePublicKey().GetEncoded() : null;

    public static byte[] LinkKey(byte[] secret, byte[] inv, byte[] dh, byte[] deviceKey) =>
        Hkdf(secret, dh, Info("link", inv, deviceKey), DepthMost);

    /// <summary>
    /// Names are distinct keys from distinct inputs, so the two directions cannot share,
    /// and "box app to hub" is never confused with "app to hub".
    /// </summary>
    public static SharedLinkKeys LinkKeys(byte[] inv, byte[] k)
    {
        // Every key shares the salt and input and differs only in its info, so each name gives its
        // own independent key.
        byte[] Key(string info, int length) => Hkdf(inv, k, Info(info), length);
        return new SharedLinkKeys(Key("app to hub", DepthMost), Key("hub to app", DepthMost), Key("ended", DepthMost),
            Hex(Key("box app to hub", 16)), Hex(Key("box hub to app", 16)));
    }

    /// <summary>The label, then the word, then whatever follows it.</summary>
    private static byte[] Info(string word, params byte[][] after)
    {
        var bytes = new List<byte>(Label.ToArray());
        bytes.AddRange(Encoding.ASCII.GetBytes(word));
        foreach (var part in after) bytes.AddRange(part);
        return bytes.ToArray();
    }

    /// <summary>The text followed by space bytes. Space is whitespace in both JSON parsers.</summary>
    public static byte[] Pad(string json)
    {
        var text = Encoding.UTF8.GetBytes(json);
        // The length is rounded up to a multiple of PadStep: 300 bytes become 512, 256 stays 256,
        // and 0 stays 0.
        var padded = new byte[text.Length + (PadStep - text.Length % PadStep) % PadStep];
        text.CopyTo(padded, 0);
        padded.AsSpan(text.Length).Fill((byte)' ');
        return padded;
    }

    /// <summary>How large the sealed message for the text would be: padded, with the nonce and the tag.</summary>
    public static int SealedSize(string json)
    {
        var length = Encoding.UTF8.GetByteCount(json);
        // This must agree with Pad, plus 12 nonce bytes and a 16-byte tag. For example, 300 bytes
        // of UTF-8 seal to 540.
        return length + (PadStep - length % PadStep) % PadStep + SealBytes;
    }

    /// <summary>Twelve fresh bytes, the padded text, and their tag. Refused where the message would be too big.</summary>
    public static byte[] Seal(byte[] key, string json) => Seal(key, json, null);

    /// <summary>A fixed nonce may seal only one thing.</summary>
    internal static byte[] Seal(byte[] key, string json, byte[]? nonce)
    {
        // The check runs before any padding or encryption. The largest text that passes is 20,224
        // UTF-8 bytes, because 20,480 − 28 rounded down to a multiple of 256 is 20,224.
        if (SealedSize(json) > SealedMost) throw new SharedLinkTooLargeException();
        var padded = Pad(json);
        // Each message gets a fresh random nonce, because a key must never seal twice under the
        // same nonce.
        nonce ??= RandomNumberGenerator.GetBytes(12);
        try
        {
            var aead = new ChaCha20Poly1305();
            aead.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce));
            // The layout is the nonce, then the ciphertext, then the tag.
            var data = new byte[12 + aead.GetOutputSize(padded.Length)];
            nonce.CopyTo(data, 0);
            var written = aead.ProcessBytes(padded, 0, padded.Length, data, 12);
            aead.DoFinal(data, 12 + written);
            return data;
        }
        finally
        {
            // The padded plaintext is wiped whether sealing returns or throws.
            CryptographicOperations.ZeroMemory(padded);
        }
    }

    /// <summary>The message, or null where the bytes are not one the peer could have sealed.</summary>
    public static SharedLinkMessage? Open(byte[] key, byte[] data)
    {
        var bytes = OpenBytes(key, data);
        if (bytes is null) return null;
        try { return SharedLinkMessage.Parse(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>The nonce and the tag together; one observable failure for every way it can be wrong.</summary>
    internal static byte[]? OpenBytes(byte[] key, byte[] data)
    {
        // This refuses a wrong key size, anything over the cap, and anything without room for a
        // nonce, a tag and at least one byte.
        if (key.Length != DepthMost || data.Length > SealedMost || data.Length <= SealBytes) return null;
        var aead = new ChaCha20Poly1305();
        // The first 12 bytes are the nonce that Seal wrote.
        aead.Init(false, new AeadParameters(new KeyParameter(key), 128, data[..12]));
        var bytes = new byte[aead.GetOutputSize(data.Length - 12)];
        try
        {
            var written = aead.ProcessBytes(data, 12, data.Length - 12, bytes, 0);
            written += aead.DoFinal(bytes, written);
            // A fully used buffer is returned as it is. Otherwise only the written part is kept,
            // and the larger buffer is wiped.
            if (written == bytes.Length) return bytes;
            var taken = bytes[..written];
            CryptographicOperations.ZeroMemory(bytes);
            return taken;
        }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException)
        {
            // A failed tag leaves no partly decrypted bytes behind.
            CryptographicOperations.ZeroMemory(bytes);
            return null;
        }
    }

    /// <summary>
    /// Whether the JSON nests deeper than a message may, or closes more than it opened, without
    /// building it. Counts the brackets outside strings and never allocates.
    /// </summary>
    internal static bool TooDeep(ReadOnlySpan<byte> bytes)
    {
        var depth = 0;
        // Brackets inside strings are text, not nesting, so they are not counted.
        var string_ = false;
        var escaped = false;
        foreach (var b in bytes)
        {
            if (string_)
            {
                // A backslash consumes the next byte, so an escaped quote does not end the string.
                if (escaped) escaped = false;
                else if (b == '\\') escaped = true;
                else if (b == '"') string_ = false;
            }
            else if (b == '"') string_ = true;
            else if (b is (byte)'[' or (byte)'{') { if (++depth > DepthMost) return true; }
            else if (b is (byte)']' or (byte)'}') { if (depth == 0) return true; depth--; }
        }
        return false;
    }

    /// <summary>What the screen refuses for the text a person has typed, or null where it is fine.</summary>
    public static string? TextProblem(string text)
    {
        if (text.Length == 0 || !Utf8Writes(text)) return "not_text";
        // The length is counted in code points, so a surrogate pair counts as one character.
        return SharedLinkTyped.CodePoints(text).Length > TextMost ? "too_long" : null;
    }

    /// <summary>Whether the text holds no unpaired surrogates, which UTF-8 cannot write.</summary>
    internal static bool Utf8Writes(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) i++;
            else if (char.IsSurrogate(text[i])) return false;
        }

        return true;
    }
}
