using System.Security.Cryptography.X509Certificates;

namespace Valberix.Install;

/// <summary>The Authenticode signature of one file as Windows verified it: the signer's leaf, the
/// root its chain ends in, the chain's length, and whether the whole chain was checked for
/// revocation and the signature carries a valid timestamp. It owns its certificates.</summary>
public sealed class VerifiedSignature(
    X509Certificate2 leaf, X509Certificate2? root, int chainLength, bool revocationChecked, bool hasValidTimestamp)
    : IDisposable
{
    public X509Certificate2 Leaf { get; } = leaf ?? throw new ArgumentNullException(nameof(leaf));

    public X509Certificate2? Root { get; } = root;

    public int ChainLength { get; } = chainLength;

    public bool RevocationChecked { get; } = revocationChecked;

    public bool HasValidTimestamp { get; } = hasValidTimestamp;

    public void Dispose()
    {
        Leaf.Dispose();
        Root?.Dispose();
    }
}
