/*
 * Checks unpacking of a build zip into a folder. Each test builds an archive in memory and unpacks
 * it against an expected BuildInfo. It then checks what lands on disk, or that BuildRefused is
 * thrown. The build.json entry must match the expected version, build and arch. An entry whose
 * path climbs above the target folder makes the whole unpack fail with nothing written.
 */
using System.IO.Compression;
using System.Text;
using Valberix.Install;

namespace Valberix.Tests.Install;

public sealed class BuildUnpackTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes with everything in
    /// it.
    /// </summary>
    private readonly string temp = Directory.CreateTempSubdirectory("valberix-unpack-").FullName;

    public void Dispose() => Directory.Delete(temp, recursive: true);

    private static MemoryStream Zip(params (string Name, string Text)[] entries)
    {
        MemoryStream zip = new();
        // leaveOpen keeps the memory stream usable after the archive is disposed, which is when
        // the zip's central directory is written; rewinding to 0 then lets the unpacker read from
        // the start.
        using (ZipArchive archive = new(zip, ZipArchiveMode.Create, leaveOpen: true))
            foreach ((string name, string text) in entries)
                using (Stream entry = archive.CreateEntry(name).Open())
                    entry.Write(Encoding.UTF8.GetBytes(text));
        zip.Position = 0;
        return zip;
    }

    private const string Json = "{\"version\":\"2.1.0\",\"build\":42,\"arch\":\"arm64\",\"tester\":true}";

    [Fact]
    public void UnpacksTheBuildThatTheManifestNames()
    {
        string into = Path.Combine(temp, "build");
        BuildInfo info = BuildUnpack.Unpack(Zip(("build.json", Json), ("lib/Valberix.App.exe", "app")), into,
            new BuildInfo("2.1.0", 42, "arm64"));

        Assert.Equal(42, info.Build);
        Assert.Equal("app", File.ReadAllText(Path.Combine(into, "lib", "Valberix.App.exe")));
        // The manifest's "tester":true shows up as a tester mark read back from the unpacked
        // folder.
        Assert.True(TesterMark.Read(into));
    }

    [Fact]
    public void RefusesABuildJsonThatNamesAnotherBuild()
    {
        // The zip's manifest says build 42 but the caller expects 43, so the refusal's message
        // names the expected build.
        BuildRefused refused = Assert.Throws<BuildRefused>(() => BuildUnpack.Unpack(Zip(("build.json", Json)),
            Path.Combine(temp, "build"), new BuildInfo("2.1.0", 43, "arm64")));
        Assert.Contains("build 43", refused.Message);
    }

    [Fact]
    public void RefusesAnEntryOutsideTheFolderAndWritesNothing()
    {
        string into = Path.Combine(temp, "build");
        Assert.Throws<BuildRefused>(() => BuildUnpack.Unpack(Zip(("build.json", Json), ("../outside.txt", "x")), into,
            new BuildInfo("2.1.0", 42, "arm64")));
        // The "../" entry would land directly in temp; after the refusal neither that file nor the
        // target folder may exist.
        Assert.False(File.Exists(Path.Combine(temp, "outside.txt")));
        Assert.False(Directory.Exists(into));
    }
}
