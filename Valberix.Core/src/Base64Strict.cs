namespace Valberix.Core;

/// <summary>
/// Base64 read strictly: the standard alphabet with its padding, no white space, and only the one
/// spelling that encodes the bytes (no stray bits in the last character).
/// </summary>
public static class Base64Strict
{
    public static bool TryDecode(string? text, out byte[] bytes)
    {
        // The member links' reader holds the same rule: one accepted spelling, with its padding.
        var decoded = string.IsNullOrEmpty(text) ? null : Members.SharedLinkWire.Unbase64(text);
        bytes = decoded ?? [];
        return decoded is not null;
    }
}
