using System.Text;
using System.Text.Json;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Owner.Servers;

namespace Valberix.Owner.Vault;

/// <summary>
/// Everything the Settings page asks the hub: one reading of the vault of
/// the generation, the team and the hub's clock, every login the owner
/// registers, every grant and every answer to an agent's need, and the
/// signed owner statements the hub checks byte for byte.
/// </summary>
public static class VaultRoutes
{
    // The hub's own names for the capabilities a client can meet. The key
    // table is the small web page a server offers to read a key; a login's
    // card holds the page's address only when its server offers it.
    public const string CentralVaultFeature = "central_vault";
    public const string ReplaceFeature = "secret_replace";
    /// <summary>
    /// AddressFor compares against this exact literal, and a server without it gets no address.
    /// </summary>
    public const string KeyTableFeature = "key_table";
    public const string NotesFeature = "secret_notes";
    public const string ClarifyFeature = "secret_clarify";
    public const string SecretsFeature = "secrets";
    public const string GrantsFeature = "secret_grants";

    /// <summary>
    /// The most bytes one vault answer may have before the read is refused.
    /// </summary>
    public const int ReadLimit = 1_048_576;
    /// <summary>The most UTF-8 bytes of one signed statement.</summary>
    private const int StatementMost = 1024;

    // --- readings (GET) ---

    /// <summary>
    /// The one reading of the generation's vault: null when the hub has no
    /// such page at all; an answer that is no reading of this generation is
    /// refused as an invalid response.
    /// </summary>
    public static async Task<VaultReading?> ReadingAsync(
        IVaultCalls calls, CancellationToken cancel = default)
    {
        // The generation is taken before the request. A client with none fails without calling the
        // hub, and the answer is compared with the generation current at the start.
        var database = Database(calls);
        JsonDocument answer;
        // Only a 404 status means the hub has no vault page. Every other hub error propagates, and
        // a null body becomes the hub_changed refusal.
        try { answer = await GetAsync(calls, "ui/vault", null, ReadLimit, cancel).ConfigureAwait(false); }
        catch (HubException error) when (error.Kind == HubErrorKind.Refusal && error.Status == 404)
        {
            return null; // the hub has no such page at all
        }
        using (answer)
        {
            // A null reading and a reading of another generation both give the same invalid
            // response.
            var reading = VaultReading.Read(answer.RootElement);
            // A reading of another generation is no reading of this one: a
            // page that kept what an answer to another hub left on it must
            // never act for this hub.
            if (reading is null || reading.Db != database)
            {
                throw HubException.InvalidResponse("GET /ui/vault", "the answer is no reading of this generation's vault");
            }
            return reading;
        }
    }

    /// <summary>The login's salts, one GET: an answer that holds no valid
    /// salts of this very reference is refused.</summary>
    public static async Task<SecretSalts> SaltsAsync(
        IVaultCalls calls, string reference, CancellationToken cancel = default)
    {
        if (!VaultIds.IsReference(reference))
        {
            throw new ArgumentException("not a login reference", nameof(reference));
        }
        var answer = await GetAsync(calls, "ui/secrets/salts",
            [("login", reference)], ReadLimit, cancel).ConfigureAwait(false);
        using var _ = answer;
        var salts = SecretSalts.Read(answer.RootElement);
        // Valid salts of a different login are refused just like invalid ones.
        if (salts is not { IsValid: true } || salts.Login != reference)
        {
            throw HubException.InvalidResponse("GET /ui/secrets/salts", "the answer holds no salts of this reference");
        }
        return salts;
    }

    /// <summary>The fleet of the settings start: the hub's own team reading
    /// and each agent's catalog entry, read from the same answer.</summary>
    public static async Task<(TeamReading Team, Dictionary<string, CatalogEntry> Catalog)> TeamAsync(
        IVaultCalls calls, CancellationToken cancel = default)
    {
        var database = Database(calls);
        var answer = await GetAsync(calls, "ui/team", null, ReadLimit, cancel).ConfigureAwait(false);
        using var _ = answer;
        try
        {
            // A null deserialization result is refused too. team.Problem then checks the team
            // against the generation taken before the request.
            var team = JsonSerializer.Deserialize<TeamReading>(answer.RootElement, ReadsJson.Default.TeamReading)
                ?? throw HubException.InvalidResponse("GET /ui/team", "no answer");
            var cardProblem = team.Problem(database);
            if (cardProblem is not null)
            {
                throw HubException.InvalidResponse("GET /ui/team", cardProblem);
            }
            // The catalog is read from the same root as the team, so both describe one answer.
            return (team, CatalogEntry.Read(answer.RootElement));
        }
        catch (Exception error) when (error is JsonException or FormatException)
        {
            // Parse failures become invalid responses with the parser's message, and the original
            // is kept as the inner exception.
            throw HubException.InvalidResponse("GET /ui/team", error.Message, error);
        }
    }

    /// <summary>The hub's clock next to this client's own: a head of the
    /// state that names another generation or no time is the hub speaking
    /// nonsense, like any other missing member.</summary>
    public static async Task<HubClock> ClockAsync(
        IVaultCalls calls, CancellationToken cancel = default)
    {
        var database = Database(calls);
        // The head reading may reach 16,777,216 bytes (16 MiB), sixteen times ReadLimit.
        var answer = await GetAsync(calls, "ui/state", [("head", "1")], 16_777_216, cancel)
            .ConfigureAwait(false);
        using var _ = answer;
        if (Lossy.Text(answer.RootElement, "db") != database || Lossy.Number(answer.RootElement, "time") is not { } time)
        {
            throw HubException.InvalidResponse("GET /ui/state?head=1", "the answer is no head of this generation's state");
        }
        // Milliseconds over 1000d keep the fraction, so 1,700,000,000,500 ms becomes
        // 1,700,000,000.5 seconds, the unit of the hub's time.
        return new HubClock(time, calls.Now.ToUnixTimeMilliseconds() / 1000d);
    }

    // --- registering (POST, idempotency key) ---

    /// <summary>
    /// The one save of the page: the login, its kind and its fingerprints go
    /// to the hub in the same call, under the one key of the click. The
    /// receipt must count exactly the fingerprints that were sent.
    /// </summary>
    public static async Task AddAsync(IVaultCalls calls, string reference, string title,
        SecretKind kind, string? variable, string? address,
        IReadOnlyList<SecretFingerprint> fingerprints, Guid requestId,
        CancellationToken cancel = default)
    {
        // Trimming first means the 1 to 60 code point bound applies to the title exactly as it is
        // sent.
        title = FoundationText.Trim(title); // the hub's reading trims the same way
        if (!VaultIds.IsReference(reference) || SecretRequest.CodePoints(title) is < 1 or > 60
            || title.Any(FoundationText.IsNewline)
            || kind != SecretKind.ApiKey == (variable is not null)
            || variable is not null && (!LoginSecret.IsVariable(variable) || LoginSecret.IsReserved(variable))
            || fingerprints.Count > 0 && !SecretFingerprint.AreValid(fingerprints)
            || address is not null && (kind != SecretKind.ApiKey || !IsTableAddress(address)))
        {
            throw new ArgumentException("the entry is of no valid shape");
        }
        var body = new AddBody(reference, title, SecretKinds.Word(kind),
            fingerprints.Select(f => new PrintBody(f.Kind, f.Hash, f.Len)).ToList(), variable, address);
        var answer = await PostAsync(calls, "ui/secrets/add", body, VaultJson.Default.AddBody,
            requestId, cancel).ConfigureAwait(false);
        using (answer)
        {
            // A receipt that does not hold the entry's own figures is the hub
            // speaking nonsense, like a missing member anywhere else.
            var reply = answer.RootElement;
            // Every fingerprint sent must be counted once as stored or known. Three sent with
            // stored 2 and known 1 passes, while stored 2 and known 0 fails. "changed" must be a
            // real JSON boolean, not text or a number.
            if (Lossy.Text(reply, "login") != reference
                || Lossy.Whole(reply, "stored") is not { } stored || stored < 0
                || Lossy.Whole(reply, "known") is not { } known || known < 0
                || stored + known != fingerprints.Count
                || Lossy.Field(reply, "changed") is not { ValueKind: JsonValueKind.True or JsonValueKind.False })
            {
                throw HubException.InvalidResponse("POST /ui/secrets/add", "the answer is not the receipt of this entry");
            }
        }
    }

    // --- signed owner statements ---

    /// <summary>One upload under a reference: the sealed copy, at most 16 KiB,
    /// plus a signed statement when one is given. Both are checked before
    /// any byte leaves.</summary>
    public static async Task IntakeAsync(IVaultCalls calls, string reference, string sealedCopy,
        (string Statement, string Signature)? signed, Guid requestId, CancellationToken cancel = default)
    {
        // The size limit counts UTF-16 characters, 16 * 1024 = 16,384 of them.
        if (!VaultIds.IsReference(reference) || !AgeSeal.IsSealed(sealedCopy) || sealedCopy.Length > 16 * 1024)
        {
            throw new ArgumentException("not a sealed copy for a reference");
        }
        // Without a statement, both statement fields go out as null.
        if (signed is { } statement)
        {
            CheckSigned(statement.Statement, statement.Signature);
        }
        var answer = await PostAsync(calls, "ui/vault/intake",
            new IntakeBody(reference, sealedCopy, signed?.Statement, signed?.Signature),
            VaultJson.Default.IntakeBody, requestId, cancel).ConfigureAwait(false);
        using (answer)
        {
            if (Lossy.Text(answer.RootElement, "login") != reference)
            {
                throw HubException.InvalidResponse("POST /ui/vault/intake", "the answer is not the receipt of this reference");
            }
        }
    }

    /// <summary>One signed pin statement of the owner.</summary>
    public static Task PinAsync(IVaultCalls calls, string statement, string signature, Guid requestId,
        CancellationToken cancel = default) => SignedAsync(calls, "ui/vault/pin", statement, signature, requestId, cancel);

    /// <summary>The same for a signed recovery statement.</summary>
    public static Task RecoveryAsync(IVaultCalls calls, string statement, string signature,
        Guid requestId, CancellationToken cancel = default) =>
        SignedAsync(calls, "ui/vault/recovery", statement, signature, requestId, cancel);

    /// <summary>One owner grant as a signed statement, in one change: either
    /// everything it names is granted or nothing is. The grant for one login
    /// and one agent is the call below.</summary>
    public static Task SignedGrantAsync(IVaultCalls calls, string statement, string signature,
        Guid requestId, CancellationToken cancel = default) =>
        SignedAsync(calls, "ui/vault/grant", statement, signature, requestId, cancel);

    /// <summary>The sealed recovery code for one device of the owner: the
    /// device's name must be valid before the hub is asked.</summary>
    public static async Task RecoveryCopyAsync(IVaultCalls calls, string device, string sealedCode,
        Guid requestId, CancellationToken cancel = default)
    {
        if (!VaultIds.IsDevice(device))
        {
            throw new ArgumentException("not a device's name", nameof(device));
        }
        // The device name becomes a path segment, and it has been validated above before any
        // request.
        var answer = await PostAsync(calls, $"ui/owner/devices/{device}/recovery",
            new RecoveryCopyBody(sealedCode), VaultJson.Default.RecoveryCopyBody, requestId,
            cancel).ConfigureAwait(false);
        // Beyond the ok and request id check in PostAsync there is nothing to read, so the
        // document is only disposed.
        using var _ = answer;
    }

    /// <summary>One owner access change for <paramref name="reference"/> and one agent: a null
    /// <paramref name="grant"/> takes the access back. The receipt must echo the login, the agent
    /// and the grant, and a vault access it names must carry its before and after; anything else
    /// is the <see cref="HubException"/> of an invalid response.</summary>
    public static async Task<GrantReceipt> GrantAsync(IVaultCalls calls, string reference,
        string agent, SecretGrant? grant, Guid requestId, CancellationToken cancel = default)
    {
        if (!VaultIds.IsReference(reference) || !VaultIds.IsAgent(agent))
        {
            throw new ArgumentException("not a reference or an agent");
        }
        var answer = await PostAsync(calls, "ui/secrets/grant",
            new GrantBody(reference, agent, grant is { } mapped ? SecretGrants.Word(mapped) : null),
            VaultJson.Default.GrantBody, requestId, cancel).ConfigureAwait(false);
        using (answer)
        {
            var reply = answer.RootElement;
            // For a take-back the grant word sent is null, so the receipt must hold no grant word
            // either.
            if (Lossy.Text(reply, "login") != reference || Lossy.Text(reply, "agent") != agent
                || Lossy.Text(reply, "grant") != (grant is { } g ? SecretGrants.Word(g) : null)
                || Lossy.Field(reply, "changed") is not { ValueKind: JsonValueKind.True or JsonValueKind.False } changedValue)
            {
                throw HubException.InvalidResponse("POST /ui/secrets/grant", "the answer is not the receipt of this grant");
            }
            VaultAccess? access = null;
            // The vault part is optional, but when it is present it must be well formed.
            if (Lossy.Field(reply, "vault") is { } vaultAccess)
            {
                // A vault the receipt names must name its own before and
                // after.
                if (Lossy.Text(vaultAccess, "before") is not { } before || Lossy.Text(vaultAccess, "after") is not { } after)
                {
                    throw HubException.InvalidResponse("POST /ui/secrets/grant", "the vault access is of no valid shape");
                }
                // An absent missing list is read as empty and is not refused.
                access = new VaultAccess(before, after, Lossy.Texts(vaultAccess, "missing") ?? []);
            }
            return new GrantReceipt(agent, grant, changedValue.GetBoolean(), access);
        }
    }

    // --- needs (POST, idempotency key) ---

    /// <summary>Give one login to the agent that asked. The note crosses
    /// into the request only when meaningful (trimmed, at most 200 code
    /// points, no line break); the receipt must name the need and the
    /// login.</summary>
    public static Task AnswerAsync(IVaultCalls calls, long need, string reference,
        string? note, Guid requestId, CancellationToken cancel = default)
    {
        if (!VaultIds.IsReference(reference))
        {
            throw new ArgumentException("not a login reference", nameof(reference));
        }
        // The hub's own note reading: trimmed, not past its two hundred
        // characters, no line break. Writing exactly that sends only what the
        // hub will keep, and the owner's note is never cut locally.
        note = note is null ? null : FoundationText.TrimBlanks(note);
        // The note is trimmed before it is measured, so surrounding blanks never count toward the
        // 200.
        if (note is not null && (SecretRequest.NoteLength(note) > 200
                                 || note.Any(FoundationText.IsNewline)))
        {
            throw new ArgumentException("the note is too long or not one line", nameof(note));
        }
        return NeedAsync(calls, need, new AnswerBody(Login: reference, Decline: null, Note: note, Clarify: null), requestId, cancel);
    }

    /// <summary>Say no instead of giving a login: the empty word is the
    /// decline and no login or note rides along.</summary>
    public static Task DeclineAsync(IVaultCalls calls, long need, Guid requestId, CancellationToken cancel = default) =>
        NeedAsync(calls, need, new AnswerBody(null, "", null, null), requestId, cancel);

    /// <summary>Say that the request needs more words: any trimmed text of
    /// one to two thousand code points.</summary>
    public static Task ClarifyAsync(IVaultCalls calls, long need, string words, Guid requestId, CancellationToken cancel = default)
    {
        words = FoundationText.Trim(words);
        // The length is tested after trimming, so blank words are refused. The upper bound counts
        // code points, not UTF-16 units.
        if (words.Length == 0 || SecretRequest.CodePoints(words) > 2000)
        {
            throw new ArgumentException("no words, or too many", nameof(words));
        }
        return NeedAsync(calls, need, new AnswerBody(Login: null, Decline: null, Note: null, Clarify: words), requestId, cancel);
    }

    // --- shared rules ---

    /// <summary>
    /// The address a login is talked to at: the card's own address only when
    /// the capability list of that login's server holds the literal
    /// "key_table", otherwise nothing.
    /// </summary>
    public static string? AddressFor(LoginSecret secret, IReadOnlyList<string> features) =>
        features.Contains(KeyTableFeature) ? secret.TableAddress : null;

    /// <summary>The one shape of an address this client writes anywhere: an
    /// https origin without user, of host and optional port only, written
    /// exactly as the parser reads it back.</summary>
    private static bool IsTableAddress(string address) =>
        WebAddress.Parse(address) is { Scheme: "https", HasUser: false } parsed
        && parsed.AsciiHost is { Length: > 0 } host
        && address == $"https://{host}{(parsed.Port is { } port ? ":" + port : "")}";

    /// <summary>The signed commands' one shape of input: a nonempty
    /// statement with no line break and at most 1024 UTF-8 bytes, and a
    /// signature in strict base64 of 8 to 80 bytes. Everything else never
    /// reaches the wire.</summary>
    private static void CheckSigned(string statement, string signature)
    {
        // The limit is in UTF-8 bytes, not characters: 512 two-byte "é" reach 1024 and pass, while
        // 513 fail. The signature must decode strictly to 8 to 80 bytes.
        if (statement.Length == 0 || Encoding.UTF8.GetByteCount(statement) > StatementMost
            || statement.Any(FoundationText.IsNewline)
            || !Base64Strict.TryDecode(signature, out var bytes)
            || bytes.Length is < 8 or > 80)
        {
            throw new ArgumentException("not a signed statement");
        }
    }

    /// <summary>One signed command, checked before it is sent.</summary>
    private static async Task SignedAsync(IVaultCalls calls, string route, string statement,
        string signature, Guid requestId, CancellationToken cancel)
    {
        CheckSigned(statement, signature);
        var answer = await PostAsync(calls, route, new SignedBody(statement, signature),
            VaultJson.Default.SignedBody, requestId, cancel).ConfigureAwait(false);
        using var _ = answer;
    }

    private static async Task NeedAsync(IVaultCalls calls, long need,
        AnswerBody body, Guid requestId, CancellationToken cancel)
    {
        // The need number goes into the path as digits, and the receipt must echo it.
        var route = $"ui/needs/{need}/secret";
        var answer = await PostAsync(calls, route, body, VaultJson.Default.AnswerBody, requestId, cancel)
            .ConfigureAwait(false);
        using (answer)
        {
            // For a decline or a clarification body.Login is null, so the receipt must carry no
            // login. For an answer it must name the same login.
            if (Lossy.Whole(answer.RootElement, "need") != need
                || Lossy.Text(answer.RootElement, "login") != body.Login)
            {
                throw HubException.InvalidResponse($"POST /{route}", "the answer is not the receipt of this request");
            }
        }
    }

    /// <summary>The generation a reading belongs to; no call proceeds before
    /// one is read.</summary>
    private static string Database(IVaultCalls calls) =>
        calls.Database ?? throw new InvalidOperationException("no generation of the hub is read yet");

    private static async Task<JsonDocument> GetAsync(IVaultCalls calls, string route,
        IReadOnlyList<(string Name, string Value)>? query, int limit, CancellationToken cancel) =>
        (await calls.GetAsync(route, query, limit, cancel).ConfigureAwait(false)).Value
        ?? throw Changed();

    /// <summary>Keep only a receipt naming this exact request: an answer that is not "ok" or
    /// names another request id supplies no authority and is an invalid response.</summary>
    private static async Task<JsonDocument> PostAsync<TBody>(IVaultCalls calls, string route,
        TBody body, System.Text.Json.Serialization.Metadata.JsonTypeInfo<TBody> type, Guid requestId,
        CancellationToken cancel)
    {
        var answer = (await calls.PostAsync(route, body, type, requestId, cancel).ConfigureAwait(false)).Value
                     ?? throw Changed();
        // The id is compared without case against the lowercase hyphenated "D" form, so an
        // uppercase echo of the same id still counts as this request's receipt.
        if (Lossy.True(answer.RootElement, "ok")
            && string.Equals(Lossy.Text(answer.RootElement, "request_id"), requestId.ToString("D"),
                StringComparison.OrdinalIgnoreCase))
        {
            return answer;
        }
        // On this path the document never reaches a caller, so it is disposed here before the
        // throw.
        answer.Dispose();
        throw HubException.InvalidResponse($"POST /{route}", "the answer is not the receipt of this request");
    }

    /// <summary>
    /// A null body from either call is read as this refusal, status 409 with code hub_changed.
    /// </summary>
    private static HubException Changed() =>
        // One fixed application answer: the hub's generation changed, so the
        // caller refreshes its state.
        HubException.Refusal(409, null, "hub generation changed; refresh state", "hub_changed");
}
