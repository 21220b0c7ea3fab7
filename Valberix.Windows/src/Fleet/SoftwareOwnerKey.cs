using System.Security.Cryptography;
using Valberix.Core;

namespace Valberix.Windows.Fleet;

/// <summary>
/// The owner's key kept in software where no TPM holds it: a P-256 key made from its private
/// scalar and its public point, signing as <see cref="TpmOwnerKey"/> does (DER-encoded ECDSA over
/// SHA-256 of the UTF-8 statement, in Base64).
/// </summary>
internal sealed class SoftwareOwnerKey : IOwnerKey, IDisposable
{
    private readonly ECDsa key;

    private SoftwareOwnerKey(ECDsa key) => this.key = key;

    /// <summary>
    /// The key of a 32-byte private scalar with the public point it is kept with; the point is
    /// taken as it is, and the key's own public half is what <see cref="PublicKey"/> gives.
    /// </summary>
    public static SoftwareOwnerKey Import(ReadOnlySpan<byte> d, string publicKey)
    {
        var q = P256.Point(publicKey) ?? throw new CryptographicException("the public key is no P-256 point");
        var key = ECDsa.Create();
        key.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = d.ToArray(), Q = q });
        return new SoftwareOwnerKey(key);
    }

    public string PublicKey => OwnerKeys.Point(key.ExportParameters(false));

    public string Sign(string statement) => Convert.ToBase64String(key.SignData(
        System.Text.Encoding.UTF8.GetBytes(statement), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

    public void Dispose() => key.Dispose();
}

/// <summary>P-256 public points in the one shape the program keeps (<see cref="OwnerKeys.Point"/>).</summary>
internal static class P256
{
    /// <summary>The point of a kept public key: Base64 of 65 bytes, a 4 then X then Y, on the curve; else null.</summary>
    public static ECPoint? Point(string publicKey)
    {
        byte[] value;
        try { value = Convert.FromBase64String(publicKey); }
        catch (FormatException) { return null; }
        if (value.Length != 65 || value[0] != 4) return null;
        var point = new ECPoint { X = value[1..33], Y = value[33..] };
        try
        {
            using var check = ECDsa.Create();
            // Importing validates that the point lies on the curve.
            check.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = point });
            return point;
        }
        catch (CryptographicException) { return null; }
    }
}
