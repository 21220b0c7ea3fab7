// Stand-in for the update channel (007 ReleaseChannel.Tester, https://platform.valberix.example): the
// tester manifest at downloads/tester/windows-{arch}.json and the build zip it names, served in-process
// through the HttpMessageInvoker that Core's TesterManifest.ReadAsync and BuildDownload.FetchAsync take.
// A build handed to Publish is published as the channel does: its size and SHA-256 go into a manifest
// signed with the key the channel was given (a test's own key; the shipped key stays the app's).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Valberix.Core;

namespace Valberix.Stubs.Updates;

public sealed class UpdateChannel(string channel, Ed25519PrivateKeyParameters key) : HttpMessageHandler
{
    readonly Dictionary<string, byte[]> files = [];

    /// <summary>Publishes a build zip and its signed manifest; the manifest as the channel signed it.</summary>
    public WindowsManifest Publish(string version, long build, string arch, byte[] zip)
    {
        var url = $"{channel.TrimEnd('/')}/{TesterManifest.Folder}valberix-{build}-{arch}.zip";
        var manifest = new WindowsManifest(version, build, arch, url, Convert.ToHexStringLower(SHA256.HashData(zip)),
            zip.Length, null, null, false, "");
        var signed = TesterManifest.SignedText(manifest);
        var signature = new byte[64];
        key.Sign(Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Algorithm.Ed25519, null, signed, 0, signed.Length, signature, 0);
        manifest = manifest with { Signature = Convert.ToBase64String(signature) };
        files[TesterManifest.ChannelAddress(channel, arch).AbsolutePath] = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            new Dictionary<string, object>
            {
                ["version"] = version, ["build"] = build, ["arch"] = arch, ["url"] = url, ["sha256"] = manifest.Sha256,
                ["size"] = manifest.Size, ["hold"] = false, ["signature"] = manifest.Signature,
            }));
        Put(url, zip);
        return manifest;
    }

    /// <summary>Places bytes at an address of the channel, over what was there.</summary>
    public void Put(string url, byte[] body) => files[new Uri(url).AbsolutePath] = body;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        // Only GETs to the channel's own host; anything it does not hold is 404, as nothing published.
        var ours = request.Method == HttpMethod.Get && request.RequestUri is { } uri
            && uri.Host == new Uri(channel).Host && files.ContainsKey(uri.AbsolutePath);
        return Task.FromResult(new HttpResponseMessage(ours ? HttpStatusCode.OK : HttpStatusCode.NotFound)
        {
            RequestMessage = request,
            Content = new ByteArrayContent(ours ? files[request.RequestUri!.AbsolutePath] : []),
        });
    }
}
