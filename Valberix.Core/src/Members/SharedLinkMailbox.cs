using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

using Valberix.Core;

namespace Valberix.Core.Members;

/// <summary>
/// The pair's digits, drawn from the agreed key's own bytes and the handshake
/// bytes both ends already hold, and never put in a message: ten to read aloud
/// and four to confirm.
/// </summary>
public static class SharedLinkJoinDigits
{
    public static ReadOnlySpan<byte> Label => "fz-link/2 "u8;

    public static string Number(byte[] ts, byte[] k, byte[] rD) =>
        Digits(ts, k, rD, "number", 8, 10);

    public static string Check(byte[] ts, byte[] k, byte[] rD) =>
        Digits(ts, k, rD, "confirm", 4, 4);

    public static bool CheckMatches(string digits, byte[] ts, byte[] k, byte[] rD) =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(digits),
            Encoding.ASCII.GetBytes(Check(ts, k, rD)));

    /// <summary>The label, the word and the handshake bytes, in that order, drawn
    /// through the key derivation and read as a number of the given count of
    /// digits.</summary>
    private static string Digits(byte[] ts, byte[] k, byte[] rD, string word, int length, int count)
    {
        var a = Label.ToArray().Concat(Encoding.ASCII.GetBytes(word)).Concat(rD).ToArray();
        var drawn = SharedLinkWire.Hkdf(ts, k, a, length);
        var number = 0UL;
        // The drawn bytes are read big-endian into one number; eight bytes fill the 64 bits
        // exactly. For four bytes 00 00 30 39 the number is 12345, and 12345 % 10^4 gives "2345".
        foreach (var b in drawn) number = (number << 8) | b;
        var tens = 1UL;
        for (var i = 0; i < count; i++) tens *= 10;
        // Padding keeps leading zeros, so a remainder of 7 with four digits reads "0007" and every
        // code has exactly the given count of digits.
        return (number % tens).ToString(CultureInfo.InvariantCulture).PadLeft(count, '0');
    }
}

/// <summary>
/// What the channel's server answers: the status, its Retry-After, and the
/// body as read.
/// </summary>
public sealed record MailboxAnswer(int Status, string? RetryAfter, byte[] Body);

public sealed partial class SharedLinksMailboxFailure : Exception
{
    public SharedLinksMailboxFailure(MailboxFailureKind kind, int seconds, int status, string? word)
        : base($"Mailbox {kind} ({status}){(word is null ? "" : ": " + word)}")
    {
        Kind = kind;
        Seconds = seconds;
        Status = status;
        Word = word;
    }

    public MailboxFailureKind Kind { get; }

    /// <summary>
    /// The hold in seconds for Held failures; 0 otherwise.
    /// </summary>
    public int Seconds { get; }

    /// <summary>
    /// 0 when nothing was answered or the input was refused before sending; 200 when a 200 body
    /// could not be used.
    /// </summary>
    public int Status { get; }

    /// <summary>
    /// The server's "error" text, or "invalid" when the input was refused before sending.
    /// </summary>
    public string? Word { get; }
}

public sealed record MailboxMessage(string Box, long N, byte[] Data, bool Own = false);

/// <summary>
/// Newest holds, per box, the highest position seen in this answer, even for messages whose data
/// was dropped.
/// </summary>
public sealed record MailboxWait(string Start, IReadOnlyList<MailboxMessage> Messages,
    IReadOnlyDictionary<string, long> Newest, IReadOnlySet<string> Closed);

/// <summary>
/// The link's mailbox on the channel: waits on its boxes, puts messages in
/// them and finds a box by its lookup.
/// </summary>
public sealed class SharedLinksMailboxClient
{
    public const int WaitLongest = 25;
    public const int ExtraSeconds = 10;
    public const int WaitReadMost = 1310720;
    public const int PutReadMost = 65536;
    public const int BoxesMost = 256;
    public const int RetryDefault = 60;
    public const int RetryMost = 1200;
    /// <summary>The longest hold reported for a lookup: a day.</summary>
    public const int FindHoldMost = 24 * 3600;

    private readonly ISharedLinksMailboxTransport transport;
    private readonly Uri channel;

    public SharedLinksMailboxClient(ISharedLinksMailboxTransport transport,
        string channel = "https://platform.example")
        : this(transport, Channel(channel, loopback: false)) { }

    private SharedLinksMailboxClient(ISharedLinksMailboxTransport transport, Uri channel)
    {
        this.transport = transport;
        this.channel = channel;
    }

    internal static SharedLinksMailboxClient Loopback(ISharedLinksMailboxTransport transport,
        string channel) => new(transport, Channel(channel, loopback: true));

    /// <summary>An https address of a host; a loopback http one only for the
    /// loopback client.</summary>
    internal static Uri Channel(string text, bool loopback)
    {
        // The raw text is checked for '?', '#' and '@' as well as the parsed parts. The last
        // clause refuses every scheme but https, and allows http only for a loopback host on the
        // loopback client.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Host.Length == 0
            || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0
            || text.Contains('?') || text.Contains('#') || text.Contains('@')
            || uri.Scheme != Uri.UriSchemeHttps && !(loopback && uri.Scheme == Uri.UriSchemeHttp
                && uri.IsLoopback))
        {
            throw new ArgumentException("the mailbox's address is an https address of a host",
                nameof(text));
        }
        return uri;
    }

    /// <summary>
    /// Wait, at most <paramref name="seconds"/>, until one of the named boxes has
    /// a message after the given position or one is closed; then say everything
    /// that arrived and where every box stands.
    /// </summary>
    public async Task<MailboxWait> WaitAsync(IReadOnlyDictionary<string, long> boxes,
        int seconds = WaitLongest, CancellationToken cancel = default)
    {
        var count = boxes.Count;
        if (count < 1 || count > BoxesMost || boxes.Keys.Any(box => !SharedLinkWire.IsBox(box))
            || boxes.Values.Any(after => after is < 0 or > 9007199254740991)
            || seconds is < 0 or > WaitLongest)
        {
            throw new SharedLinksMailboxFailure(MailboxFailureKind.Refused, 0, 0, "invalid");
        }

        // Boxes are sent in ordinal order, so the same dictionary always gives the same body.
        var given = boxes.Keys.OrderBy(box => box, StringComparer.Ordinal)
            .Select(box => (box, SharedLinkJson.Number(boxes[box])));

        var body = SharedLinkJson.Object([
            ("boxes", SharedLinkJson.Object(given)),
            ("wait", SharedLinkJson.Number(seconds))
        ]);

        // The deadline is the server's hold plus ExtraSeconds, so a 25-second wait may take 35
        // seconds before NoAnswer.
        var answer = await Call(
            "api/link/wait", body, seconds + ExtraSeconds, WaitReadMost, cancel);

        var message = SharedLinkMessage.Parse(answer);
        if (message?.Text("start") is not { } start || !IsStart(start))
        {
            throw new SharedLinksMailboxFailure(MailboxFailureKind.Refused, 0, 200, null);
        }

        var list = new List<MailboxMessage>();
        var newest = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var item in message.Objects("messages") ?? [])
        {
            // Messages for boxes not asked about, or with no position of at least 1, are skipped
            // entirely.
            if (item.Text("box") is not { } box || !boxes.ContainsKey(box)
                || item.Whole("n") is not { } n || n < 1)
            {
                continue;
            }
            // The newest position is recorded before the data is checked, so a message whose data
            // is dropped still moves its box forward and is not asked for again.
            newest[box] = Math.Max(n, newest.GetValueOrDefault(box));
            if (item.Text("data") is not { } data || SharedLinkWire.Unbase64(data) is not { } raw
                || raw.Length is < 1 or > 20480)
            {
                continue;
            }
            // A message is marked as its own only when the flag is present and true.
            list.Add(new MailboxMessage(box, n, raw, item.Flag("own") == true));
        }

        // Closed names the client did not ask about are ignored.
        var closed = new HashSet<string>(
            (message.Texts("closed") ?? []).Where(boxes.ContainsKey), StringComparer.Ordinal);
        return new MailboxWait(start, list, newest, closed);
    }

    /// <summary>Queue one message in one of the link's boxes and say where it
    /// stands.</summary>
    public async Task<(string Start, long N)> PutAsync(string box, byte[] data,
        CancellationToken cancel = default)
    {
        if (!SharedLinkWire.IsBox(box)
            || data.Length is < 1 or > 20480)
        {
            throw new SharedLinksMailboxFailure(MailboxFailureKind.Refused, 0, 0, "invalid");
        }

        var body = SharedLinkJson.Object([
            ("box", SharedLinkJson.Text(box)),
            ("data", SharedLinkJson.Text(Convert.ToBase64String(data)))
        ]);

        var answer = await Call("api/link/put", body, ExtraSeconds, PutReadMost, cancel);
        var message = SharedLinkMessage.Parse(answer);
        if (message?.Text("start") is not { } start || !IsStart(start)
            || message.Whole("n") is not { } n || n < 1)
        {
            throw new SharedLinksMailboxFailure(MailboxFailureKind.Refused, 0, 200, null);
        }
        return (start, n);
    }

    /// <summary>
    /// Ask the channel which box a lookup names; 404 means it names none, and
    /// the answer is null.
    /// </summary>
    public async Task<string?> FindAsync(string lookup, CancellationToken cancel = default)
    {
        if (!SharedLinkWire.IsBox(lookup))
        {
            throw new SharedLinksMailboxFailure(MailboxFailureKind.Refused, 0, 0, "invalid");
        }
        // Post is called directly rather than Call because here 404 is an answer, not a failure.
        var answer = await Post("api/link/find", SharedLinkJson.Object([
            ("lookup", SharedLinkJson.Text(lookup))
        ]), ExtraSeconds, PutReadMost, cancel);

        switch (answer.Status)
        {
            case 200:
                return SharedLinkMessage.Parse(answer.Body)?.Text("box") is { } box
                    && SharedLinkWire.IsBox(box)
                    ? box
                    : throw new SharedLinksMailboxFailure(MailboxFailureKind.Refused, 0, 200, null);
            case 404:
                return null;
            case (int)HttpStatusCode.TooManyRequests:
            // Unlike Call, a lookup that is held may be reported for up to a day, and a 503
            // without Retry-After falls through to refused.
            case (int)HttpStatusCode.ServiceUnavailable when answer.RetryAfter is not null:
                throw new SharedLinksMailboxFailure(MailboxFailureKind.Held,
                    Hold(answer.RetryAfter, FindHoldMost), answer.Status, null);
            default:
                throw new SharedLinksMailboxFailure(MailboxFailureKind.Refused, 0, answer.Status,
                    Word(answer.Body));
        }
    }

    /// <summary>
    /// One exchange the channel must answer with 200 and a body: 404 with
    /// closed or no_reader, 429, and 503 with a time to try again each have
    /// their own failure; anything else is refused.
    /// </summary>
    private async Task<byte[]> Call(string path, SharedLinkJson body, int seconds, int most,
        CancellationToken cancel)
    {
        var answer = await Post(path, body, seconds, most, cancel);
        if (answer.Status == 200)
        {
            return answer.Body;
        }

        var word = Word(answer.Body);
        switch (answer.Status)
        {
            case 404 when word == "closed":
                throw new SharedLinksMailboxFailure(MailboxFailureKind.Closed, 0, 404, word);
            case 404 when word == "no_reader":
                throw new SharedLinksMailboxFailure(MailboxFailureKind.NoReader, 0, 404, word);
            // A 429 is always a hold; with no Retry-After, Hold gives the default of 60 seconds.
            case (int)HttpStatusCode.TooManyRequests:
                throw new SharedLinksMailboxFailure(MailboxFailureKind.Held,
                    Hold(answer.RetryAfter, RetryMost), answer.Status, null);
            case (int)HttpStatusCode.ServiceUnavailable when answer.RetryAfter is not null:
                throw new SharedLinksMailboxFailure(MailboxFailureKind.Held,
                    Hold(answer.RetryAfter, RetryMost), answer.Status, null);
            default:
                throw new SharedLinksMailboxFailure(MailboxFailureKind.Refused, 0,
                    answer.Status, word);
        }
    }

    private async Task<MailboxAnswer> Post(string path, SharedLinkJson body, int seconds,
        int most, CancellationToken cancel)
    {
        var address = new Uri(channel.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/" + path);

        MailboxAnswer answer;
        try
        {
            answer = await transport.PostAsync(address, Encoding.UTF8.GetBytes(body.Written), most,
                TimeSpan.FromSeconds(seconds), cancel);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or IOException
            or OperationCanceledException or TimeoutException or ObjectDisposedException)
        {
            throw new SharedLinksMailboxFailure(MailboxFailureKind.NoAnswer, 0, 0, null);
        }

        // A body longer than the route must answer is not trusted, not stripped.
        if (answer.Body.Length > most)
        {
            throw new SharedLinksMailboxFailure(MailboxFailureKind.NoAnswer, 0, 0, null);
        }
        return answer;
    }

    /// <summary>The hold to report: the given seconds kept between one and the
    /// most, the default when they are not a number.</summary>
    internal static int Hold(string? text, int most = RetryMost)
    {
        // "-5" gives 1, "90000" with most 1200 gives 1200, and null, "abc" or a date gives 60.
        // Only a leading sign is allowed, so "1,000" is not a number here.
        return int.TryParse((text ?? "").Trim(), NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out var seconds)
            ? Math.Clamp(seconds, 1, most)
            : RetryDefault;
    }

    private static string? Word(byte[] body) => SharedLinkMessage.Parse(body)?.Text("error");

    /// <summary>
    /// A start is 1 to 64 printable ASCII characters, with no spaces.
    /// </summary>
    private static bool IsStart(string text) =>
        text.Length is >= 1 and <= 64 && text.All(c => c is >= '!' and <= '~');
}

/// <summary>
/// The mailbox's exchange over HTTP: one POST with its own deadline, no
/// redirects, cookies or credentials, and a body read to at most one byte past
/// the cap.  Nothing that is sent is resent.
/// </summary>
public sealed class HttpMailboxTransport : ISharedLinksMailboxTransport, IDisposable
{
    private readonly HttpClient http;

    public HttpMailboxTransport()
    {
        http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            Credentials = null,
            PreAuthenticate = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
            MaxResponseHeadersLength = 64
        }, disposeHandler: true)
        {
            // No client-wide timeout; each call's deadline comes from the linked token in
            // PostAsync.
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    public async Task<MailboxAnswer> PostAsync(Uri address, byte[] body, int most, TimeSpan time,
        CancellationToken cancel)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(time);

        using var request = new HttpRequestMessage(HttpMethod.Post, address)
        {
            Content = new ByteArrayContent(body)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.UserAgent.ParseAdd("Valberix");
        request.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true
        };

        // Only headers are awaited here, so the body is streamed and its length capped by the loop
        // below.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
            limit.Token);

        // Only the first Retry-After value is kept.
        string? retryAfter = response.Headers.TryGetValues("Retry-After", out var values)
            ? values.FirstOrDefault()
            : null;

        await using var stream = await response.Content.ReadAsStreamAsync(limit.Token);
        var read = new MemoryStream();
        byte[] chunk = new byte[16 * 1024];

        // One byte past the cap is enough to decide that it is exceeded, and
        // anything past that is never read at all.
        while (read.Length <= most)
        {
            int amount = await stream.ReadAsync(chunk, limit.Token);
            if (amount == 0)
            {
                break;
            }
            read.Write(chunk, 0, amount);
        }

        return new MailboxAnswer((int)response.StatusCode, retryAfter, read.ToArray());
    }

    public void Dispose() => http.Dispose();
}
