using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Valberix.Setup.Network;

namespace Valberix.Setup.Cloud;

/// <summary>One provider's API under one token: every request is authorized, says at most <see cref="Words"/> to a folded failure, and never prints its token. The bodies arrive as untrusted remote data (plan law 9).</summary>
internal sealed class CloudCall
{
    private readonly string _token;
    private readonly ProviderHttp _http;

    public CloudCall(CloudProvider provider, string token, ProviderHttp http)
    {
        _token = token;
        _http = http;
        Provider = provider;
    }

    /// <summary>The cloud this call speaks to.</summary>
    public CloudProvider Provider { get; }

    /// <summary>What comes back; <see cref="CloudAnswer.Ok"/> is the caller's to judge (only a decline of the transport ends here).</summary>
    public async Task<CloudAnswer> AnswerAsync(string method, string path, IReadOnlyList<(string Key, string Value)>? query, JsonObject? body, CancellationToken cancel)
    {
        string url = CloudProviders.Api(Provider) + "/" + path + (query is { Count: > 0 }
            ? "?" + string.Join("&", query.Select(q => QueryValue(q.Key) + "=" + QueryValue(q.Value)))
            : "");
        // The token travels only in this header. It is never put in the URL, so it can't appear in
        // a logged address.
        List<(string, string)> headers = [("Authorization", "Bearer " + _token), ("Accept", "application/json")];
        ProviderAnswer answer;
        // Only an unreachable provider becomes a CloudException here. Cancellation and every other
        // exception pass through unchanged.
        try { answer = await _http.SendAsync(method, new Uri(url), headers, body == null ? null : Json.Write(body), body == null ? null : "application/json", cancel).ConfigureAwait(false); }
        catch (ProviderUnreachableException) { throw new CloudException(CloudFailure.Unreachable, Provider); }
        JsonNode? data = Json.Parse(answer.Body);
        // The text is cut at 300 bytes, not characters. A multi-byte character split at that edge
        // decodes as a replacement mark.
        string text = Encoding.UTF8.GetString(answer.Body, 0, Math.Min(300, answer.Body.Length));
        // A body that is an array or not JSON still gives an empty Object. Items still gathers
        // every object found inside it.
        return new(answer.Status, data as JsonObject ?? new JsonObject(), CloudServers.AllObjects(data) ?? [], text);
    }

    /// <summary>A create answer is whatever success is (Vultr 202, DigitalOcean 201): nothing else is success.</summary>
    public async Task<JsonObject> SendAsync(string method, string path, IReadOnlyList<(string Key, string Value)>? query, JsonObject? body, CancellationToken cancel)
    {
        CloudAnswer answer = await AnswerAsync(method, path, query, body, cancel).ConfigureAwait(false);
        return answer.Ok ? answer.Object : throw Failure(answer);
    }

    /// <summary>The one failure a decline becomes. The rows a provider's own status decides come first.</summary>
    public CloudException Failure(CloudAnswer answer)
    {
        string said = answer.Says;
        // What Vultr and Akamai mean by their own 401 and 403; Vultr's missing IP list goes on to the rows below.
        switch (Provider, answer.Status)
        {
            // A Vultr 401 that mentions an IP address skips this row. It reaches the Refused row
            // below, so the provider's own words about the address list are kept.
            case (CloudProvider.Vultr, 401) when !said.Contains("IP address", StringComparison.OrdinalIgnoreCase):
                return new(CloudFailure.TokenNotAccepted, Provider);
            case (CloudProvider.Vultr, 403):
            case (CloudProvider.Akamai, 403):
                return new(CloudFailure.ReadOnlyToken, Provider);
            case (CloudProvider.Akamai, 401):
                return new(said.Contains("not authorized", StringComparison.OrdinalIgnoreCase) ? CloudFailure.ReadOnlyToken : CloudFailure.TokenNotAccepted, Provider);
        }
        // The phrases the status alone cannot decide.
        if (Provider == CloudProvider.Vultr && answer.Status == 401) return new(CloudFailure.Refused, Provider, Words(answer));
        // These provider checks come before the status table. A quota refusal then reads as Full
        // whatever status it came with.
        if (Provider == CloudProvider.Hetzner && answer.Code == "resource_limit_exceeded") return new(CloudFailure.Full, Provider);
        if (Provider == CloudProvider.DigitalOcean && said.Contains("droplet limit", StringComparison.OrdinalIgnoreCase)) return new(CloudFailure.Full, Provider);
        // The token_readonly and forbidden rows must stay above the bare 401 and 403 rows, or they
        // would never match.
        return (answer.Status, answer.Code) switch
        {
            (401, "token_readonly") or (403, "token_readonly" or "forbidden") => new(CloudFailure.ReadOnlyToken, Provider),
            (403, _) => new(CloudFailure.Refused, Provider, Words(answer)),
            (401, _) => new(CloudFailure.TokenNotAccepted, Provider),
            (429, _) => new(CloudFailure.RateLimited, Provider),
            _ => new(CloudFailure.Refused, Provider, Words(answer)),
        };
    }

    private string Words(CloudAnswer answer)
    {
        // The token is blanked before any trimming or cutting, so a token echoed in the body never
        // reaches the message whole.
        string said = answer.Says.Replace(_token, "(not shown)", StringComparison.Ordinal).Trim().Replace("\n", " ", StringComparison.Ordinal);
        bool looksLikeHtml = said.StartsWith('<') || said.Contains("<html", StringComparison.OrdinalIgnoreCase);
        // An empty body or an HTML page is reported only by its status. The cut is at 300 text
        // elements, so an accented or combined character is never split.
        return said.Length == 0 || looksLikeHtml
            ? $"it answered {answer.Status} and said nothing."
            : new StringInfo(said).LengthInTextElements <= 300 ? said : new StringInfo(said).SubstringByTextElements(0, 300);
    }

    /// <summary>Query text in percent-encoding (cursors and country codes carry set-off characters; what was written as text goes through as it is).</summary>
    private static string QueryValue(string value)
    {
        StringBuilder b = new();
        foreach (byte c in Encoding.UTF8.GetBytes(value))
        {
            // Only unreserved ASCII and ":@/" pass through unchanged. Every other UTF-8 byte is
            // escaped, so "a b" becomes "a%20b", "é" becomes "%C3%A9" and "+" becomes "%2B".
            if (c < 128 && (char.IsAsciiLetterOrDigit((char)c) || "-._~:@/".Contains((char)c))) b.Append((char)c);
            else b.Append('%').Append(c.ToString("X2", CultureInfo.InvariantCulture));
        }
        return b.ToString();
    }

    /// <summary>
    /// Keeps the token out of logs and debugger views that print the object.
    /// </summary>
    public override string ToString() => $"CloudCall({CloudProviders.Name(Provider)}, token not shown)";
}
