namespace Valberix.Core;

/// <summary>
/// Base64 read strictly: the standard alphabet with its padding, no white space, and only the one
/// spelling that encodes the bytes (no stray bits in the last character).
/// </summary>
public static class Base64Strict
{
    public static bool TryDecode(string? text, out byte[] bytes)
    {
        bytes = [];
        if (string.IsNullOrEmpty(text) || text.Length % 4 != 0) return false;
        var buffer = new byte[text.Length / 4 * 3];
        if (!Convert.TryFromBase64String(text, buffer, out int written)) return false;
        var decoded = buffer[..written];
        // Re-encoding gives back the same text only for the canonical spelling without white space.
        if (Convert.ToBase64String(decoded) != text) return false;
        bytes = decoded;
        return true;
    }
}
