using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Valberix.Core;

/// <summary>
/// What the Windows update channel has to say — read, and never acted on until
/// it has been checked.
/// </summary>
public sealed record WindowsManifest(
    string Version,
    long Build,
    string Arch,
    string Url,
    string Sha256,
    long Size,
    string? MinimumSystem,
    string? Notes,
    bool Hold,
    string Signature)
{
    /// <summary>The prefix of <see cref="SignedText"/>.</summary>
    public const string SignedPrefix = "valberix-windows-1";

    /// <summary>Every machine the channel names a build for.</summary>
    public static readonly IReadOnlyList<string> Arches = ["x64", "arm64"];

    /// <summary>
    /// What the signature covers: a prefixed line. The prefix names <i>which
    /// contract</i> this is, so two manifests of different kinds never accept each
    /// other's signatures.
    /// </summary>
    public byte[] SignedText()
        => SignedText(SignedPrefix);

    /// <summary>The same bytes under a given prefix.</summary>
    internal byte[] SignedText(string prefix)
    {
        // The fields are joined in this fixed order with '\n' and a trailing '\n', and the signer
        // must build the same bytes. Reordering, renaming or adding a field breaks every signature
        // already issued. An absent MinimumSystem or Notes signs as an empty line, and Hold signs
        // as "true" or "false".
        var parts = new[]
        {
            prefix, Version, Build.ToString(CultureInfo.InvariantCulture), Arch, Url, Sha256,
            Size.ToString(CultureInfo.InvariantCulture), MinimumSystem ?? "", Notes ?? "",
            Hold ? "true" : "false",
        };
        return Encoding.UTF8.GetBytes(string.Join('\n', parts) + "\n");
    }

    /// <summary>
    /// Reads one manifest, strictly: every value a download could be steered by is
    /// checked, and a missing one that would weaken the product is an error.
    /// </summary>
    /// <exception cref="ReleaseUntrusted"/>
    public static WindowsManifest Read(ReadOnlySpan<byte> data, string channel, string arch)
    {
        // The answer is capped at 65,536 bytes (64 KiB) before any parsing, so an oversized reply
        // is refused without being read.
        if (data.Length > 65_536)
        {
            throw new ReleaseUntrusted("The channel did not answer with a build this app could read.");
        }

        JsonDocument doc;
        try
        {
            // JsonDocument.Parse has no span overload, so the bytes are copied into an array.
            doc = JsonDocument.Parse(data.ToArray());
        }
        catch (JsonException)
        {
            throw new ReleaseUntrusted("The channel did not answer with a build this app could read.");
        }

        // The document is disposed on every path, including each refusal below.
        using (doc)
        {
            var d = doc.RootElement;
            if (d.ValueKind != JsonValueKind.Object)
            {
                throw new ReleaseUntrusted("The channel did not answer with a build this app could read.");
            }

            var version = AppManifest.Text(d, "version");
            if (version == null || !Patterns.Version().IsMatch(version))
            {
                throw new ReleaseUntrusted("The channel's answer has no version name.");
            }

            var build = AppManifest.Whole(d, "build");
            // The build must lie between 1 and 2,000,000,000, so zero and negative numbers are
            // refused.
            if (build is null or < 1 or > 2_000_000_000L)
            {
                throw new ReleaseUntrusted("The channel's answer has no build number.");
            }

            var machine = AppManifest.Text(d, "arch");
            // The answer must name a machine on the list and also the one the caller asked for. An
            // arch argument that is not on the list is therefore always refused.
            if (machine == null || !Arches.Contains(machine) || machine != arch)
            {
                throw new ReleaseUntrusted("The channel's answer is a build for another kind of PC.");
            }

            var url = AppManifest.Text(d, "url");
            // The length limit is 400 UTF-8 bytes. Only the path's extension is compared,
            // case-insensitively, so a query is ignored: ".../app.ZIP?x=1" passes.
            if (url == null || Encoding.UTF8.GetByteCount(url) > 400 || !AppManifest.IsOurs(url, channel)
                || !Path.GetExtension(new Uri(url).AbsolutePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                throw new ReleaseUntrusted("The channel's answer points the download somewhere that is not ours.");
            }

            var sha = AppManifest.Text(d, "sha256");
            if (sha == null || !Patterns.Sha256Hex().IsMatch(sha))
            {
                throw new ReleaseUntrusted("The channel's answer carries no checksum for the download.");
            }

            var size = AppManifest.Whole(d, "size");
            // The size must lie between 1 and 629,145,600 bytes (600 × 1024 × 1024, so 600 MiB).
            if (size is null or < 1 or > 629_145_600L)
            {
                throw new ReleaseUntrusted("The channel's answer gives the download no believable size.");
            }

            var minimum = AppManifest.Text(d, "minimum");
            // An empty minimum counts as absent and is stored as null.
            if (!string.IsNullOrEmpty(minimum) && !Patterns.WindowsVersion().IsMatch(minimum))
            {
                throw new ReleaseUntrusted("The channel's answer names a Windows version this app cannot read.");
            }

            var notes = AppManifest.Text(d, "notes");
            // Notes are held to the same channel rule as the download address.
            if (!string.IsNullOrEmpty(notes) && !AppManifest.IsOurs(notes, channel))
            {
                throw new ReleaseUntrusted("The channel's answer points its notes somewhere that is not ours.");
            }

            var hold = false;
            // If hold is absent it is false. If present it must be a JSON boolean, so the string
            // "true" is refused.
            if (d.TryGetProperty("hold", out var holdValue))
            {
                if (holdValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    throw new ReleaseUntrusted("The channel's answer does not say whether this build is held.");
                }
                hold = holdValue.GetBoolean();
            }

            var signature = AppManifest.Text(d, "signature");
            // Only the length is checked here, 1 to 200 UTF-8 bytes. Its decoding and its 64-byte
            // size are checked in Check.
            if (signature == null || Encoding.UTF8.GetByteCount(signature) is < 1 or > 200)
            {
                throw new ReleaseUntrusted("The channel's answer carries no signature.");
            }

            // Empty strings become null. SignedText turns null back into "", so both forms sign
            // the same.
            return new WindowsManifest(
                version, build.Value, machine, url, sha, size.Value,
                string.IsNullOrEmpty(minimum) ? null : minimum,
                string.IsNullOrEmpty(notes) ? null : notes,
                hold, signature);
        }
    }

    /// <summary>
    /// Reads one manifest and checks it is signed by one of the build's keys.
    /// Reading then checking, never conflated: a reader names the value that is
    /// wrong; a checker names that the manifest is untrusted.
    /// </summary>
    /// <exception cref="ReleaseUntrusted">Unreadable, unsigned, or signed by no key this build holds.</exception>
    public static WindowsManifest Check(
        ReadOnlySpan<byte> data, IReadOnlyList<byte[]> keys, string channel, string arch)
    {
        // Reading comes first, so a malformed answer is reported as malformed even when the build
        // holds no key.
        var m = Read(data, channel, arch);

        // `keys.Count == 0` is not a way in: an app that cannot check an update takes
        // none.
        if (keys.Count == 0)
        {
            throw new ReleaseUntrusted("This build of Valberix carries no release key, so it refuses every update. That is the safe state: an app that cannot check an update takes none.");
        }

        byte[] sig;
        // An Ed25519 signature is exactly 64 bytes, so any other decoded length is refused before
        // verification.
        if (!Base64Strict.TryDecode(m.Signature, out sig) || sig.Length != 64)
        {
            throw new ReleaseUntrusted("The channel's signature is not a signature.");
        }

        // The signed text carries the "valberix-windows-1" prefix, so a FleetRelease signature,
        // made under another prefix, never verifies here.
        if (!Ed25519Check.SignedByAny(keys, m.SignedText(), sig))
        {
            throw new ReleaseUntrusted("This build is not signed by the release key Valberix ships with. Nothing was downloaded.");
        }
        return m;
    }
}

/// <summary>
/// A signed release manifest. Reading and checking live apart, for the reason
/// <see cref="WindowsManifest"/> gives.
/// </summary>
public sealed record FleetRelease(string Revision, string Version, string? Notes, string? Minimum, bool Hold, string Signature)
{
    /// <summary>The prefix of <see cref="SignedText"/>.</summary>
    public const string SignedPrefix = "valberix-release-1";

    /// <summary>
    /// The bytes the signature covers: a prefixed line.
    /// </summary>
    public byte[] SignedText()
    {
        // Notes come before Minimum here, the reverse of WindowsManifest's order, and the signer
        // must follow this order. Null fields sign as empty lines.
        var text = string.Join('\n', [SignedPrefix, Revision, Version, Notes ?? "", Minimum ?? "", Hold ? "true" : "false"]) + "\n";
        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// Reads one manifest, strictly: a value of the wrong kind is an error, not noise.
    /// </summary>
    public static FleetRelease Read(ReadOnlySpan<byte> data)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(data.ToArray());
        }
        catch (JsonException)
        {
            throw new ReleaseUntrusted("the release channel did not answer with a manifest");
        }

        using (doc)
        {
            var d = doc.RootElement;
            if (d.ValueKind != JsonValueKind.Object)
            {
                throw new ReleaseUntrusted("the release channel did not answer with a manifest");
            }

            var revision = AppManifest.Text(d, "revision");
            if (revision == null || !Patterns.Revision().IsMatch(revision))
            {
                throw new ReleaseUntrusted("the manifest names no revision");
            }

            var version = AppManifest.Text(d, "version");
            if (version == null || !Patterns.Version().IsMatch(version))
            {
                throw new ReleaseUntrusted("the manifest has no version name");
            }

            // A JSON null counts as absent, while a number or object fails the whole manifest.
            var notes = Optional(d, "notes", "the manifest's notes are not an https address");
            if (!string.IsNullOrEmpty(notes) && !Patterns.NotesAddress().IsMatch(notes))
            {
                throw new ReleaseUntrusted("the manifest's notes are not an https address");
            }

            var minimum = Optional(d, "minimum", "the manifest's minimum is not a commit");
            if (!string.IsNullOrEmpty(minimum) && !Patterns.Revision().IsMatch(minimum))
            {
                throw new ReleaseUntrusted("the manifest's minimum is not a commit");
            }

            // `hold` is a boolean or it is nothing.
            var hold = false;
            if (d.TryGetProperty("hold", out var holdValue))
            {
                if (holdValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    throw new ReleaseUntrusted("the manifest's hold is not true or false");
                }
                hold = holdValue.GetBoolean();
            }

            var signature = AppManifest.Text(d, "signature");
            // This limit counts UTF-16 characters, not UTF-8 bytes.
            if (signature == null || signature.Length is < 1 or > 200)
            {
                throw new ReleaseUntrusted("the manifest carries no signature");
            }

            return new FleetRelease(revision, version, string.IsNullOrEmpty(notes) ? null : notes,
                string.IsNullOrEmpty(minimum) ? null : minimum, hold, signature);
        }
    }

    /// <summary>
    /// Reads one manifest and checks it is signed by one of the checkout's keys.
    /// </summary>
    /// <exception cref="ReleaseUntrusted">Unreadable, unsigned, or signed by no key this checkout carries.</exception>
    public static FleetRelease Check(ReadOnlySpan<byte> data, IReadOnlyList<byte[]> keys)
    {
        var m = Read(data);
        if (keys.Count == 0)
        {
            throw new ReleaseUntrusted("this checkout carries no release key, so no release can be checked");
        }

        // An unpadded signature is padded before the strict decode, so the manifest's
        // own padding is never what decides.
        byte[] sig;
        // The padding added is (4 − length % 4) % 4: an 86-character signature gains "==" to reach
        // 88, while an 88-character one gains nothing.
        if (!Base64Strict.TryDecode(m.Signature + new string('=', (4 - m.Signature.Length % 4) % 4), out sig))
        {
            throw new ReleaseUntrusted("the manifest's signature is not base64");
        }

        if (!Ed25519Check.SignedByAny(keys, m.SignedText(), sig))
        {
            throw new ReleaseUntrusted("the manifest's signature is not a signature of it by a release key this checkout carries");
        }
        return m;
    }

    /// <summary>
    /// A value that may be absent but never the wrong kind: a number there fails the
    /// whole manifest.
    /// </summary>
    private static string? Optional(JsonElement raw, string name, string refusal)
    {
        // An absent property and a JSON null both read as null.
        if (!raw.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            throw new ReleaseUntrusted(refusal);
        }
        return value.GetString();
    }
}
