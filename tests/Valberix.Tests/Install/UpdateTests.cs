/*
 * Runs the self-update path end to end against an in-process update channel handler. A signed
 * manifest is read and checked against the test's Ed25519 key. The zip is then downloaded under
 * the updates folder, checked for size and SHA-256, and unpacked. Finally it is moved under builds
 * and staged as next. One test follows the accepted path; the other swaps in a different zip and
 * expects a checksum failure that leaves no files, no builds folder and no staged build.
 */
using System.IO.Compression;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Valberix.Core;
using Valberix.Install;
using Valberix.Stubs.Updates;

namespace Valberix.Tests.Install;

/// <summary>The self-update as 007's Updater chains it (ReadAsync, then Take), over the update-channel stand-in.</summary>
public sealed class UpdateTests : IDisposable
{
    const string Channel = "https://platform.valberix.example";
    readonly InstallFolder folder = new(Directory.CreateTempSubdirectory("valberix-update-").FullName);
    /// <summary>
    /// A fresh Ed25519 key per test signs what the channel publishes; its public half is the only
    /// release key the reading is given.
    /// </summary>
    readonly Ed25519PrivateKeyParameters key = new(new SecureRandom());
    readonly UpdateChannel channel;
    readonly HttpMessageInvoker http;

    public UpdateTests()
    {
        channel = new UpdateChannel(Channel, key);
        // Requests go through the invoker straight to the channel handler, so nothing touches the
        // network.
        http = new HttpMessageInvoker(channel);
    }

    public void Dispose()
    {
        http.Dispose();
        Directory.Delete(folder.Root, recursive: true);
    }

    /// <summary>A build zip of build 42 whose app file holds <paramref name="app"/>, stored as it is.</summary>
    static byte[] Zip(string app)
    {
        using MemoryStream zip = new();
        // NoCompression stores entries unchanged, so zips whose app text has equal length ("app"
        // and "bad") have the same size and differ only in their hash.
        using (ZipArchive archive = new(zip, ZipArchiveMode.Create))
            foreach ((string name, string text) in new[] { ("build.json", "{\"version\":\"2.1.0\",\"build\":42,\"arch\":\"x64\",\"tester\":true}"), (InstallFolder.AppName, app) })
                using (Stream entry = archive.CreateEntry(name, CompressionLevel.NoCompression).Open())
                    entry.Write(Encoding.UTF8.GetBytes(text));
        return zip.ToArray();
    }

    /// <summary>Updater.ReadAsync's reading with this test's key line, then Updater.Take's download, checks, unpack and staging.</summary>
    async Task<WindowsManifest> UpdateAsync()
    {
        // Installed build 41 is older than the published 42, so an offer is expected; Says carries
        // the reason if there is none.
        var keys = ReleaseKeys.Parse(Convert.ToBase64String(key.GeneratePublicKey().GetEncoded()));
        var reading = await TesterManifest.ReadAsync(http, Channel, "x64", keys, new InstalledBuild("2.0.0", 41), Environment.OSVersion.Version);
        Assert.True(reading.Offered, reading.Says);
        var offer = reading.Manifest!;
        var zip = await BuildDownload.FetchAsync(http, offer, folder.Updates);
        // The zip is unpacked next to the downloaded file, and the folder moves under builds only
        // after the tester mark check passes.
        var into = Path.Combine(Path.GetDirectoryName(zip)!, "build");
        using (var file = File.OpenRead(zip))
        {
            Assert.Null(TesterMark.ZipRefusal(file, offer.Size, offer.Sha256));
            BuildUnpack.Unpack(file, into, new BuildInfo(offer.Version, offer.Build, offer.Arch));
        }
        Assert.Null(TesterMark.UpdateRefusal(into, out _));
        Directory.CreateDirectory(folder.Builds);
        Directory.Move(into, folder.BuildFolder(offer.Build));
        folder.SetNext(offer.Build);
        return offer;
    }

    [Fact]
    public async Task OfferedBuildIsUnpackedUnderBuildsAndStagedAsNext()
    {
        channel.Publish("2.1.0", 42, "x64", Zip("app"));

        Assert.Equal(42, (await UpdateAsync()).Build);
        Assert.Equal("app", File.ReadAllText(folder.AppOf(42)));
        Assert.Equal(42, folder.Next);
    }

    [Fact]
    public async Task ZipWhoseSha256IsNotTheManifestsIsRefusedBeforeUnpacking()
    {
        var manifest = channel.Publish("2.1.0", 42, "x64", Zip("app"));
        // Another archive of the same size at the address the signed manifest names.
        channel.Put(manifest.Url, Zip("bad"));

        // The zip checks and the unpack assert rather than throw UpdateFailure, so this failure
        // must come from reading or fetching, before anything is unpacked.
        var refused = await Assert.ThrowsAsync<UpdateFailure>(UpdateAsync);
        Assert.Contains("checksum", refused.Message);
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder.Updates));
        Assert.False(Directory.Exists(folder.Builds));
        Assert.Null(folder.Next);
    }
}
