using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Valberix.Install;

/// <summary>The rule a candidate build's verified signature is met against, relative to the
/// running build's own signer.</summary>
public static class PublisherPolicy
{
    public static readonly string CodeSigningEku = "1.3.6.1.5.5.7.3.3";
    public static readonly string AnyExtendedKeyUsageEku = "2.5.29.37.0";
    // Azure Artifact Signing identity EKUs live under the Microsoft PKI enterprise arc:
    // 1.3.6.1.4.1.311.97.*.
    public static readonly string ArtifactSigningPrefix = "1.3.6.1.4.1.311.97.";
    // The identity EKU an Artifact Signing certificate for publicly-trusted code carries.
    public static readonly string ArtifactSigningPublicTrustEku =
        ArtifactSigningPrefix + "1.0";

    // The SHA-256 of the pinned root certificate's DER bytes.
    public const string MicrosoftIdentityRootSha256 =
        "5367F20C7ADE0E2BCA790915056D086B720C33C1FA2A2661ACF787E3292E1270";

    // The pinned root's hash, decoded once rather than per certificate.
    private static readonly byte[] MicrosoftIdentityRootSha256Bytes =
        Convert.FromHexString(MicrosoftIdentityRootSha256);

    // The OID of the Extended Key Usage extension.
    private static readonly string ExtendedKeyUsageExtensionOid = "2.5.29.37";

    // The DN attributes the publisher's name is read from.
    public static readonly string CommonNameOid = "2.5.4.3";
    public static readonly string OrganizationNameOid = "2.5.4.10";
    public static readonly string CountryNameOid = "2.5.4.6";

    /// <summary>Whether a certificate's subject carries organizationName and countryName, each
    /// exactly once, and each equal, character for character, to the given values.</summary>
    public static bool Names(X509Certificate2 signer, string organisation, string country)
    {
        // A subject that cannot be decoded throws CryptographicException from the enumeration
        // below and matches no names.
        ArgumentNullException.ThrowIfNull(signer);
        string? organization = null;
        string? observedCountry = null;
        int organizationCount = 0;
        int countryCount = 0;
        try
        {
            foreach (X500RelativeDistinguishedName rdn
                in signer.SubjectName.EnumerateRelativeDistinguishedNames(true))
            {
                // A multi-valued RDN is refused outright, not read in part.
                if (rdn.HasMultipleElements)
                {
                    return false;
                }
                string type = rdn.GetSingleElementType().Value!;
                if (string.Equals(type, OrganizationNameOid, StringComparison.Ordinal))
                {
                    // Each attribute is counted rather than returned on sight, so a second
                    // organizationName fails the exactly-once test below instead of silently
                    // replacing the first.
                    organizationCount++;
                    organization = rdn.GetSingleElementValue();
                }
                else if (string.Equals(type, CountryNameOid, StringComparison.Ordinal))
                {
                    countryCount++;
                    observedCountry = rdn.GetSingleElementValue();
                }
            }
        }
        catch (CryptographicException)
        {
            return false;
        }
        // The comparison is ordinal, with no case folding or trimming, so "us" does not match
        // "US".
        return organizationCount == 1 && countryCount == 1
            && string.Equals(organization, organisation, StringComparison.Ordinal)
            && string.Equals(observedCountry, country, StringComparison.Ordinal);
    }

    /// <summary>Whether a root's DER bytes hash to the pinned MicrosoftIdentityRootSha256. A null
    /// root matches nothing.</summary>
    public static bool RootMatchesPin(X509Certificate2? root)
    {
        return RootMatchesPin(root, MicrosoftIdentityRootSha256Bytes);
    }

    internal static bool RootMatchesPin(X509Certificate2? root, ReadOnlySpan<byte> trustedRootSha256)
    {
        // A pin of any length but 32 bytes cannot be a SHA-256, so it matches nothing.
        if (root is null || trustedRootSha256.Length != 32)
        {
            return false;
        }
        ReadOnlySpan<byte> der = root.RawDataMemory.Span;
        // A certificate with no DER bytes matches nothing, whatever the pin.
        if (der.IsEmpty)
        {
            return false;
        }
        Span<byte> digest = stackalloc byte[32];
        // FixedTimeEquals takes the same time wherever the digests differ, and is false on unequal
        // lengths.
        return SHA256.TryHashData(der, digest, out int written)
            && written == 32
            && CryptographicOperations.FixedTimeEquals(digest, trustedRootSha256);
    }

    /// <summary>Whether an Extended Key Usage extension on the leaf failed to decode, so its
    /// usages could not be read.</summary>
    public static bool HasUnreadableEku(X509Certificate2 leaf)
    {
        ArgumentNullException.ThrowIfNull(leaf);
        return HasUnreadableEku(leaf.Extensions);
    }

    internal static bool HasUnreadableEku(X509ExtensionCollection extensions)
    {
        foreach (X509Extension extension in extensions)
        {
            if (!IsEkuExtension(extension))
            {
                continue;
            }
            // An extension that carries the EKU OID but is not the typed class has no usages that
            // can be read, so it counts as unreadable.
            if (extension is not X509EnhancedKeyUsageExtension eku)
            {
                return true;
            }
            try
            {
                // Reading the property decodes the extension, and a malformed value throws here.
                _ = eku.EnhancedKeyUsages;
            }
            catch (CryptographicException)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether a leaf carries any Azure Artifact Signing identity EKU at all,
    /// the public-trust one or any other arc value alike.</summary>
    public static bool HasArtifactSigningEku(X509Certificate2 leaf)
    {
        ArgumentNullException.ThrowIfNull(leaf);
        return HasArtifactSigningEku(leaf.Extensions);
    }

    internal static bool HasArtifactSigningEku(X509ExtensionCollection extensions)
    {
        foreach (X509Extension extension in extensions)
        {
            // Untyped or undecodable EKU extensions are skipped here, so callers run
            // HasUnreadableEku first to catch them.
            if (extension is not X509EnhancedKeyUsageExtension eku)
            {
                continue;
            }
            OidCollection usages;
            try
            {
                usages = eku.EnhancedKeyUsages;
            }
            catch (CryptographicException)
            {
                continue;
            }
            foreach (Oid usage in usages)
            {
                string? value = usage.Value;
                if (value is null)
                {
                    continue;
                }
                // Any value under the arc counts, not only the public-trust one, so a leaf that
                // claims any Artifact Signing identity is treated as claiming Artifact Signing
                // trust.
                if (string.Equals(value, ArtifactSigningPublicTrustEku, StringComparison.Ordinal)
                    || value.StartsWith(ArtifactSigningPrefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Whether a verified signature is of the Artifact Signing kind: a real chain of at
    /// least two certificates to a root that matches the pinned MicrosoftIdentityRootSha256, and a
    /// leaf whose identity EKUs and subject both read as Artifact Signing ones.</summary>
    public static bool IsArtifactSigning(VerifiedSignature signature)
    {
        return IsArtifactSigning(signature, MicrosoftIdentityRootSha256Bytes);
    }

    internal static bool IsArtifactSigning(VerifiedSignature signature, ReadOnlySpan<byte> trustedRootSha256)
    {
        ArgumentNullException.ThrowIfNull(signature);
        // There must be a leaf and a distinct root, at least.
        if (signature.Root is null || signature.ChainLength < 2)
        {
            return false;
        }
        // A lone certificate offered as both leaf and root is not an Artifact Signing chain, even
        // if it is the pinned root itself.
        if (SameCertificate(signature.Leaf, signature.Root))
        {
            return false;
        }
        if (!RootMatchesPin(signature.Root, trustedRootSha256))
        {
            return false;
        }
        // Both leaf readings must succeed, and their collected values are discarded here.
        return TryReadArtifactSigningEkus(signature.Leaf.Extensions, out _)
            && TryReadArtifactSigningSubject(signature.Leaf, out _);
    }

    /// <summary>Whether the running executable may serve as the publisher reference candidates
    /// are met against. An Artifact Signing reference must also have been checked for revocation
    /// and carry a valid timestamp; a leaf with an unreadable EKU, or one that claims Artifact
    /// Signing trust without fully qualifying, never serves.</summary>
    public static bool CanRunAsReference(VerifiedSignature running)
    {
        return CanRunAsReference(running, MicrosoftIdentityRootSha256Bytes);
    }

    internal static bool CanRunAsReference(VerifiedSignature running, ReadOnlySpan<byte> trustedRootSha256)
    {
        ArgumentNullException.ThrowIfNull(running);
        // This check comes first, because HasArtifactSigningEku skips undecodable extensions, and
        // an Artifact Signing claim hidden in one would otherwise reach the byte-equal path.
        if (HasUnreadableEku(running.Leaf))
        {
            return false;
        }
        if (IsArtifactSigning(running, trustedRootSha256))
        {
            // The same two conditions are then demanded of every candidate in RefusalReason.
            return running.RevocationChecked && running.HasValidTimestamp;
        }
        // A leaf that claims the arc, or chains to the pinned root, without passing
        // IsArtifactSigning is neither kind, so it is refused rather than used for byte-equality.
        if (HasArtifactSigningEku(running.Leaf) || RootMatchesPin(running.Root, trustedRootSha256))
        {
            return false;
        }
        // Any other valid signer serves, and candidates must then equal its leaf byte for byte.
        return true;
    }

    /// <summary>Whether a candidate's own verified signature is one the running build's reference
    /// counts: the same Artifact Signing EKUs and subject for an Artifact Signing reference, a
    /// byte-equal leaf otherwise.</summary>
    public static bool MatchesReference(VerifiedSignature candidate, VerifiedSignature running)
    {
        return MatchesReference(candidate, running, MicrosoftIdentityRootSha256Bytes);
    }

    internal static bool MatchesReference(
        VerifiedSignature candidate,
        VerifiedSignature running,
        ReadOnlySpan<byte> trustedRootSha256)
    {
        return RefusalReason(candidate, running, trustedRootSha256) is null;
    }

    /// <summary>
    /// The reason MatchesReference would return false, or null where it returns true.
    /// </summary>
    public static string? RefusalReason(VerifiedSignature candidate, VerifiedSignature running)
    {
        return RefusalReason(candidate, running, MicrosoftIdentityRootSha256Bytes);
    }

    internal static string? RefusalReason(
        VerifiedSignature candidate,
        VerifiedSignature running,
        ReadOnlySpan<byte> trustedRootSha256)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(running);
        // A running build that cannot serve as a reference refuses every candidate before the
        // candidate is looked at.
        if (!CanRunAsReference(running, trustedRootSha256))
        {
            return "cannot be verified because this build carries no valid publisher reference";
        }
        // The running build's kind alone picks the rule set, and the two kinds are never mixed.
        if (IsArtifactSigning(running, trustedRootSha256))
        {
            // Revocation and timestamp are checked before identity, so the first failing condition
            // is the one reported.
            if (!candidate.RevocationChecked)
            {
                return $"was not checked for whole-chain revocation (\"{candidate.Leaf.Subject}\")";
            }
            if (!candidate.HasValidTimestamp)
            {
                return $"carries no valid timestamp (\"{candidate.Leaf.Subject}\")";
            }
            if (!IsArtifactSigning(candidate, trustedRootSha256))
            {
                return $"is not signed by a trusted Azure Artifact Signing certificate " +
                    $"(\"{candidate.Leaf.Subject}\", {candidate.Leaf.Thumbprint})";
            }
            // The EKU sets must be equal, not merely overlapping, so a candidate with the
            // reference's identity EKU plus one more is refused. Code Signing and the public-trust
            // EKU are left out because every qualifying leaf carries them.
            if (!TryReadArtifactSigningEkus(running.Leaf.Extensions, out HashSet<string>? referenceDurable)
                || !TryReadArtifactSigningEkus(
                    candidate.Leaf.Extensions, out HashSet<string>? candidateDurable)
                || !candidateDurable.SetEquals(referenceDurable))
            {
                return $"does not carry the Azure Artifact Signing identity EKU of this build " +
                    $"(\"{candidate.Leaf.Subject}\", {candidate.Leaf.Thumbprint})";
            }
            // The whole subject is compared in order, including attributes beyond commonName,
            // organizationName and countryName.
            if (!TryReadArtifactSigningSubject(running.Leaf, out List<(string Oid, string Value)>? referenceSubject)
                || !TryReadArtifactSigningSubject(
                    candidate.Leaf, out List<(string Oid, string Value)>? candidateSubject)
                || !SubjectRdnsEqual(candidateSubject, referenceSubject))
            {
                return $"is signed by \"{candidate.Leaf.Subject}\" ({candidate.Leaf.Thumbprint}), not by the " +
                    $"publisher subject of this build (\"{running.Leaf.Subject}\")";
            }
            return null;
        }
        // From here on the reference is a non-Artifact-Signing signer.
        if (HasUnreadableEku(candidate.Leaf))
        {
            return $"carries an unreadable Extended Key Usage extension " +
                $"(\"{candidate.Leaf.Subject}\", {candidate.Leaf.Thumbprint})";
        }
        // An Artifact Signing candidate is never matched by bytes against a build of the other
        // kind.
        if (HasArtifactSigningEku(candidate.Leaf)
            || RootMatchesPin(candidate.Root, trustedRootSha256))
        {
            return $"carries an Azure Artifact Signing certificate " +
                $"(\"{candidate.Leaf.Subject}\", {candidate.Leaf.Thumbprint}), which does not match " +
                "this non-Artifact-Signing build";
        }
        // Only identical certificates match, so a reissued certificate, even with the same
        // subject, is refused.
        if (!SameCertificate(candidate.Leaf, running.Leaf))
        {
            return $"is signed by \"{candidate.Leaf.Subject}\" ({candidate.Leaf.Thumbprint}), not by the " +
                $"signer of this build (\"{running.Leaf.Subject}\", {running.Leaf.Thumbprint})";
        }
        return null;
    }

    /// <summary>Byte-equality of two certificates' DER.</summary>
    private static bool SameCertificate(X509Certificate2 first, X509Certificate2 second)
    {
        // Any difference in the encoding, serial or validity makes the certificates unequal.
        return first.RawDataMemory.Span.SequenceEqual(second.RawDataMemory.Span);
    }

    /// <summary>An Extended Key Usage extension, by its type or by its OID value alone.</summary>
    private static bool IsEkuExtension(X509Extension extension) =>
        extension is X509EnhancedKeyUsageExtension
        || string.Equals(extension.Oid?.Value, ExtendedKeyUsageExtensionOid, StringComparison.Ordinal);

    /// <summary>Every Artifact Signing EKU on one leaf beyond the public-trust one: the leaf must
    /// carry exactly one readable EKU extension, with no empty, repeated or any-usage OID, that
    /// names Code Signing, the public-trust EKU and at least one other Artifact Signing EKU.</summary>
    internal static bool TryReadArtifactSigningEkus(
        X509ExtensionCollection extensions,
        out HashSet<string> durableEkus)
    {
        // The set is assigned before any early return. On false it may hold only part of the
        // values and must not be used.
        durableEkus = new HashSet<string>(StringComparer.Ordinal);
        int ekuCount = 0;
        bool hasCodeSigning = false;
        bool hasPublicTrustEku = false;
        HashSet<string> valueOids = new(StringComparer.Ordinal);
        foreach (X509Extension extension in extensions)
        {
            if (!IsEkuExtension(extension))
            {
                continue;
            }
            ekuCount++;
            // A second EKU extension fails, because the rule is exactly one.
            if (ekuCount > 1)
            {
                return false;
            }
            if (extension is not X509EnhancedKeyUsageExtension eku)
            {
                return false;
            }
            OidCollection usages;
            try
            {
                usages = eku.EnhancedKeyUsages;
            }
            catch (CryptographicException)
            {
                return false;
            }
            foreach (Oid usage in usages)
            {
                string? value = usage.Value;
                if (value is null || value.Length == 0)
                {
                    return false;
                }
                // A repeated usage OID fails the whole leaf.
                if (!valueOids.Add(value))
                {
                    return false;
                }
                if (string.Equals(value, AnyExtendedKeyUsageEku, StringComparison.Ordinal))
                {
                    return false;
                }
                if (string.Equals(value, CodeSigningEku, StringComparison.Ordinal))
                {
                    hasCodeSigning = true;
                }
                else if (string.Equals(value, ArtifactSigningPublicTrustEku, StringComparison.Ordinal))
                {
                    hasPublicTrustEku = true;
                }
                else if (value.StartsWith(ArtifactSigningPrefix, StringComparison.Ordinal)
                    && value.Length > ArtifactSigningPrefix.Length)
                {
                    // For example, a leaf with Code Signing, the public-trust EKU and one other
                    // arc value yields a set holding only that other value.
                    durableEkus.Add(value);
                }
            }
        }
        // Usages outside the arc, other than Code Signing and any-usage, are ignored rather than
        // refused.
        return ekuCount == 1 && hasCodeSigning && hasPublicTrustEku && durableEkus.Count > 0;
    }

    /// <summary>Every one of a leaf's subject RDNs as its DN attribute OID and its value, each
    /// required to be a single element; commonName, organizationName and countryName must each be
    /// present exactly once and not blank.</summary>
    private static bool TryReadArtifactSigningSubject(
        X509Certificate2 leaf,
        out List<(string Oid, string Value)> rdns)
    {
        // Every RDN is kept, counted or not, so SubjectRdnsEqual compares the full subject.
        rdns = [];
        int commonNameCount = 0;
        int organizationCount = 0;
        int countryCount = 0;
        try
        {
            foreach (X500RelativeDistinguishedName rdn
                in leaf.SubjectName.EnumerateRelativeDistinguishedNames(true))
            {
                if (rdn.HasMultipleElements)
                {
                    return false;
                }
                string? type = rdn.GetSingleElementType().Value;
                string? value = rdn.GetSingleElementValue();
                // A type or value that does not read as a string fails the whole subject rather
                // than being left out of the comparison.
                if (string.IsNullOrEmpty(type) || value is null)
                {
                    return false;
                }
                rdns.Add((type, value));
                if (string.Equals(type, CommonNameOid, StringComparison.Ordinal))
                {
                    // A blank or whitespace-only commonName, organizationName or countryName
                    // fails, as does a missing or repeated one.
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return false;
                    }
                    commonNameCount++;
                }
                else if (string.Equals(type, OrganizationNameOid, StringComparison.Ordinal))
                {
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return false;
                    }
                    organizationCount++;
                }
                else if (string.Equals(type, CountryNameOid, StringComparison.Ordinal))
                {
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return false;
                    }
                    countryCount++;
                }
            }
        }
        catch (CryptographicException)
        {
            return false;
        }
        return commonNameCount == 1 && organizationCount == 1 && countryCount == 1;
    }

    /// <summary>Two readings of one subject: same RDNs in the same order, each pair's OID and
    /// value ordinally equal.</summary>
    private static bool SubjectRdnsEqual(
        List<(string Oid, string Value)> first,
        List<(string Oid, string Value)> second)
    {
        // Differing RDN counts fail before any element is compared.
        if (first.Count != second.Count)
        {
            return false;
        }
        for (int i = 0; i < first.Count; i++)
        {
            if (!string.Equals(first[i].Oid, second[i].Oid, StringComparison.Ordinal)
                || !string.Equals(first[i].Value, second[i].Value, StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }
}
