using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Valberix.Core;

/// <summary>
/// The one client of the hub's private answers API, shared by the desktop and the phone apps.
/// Only the host of a validated address is ever taken from outside; every route and query is
/// assembled here, so an address cannot quietly pick a different service.
/// </summary>
public sealed class HubClient : IDisposable
{
    /// <summary>
    /// Draws are sent as one header value, "need_pictures,need_steps,need_proposal".
    /// </summary>
    public const string DrawsHeader = "X-Fleet-Draws";
    /// <summary>
    /// 32 MiB for any ended-task read.
    /// </summary>
    public const int EndedLimit = 33_554_432;
    public const string DeviceKind = "windows";
    /// <summary>
    /// 16 MiB by default for an owner read.
    /// </summary>
    public const int OwnerReadLimit = 16_777_216;
    /// <summary>
    /// 256 KiB, also used for receipts, enrollment and device lists.
    /// </summary>
    public const int ArtifactListLimit = 262_144;

    /// <summary>The draws the app asks the hub to include with snapshot and state reads.</summary>
    public static readonly IReadOnlyList<string> Draws =
        new[] { "need_pictures", "need_steps", "need_proposal" };

    /// <summary>
    /// The connection behind every hub read: no redirects, cookies, proxy or credentials,
    /// gzip only, a bounded connect time and small response headers.
    /// </summary>
    internal static SocketsHttpHandler NewHandler(HubClientOptions options) => new()
    {
        AllowAutoRedirect = false,  // a redirect is not an answer to any read
        AutomaticDecompression = DecompressionMethods.GZip,
        UseCookies = false,
        UseProxy = false,
        Credentials = null,
        PreAuthenticate = false,
        ConnectTimeout = options.ConnectTimeout,
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
        MaxResponseHeadersLength = 64,
    };

    private readonly HttpClient http;
    private readonly HubClientOptions options;

    /// <summary>
    /// A null options value gives defaults to both the handler and the client.
    /// </summary>
    public HubClient(HubClientOptions? options = null) : this(NewHandler(options ?? new()), options) { }

    /// <summary>The handler is injectable for tests; production always uses NewHandler.</summary>
    internal HubClient(HttpMessageHandler handler, HubClientOptions? options = null)
    {
        this.options = options ?? new();
        // The client's own timeout is switched off because every budget comes from linked tokens
        // here. Otherwise HttpClient's default 100-second timeout would also cut long waits,
        // streams and file transfers. The client disposes the handler it is given.
        this.http = new HttpClient(handler, true) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public void Dispose() => this.http.Dispose();

    /// <summary>
    /// Absolute http/https, no user information, a host, an empty path and no query or
    /// fragment — anything else is one invalid-address error. The stored value is the scheme
    /// and the authority ending "/".
    /// </summary>
    public static Uri Address(string text)
    {
        // The raw text is checked for '?' and '#' as well, so they are refused whatever the parsed
        // Query and Fragment hold.
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || uri.Host.Length == 0
            || uri.UserInfo.Length > 0
            || uri.Query.Length > 0
            || uri.Fragment.Length > 0
            || uri.AbsolutePath != "/"        // an empty path is normalized to "/" by Uri
            || text.Trim().Contains('?') || text.Trim().Contains('#'))
            throw HubException.InvalidAddress();
        return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
    }

    // MARK: - Snapshot

    public async Task<SnapshotReading?> SnapshotAsync(
        Uri hub, string key, string? database, string? etag,
        CancellationToken cancel = default)
    {
        // Without a database, the query is omitted entirely.
        using var request = Request(HttpMethod.Get, hub, "ui/mobile", key, database is null ? [] : [("db", database)]);
        if (etag != null) request.Headers.TryAddWithoutValidation("If-None-Match", etag);
        request.Headers.TryAddWithoutValidation(DrawsHeader, string.Join(",", Draws));
        Answer answer;
        try { answer = await this.SendAsync(request, limit: HubDecode.SnapshotLimit, this.options.RequestTimeout, cancel, allow304: true); }
        catch (HubException e) when (e.Kind == HubErrorKind.Refusal && e.Status == 404)
        {
            // a hub that does not offer the phone routes refuses this read at the route
            throw HubException.NoPhoneRoutes();
        }
        // A null reading means "unchanged since etag"; the caller keeps the copy it already has.
        if (answer.Status == 304) return null;
        return new SnapshotReading(HubDecode.Snapshot(answer.Body), answer.ETag, answer.Body);
    }

    // MARK: - Chats and tasks

    /// <summary>GET /ui/mobile/chat/NAME — one agent's chat page, optionally after a cursor.
    /// THROWS unless the name is an agent's name.</summary>
    public async Task<MobileChatPage> ChatAsync(
        Uri hub, string key, string database, string agent,
        double? since = null, CancellationToken cancel = default)
    {
        // The name goes unescaped into the path, so it is checked before any request is built.
        if (!Valberix.Core.Patterns.AgentName().IsMatch(agent))
            // a bad caller owes the caller an error, not the hub a request
            throw HubException.InvalidResponse("GET /ui/mobile/chat", "not an agent's name", null);
        var query = new List<(string, string)> { ("db", database) };
        // The "R" format round-trips the double, so the cursor the hub gave comes back to it
        // exactly.
        if (since is { } after) query.Add(("since", after.ToString("R", CultureInfo.InvariantCulture)));
        using var request = Request(HttpMethod.Get, hub, "ui/mobile/chat/" + agent, key, query);
        var answer = await this.SendAsync(request, limit: HubDecode.ChatLimit, this.options.RequestTimeout, cancel);
        return HubDecode.ChatPage(answer.Body, database, agent);
    }

    /// <summary>GET /ui/mobile/task/ID — one task's page after a cursor. THROWS unless the id is
    /// positive and the cursor is not negative.</summary>
    public async Task<MobileTaskPage> TaskAsync(
        Uri hub, string key, string database, Int64 id, Int64 since = 0,
        CancellationToken cancel = default)
    {
        if (id <= 0 || since < 0) throw HubException.InvalidResponse("GET /ui/mobile/task", "not a task and a cursor", null);
        using var request = Request(HttpMethod.Get, hub, $"ui/mobile/task/{id}", key,
            [("db", database), ("since", since.ToString(CultureInfo.InvariantCulture))]);
        var answer = await this.SendAsync(request, limit: HubDecode.TaskLimit, this.options.RequestTimeout, cancel);
        return HubDecode.TaskPage(answer.Body, database, id);
    }

    // MARK: - Ended tasks

    /// <summary>GET /ui/mobile/ended — the current ended-task reading.</summary>
    public Task<EndedReading> EndedAsync(
        Uri hub, string key, string database, CancellationToken cancel = default) =>
        this.EndedReadAsync(hub, key, database, [("db", database)], "GET /ui/mobile/ended", cancel);

    /// <summary>GET /ui/mobile/ended?window — the newest window of ended tasks. THROWS unless
    /// an older cursor is valid and no task in the window lies under it.</summary>
    public async Task<EndedReading> EndedWindowAsync(
        Uri hub, string key, string database, CancellationToken cancel = default)
    {
        var reading = await EndedReadAsync(hub, key, database,
            [("db", database), ("window", "1")], "GET /ui/mobile/ended?window", cancel);
        // Every task in the window must lie at or above the older cursor's Before. A window with
        // no older cursor is not checked further.
        if (reading.Older is { } older)
            if (!older.IsValid || reading.Tasks.Any(t => t.Id < older.Before))
                throw HubException.InvalidResponse("GET /ui/mobile/ended?window", "the answer breaks its rules", null);
        return reading;
    }

    private async Task<EndedReading> EndedReadAsync(
        Uri hub, string key, string database, IReadOnlyList<(string, string)> query,
        string read, CancellationToken cancel)
    {
        using var request = Request(HttpMethod.Get, hub, "ui/mobile/ended", key, query);
        var answer = await this.SendAsync(request, limit: EndedLimit, this.options.RequestTimeout, cancel);
        var reading = Decoded(answer.Body, CoreJson.Default.EndedReading, read);
        // An empty task list passes the heads check; the database and a non-empty mark are still
        // required.
        if (reading.Db != database || reading.Mark.Length == 0 || !AreEndedHeads(reading.Tasks))
            // the database, a log mark and terminal tasks with ascending ids
            throw HubException.InvalidResponse(read, "the answer breaks its rules", null);
        return reading;
    }

    /// <summary>GET /ui/mobile/ended?blocks — the block index. THROWS unless the database
    /// matches, the head is valid and every block starts once, on a block boundary, under the
    /// index's count, with a mark and a non-negative task count.</summary>
    public async Task<EndedBlockList> EndedBlocksAsync(
        Uri hub, string key, string database, CancellationToken cancel = default)
    {
        using var request = Request(HttpMethod.Get, hub, "ui/mobile/ended", key,
            [("db", database), ("blocks", "1")]);
        var answer = await this.SendAsync(request, limit: EndedLimit, this.options.RequestTimeout, cancel);
        var list = Decoded(answer.Body, CoreJson.Default.EndedBlockList, "GET /ui/mobile/ended?blocks");
        var starts = list.Blocks.Select(b => b.From).ToList();
        // Block starts must be distinct, non-negative, below Before and multiples of the block
        // size.
        if (list.Db != database || !list.Head.IsValid
            || starts.Distinct().Count() != starts.Count
            || list.Blocks.Any(b => b.From < 0 || b.From >= list.Before || b.From % list.Block != 0 || b.Mark.Length == 0 || b.Tasks < 0))
            throw HubException.InvalidResponse("GET /ui/mobile/ended?blocks", "the answer breaks its rules", null);
        return list;
    }

    /// <summary>GET /ui/mobile/ended?block=F — one block's tasks with the block's own mark.
    /// THROWS unless the answer is this block and every task lies in [from, from+size).</summary>
    public async Task<EndedBlock> EndedBlockAsync(
        Uri hub, string key, string database, Int64 from, Int64 size, CancellationToken cancel = default)
    {
        // For example, with size 1024, a from of 2048 is valid and its tasks must have ids
        // 2048..3071. A from of 1000 is refused before any request.
        if (from < 0 || size <= 0 || from % size != 0)
            throw HubException.InvalidResponse("GET /ui/mobile/ended?block", "not the first id of a block", null);
        using var request = Request(HttpMethod.Get, hub, "ui/mobile/ended", key,
            [("db", database), ("block", from.ToString(CultureInfo.InvariantCulture))]);
        var answer = await this.SendAsync(request, limit: EndedLimit, this.options.RequestTimeout, cancel);
        var block = Decoded(answer.Body, CoreJson.Default.EndedBlock, "GET /ui/mobile/ended?block");
        if (block.Db != database || block.From != from || block.Mark.Length == 0
            || !AreEndedHeads(block.Tasks)
            || block.Tasks.Any(t => t.Id < from || t.Id >= from + size))
            throw HubException.InvalidResponse("GET /ui/mobile/ended?block", "the answer breaks its rules", null);
        return block;
    }

    /// <summary>Every task terminal, ids strictly ascending.</summary>
    internal static bool AreEndedHeads(IReadOnlyList<MobileTaskHead> tasks)
    {
        // An empty list passes.
        for (var i = 0; i < tasks.Count; i++)
            if (!tasks[i].IsTerminal || (i > 0 && tasks[i].Id <= tasks[i - 1].Id)) return false;
        return true;
    }

    private static T Decoded<T>(byte[] body, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, string read) where T : class
    {
        // A JSON null body counts as no answer. Parse errors keep the decoder's message.
        try { return JsonSerializer.Deserialize(body, type) ?? throw HubException.InvalidResponse(read, "no answer", null); }
        catch (JsonException e) { throw HubException.InvalidResponse(read, e.Message, e); }
    }

    // MARK: - Owner devices + knowledge

    /// <summary>GET /ui/owner/devices?db= — the devices of this database.</summary>
    public async Task<MobileDeviceList> DevicesAsync(Uri hub, string key, string database, CancellationToken cancel = default)
    {
        using var request = Request(HttpMethod.Get, hub, "ui/owner/devices", key, [("db", database)]);
        var answer = await this.SendAsync(request, limit: ArtifactListLimit, this.options.RequestTimeout, cancel);
        return HubDecode.Devices(answer.Body);
    }

    /// <summary>GET /ui/knowledge?db=&amp;path= — one knowledge file.</summary>
    public async Task<KnowledgeFile> KnowledgeAsync(
        Uri hub, string key, string database, string path, CancellationToken cancel = default)
    {
        using var request = Request(HttpMethod.Get, hub, "ui/knowledge", key, [("db", database), ("path", path)]);
        var answer = await this.SendAsync(request, limit: HubDecode.KnowledgeLimit, this.options.KnowledgeTimeout, cancel);
        return HubDecode.Knowledge(answer.Body, database, path);
    }

    // MARK: - Wait

    /// <summary>
    /// Waits up to twenty seconds for a change after the app's cursor. A 409 (generation
    /// changed) is <see cref="LiveAnswer.GenerationChanged"/>.
    /// </summary>
    public async Task<LiveAnswer> WaitAsync(
        Uri hub, string key, string database, LiveToken since, int seconds = 20,
        CancellationToken cancel = default)
    {
        // The wait is clamped to 0..20 seconds. For example, 45 sends "20" and -3 sends "0".
        var seconds_ = Math.Min(Math.Max(seconds, 0), 20).ToString(CultureInfo.InvariantCulture);
        using var request = Request(HttpMethod.Get, hub, "ui/wait", key,
            [("db", database), ("since", since.Text), ("wait", seconds_)]);
        try
        {
            var answer = await this.SendAsync(request, limit: HubDecode.WaitLimit, this.options.WaitTimeout, cancel);
            return HubDecode.Wait(answer.Body, database);
        }
        catch (HubException e) when (e.Kind == HubErrorKind.Refusal && e.Status == 409)
        {
            // A 409 here is an answer, not an error; the caller must start again from a new
            // generation.
            return LiveAnswer.GenerationChanged;
        }
    }

    // MARK: - Connection probe and enrollment

    /// <summary>GET /health without a key: any failure is simply "not an answer".</summary>
    public async Task<bool> AnswersHealthAsync(Uri hub, CancellationToken cancel = default)
    {
        using var request = Request(HttpMethod.Get, hub, "health", null, []);
        // Only hub failures mean "no answer". A cancellation by the caller still propagates.
        try { await this.SendAsync(request, limit: 65_536, Tailnet.HealthTimeout, cancel); return true; }
        catch (HubException) { return false; }
    }

    /// <summary>The eight letters of a typed pairing code, or null.</summary>
    public static string? NormalizedCode(string typed)
    {
        var letters = PairingCode.Letters(typed);
        // Anything but exactly eight letters is no code.
        if (letters == null || letters.Length != 8) return null;
        return letters;
    }

    public async Task<MobileEnrollment> EnrollAsync(
        Uri hub, string code,
        (string Key, string Binding)? signing = null, (string Key, string Binding)? recovery = null,
        CancellationToken cancel = default)
    {
        var normalized = NormalizedCode(code)
            ?? throw HubException.InvalidResponse("POST /ui/owner/enroll", "not a code", null);
        // Ordinal sorting fixes the body's key order: binding, code, kind, recovery_binding,
        // recovery_key, signing_key.
        var fields = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["code"] = normalized,
            ["kind"] = DeviceKind,
        };
        if (signing is { } key)
        {
            fields["signing_key"] = key.Key;
            fields["binding"] = key.Binding;
            // A recovery key is sent only with a signing key, and only when it differs from that
            // key, compared ordinally.
            if (recovery is { } r && !string.Equals(r.Key, key.Key, StringComparison.Ordinal))
            {
                fields["recovery_key"] = r.Key;
                fields["recovery_binding"] = r.Binding;
            }
        }
        using var request = Request(HttpMethod.Post, hub, "ui/owner/enroll", null, []);
        request.Content = Json(fields);
        var answer = await this.SendAsync(request, limit: ArtifactListLimit, this.options.RequestTimeout, cancel);
        return HubDecode.Enrollment(answer.Body);
    }

    /// <summary>The whole budget of one pairing claim.</summary>
    public static readonly TimeSpan ClaimTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Posts a typed pairing code to one claim address. The answer carries the status, whether
    /// the hub kept the owner key, and the first characters of the hub's own words.
    /// <paramref name="keySha256"/> only labels the claim for diagnostics.
    /// </summary>
    public async Task<ClaimAnswer> ClaimAsync(
        Uri claim, string code, string keySha256, CancellationToken cancel = default)
    {
        // The claim address is used as given, without Request, so it gets no bearer key and no
        // Accept header.
        using var request = new HttpRequestMessage(HttpMethod.Post, claim);
        request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(code.Trim()));
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        if (keySha256 != null)
            // diagnostic label for claim logs and connection failures — never routing
            request.Headers.TryAddWithoutValidation("X-Fleet-Owner-Key-Sha256", keySha256);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(ClaimTimeout);
        try
        {
            using var response = await this.http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // Any status is returned as an answer. A body over 64 KiB is read as empty.
            var bytes = await ReadAsync(response.Content, 65_536, deadline.Token) ?? [];
            // At most the first 300 bytes are decoded, so a multi-byte character cut at the edge
            // decodes as a replacement character.
            var body = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 300)).Trim();
            // The owner key counts as kept if any header value, once trimmed, is exactly "kept".
            var key = response.Headers.TryGetValues("X-Fleet-Owner-Key", out var values)
                      && values.Any(v => v.Trim() == "kept");
            return new ClaimAnswer((int)response.StatusCode, key, body);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { throw HubException.NoAnswer(null); }
        catch (HttpRequestException e) { throw HubException.NoAnswer(e); }
        catch (IOException e) { throw HubException.NoAnswer(e); }
    }

    // MARK: - Owner GET/POST

    /// <summary>
    /// GET an owner route with db in the query, decoded into the given type. The route must be
    /// a plain relative "ui/..." route. A changed generation is its own answer, not an error.
    /// </summary>
    public async Task<OwnerAnswer<T>> OwnerGetAsync<T>(
        OwnerCall call, string route, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type,
        IReadOnlyList<(string Key, string Value)>? query = null,
        int limit = OwnerReadLimit, CancellationToken cancel = default) where T : class
    {
        // The route is checked before the try. A bad route is an ArgumentException and never a
        // generation-changed answer.
        var read = "GET /" + OwnerRoute(route);
        try
        {
            using var request = Request(
                HttpMethod.Get, call.Hub, route, call.Key,
                [("db", call.Database), .. query ?? []]);
            var answer = await this.SendAsync(request, limit, this.options.RequestTimeout, cancel);
            return new OwnerAnswer<T>(Decoded(answer.Body, type, read));
        }
        catch (HubException e) when (e.IsGenerationChanged) { return OwnerAnswer<T>.GenerationChanged; }
    }

    /// <summary>POST an owner route with a JSON body; the request id is generated once and rides
    /// in the body envelope, the acting client in the header. THROWS unless the answer is the
    /// receipt of this request.</summary>
    public async Task<OwnerAnswer<TAnswer>> OwnerPostAsync<TBody, TAnswer>(
        OwnerCall call, string route, TBody body,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TBody> bodyType,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TAnswer> answerType,
        Guid? requestId = null, CancellationToken cancel = default) where TAnswer : class
    {
        var write = "POST /" + OwnerRoute(route);
        // The id is fixed once for this call. Passing the same requestId on a retry lets the hub
        // recognize the repeat.
        var id = (requestId ?? Guid.NewGuid()).ToString("D");
        using var request = Request(HttpMethod.Post, call.Hub, route, call.Key, []);
        // the acting identity rides the header
        request.Headers.TryAddWithoutValidation("X-Fleet-Client", call.Client);
        // Envelope runs outside the try, so a body that is not an object, or that carries db or
        // request_id, reaches the caller as ArgumentException before anything is sent.
        request.Content = new ByteArrayContent(Envelope(JsonSerializer.SerializeToUtf8Bytes(body, bodyType), id, call.Database));
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        try
        {
            var answer = await this.SendAsync(request, limit: ArtifactListLimit, this.options.RequestTimeout, cancel);
            try
            {
                using var document = JsonDocument.Parse(answer.Body);
                var root = document.RootElement;
                // Because && binds tighter than ||, each receipt field is checked only when
                // present. A request_id must be this id, compared case-insensitively. A client
                // must be the acting client. An ok must be true. A non-object root always fails.
                if (root.ValueKind != JsonValueKind.Object
                    || root.TryGetProperty("request_id", out var returned)
                    && (returned.ValueKind != JsonValueKind.String || !string.Equals(returned.GetString(), id, StringComparison.OrdinalIgnoreCase))
                    || root.TryGetProperty("client", out var identity)
                    && (identity.ValueKind != JsonValueKind.String || identity.GetString() != call.Client)
                    || root.TryGetProperty("ok", out var ok) && ok.ValueKind != JsonValueKind.True)
                    throw HubException.InvalidResponse(write, "the answer is not the receipt of this request", null);
            }
            catch (JsonException e) { throw HubException.InvalidResponse(write, e.Message, e); }
            // The bytes checked as a receipt above are decoded a second time into the caller's
            // answer type.
            return new OwnerAnswer<TAnswer>(Decoded(answer.Body, answerType, write));
        }
        catch (HubException e) when (e.IsGenerationChanged) { return OwnerAnswer<TAnswer>.GenerationChanged; }
    }

    /// <summary>POST /ui/owner/computer — records this device's kind and capability set with
    /// the hub and returns what the hub holds for it.</summary>
    public async Task<OwnerComputer> ComputerAsync(
        OwnerCall call, string kind, IReadOnlyList<string> can, CancellationToken cancel = default)
    {
        using var request = Request(HttpMethod.Post, call.Hub, "ui/owner/computer", call.Key, []);
        // the acting identity rides the header
        request.Headers.TryAddWithoutValidation("X-Fleet-Client", call.Client);
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteStartArray("can");
            foreach (var capability in can) w.WriteStringValue(capability);
            w.WriteEndArray();
            // Keys are written in ordinal order, "can" before "kind", like the other bodies built
            // here.
            w.WriteString("kind", kind);
            w.WriteEndObject();
        }
        request.Content = new ByteArrayContent(stream.ToArray());
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        var answer = await this.SendAsync(request, limit: ArtifactListLimit, this.options.RequestTimeout, cancel);
        var reply = Decoded(answer.Body, CoreJson.Default.ComputerAnswer, "POST /ui/owner/computer");
        var computer = reply.OwnerComputer;
        return new OwnerComputer(computer.Kind, computer.Label, computer.Can);
    }

    /// <summary>A relative "ui/..." route of ASCII letters, digits, '_', '-', '.' and '/',
    /// without ".." or "//"; anything else is a programmer error refused before the wire.</summary>
    private static string OwnerRoute(string route)
    {
        if (!route.StartsWith("ui/", StringComparison.Ordinal)
            || route.Contains("..") || route.Contains("//")
            || !route.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.' or '/'))
            throw new ArgumentException("not a route of the owner's API", nameof(route));
        return route;
    }

    /// <summary>Merges a write's own fields with the envelope's db and request_id into one flat
    /// object in ordinal key order. The caller's fields must not carry db or request_id.</summary>
    private static byte[] Envelope(byte[] fields, string requestId, string database)
    {
        // The JsonElement values stored in flat point into this document, so it must stay alive
        // until they are written below.
        using var document = JsonDocument.Parse(fields);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("the body of an owner write is a JSON object");
        var flat = new SortedDictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var item in document.RootElement.EnumerateObject())
        {
            if (item.Name is "request_id" or "db")
                throw new ArgumentException("the envelope gives " + item.Name);
            // If a key appears twice in the caller's object, the later value wins.
            flat[item.Name] = item.Value;
        }
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            var envelope = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["db"] = database, ["request_id"] = requestId,
            };
            // Caller keys and envelope keys come out in one ordinal order. For example,
            // {"title":"x","a":1} with database "d" writes a, db, request_id, title.
            foreach (var key in flat.Keys.Concat(envelope.Keys).Order(StringComparer.Ordinal))
            {
                if (envelope.TryGetValue(key, out var value)) w.WriteString(key, value);
                else { w.WritePropertyName(key); flat[key].WriteTo(w); }
            }
            w.WriteEndObject();
        }
        return stream.ToArray();
    }

    // MARK: - Send and Control

    /// <summary>POST a pending message with its sealed bytes. THROWS if the request is a
    /// command, or unless the receipt matches the request.</summary>
    public async Task<SendReceipt> SendAsync(PendingRequest pending, string? key, CancellationToken cancel = default)
    {
        // Messages and commands decode different receipts, so each path accepts only its own kind.
        if (pending.Command != null) throw HubException.InvalidResponse($"POST /{pending.Route}", "a command goes with CommandAsync", null);
        using var request = Write(pending, key);
        var answer = await this.SendAsync(request, limit: ArtifactListLimit, this.options.RequestTimeout, cancel);
        return HubDecode.Receipt(answer.Body, pending);
    }

    /// <summary>POST a pending command with its sealed bytes. THROWS if the request is not a
    /// command, or unless the receipt matches the request.</summary>
    public async Task<ControlReceipt> CommandAsync(
        PendingRequest pending, string? key, CancellationToken cancel = default)
    {
        if (pending.Command == null) throw HubException.InvalidResponse($"POST /{pending.Route}", "a message goes with SendAsync", null);
        using var request = Write(pending, key);
        var answer = await this.SendAsync(request, limit: ArtifactListLimit, this.options.RequestTimeout, cancel);
        return HubDecode.CommandReceipt(answer.Body, pending);
    }

    private static HttpRequestMessage Write(PendingRequest pending, string? key)
    {
        var request = Request(HttpMethod.Post, pending.Hub, pending.Route, key, []);
        request.Headers.TryAddWithoutValidation("X-Fleet-Client", pending.Client);
        request.Headers.TryAddWithoutValidation("X-Fleet-Request-Id", pending.RequestIdText);
        // the exact bytes the request sealed, never re-serialized
        request.Content = new ByteArrayContent(pending.Body());
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return request;
    }

    // MARK: - Attachments

    /// <summary>POST /ui/attachments — one file up, under the whole and idle budgets. THROWS
    /// unless the type is allowed, the size is within bounds and the hub's answer describes
    /// these bytes.</summary>
    public async Task<MessageAttachment> UploadAsync(
        Uri hub, string key, string database, byte[] data, string name, string mime, Guid requestId,
        string client, bool textFiles = false, CancellationToken cancel = default)
    {
        // Office types are allowed only when text files are enabled. The other listed types are
        // always allowed.
        if (!MessageAttachment.Types.ContainsKey(mime) && (!textFiles || !MessageAttachment.OfficeTypes.ContainsKey(mime)))
            throw new AttachmentException(AttachmentException.Problem.Type);
        // The size must be between 1 byte and 26_214_400 bytes (25 MiB). The download cap uses the
        // same number.
        if (data.Length == 0 || data.Length > 26_214_400)
            throw new AttachmentException(AttachmentException.Problem.TooLarge);
        using var request = Request(HttpMethod.Post, hub, "ui/attachments", key,
            [("db", database)]);
        request.Headers.TryAddWithoutValidation("X-Fleet-Client", client);
        request.Headers.TryAddWithoutValidation("X-Fleet-Request-Id", requestId.ToString("D"));
        request.Headers.TryAddWithoutValidation("X-Fleet-Name", MessageAttachment.SafeName(name, mime, textFiles));
        request.Content = new FileContent(data);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(mime);
        var idle = MessageAttachment.UploadIdle(data.LongLength, this.options.FileIdle, this.options.FileWhole, this.options.UploadFloor);
        var answer = await this.SendAsync(request, ArtifactListLimit, new FileLimit(this.options.FileWhole, idle), cancel);
        var attachment = HubDecode.Attachment(answer.Body, textFiles);
        // When text files are enabled, the hub may report a different type. The bytes must match
        // in every case.
        if (!textFiles && attachment.Mime != mime || !attachment.Matches(data))
            throw new AttachmentException(AttachmentException.Problem.Bytes);
        return attachment;
    }

    /// <summary>GET /ui/attachments/ID — the bytes of one attachment under the whole and idle
    /// budgets, verified against the attachment's own facts.</summary>
    public async Task<byte[]> AttachmentAsync(
        Uri hub, string key, string database, MessageAttachment file, bool textFiles = false,
        CancellationToken cancel = default)
    {
        if (!file.IsValidOn(textFiles)) throw new AttachmentException(AttachmentException.Problem.Metadata);
        using var request = Request(HttpMethod.Get, hub,
            $"ui/attachments/{file.Id}", key, [("db", database)]);
        // The body cap is the largest allowed upload size, and the budgets are the whole transfer
        // ceiling and the idle time.
        var answer = await this.SendAsync(request, limit: 26_214_400, new FileLimit(this.options.FileWhole, this.options.FileIdle), cancel);
        if (!file.Matches(answer.Body)) throw new AttachmentException(AttachmentException.Problem.Bytes);
        return answer.Body;
    }

    // MARK: - Request construction (the only place a URL is assembled)

    /// <summary>
    /// hub + route + query, the query encoded here in the order of the call site.
    /// </summary>
    internal static HttpRequestMessage Request(
        HttpMethod method, Uri hub, string route, string? key, IReadOnlyList<(string, string)> query)
    {
        // Routes are appended unescaped, so each caller must put in only checked parts: an agent
        // name matching the pattern, numeric ids, or a fixed route.
        var url = new StringBuilder(hub.ToString().TrimEnd('/'))
            .Append('/').Append(route);
        // Keys and values are percent-escaped, and the call site's order is kept. For example,
        // ("path","a b/c") becomes path=a%20b%2Fc.
        for (var i = 0; i < query.Count; i++)
            url.Append(i == 0 ? '?' : '&')
                .Append(Uri.EscapeDataString(query[i].Item1)).Append('=')
                .Append(Uri.EscapeDataString(query[i].Item2));
        var request = new HttpRequestMessage(method, url.ToString());
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // A null or empty key sends no Authorization header, as the health, enroll and pairing
        // reads need.
        if (!string.IsNullOrEmpty(key))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return request;
    }

    private static ByteArrayContent Json(SortedDictionary<string, string> fields)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var (name, value) in fields) writer.WriteString(name, value);
            writer.WriteEndObject();
        }
        return new ByteArrayContent(stream.ToArray()) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } };
    }

    private Task<Answer> SendAsync(HttpRequestMessage request, int limit, TimeSpan timeout,
        CancellationToken cancel, bool allow304 = false) =>
        this.SendWithinAsync(request, limit, timeout, null, cancel, allow304);

    /// <summary>A file transfer with its whole ceiling and its idle budget.</summary>
    private Task<Answer> SendAsync(
        HttpRequestMessage request, int limit, FileLimit file, CancellationToken cancel) =>
        this.SendWithinAsync(request, limit, file.Whole, file.Idle, cancel, false);

    /// <summary>Status and headers inside the timeout, the body inside <paramref name="limit"/>
    /// or refused. A non-200 answer is a refusal with the hub's own reason.
    /// <paramref name="allow304"/> lets the snapshot read's If-None-Match answer 304.</summary>
    private async Task<Answer> SendWithinAsync(
        HttpRequestMessage request, int limit, TimeSpan whole, TimeSpan? idle,
        CancellationToken cancel, bool allow304)
    {
        // Two linked sources are used. The deadline caps the whole call. The quiet source sits
        // under the deadline and is re-armed on every sign of progress. The caller's own token
        // still cancels both.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(whole);         // the one whole-operation ceiling
        using var quiet = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
        // The idle budget is armed before sending, so the wait for response headers also counts as
        // idle time. With no idle time, only the deadline applies.
        var droughts = new NoDataLimit(quiet, idle);
        droughts.Moved();
        // Upload bytes going out re-arm the idle budget too. A slow but moving upload is therefore
        // not cut off for lack of response bytes.
        if (request.Content is FileContent file) file.Moved = droughts.Moved;
        // A cancellation the caller did not ask for is a timeout and becomes NoAnswer. The
        // caller's own cancellation passes through unchanged. After the try, End stops re-arming
        // before the using blocks dispose the sources.
        try
        {
            using var response = await this.http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, quiet.Token);
            droughts.Moved();
            var status = (int)response.StatusCode;
            // A 304 carries an empty body. Only the snapshot read accepts it; on any other read a
            // 304 is a refusal.
            if (allow304 && status == 304)
                return new Answer(304, [], response.Headers.ETag?.ToString());
            // A refusal body is read only up to 64 KiB. If it is larger, ReadAsync gives null and
            // the refusal is decoded from empty bytes, so it falls back to "The hub gave no
            // reason."
            var body = await ReadAsync(response.Content, status == 200 ? limit : 65_536, quiet.Token, droughts.Moved);
            if (status != 200)
            {
                var (reason, error, detail) = HubDecode.Refusal(body ?? []);
                var message = reason ?? "The hub gave no reason.";
                throw HubException.Refusal(status, error, message.Length > 500 ? message[..500] : message, detail);
            }
            // Only a 200 reaches here, so a null body always means the answer went past the
            // caller's limit.
            if (body == null) throw HubException.InvalidResponse(
                $"{request.Method} {request.RequestUri?.AbsolutePath}", $"the answer is larger than {limit} bytes", null);
            string? etag = null;
            // If the hub sends several ETag values, the last one is kept.
            if (response.Headers.TryGetValues("ETag", out var values)) foreach (var v in values) etag = v;
            return new Answer(status, body, etag);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { throw HubException.NoAnswer(null); }
        catch (HttpRequestException e) { throw HubException.NoAnswer(e); }
        catch (IOException e) { throw HubException.NoAnswer(e); }
        finally { droughts.End(); }
    }

    private static async Task<byte[]?> ReadAsync(
        HttpContent content, int limit, CancellationToken cancel, Action? moved = null)
    {
        await using var stream = await content.ReadAsStreamAsync(cancel);
        var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        while (true)
        {
            var n = await stream.ReadAsync(chunk.AsMemory(0, chunk.Length), cancel);
            if (n == 0) return buffer.ToArray();
            // each chunk that moves earns its idle window again; the cap still decides a refusal
            moved?.Invoke();
            // Going over the cap gives null rather than an exception, so each caller picks its own
            // error. The bytes read so far are dropped. The idle re-arm above still counts the
            // chunk that crossed the cap.
            if (buffer.Length + n > limit) return null;
            buffer.Write(chunk, 0, n);
        }
    }

    // MARK: - Live state

    private static HttpRequestMessage StateRequest(Uri hub, string key, StateCursor cursor, bool stream)
    {
        // Stream and delta reads send the same cursor query and draws, and differ only in the
        // route and the Accept header.
        var request = Request(HttpMethod.Get, hub, stream ? "ui/stream" : "ui/state", key,
            [("db", cursor.Database), ("since", cursor.Seq.ToString(CultureInfo.InvariantCulture)), ("view", "mobile")]);
        request.Headers.TryAddWithoutValidation(DrawsHeader, string.Join(",", Draws));
        if (stream)
        {
            // The stream asks only for events, not JSON.
            request.Headers.Accept.Clear();
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        }
        return request;
    }

    /// <summary>GET /ui/state — one state delta body after the cursor.</summary>
    internal async Task<byte[]> StateDeltaAsync(
        Uri hub, string key, StateCursor cursor, CancellationToken cancel)
    {
        using var request = StateRequest(hub, key, cursor, stream: false);
        var answer = await this.SendAsync(request, limit: 2_000_000, this.options.RequestTimeout, cancel);
        return answer.Body;
    }

    /// <summary>GET /ui/stream — server-sent events; yields the data of every complete
    /// "delta" event. Every read must arrive within the wait timeout.</summary>
    internal async IAsyncEnumerable<byte[]> StateStreamAsync(
        Uri hub, string key, StateCursor cursor, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancel)
    {
        using var request = StateRequest(hub, key, cursor, stream: true);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(this.options.WaitTimeout);
        // Unlike the other reads, this path maps no timeout or transport error to HubException. A
        // timeout surfaces as the runtime's cancellation exception.
        using var response = await this.http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        if (!response.IsSuccessStatusCode)
        {
            var (reason, error, detail) = HubDecode.Refusal(await ReadAsync(response.Content, 65_536, deadline.Token) ?? []);
            throw HubException.Refusal((int)response.StatusCode, error, reason ?? "The hub gave no reason.", detail);
        }
        // Only an exact text/event-stream media type is read; anything else stops the enumeration.
        if (response.Content.Headers.ContentType?.MediaType != "text/event-stream")
            throw new InvalidDataException("Invalid state stream.");
        await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        const int maxEvent = 2_000_032;
        using var line = new MemoryStream();
        using var data = new MemoryStream();
        var buffer = new byte[8 * 1024];
        var isDelta = false;
        while (true)
        {
            // The deadline is re-armed before every read, so it bounds the silence between reads
            // rather than the stream's whole life.
            deadline.CancelAfter(this.options.WaitTimeout);
            var n = await stream.ReadAsync(buffer, deadline.Token);
            // At end of stream the loop stops. An event still open without its closing blank line
            // is never yielded.
            if (n == 0) break;
            var at = 0;
            while (at < n)
            {
                // Lines split on '\n'. A line that runs past this read is kept in line and
                // finished by the next read.
                var newline = Array.IndexOf(buffer, (byte)'\n', at, n - at);
                var run = (newline < 0 ? n : newline) - at;
                // the line so far plus the event's data so far
                if (line.Length + data.Length + run > maxEvent)
                    throw new InvalidDataException("State frame exceeds the snapshot limit.");
                line.Write(buffer, at, run);
                if (newline < 0) break;                       // more bytes arrive next read
                at = newline + 1;
                // GetBuffer exposes the stream's backing array. Only the first line.Length bytes
                // are the current line.
                var raw = line.GetBuffer();
                var length = (int)line.Length;
                // Dropping a trailing '\r' makes CRLF and LF streams parse the same way.
                if (length > 0 && raw[length - 1] == '\r') --length;   // CRLF lines read clean
                // A blank line ends an event. Its data is yielded only if the event's last event:
                // field said delta and some data arrived. Either way the event state is reset.
                if (length == 0)
                {
                    if (isDelta && data.Length > 0)
                    {
                        // The deadline is paused while the consumer holds the event, so the
                        // consumer's own time is not charged to the hub. The next loop turn arms
                        // it again.
                        deadline.CancelAfter(Timeout.InfiniteTimeSpan);
                        yield return data.ToArray();
                    }
                    isDelta = false;
                    data.SetLength(0);
                }
                else if (raw.AsSpan(0, length).StartsWith("event:"u8))
                    isDelta = raw.AsSpan(6, length - 6).Trim((byte)' ').SequenceEqual("delta"u8);
                else if (raw.AsSpan(0, length).StartsWith("data:"u8))
                {
                    // Only one space after "data:" is stripped. Further spaces belong to the data.
                    var skip = length > 5 && raw[5] == ' ' ? 6 : 5;
                    // Several data lines of one event are joined with '\n'. For example, "data: a"
                    // then "data: b" yield "a\nb".
                    if (data.Length > 0) data.WriteByte((byte)'\n');
                    data.Write(raw, skip, length - skip);
                }
                // Every finished line is cleared, including comment lines and fields other than
                // event and data, which are ignored.
                line.SetLength(0);
            }
        }
    }

    // MARK: - Task outputs

    /// <summary>GET /ui/tasks/TASK/artifacts — the output files of one task. THROWS unless the
    /// answer names this database and task, every path is distinct, all files share one commit
    /// and every file is valid.</summary>
    public async Task<ArtifactList> TaskArtifactsAsync(
        Uri hub, string key, string database, long task, CancellationToken cancel = default)
    {
        if (task <= 0 || database.Length == 0)
            throw new OutputException(OutputException.Problem.Identity);
        using var request = Request(HttpMethod.Get, hub,
            $"ui/tasks/{task}/artifacts", key, [("db", database)]);
        var (status, body, response) = await this.OutputReadAsync(request, ArtifactListLimit, cancel);
        // The list read needs only the status and body, so the response is released at once.
        response.Dispose();
        if (status != 200) throw Refused(status, body);
        if (body == null)
            throw new OutputException(OutputException.Problem.Size);
        ArtifactList list;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var artifacts = new List<ArtifactFile>();
            // A missing property gives KeyNotFoundException, a wrong JSON kind gives
            // InvalidOperationException, and an out-of-range number gives FormatException. All of
            // these are caught below as Metadata.
            foreach (var it in root.GetProperty("artifacts").EnumerateArray())
                artifacts.Add(new ArtifactFile(
                    it.GetProperty("path").GetString()!, it.GetProperty("commit").GetString()!,
                    it.GetProperty("sha256").GetString()!, it.GetProperty("bytes").GetInt64(),
                    it.GetProperty("mime").GetString()!));
            list = new ArtifactList(root.GetProperty("db").GetString()!,
                root.GetProperty("task").GetInt64(), artifacts);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException
                                           or KeyNotFoundException or FormatException)
        {
            throw new OutputException(OutputException.Problem.Metadata);
        }
        if (list.Db != database || list.Task != task)
            throw new OutputException(OutputException.Problem.Identity);
        // Paths must be distinct, and all commits must be one commit, ignoring case. An empty list
        // passes these checks.
        if (list.Artifacts.Select(f => f.Path).Distinct().Count() != list.Artifacts.Count
            || list.Artifacts.Select(f => f.Commit.ToLowerInvariant()).Distinct().Count() > 1
            || list.Artifacts.Any(f => !f.IsValid))
            throw new OutputException(OutputException.Problem.Metadata);
        return list;
    }

    /// <summary>GET /ui/tasks/TASK/artifact — one output file's bytes, checked against the
    /// identity headers, the exact type and length, and the file's SHA-256. Text files must be
    /// valid UTF-8; images must yield their dimensions.</summary>
    public async Task<ArtifactContent> TaskArtifactAsync(
        Uri hub, string key, string database, long task, ArtifactFile file, CancellationToken cancel = default)
    {
        if (task <= 0 || database.Length == 0) throw new OutputException(OutputException.Problem.Identity);
        if (!file.IsValid) throw new OutputException(OutputException.Problem.Metadata);
        using var request = Request(HttpMethod.Get, hub,
            $"ui/tasks/{task}/artifact", key, [
            ("db", database), ("path", file.Path), ("commit", file.Commit)]);
        // ask for the file's own type, unencoded, so the checks below hold for the exact bytes
        request.Headers.Accept.Clear();
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(file.Mime));
        // The handler would otherwise ask for and decompress gzip; an explicit gzip entry with
        // q=0 stops it adding one. Identity keeps Content-Length equal to the stored file's byte
        // count.
        request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
        request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip", 0));
        // The file's own byte count is the body cap, so a longer body reads as null and fails the
        // size check.
        var (status, body, response) = await this.OutputReadAsync(request, (int)file.Bytes, cancel);
        using (response)
        {
            if (status != 200) throw Refused(status, body);
            // A header is looked up on the response first, then on the content. The first value
            // wins.
            string? Header(string name) =>
                response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault()
                : response.Content.Headers.TryGetValues(name, out var more) ? more.FirstOrDefault()
                : null;
            if (Header("X-Fleet-DB") != database
                || Header("X-Fleet-Task") != task.ToString(CultureInfo.InvariantCulture)
                || Header("X-Fleet-Commit")?.ToLowerInvariant() != file.Commit.ToLowerInvariant())
                throw new OutputException(OutputException.Problem.Identity);
            var type = response.Content.Headers.ContentType;
            // The media type must match exactly. The only parameter allowed is charset=utf-8,
            // quoted or not. Any encoding other than identity is refused; none at all passes.
            if (type?.MediaType != file.Mime
                || type.Parameters.Any(p => !p.Name.Equals("charset", StringComparison.OrdinalIgnoreCase) || !(p.Value?.Trim('"').Equals("utf-8", StringComparison.OrdinalIgnoreCase) ?? false))
                || response.Content.Headers.ContentEncoding.Any(e => e != "identity"))
                throw new OutputException(OutputException.Problem.Mime);
            // the declared length, the assembled body and the file's facts must all agree
            if (response.Content.Headers.ContentLength != file.Bytes || body == null || body.Length != file.Bytes)
                throw new OutputException(OutputException.Problem.Size);
        }
        // The hex digest is compared without regard to case.
        if (!Convert.ToHexStringLower(SHA256.HashData(body)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new OutputException(OutputException.Problem.Checksum);
        if (!file.IsImage)
        {
            // This decoder throws on invalid UTF-8 instead of substituting characters, so broken
            // text becomes a Utf8 refusal.
            try { return new ArtifactContent(file, new UTF8Encoding(false, true).GetString(body), null, 0, 0); }
            catch (DecoderFallbackException) { throw new OutputException(OutputException.Problem.Utf8); }
        }
        var (width, height) = PictureCheck.Size(body, file.Mime)
            ?? throw new OutputException(OutputException.Problem.Image);
        return new ArtifactContent(file, null, body, width, height);
    }

    /// <summary>One output read under the knowledge timeout; the caller owns the response.</summary>
    private async Task<(int Status, byte[]? Body, HttpResponseMessage Response)> OutputReadAsync(
        HttpRequestMessage request, int limit, CancellationToken cancel)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(this.options.KnowledgeTimeout);
        try
        {
            var response = await this.http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            try
            {
                var status = (int)response.StatusCode;
                // A non-200 body is read only up to 8 KiB, which is enough for the hub's reason.
                var body = await ReadAsync(response.Content, status == 200 ? limit : 8192, deadline.Token);
                return (status, body, response);
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { throw HubException.NoAnswer(null); }
        catch (HttpRequestException e) { throw HubException.NoAnswer(e); }
        catch (IOException e) { throw HubException.NoAnswer(e); }
    }

    private static OutputException Refused(int status, byte[]? body)
    {
        // 409 and 422 have their own problems. Any other status carries the hub's reason, cut to
        // 500 characters.
        switch (status)
        {
            case 409:
                return new OutputException(OutputException.Problem.Stale);
            case 422:
                return new OutputException(OutputException.Problem.RefusedText);
            default:
                var reason = HubDecode.Refusal(body ?? []).Error;
                return OutputException.Refusal(status, reason != null && reason.Length > 500 ? reason[..500] : reason);
        }
    }

    /// <summary>GET /ui/tasks/TASK/events — one page of a task's events after a cursor, the
    /// limit clamped to 1..500. THROWS unless the page holds its rules.</summary>
    public async Task<TaskEventPage> TaskEventsAsync(
        Uri hub, string key, string database, long task, Int64 after, int limit, CancellationToken cancel = default)
    {
        if (task <= 0 || after < 0)
            throw HubException.InvalidResponse("GET /ui/tasks/events", "not a task and a cursor", null);
        // Out-of-range limits are clamped, not refused. For example, 0 becomes 1 and 900 becomes
        // 500.
        limit = Math.Clamp(limit, 1, TaskEventPage.Most);
        using var request = Request(HttpMethod.Get, hub,
            $"ui/tasks/{task}/events", key,
            [("db", database), ("after", after.ToString(CultureInfo.InvariantCulture)),
             ("limit", limit.ToString(CultureInfo.InvariantCulture))]);
        // The body cap grows with the page size: ceil(3·limit/200) MiB, at least 3 MiB. For
        // example, a limit of 100 gives 3 MiB and a limit of 500 gives 8 MiB.
        var cap = Math.Max(3, (3 * limit + 199) / 200) * 1024 * 1024;
        var answer = await this.SendAsync(request, limit: cap, this.options.RequestTimeout, cancel);
        TaskEventPage page;
        try { page = JsonSerializer.Deserialize(answer.Body, CoreJson.Default.TaskEventPage) ?? throw HubException.InvalidResponse("GET /ui/tasks/events", "no page", null); }
        catch (JsonException e) { throw HubException.InvalidResponse("GET /ui/tasks/events", e.Message, e); }
        if (!page.IsValid(database, task, after))
            throw HubException.InvalidResponse("GET /ui/tasks/events", "the page breaks its rules", null);
        return page;
    }

    /// <summary>One page of a task's thread from an anchor: the events after the cursor the anchor
    /// names (none names the start), the cursor reached, and the anchor of the page after it while
    /// the hub holds more.</summary>
    public async Task<ThreadEvents> ThreadEventsAsync(
        Uri hub, string key, string database, long task, string? anchor, int limit, CancellationToken cancel = default)
    {
        long after = 0;
        if (anchor is not null && !long.TryParse(anchor, NumberStyles.None, CultureInfo.InvariantCulture, out after))
            throw new ArgumentException("an anchor is the cursor of a page", nameof(anchor));
        var page = await TaskEventsAsync(hub, key, database, task, after, limit, cancel);
        return new ThreadEvents(page.Events, page.Next,
            page.More ? page.Next.ToString(CultureInfo.InvariantCulture) : null);
    }

    private readonly record struct Answer(int Status, byte[] Body, string? ETag);

    /// <summary>A transfer's two budgets: the whole ceiling and the idle time.</summary>
    private readonly record struct FileLimit(TimeSpan Whole, TimeSpan Idle);

    /// <summary>The idle budget: every <see cref="Moved"/> re-arms the cancellation, and
    /// <see cref="End"/> stops re-arming once the transfer has finished. Without an idle time
    /// nothing is re-armed.</summary>
    private sealed class NoDataLimit
    {
        private readonly CancellationTokenSource tokenSource;
        private readonly TimeSpan? timeSpan;
        private int ended;
        public NoDataLimit(CancellationTokenSource source, TimeSpan? time)
        {
            this.tokenSource = source;
            this.timeSpan = time;
        }
        public void Moved()
        {
            // Moved can run on the upload's writing thread, so the ended flag is read with
            // Volatile.
            if (this.timeSpan is not { } units || Volatile.Read(ref this.ended) == 1) return;
            try { this.tokenSource.CancelAfter(units); }
            catch (ObjectDisposedException) { /* the transfer has already finished */ }
        }
        /// <summary>
        /// After End, late progress signals no longer re-arm a source that is about to be disposed.
        /// </summary>
        public void End() => Volatile.Write(ref this.ended, 1);
    }

    /// <summary>Request content over bytes already read, announcing each written chunk through
    /// <see cref="Moved"/> so the idle budget re-arms.</summary>
    private sealed class FileContent : HttpContent
    {
        private readonly byte[] data;
        private const int Chunk = 64 * 1024;
        public FileContent(byte[] data) => this.data = data;
        public Action? Moved { get; set; }
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            this.SerializeToStreamAsync(stream, context, CancellationToken.None);
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancel)
        {
            var at = 0;
            while (at < this.data.Length)
            {
                // Writes go in 64 KiB chunks, with a shorter last one. For example, 150 KiB goes
                // out as 64, 64 and 22.
                await stream.WriteAsync(this.data.AsMemory(at, Math.Min(Chunk, this.data.Length - at)), cancel);
                this.Moved?.Invoke();
                // at may step past the length on the last chunk, which just ends the loop.
                at += Chunk;
            }
        }
        /// <summary>
        /// A known length lets the request carry Content-Length instead of chunked encoding.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = this.data.Length; return true; }
    }
}
