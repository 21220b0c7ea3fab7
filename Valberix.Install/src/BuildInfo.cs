/*
 * Reads, checks and writes a small JSON record of a version name, a build number and a processor
 * architecture, kept as build.json in a folder. Read loads the file and returns null when it can't
 * be read or Parse refuses it. Parse throws BuildRefused with a short reason at the first check
 * that fails. Json writes the record back in the same shape, passing the build number through
 * InstallFolder.Number.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Valberix.Install;

public sealed class BuildRefused : Exception
{
    public BuildRefused(string says) : base(says)
    {
    }
}

public sealed record BuildInfo(string Version, long Build, string Arch)
{
    public const string FileName = "build.json";

    /// <summary>
    /// Any other architecture gives an empty string, which Parse never accepts as an arch.
    /// </summary>
    public static string ThisArch => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.X64 => "x64",
        Architecture.Arm64 => "arm64",
        _ => "",
    };

    public string Line => $"{Version} (build {InstallFolder.Number(Build)}, {Arch})";

    public static BuildInfo? Read(string folder)
    {
        try
        {
            return Parse(File.ReadAllBytes(Path.Combine(folder, FileName)));
        }
        catch (Exception thrown) when (thrown is IOException or UnauthorizedAccessException or BuildRefused)
        {
            return null;
        }
    }

    public static BuildInfo Parse(ReadOnlySpan<byte> data)
    {
        // Input must be 1 to 4096 bytes, so an empty file is refused here and never reaches the
        // JSON parser.
        if (data.Length is > 4096 or 0)
        {
            throw new BuildRefused("its build.json is empty or longer than 4 KB");
        }
        try
        {
            using var document = JsonDocument.Parse(data.ToArray());
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new BuildRefused("its build.json is not a JSON object");
            }
            string? version = root.TryGetProperty("version", out var versionElement) && versionElement.ValueKind == JsonValueKind.String
                ? versionElement.GetString()
                : null;
            if (version is null || !IsVersion(version))
            {
                throw new BuildRefused("its build.json has no version name");
            }
            if (!root.TryGetProperty("build", out var buildElement)
                || buildElement.ValueKind != JsonValueKind.Number
                || buildElement.GetRawText().AsSpan().IndexOfAny('.', 'e', 'E') >= 0
                || !buildElement.TryGetInt64(out long build)
                || build is < 1 or > 2_000_000_000)
            {
                throw new BuildRefused("its build.json has no build number");
            }
            string? arch = root.TryGetProperty("arch", out var archElement) && archElement.ValueKind == JsonValueKind.String
                ? archElement.GetString()
                : null;
            if (arch is not ("x64" or "arm64"))
            {
                throw new BuildRefused("its build.json names no kind of PC (x64 or arm64)");
            }
            return new BuildInfo(version, build, arch);
        }
        catch (JsonException)
        {
            // Malformed JSON becomes BuildRefused, so Read returns null for it like any other
            // refusal.
            throw new BuildRefused("its build.json is not JSON");
        }
    }

    /// <summary>
    /// Builds the text by hand, using the keys Parse reads; versions accepted by IsVersion hold no
    /// quote or backslash, so they need no JSON escaping.
    /// </summary>
    public byte[] Json()
        => Encoding.UTF8.GetBytes($"{{\"version\":\"{Version}\",\"build\":{InstallFolder.Number(Build)},\"arch\":\"{Arch}\"}}\n");

    /// <summary>
    /// Accepts 1 to 41 ASCII characters that start with a letter or digit, so "2.4.1-beta" passes
    /// and ".4" fails on its first character.
    /// </summary>
    private static bool IsVersion(string text)
        => text.Length is >= 1 and <= 41
           && char.IsAsciiLetterOrDigit(text[0])
           && text.All(c => char.IsAsciiLetterOrDigit(c) || c is ' ' or '+' or '-' or '.' or '_');
}
