using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Valberix.Core;

// Fetch the build the signed Windows manifest names, prove the two things it
// promises, and only then hand back the file. Checked in order:
//
// - the promised size, if the response declares one and again while it
//   streams, so a body that is too long is refused as soon as it shows;
// - the SHA-256 the manifest carries, so a corrupted or substituted archive
//   is never handed back.
//
// Failure words are full sentences: the caller surfaces them verbatim.
public static class BuildDownload
{
    /// <summary>
    /// The archive is always saved under this one name, inside a folder unique to the attempt.
    /// </summary>
    public const string FileName = "Valberix.zip";

    /// The promise no download may break: the archive's size in bytes.
    const string SizeWords = "The download is not the size the signed manifest promised. Nothing was unpacked.";

    public static async Task<string> FetchAsync(HttpMessageInvoker http,
                                                WindowsManifest manifest, string root,
                                                IProgress<double>? progress = null,
                                                CancellationToken cancel = default)
    {
        // Only an absolute https URL is fetched; a relative, malformed or plain-http URL fails
        // before any folder is made.
        if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var uri) || uri.Scheme != "https")
            throw new UpdateFailure("The channel's answer did not name a download this app could fetch.");

        // A no-op when root already exists; the per-attempt folder below needs it in place.
        Directory.CreateDirectory(root);
        // A per-attempt folder the archive lands in; it is deleted again when
        // the fetch fails, so a failed attempt leaves nothing behind.
        var folder = Path.Combine(root, manifest.Build + "-" + Guid.NewGuid().ToString("N"));
        // Outside Windows the attempt folder is owner-only (read, write, list).
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(folder);
        else
            Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // CreateNew on this path never meets a leftover file, because the folder name carries a
        // fresh Guid for every attempt.
        var file = Path.Combine(folder, FileName);
        try
        {
            await FetchIntoAsync(http, uri, manifest, file, progress, cancel);
            return file;
        }
        catch
        {
            // Only IO and access errors from the delete are swallowed, so the rethrow below always
            // carries the fetch's own failure.
            try { Directory.Delete(folder, recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// The body of FetchAsync, which owns cleanup: the archive is streamed into
    /// the per-attempt folder, not over the running copy.
    static async Task FetchIntoAsync(HttpMessageInvoker http, Uri url, WindowsManifest manifest,
                                     string file, IProgress<double>? progress, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/zip"));

        // The clock covers the connection alone: a server that accepts and then
        // says nothing would otherwise hold the download forever.
        using var start = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // With HttpClient and headers-read this covers only the wait for headers. A plain invoker
        // buffers, so the same 120 seconds then also covers the body.
        start.CancelAfter(TimeSpan.FromSeconds(120));
        HttpResponseMessage response;
        try
        {
            // With a concrete HttpClient the headers-read option is used, so the
            // body is streamed rather than buffered.
            response = http is HttpClient client
                ? await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, start.Token)
                : await http.SendAsync(request, start.Token);
        }
        catch (Exception timeout) when (timeout is HttpRequestException or IOException or OperationCanceledException
                                        && !cancel.IsCancellationRequested)
        {
            // 0 stands where a status code would be, because no response arrived. A cancel by the
            // caller skips this filter and propagates as cancellation.
            throw new UpdateFailure("The download did not start (0). Nothing on this PC changed.");
        }
        using (response)
        {
            // Any redirect status, 3xx, ends the fetch here because the client does not follow it.
            if (response.StatusCode != HttpStatusCode.OK) // redirects are not followed: the manifest names the asset
                throw new UpdateFailure($"The download did not start ({(int)response.StatusCode}). Nothing on this PC changed.");
            // The size check: what the body declares, what it delivers one buffer
            // at a time, and one byte over is refused the instant it shows.
            if (response.Content.Headers.ContentLength is long declared && declared != manifest.Size)
                throw new UpdateFailure(SizeWords);

            // An hour for the whole body; the connection clock above is its own.
            using var whole = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // The body gets its own hour, started only once headers are in, so a slow connect does
            // not eat into it.
            whole.CancelAfter(TimeSpan.FromHours(1));
            // Hashing in the same pass as writing means the file is never read back to check it.
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long received = 0;
            try
            {
                await using var source = await response.Content.ReadAsStreamAsync(whole.Token);
                // CreateNew, owner-only outside Windows.
                var target = new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                };
                if (!OperatingSystem.IsWindows())
                    target.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                await using var target_ = new FileStream(file, target);
                var buffer = new byte[1 << 16];
                // The loop ends when a read returns 0, the end of the body.
                while (await source.ReadAsync(buffer, whole.Token) is > 0 and var read)
                {
                    received += read;
                    // The check runs before hashing and writing, so the buffer that crosses the
                    // limit is never written. With Size 1000, a read taking received from 990 to
                    // 1010 throws here.
                    if (received > manifest.Size)
                        throw new UpdateFailure(SizeWords);
                    sha.AppendData(buffer, 0, read);
                    await target_.WriteAsync(buffer.AsMemory(0, read), whole.Token);
                    // received never exceeds Size at this point, so progress stays within 0 to 1.
                    progress?.Report((double)received / manifest.Size);
                }
                // The flush is inside the try, so a failed write to disk is turned into an
                // UpdateFailure like any read error.
                await target_.FlushAsync(whole.Token);
            }
            catch (Exception lost) when (lost is HttpRequestException or IOException or OperationCanceledException
                                         && !cancel.IsCancellationRequested)
            {
                // A body cut short reads as a size failure; otherwise the link
                // error is reported as it came.
                throw new UpdateFailure(received < manifest.Size
                    ? SizeWords
                    : "The download stopped: " + lost.Message);
            }
            // The body ended cleanly but short, for example 900 bytes of a promised 1000.
            if (received != manifest.Size)
                throw new UpdateFailure(SizeWords); // a body that stopped short

            // The second proof, after the size: the digest the manifest carries.
            if (Convert.ToHexStringLower(sha.GetHashAndReset()) != manifest.Sha256)
                throw new UpdateFailure("The download does not match the checksum our channel signed. It was thrown away and nothing on this PC changed.");
        }
    }

    /// One client for downloads: no cookies, no credentials, no preauth, and
    /// redirects not followed - the manifest names the asset, so the response
    /// checked is the response the bytes came from.
    public static HttpMessageInvoker NewClient() => new HttpClient(new SocketsHttpHandler
    {
        UseCookies = false,
        Credentials = null,
        PreAuthenticate = false,
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None, // the zip is already compressed
        ConnectTimeout = TimeSpan.FromSeconds(20),
    }, disposeHandler: true)
    { Timeout = Timeout.InfiniteTimeSpan }; // FetchAsync owns both clocks
}
