using System.IO.Compression;

namespace Valberix.Install;

/// <summary>Unpacks a build zip whose size and SHA-256 were checked against its signed manifest, and holds the build to the
/// one that the manifest names.</summary>
public static class BuildUnpack
{
    /// <summary>Extracts <paramref name="zip"/> into <paramref name="into"/> and reads its build.json.</summary>
    /// <returns>The build that the zip holds, equal to <paramref name="expected"/>.</returns>
    /// <exception cref="BuildRefused">an entry would land outside <paramref name="into"/> (then nothing is extracted), the
    /// zip is no zip, it has no build.json or one that BuildInfo refuses, or its version, build or arch is not the expected
    /// one.</exception>
    public static BuildInfo Unpack(Stream zip, string into, BuildInfo expected)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(into));
        try
        {
            // The caller keeps the stream: the setup's resource stays its own.
            using ZipArchive archive = new(zip, ZipArchiveMode.Read, leaveOpen: true);
            List<(ZipArchiveEntry Entry, string Target)> files = [];
            // Every entry is placed before any is written, so a zip with one escaping entry leaves nothing behind.
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                // ".." and rooted names resolve outside the folder; the folder itself is no file either.
                if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    throw new BuildRefused($"its entry \"{entry.FullName}\" would land outside the build's folder");
                files.Add((entry, target));
            }
            Directory.CreateDirectory(root);
            foreach ((ZipArchiveEntry entry, string target) in files)
            {
                // An entry with an empty name ends with a separator: it is a folder.
                if (entry.Name.Length == 0)
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // A repeated entry throws an IOException rather than replacing the first.
                entry.ExtractToFile(target, overwrite: false);
            }
        }
        catch (InvalidDataException)
        {
            throw new BuildRefused("its build.zip is no zip archive");
        }

        string json = Path.Combine(root, BuildInfo.FileName);
        if (!File.Exists(json)) throw new BuildRefused("it has no build.json");
        BuildInfo found = BuildInfo.Parse(File.ReadAllBytes(json));
        // The record compares version, build and arch, each ordinally.
        if (found != expected)
            throw new BuildRefused($"its build.json names {found.Line}, and its signed manifest names {expected.Line}");
        return found;
    }
}
