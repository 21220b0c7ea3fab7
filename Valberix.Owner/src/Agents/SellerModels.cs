using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valberix.Owner.Reads;
using Valberix.Owner.Vault;

namespace Valberix.Owner.Agents;

/// <summary>
/// A seller's served-model list off the wire. Both list shapes parse with
/// source-generated types, the <see cref="ModelProvider"/> deciding which one
/// applies. Only the row's name is read, and a list lacking its
/// <c>data</c>/<c>models</c> member is no reading at all.
/// </summary>
internal sealed record SellerDataList(IReadOnlyList<SellerDataEntry> Data);
internal sealed record SellerDataEntry(string Id);
internal sealed record SellerOllamaList(IReadOnlyList<SellerOllamaEntry> Models);
internal sealed record SellerOllamaEntry(string Name);

/// <summary>
/// The seller's model door: read the provider's own served list and return
/// the names it carries.
/// </summary>
public static class SellerModels
{
    /// <summary>One request answers within this, or there is no reading.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Shared and pooled; connections are recycled every two minutes so DNS moves.</summary>
    private static readonly Lazy<HttpClient> SharedClient = new(() => new HttpClient(new SocketsHttpHandler
    {
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
    }));

    /// <summary>Cap on the response body, in bytes.</summary>
    public const int ResponseLimit = 4 * 1024 * 1024;

    /// <summary>
    /// A served list's bytes into the names it carries, distinct by exact
    /// bytes. Pure. Null = no reading: empty input, unreadable JSON, a missing
    /// list, a malformed row, or a provider without a known list shape.
    /// </summary>
    public static IReadOnlySet<string>? Names(ReadOnlySpan<byte> utf8Json, ModelProvider provider)
    {
        // Empty input is no reading. A served list with no rows is different: it returns an empty
        // set, not null.
        if (utf8Json.IsEmpty) return null;
        try
        {
            switch (provider)
            {
                case ModelProvider.OllamaCloud:
                    var ollama = JsonSerializer.Deserialize(utf8Json, SellerModelsJson.Default.SellerOllamaList);
                    if (ollama?.Models is null) return null;
                    // Ordinal comparison keeps names that differ only by case as separate entries.
                    var native = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var e in ollama.Models)
                    {
                        // One bad row voids the whole list instead of being skipped, so a partial
                        // list never passes for the full one.
                        if (e is null || e.Name is null) return null; // malformed array: no reading
                        native.Add(e.Name);
                    }

                    return native;
                case ModelProvider.OpenCodeGo or ModelProvider.OpenRouter:
                    var data = JsonSerializer.Deserialize(utf8Json, SellerModelsJson.Default.SellerDataList);
                    if (data?.Data is null) return null;
                    var names = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var e in data.Data)
                    {
                        if (e is null || e.Id is null) return null;
                        names.Add(e.Id);
                    }

                    return names;
                default:
                    // no known list shape: no reading
                    return null;
            }
        }
        catch (JsonException)
        {
            return null; // garbage is no reading
        }
    }

    /// <summary>A served list's text into its names; null when empty or unreadable.</summary>
    public static IReadOnlySet<string>? Names(string? json, ModelProvider provider)
        => string.IsNullOrEmpty(json) ? null : Names(Encoding.UTF8.GetBytes(json), provider);

    /// <summary>
    /// Ask the provider what it serves. Null = no reading — the caller keeps
    /// the typed name. GET only, response read incrementally under one
    /// overall timeout; the caller's own cancellation propagates.
    /// </summary>
    public static async Task<IReadOnlySet<string>?> ReadAsync(ModelProvider provider, HttpClient? http = null,
        CancellationToken cancel = default)
    {
        var listed = ModelProviderCatalog.ModelsList(provider);
        if (listed is null) return null; // no list address: nothing to ask

        // The shared client is built only on the first call that does not pass its own.
        var client = http ?? SharedClient.Value;
        using var request = new HttpRequestMessage(HttpMethod.Get, listed);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // The linked source stops the request on either the caller's token or the timeout. The one
        // timeout covers the headers and the whole body together.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(RequestTimeout);
        try
        {
            // ResponseHeadersRead returns before the body is buffered, so the size checks below
            // run while it streams.
            using var response = await client.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            // Only 200 counts. Any other status, including other 2xx codes, is no reading.
            if (response.StatusCode != HttpStatusCode.OK) return null;
            // A declared length over the cap is refused before any byte is read. A missing length
            // falls through to the counted read.
            if (response.Content.Headers.ContentLength is > ResponseLimit) return null;
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using var body = new MemoryStream();
            var chunk = new byte[16384];
            while (true)
            {
                var count = await stream.ReadAsync(chunk, timeout.Token).ConfigureAwait(false);
                if (count == 0) break;
                // The counted cap holds even when Content-Length is absent or understated. A body
                // of 4 MiB plus one byte is refused.
                if (body.Length + count > ResponseLimit) return null;
                body.Write(chunk, 0, count);
            }

            // The segment covers only the written bytes, not the buffer's spare capacity. ToArray
            // is the copying fallback.
            return body.TryGetBuffer(out var bytes) ? Names(bytes, provider) : Names(body.ToArray(), provider);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // This catch must stay ahead of the next one, or the caller's cancellation would be
            // swallowed as a timeout.
            throw; // the caller's own cancellation
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            return null; // unreachable or timed out: the paste stays
        }
    }

    /// <summary>
    /// The name the owner means: the pasted text trimmed, with the provider's
    /// own <c>prefix/</c> peeled when it leads.
    /// </summary>
    public static string SellerName(string pasted, ModelProvider provider)
    {
        var trimmed = FoundationText.Trim(pasted);
        var prefix = ModelProviderCatalog.Prefix(provider);
        // The slash is part of the match. With prefix "x", "x/m" becomes "m", while "xm" and "x"
        // stay as typed.
        return prefix is not null && trimmed.StartsWith(prefix + '/', StringComparison.Ordinal)
            ? trimmed[(prefix.Length + 1)..]
            : trimmed;
    }
}
