using System.Security.Cryptography;
using System.Text.Json;

namespace Valberix.Install;

/// <summary>Reads a build's tester mark from its build.json and the refusals that follow from it.</summary>
public static class TesterMark
{
    /// <summary>A tester build's own mark. Null when it cannot be read.</summary>
    public static bool? Read(string folder)
    {
        byte[] bytes;
        try
        {
            // A missing file or folder throws an IOException subtype, so a build without
            // build.json reads as null, not false.
            bytes = File.ReadAllBytes(Path.Combine(folder, "build.json"));
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        // An empty file and one over 4096 bytes are both unreadable, which also bounds what is
        // parsed.
        if (bytes.Length > 4096 || bytes.Length == 0)
        {
            return null;
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // Only a JSON true marks a tester. An absent key, a "true" string or 1 reads as false,
            // not null.
            return document.RootElement.TryGetProperty("tester", out JsonElement value)
                && value.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Refuses a tester setup whose folder already holds a build of another kind, or one
    /// whose mark cannot be read. Null when the install may go on.</summary>
    public static string? SetupRefusal(InstallFolder folder)
    {
        // Without a builds folder there is nothing to conflict with.
        if (!Directory.Exists(folder.Builds))
        {
            return null;
        }
        foreach (string build in Directory.EnumerateDirectories(folder.Builds))
        {
            bool? tester = TesterMark.Read(build);
            // A build whose mark cannot be read is refused the same as a non-tester one.
            if (tester != true)
            {
                return $"builds\\{Path.GetFileName(build)} is no tester build (its build.json " +
                    $"{(tester is null ? "cannot be read" : "does not say \"tester\": true")}), " +
                    "and a tester setup installs nothing beside another kind of build; " +
                    "Windows' own removal takes the install away and keeps the store and the PC's key";
            }
        }
        return null;
    }

    /// <summary>Checks a downloaded build's size and SHA-256 against its signed manifest. Null
    /// where it may go on.</summary>
    public static string? ZipRefusal(Stream zip, long size, string sha256)
    {
        // The length is checked first, so a build of the wrong size is never hashed.
        zip.Position = 0;
        if (zip.Length != size)
        {
            return $"its build is {zip.Length} bytes, and its signed manifest says {size}";
        }
        string result = Convert.ToHexStringLower(SHA256.HashData(zip));
        // The stream is rewound for the caller after hashing.
        zip.Position = 0;
        // The hash is lowercase hex compared ordinally, so the manifest value must also be
        // lowercase to match.
        if (result != sha256)
        {
            return "its build does not have the SHA-256 of its signed manifest";
        }
        return null;
    }

    /// <summary>Null for a tester build; otherwise the build's app must carry a signature Windows
    /// finds valid, and the publisher's own refusal decides.</summary>
    public static string? UpdateRefusal(string unpacked, out int checkedFiles)
    {
        // It stays 0 on every return before the publisher check.
        checkedFiles = 0;
        bool? tester = Read(unpacked);
        if (tester is true)
        {
            return null;
        }
        // An unreadable mark is refused before any signature work.
        if (tester is null)
        {
            return "its build.json cannot be read";
        }

        using VerifiedSignature? signature = Publisher.ValidSignature(
            Path.Combine(unpacked, "Valberix.App.exe"));
        if (signature is null)
        {
            return "it is no tester build, and its Valberix.App.exe carries no signature that Windows finds valid";
        }
        return Publisher.Refusal(unpacked, signature, out checkedFiles);
    }
}
