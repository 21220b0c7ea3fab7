/*
 * Checks sealing a login secret to an age recipient. The recipient's decoded public key must equal
 * the X25519 base-point multiple of the known secret scalar. A sealed value must carry the armored
 * age header, and a recipient with a changed last character must be rejected. The value size limit
 * is checked at its boundary.
 */
using Org.BouncyCastle.Math.EC.Rfc7748;
using Valberix.Owner.Vault;

namespace Valberix.Tests.Owner;

public sealed class AgeSealTests
{
    // Made with age-keygen: the recipient and its X25519 secret scalar.
    private const string Recipient = "age187n26zpf9szknppn4j38mn48hn36x2yqwl9twcj03xyqxvk8zsgqca3nz2";
    private const string Secret = "0087ce86449d759ee573896c71189edcbc4cb5191357bf7a68e3cbf16c1d9c6e";

    private static LoginSecret Key(int length) =>
        new() { Kind = SecretKind.ApiKey, Env = "SERVICE_KEY", Password = new string('k', length) };

    [Fact]
    public void SealedValueIsRecognisedAndItsRecipientIsTheSecretKeys()
    {
        var publicKey = new byte[X25519.PointSize];
        X25519.ScalarMultBase(Convert.FromHexString(Secret), 0, publicKey, 0);
        Assert.Equal(publicKey, AgeSeal.PublicKeyOf(Recipient));

        var sealedCopy = AgeSeal.Seal(Key(40).Value(), Recipient);
        Assert.True(AgeSeal.IsSealed(sealedCopy));
        Assert.StartsWith("-----BEGIN AGE ENCRYPTED FILE-----\n", sealedCopy);
        // Armor lines around a body that is not age data do not count as sealed.
        Assert.False(AgeSeal.IsSealed("-----BEGIN AGE ENCRYPTED FILE-----\nnot age\n-----END AGE ENCRYPTED FILE-----\n"));
    }

    [Fact]
    public void MistypedRecipientIsNotSealedTo()
    {
        // Swapping the last character keeps the length, but the recipient no longer decodes, so
        // sealing to it throws.
        var mistyped = Recipient[..^1] + (Recipient[^1] == 'q' ? 'p' : 'q');
        Assert.Null(AgeSeal.PublicKeyOf(mistyped));
        Assert.Throws<SealException>(() => AgeSeal.Seal(Key(40).Value(), mistyped));
    }

    [Fact]
    public void ValueAtTheLongestFitsTheVaultAndOnePastItIsRefused()
    {
        // An API key without an address is {"password":"…","username":""}: 29 bytes around the key.
        var longest = Key(LoginSecret.MaxValueBytes - 29);
        // With MaxValueBytes − 29 key characters the JSON value is exactly MaxValueBytes, and its
        // sealed armor stays within 16 KiB; at MaxValueBytes − 28 it is one byte over, so Problem
        // is set and Value throws.
        Assert.Null(longest.Problem);
        Assert.True(AgeSeal.Seal(longest.Value(), Recipient).Length <= 16 * 1024);

        var onePast = Key(LoginSecret.MaxValueBytes - 28);
        Assert.NotNull(onePast.Problem);
        Assert.Throws<InvalidOperationException>(() => onePast.Value());
    }
}
