namespace Valberix.Remote;

/// <summary>
/// Reads the owner's SSH private key file and reports what was learned
/// about it.
/// </summary>
public static class OwnerKeyFile
{
    /// <summary>The largest key file accepted.</summary>
    public const int MaxLength = 64 * 1024;

    /// <summary>
    /// Opens the key with the given passphrase, keeps only the check's result
    /// and disposes of the opened key straight away.
    /// </summary>
    public static OwnerKeyCheck Check(byte[] file, char[]? passphrase)
    {
        var check = SshRemote.OpenOwnerKey(file, passphrase, out var key);
        // The key can be null, so it is disposed conditionally; only the check's result leaves
        // this method.
        key?.Dispose();
        return check;
    }
}
