using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Owner.Vault;

namespace Valberix.Tests.Owner;

/// <summary>The owner's keys through the key form and the model key grant, as the app builds them over a store.</summary>
public sealed class HubClientsKeysTests
{
    // The test's own age identity (made with age-keygen): its recipient and X25519 secret; and a recipient of another.
    private const string Recipient = "age187n26zpf9szknppn4j38mn48hn36x2yqwl9twcj03xyqxvk8zsgqca3nz2";
    private const string Identity = "0081feb94080e7f07569cc4fcb05c687452344e6bd575cd31f915e2d4c54f041";
    private const string Other = "age1rzeagy435f75t3n29peeta5h0uxa30q69eg2f7v0qtrxajfwkcassjpzur";

    [Fact]
    public async Task ASecretGoesSealedToThePinnedRecipientAndAModelKeyGrantIsSigned()
    {
        await using var at = await HubClientsOwner.StartAsync();
        using var owner = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var point = owner.ExportParameters(false).Q;
        var ownerKey = Convert.ToBase64String([4, .. point.X!, .. point.Y!]);
        at.Hub.Change(f =>
        {
            f["vault"]!["central"]!["recipient"] = Recipient;
            f["vault"]!["owner_key"] = ownerKey;
        });
        var vault = at.Hub.Fleet["vault"]!;
        var calls = VaultCalls.Of(at.Store);
        var pins = new CentralVaultPinsFile(Path.Combine(at.Settings.Folder, "vault-pins.json"));
        Assert.Null(pins.Pin(Recipient, calls.Hub, (string)vault["fleet"]!, setUp: true));
        var signing = new VaultSigning(calls, _ => new Key(owner, ownerKey), new GrantClockFile(Path.Combine(at.Settings.Folder, "grant-clock.json")));
        SecretForm Form() => new(new SecretPreset { Env = "SEARCH_API_KEY", Give = new Dictionary<string, SecretGrant> { ["writer"] = SecretGrant.Read } },
            calls, pins, signing, KeyInText.Contains, agent => agent, at.Store.SayAsync);

        var form = Form();
        await form.StartAsync();
        form.Edit(l => l.Password = "sk-search-0123456789abcdefghij");
        await form.SaveAsync();
        Assert.True(form.Progress!.IsDone, form.Message);
        var sealedCopy = (string)vault["sealed"]![form.Progress.Login]!;
        Assert.DoesNotContain("sk-search", sealedCopy);
        Assert.Equal(16, FileKey(sealedCopy).Length);
        Assert.Equal("read", (string?)vault["logins"]![form.Progress.Login]!["grants"]!["writer"]);

        // The hub names another vault key than the one this PC pinned: the form seals nothing to it.
        at.Hub.Change(f => f["vault"]!["central"]!["recipient"] = Other);
        var refused = Form();
        await refused.StartAsync();
        refused.Edit(l => l.Password = "sk-other-0123456789abcdefghij");
        await refused.SaveAsync();
        Assert.Equal(SecretFormPhase.NoVault, refused.Phase);
        Assert.Single(vault["sealed"]!.AsObject());

        // A model key granted to the agent whose account holds it: the grant is signed, then given.
        var team = (await OwnerReads.TeamAsync(OwnerReads.Of(at.Store))).Value!;
        Assert.True(await ModelKeyGrant.GiveAsync(calls.Held(), signing, team.ModelAccountOf("writer")!, "writer", "Writer"));
        var said = JsonNode.Parse((string)vault["statements"]!.AsArray()[^1]!["statement"]!)!;
        Assert.Equal(("model_grant", "https://openrouter.ai", "box-1"), ((string?)said["kind"], (string?)said["site"], (string?)said["machine"]));
    }

    /// <summary>The file key of an age copy, unwrapped with the test's identity: it opens only where the copy is
    /// sealed to that identity's recipient (the X25519 stanza's HKDF-SHA256 and ChaCha20-Poly1305).</summary>
    private static byte[] FileKey(string sealedCopy)
    {
        var file = Convert.FromBase64String(string.Concat(sealedCopy.TrimEnd('\n').Split('\n')[1..^1]));
        var header = Encoding.ASCII.GetString(file).Split('\n');
        static byte[] Unpadded(string text) => Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '='));
        var (share, body, shared) = (Unpadded(header[1]["-> X25519 ".Length..]), Unpadded(header[2]), new byte[32]);
        Assert.True(X25519.CalculateAgreement(Convert.FromHexString(Identity), 0, share, 0, shared, 0));
        var wrap = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, [.. share, .. AgeSeal.PublicKeyOf(Recipient)!],
            "age-encryption.org/v1/X25519"u8.ToArray());
        var fileKey = new byte[16];
        using var aead = new ChaCha20Poly1305(wrap);
        aead.Decrypt(new byte[12], body[..16], body[16..], fileKey);
        return fileKey;
    }

    /// <summary>The test's owner key: P-256, signing as the app's software key does (DER ECDSA over SHA-256, Base64).</summary>
    private sealed class Key(ECDsa key, string point) : IOwnerKey
    {
        public string PublicKey => point;
        public string Sign(string statement) => Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(statement),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }
}
