/*
 * Adapts an existing CngKey to IOwnerKey. It wraps the key once in ECDsaCng, which does the
 * public-point export and the signing. The raw CngKey is kept so that its name, provider, export
 * policy, UI protection level and machine scope can be read back. Dispose releases the wrapper
 * before the key.
 */
using System.Security.Cryptography;
using Valberix.Core;

namespace Valberix.Windows.Fleet;

// The owner's key held by CNG; signatures are DER-encoded ECDSA over SHA-256 of the UTF-8 statement.
internal sealed class TpmOwnerKey : IOwnerKey
{
    public const string Provider = "Microsoft Platform Crypto Provider";
    private readonly CngKey cng;
    private readonly ECDsaCng key;

    internal TpmOwnerKey(CngKey cng)
    {
        this.cng = cng;
        key = new ECDsaCng(cng);
    }

    internal string Name => cng.KeyName ?? "";
    internal string? ProviderName => cng.Provider?.Provider;
    internal CngExportPolicies ExportPolicy => cng.ExportPolicy;
    internal CngUIProtectionLevels Prompt => cng.UIPolicy.ProtectionLevel;
    internal bool IsMachineKey => cng.IsMachineKey;

    public string PublicKey => OwnerKeys.Point(key.ExportParameters(false));
    /// <summary>
    /// Returns Base64 text of the DER sequence, not the fixed-width r‖s form.
    /// </summary>
    public string Sign(string statement) => Convert.ToBase64String(key.SignData(
        System.Text.Encoding.UTF8.GetBytes(statement), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    public void Dispose()
    {
        key.Dispose();
        cng.Dispose();
    }
}
