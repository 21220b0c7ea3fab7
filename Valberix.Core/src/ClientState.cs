using System.Security.Cryptography;
using System.Text;

namespace Valberix.Core;

/// <summary>The key held in memory only, never written anywhere.</summary>
public sealed class MemoryKeyStore(string? key = null) : IDeviceKeyStore
{
    private string? key = key;

    public bool Has => key is not null;

    public string? Read() => key;

    public void Write(string key) => this.key = key;

    public void Remove() => key = null;
}

/// <summary>The key in one file, written to a neighbour and MOVEd over it, so a power pull
/// leaves the old key whole or the new one, never neither. Protected at rest, see
/// [IKeyProtection].</summary>
public sealed class FileKeyStore(string path, IKeyProtection protection) : IDeviceKeyStore
{
    public string FilePath { get; } = path;

    public bool Has => File.Exists(FilePath);

    public string? Read()
    {
        if (!File.Exists(FilePath))
        {
            return null;
        }

        // protected_ holds the unsealed bytes and is zeroed as soon as they are decoded.
        var protected_ = protection.Unprotect(File.ReadAllBytes(FilePath));
        try
        {
            return Encoding.UTF8.GetString(protected_);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protected_);
        }
    }

    public void Write(string key)
    {
        var plain = Encoding.UTF8.GetBytes(key);
        byte[] sealed_;
        try
        {
            sealed_ = protection.Protect(plain);
        }
        finally
        {
            // The plain bytes are wiped even if Protect throws, so only the sealed bytes outlive
            // this block.
            CryptographicOperations.ZeroMemory(plain);
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(FilePath));
        if (directory is not null)
        {
            Directory.CreateDirectory(directory);
        }

        // Next to it, so the rename below never crosses a file system.
        var neighbour = FilePath + ".new";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            // The neighbour is created readable and writable by the owner alone.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        using (var file = new FileStream(neighbour, options))
        {
            file.Write(sealed_);
            // The bytes are forced to disk before the move, so the renamed file never names
            // unwritten data.
            file.Flush(flushToDisk: true);
        }

        File.Move(neighbour, FilePath, overwrite: true);
    }

    public void Remove()
    {
        // A neighbour left by an interrupted write is removed too. A file that is already gone is
        // no error.
        File.Delete(FilePath + ".new");
        File.Delete(FilePath);
    }
}
