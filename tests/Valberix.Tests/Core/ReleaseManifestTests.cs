/*
 * Checks that a tester manifest passes only with the Ed25519 key that signed it, and only while
 * the signed fields are unchanged. A fresh key signs the manifest's signed text. Body rebuilds the
 * JSON with a chosen size, so the one signature can be tried against altered content.
 */
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Valberix.Core;

namespace Valberix.Tests.Core;

public class ReleaseManifestTests
{
    const string Channel = "https://releases.example";

    [Fact]
    public void ManifestSignedByAnotherKeyIsRefused()
    {
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        byte[] ours = key.GeneratePublicKey().GetEncoded();
        var manifest = new WindowsManifest("1.4.0", 140, "x64", Channel + "/builds/valberix-140-x64.zip",
            new string('a', 64), 2048, null, null, false, "");
        byte[] signature = new byte[64];
        byte[] signed = TesterManifest.SignedText(manifest);
        key.Sign(Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Algorithm.Ed25519, null, signed, 0, signed.Length, signature, 0);

        byte[] Body(long size) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["version"] = manifest.Version, ["build"] = manifest.Build, ["arch"] = manifest.Arch,
            ["url"] = manifest.Url, ["sha256"] = manifest.Sha256, ["size"] = size,
            ["hold"] = false, ["signature"] = Convert.ToBase64String(signature),
        }));

        // The untouched body with the test's own public key passes, and the check yields build
        // 140.
        Assert.Equal(140, TesterManifest.Check(Body(2048), [ours], Channel, "x64").Build);
        // The same body against the key this build carries, and a changed size against our key.
        Assert.Throws<ReleaseUntrusted>(() => TesterManifest.Check(Body(2048), TesterManifest.Keys, Channel, "x64"));
        // Only the size differs from the signed 2048, so this refusal comes from that one field.
        Assert.Throws<ReleaseUntrusted>(() => TesterManifest.Check(Body(4096), [ours], Channel, "x64"));
    }
}
