using System.Diagnostics;
using System.Text;
using Valberix.Remote;

namespace Valberix.Tests.Remote;

public sealed class OwnerKeyFileTests
{
    [Fact]
    public void LockedKeyOpensOnlyWithItsPassphrase()
    {
        var folder = Directory.CreateTempSubdirectory("valberix-ownerkey-").FullName;
        try
        {
            var path = Path.Combine(folder, "id_ed25519");
            // Needs ssh-keygen on PATH; -N sets the passphrase. It waits for the exit before the
            // file is read.
            using (var keygen = Process.Start("ssh-keygen", ["-q", "-t", "ed25519", "-N", "phrase", "-f", path])!)
                keygen.WaitForExit();
            var file = File.ReadAllBytes(path);

            // A locked key with no passphrase is told apart from a wrong one.
            Assert.Equal(OwnerKeyCheck.NeedsPassphrase, OwnerKeyFile.Check(file, null));
            Assert.Equal(OwnerKeyCheck.WrongPassphrase, OwnerKeyFile.Check(file, "other".ToCharArray()));
            Assert.Equal(OwnerKeyCheck.Usable, OwnerKeyFile.Check(file, "phrase".ToCharArray()));
            // Bytes that are not a key are NotAKey, whatever the passphrase.
            Assert.Equal(OwnerKeyCheck.NotAKey, OwnerKeyFile.Check(Encoding.UTF8.GetBytes("not a key"), "phrase".ToCharArray()));
        }
        finally
        {
            // Recursive, since ssh-keygen also writes the .pub file beside the key.
            Directory.Delete(folder, recursive: true);
        }
    }
}
