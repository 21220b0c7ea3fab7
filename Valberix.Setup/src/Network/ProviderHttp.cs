using System.Net.Http.Headers;
using System.Reflection;

namespace Valberix.Setup.Network;

// The shared HTTP client. An answer that was redirected away from the address
// asked for is not accepted, and nothing here retries a request.
internal sealed class ProviderHttp
{
    internal static readonly string UserAgent = "Valberix/" + Version() + " (Windows)";

    private readonly HttpClient client;

    public ProviderHttp(HttpMessageHandler handler)
    {
        // disposeHandler false leaves the handler with whoever passed it in, so disposing this
        // client does not dispose it. The 60 seconds cover the whole exchange, including buffering
        // the body.
        client = new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(60) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
    }

    private static string Version()
    {
        // The informational version without its build hash, so the header
        // does not differ by commit; anything unusual falls back to "1.0".
        var version = (typeof(ProviderHttp).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "")
            .Split('+')[0];
        // ParseAdd in the constructor throws on text it cannot parse, so only a short run of
        // letters, digits, '-', '.' and '_' gets through. For example, "2.4.1+9f3c" gives "2.4.1",
        // and a version with a space gives "1.0".
        return version.Length is > 0 and <= 40
            && version.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
            ? version
            : "1.0";
    }

    // A header value with CR or LF is refused rather than sent, since one
    // carried into a header would split the request.
    public async Task<ProviderAnswer> SendAsync(string method, Uri url,
        IReadOnlyList<(string name, string value)> headers, byte[]? body,
        string? contentType, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), url);
        try
        {
            foreach (var (name, value) in headers)
            {
                if (value.Contains('\r') || value.Contains('\n'))
                    throw new ArgumentException("a header value with a line end", nameof(headers));
                // The CR/LF check above is the only check these names and values get. A header
                // that belongs on the content, such as Content-Type, is not added here; it is set
                // through contentType.
                request.Headers.TryAddWithoutValidation(name, value);
            }
            if (body is not null)
            {
                request.Content = new ByteArrayContent(body);
                if (contentType is not null)
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            }

            // ResponseContentRead, so the whole body is buffered before the
            // answer is read.
            using var response = await client
                .SendAsync(request, HttpCompletionOption.ResponseContentRead, cancel)
                .ConfigureAwait(false);
            // An answer whose RequestMessage names another address was
            // redirected, and is treated as the provider not being reached.
            var final = response.RequestMessage?.RequestUri;
            if (final is not null && final != url)
                throw new ProviderUnreachableException("the answer came from another address");
            var bytes = await response.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false);
            // Several ETag values come back joined by commas.
            string? etag = response.Headers.TryGetValues("ETag", out var values) ? string.Join(",", values) : null;
            return new ProviderAnswer((int)response.StatusCode, bytes, etag);
        }
        // A cancellation that was asked for stays one; anything else midway
        // through a transfer is a failed request, never an answer of its own.
        // ProviderUnreachableException passes through untouched.
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (ProviderUnreachableException) { throw; }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        {
            // A timeout arrives as an OperationCanceledException while cancel is unset, so it ends
            // up here as unreachable rather than as a cancellation.
            throw new ProviderUnreachableException("the provider could not be reached", e);
        }
    }
}
