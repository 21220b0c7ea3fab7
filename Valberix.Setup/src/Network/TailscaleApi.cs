using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Valberix.Core;
using Valberix.Remote;

namespace Valberix.Setup.Network;

/// <summary>
/// Works with Tailscale's API for the fleet. A pasted API access token is used once: the tailnet
/// policy is brought up to what the fleet needs, unless it is managed elsewhere, and a fleet OAuth
/// client is made and kept on this machine. Auth keys, the device list and device removal all go
/// through that kept client.
/// </summary>
public sealed partial class TailscaleApi
{
    /// <summary>Tailscale's own page where the access token is made.</summary>
    public static readonly Uri KeysPage = new("https://login.tailscale.com/admin/settings/keys");
    /// <summary>The tag the fleet client and every machine it lets join carry.</summary>
    public const string Tag = "tag:valberix";
    /// <summary>The owners of the tag in the policy.</summary>
    public static readonly IReadOnlyList<string> Owners = ["autogroup:owner", "autogroup:admin"];
    /// <summary>The ports every fleet machine is reached on.</summary>
    public static readonly IReadOnlyList<string> Ports = ["tcp:22", "tcp:8765", "tcp:9418"];
    /// <summary>The ports the fleet hub is reached on.</summary>
    public static readonly IReadOnlyList<string> HubPorts = ["tcp:8765", "tcp:9418"];
    internal const string Api = "https://api.tailscale.com/api/v2";
    /// <summary>The description the fleet client is made with.</summary>
    internal const string ClientDescription = "Valberix fleet";
    /// <summary>The scopes the fleet client is made with: auth keys and devices.</summary>
    internal static readonly IReadOnlyList<string> Scopes = ["auth_keys", "devices:core"];
    /// <summary>The default life of an auth key, in seconds.</summary>
    public const int KeyLifeSeconds = 900;
    /// <summary>
    /// The name in the secret box under which the fleet client is kept.
    /// </summary>
    public const string ClientName = "tailscale/fleet-client";
    private readonly ProviderHttp http;
    private readonly ISecretBox box;

    public TailscaleApi(HttpMessageHandler handler, ISecretBox box)
    {
        http = new(handler);
        this.box = box;
    }

    /// <summary>True when a fleet key is already kept on this machine.</summary>
    public bool IsHeld => HeldClient() is not null;

    /// <summary>
    /// Read from the box on every call; nothing is cached in the instance.
    /// </summary>
    private FleetClient? HeldClient()
    {
        try
        {
            var client = box.Read(ClientName);
            return client is null ? null : FleetClient.Of(client);
        }
        catch (CryptographicException)
        {
            // Not readable on this machine: treated as nothing held.
            return null;
        }
    }

    /// <summary>
    /// Checks the pasted token, brings the tailnet policy up to what the fleet needs where the policy
    /// is not managed elsewhere (a second try when it changed in between), then makes the fleet client
    /// and keeps it. When the tag is wrong and cannot be written here, the setup asking for the tag
    /// line comes back instead and no client is made.
    /// </summary>
    public async Task<FleetKeySetup> MakeFleetClientAsync(string accessToken, CancellationToken cancel = default)
    {
        // The token is checked before any request uses it.
        var token = CheckedToken(accessToken);
        var answer = await SettingsAsync(token, cancel).ConfigureAwait(false);
        bool managed = answer.Managed;
        var managedAt = answer.Link;
        // Tells the person where the policy is edited: the managing tool's link, or Tailscale
        // itself.
        var place = managed ? PolicyPlace.OfTool(managedAt) : PolicyPlace.Tailscale;
        // One value handed back from every place the tag has to be asked of the person; no client
        // is made in those cases.
        var asksForTag = new FleetKeySetup(false, false, FleetPolicy.TagLine + ",", place);
        bool wrote = false;
        // The loop runs at most twice in practice. On the first pass a 412 from the write loops
        // back to read the policy and its etag again. On the second pass the grants-only path
        // gives up and the tag path throws.
        for (int attempt = 1; ; attempt++)
        {
            var read = await PolicyAsync(token, cancel).ConfigureAwait(false);
            var current = read.Text;
            var needs = FleetPolicy.NeedsIn(current);
            // Nothing wrong: nothing more to do or ask.
            if (needs is null || needs.IsEmpty) break;
            // Managed elsewhere, or read without an etag: nothing is written here, and a wrong tag
            // is asked of the person instead.
            if (managed || read.ETag is null)
            {
                // Grants alone cannot stop the setup here; only a wrong tag is handed back to the
                // person.
                if (!needs.Tag) break;
                return asksForTag;
            }
            if (!needs.Tag)
            {
                // Grants alone: written when Tailscale takes them. A refusal or a policy that cannot
                // be written leaves the setup going on as if nothing were wrong; a policy changed in
                // between is read once more.
                try
                {
                    var whole = await TakenAsync(needs, current, token, cancel).ConfigureAwait(false);
                    // Null means no version of the policy could be written; missing grants alone
                    // do not stop the client being made.
                    if (whole is null) break;
                    if (await SetAsync(whole, read.ETag!, token, cancel).ConfigureAwait(false)) { wrote = true; break; }
                }
                catch (FleetKeyException) { break; }
                // SetAsync returned false (412): read once more on the first attempt, otherwise go
                // on without the grants.
                if (attempt == 1) continue;
                break;
            }
            // The tag is needed: what cannot be written is asked of the person, and a second change
            // in between fails the setup.
            var whole2 = await TakenAsync(needs, current, token, cancel).ConfigureAwait(false);
            // Nothing could be written for the tag, so the person is asked for the tag line and no
            // client is made.
            if (whole2 is null) return asksForTag;
            if (await SetAsync(whole2, read.ETag!, token, cancel).ConfigureAwait(false)) { wrote = true; break; }
            // A 412 on the first attempt falls through to a fresh read; a second one in a row ends
            // the setup.
            if (attempt != 1) throw new FleetKeyException(FleetKeyFailure.PolicyChangedMeanwhile);
        }
        // Reached only when the tag needed nothing or was written here. Every path where the tag
        // is still wrong has already returned or thrown, so the client, made with the tag, is
        // never made under a wrong tag.
        await MakeKeyAsync(token, cancel).ConfigureAwait(false);
        return new FleetKeySetup(true, wrote, null, place);
    }

    /// <summary>The policy with what is missing written in, once Tailscale has validated it. When the
    /// whole is refused while grants are missing and the tag is wrong too, the tag fix alone is tried.
    /// Null when nothing could be written.</summary>
    private async Task<string?> TakenAsync(FleetPolicy.Needs needs, string? text, string token, CancellationToken cancel)
    {
        string? whole = FleetPolicy.Writing(needs, text);
        if (whole is not null)
        {
            var why = await CheckAsync(whole, token, cancel).ConfigureAwait(false);
            if (why is null) return whole;
            // With no grants missing, the whole was the tag fix alone, so its refusal is final and
            // there is nothing smaller to try.
            if (needs.Grants.Count == 0) throw new FleetKeyException(FleetKeyFailure.Refused, why);
        }
        // Also reached when the whole could not be composed at all (Writing returned null).
        if (needs.Tag && needs.Grants.Count > 0)
        {
            // Needs with the tag only and no grants.
            var tagged = FleetPolicy.Writing(new(true, []), text);
            if (tagged is not null)
            {
                var why = await CheckAsync(tagged, token, cancel).ConfigureAwait(false);
                if (why is not null) throw new FleetKeyException(FleetKeyFailure.Refused, why);
                return tagged;
            }
        }
        return null;
    }

    /// <summary>The pasted token, trimmed. Anything not shaped like a Tailscale API access token is
    /// turned away before it is sent anywhere.</summary>
    public static string CheckedToken(string given)
    {
        var text = given.Trim();
        // Prefix, a 256-character cap and the Plain shape are all checked before the token is put
        // in any header.
        if (!text.StartsWith("tskey-api-", StringComparison.Ordinal) || text.Length > 256 || !FleetClient.Plain().IsMatch(text))
            throw new FleetKeyException(FleetKeyFailure.NotAnAccessToken);
        return text;
    }

    /// <summary>Tailscale's own statement of whether the network's policy is edited outside the
    /// admin console and, when it is, where - an https link to the tool that manages it.</summary>
    private async Task<(bool Managed, Uri? Link)> SettingsAsync(string token, CancellationToken cancel)
    {
        var body = await SendAsync("GET", $"tailnet/-/settings", token, null, cancel).ConfigureAwait(false);
        if (Json.Parse(body) is not JsonObject settings)
            throw new FleetKeyException(FleetKeyFailure.NotUnderstood);
        // Compared with true, so a missing or non-boolean field means not managed.
        bool managed = Json.Bool(Json.At(settings, "aclsExternallyManagedOn")) == true;
        Uri? link = null;
        if (Json.String(Json.At(settings, "aclsExternalLink")) is { } raw && Uri.TryCreate(raw, UriKind.Absolute, out var built) && built.Scheme == "https")
            link = built;
        // The link is dropped unless the policy is managed, and only an absolute https link is
        // kept.
        return (managed, managed ? link : null);
    }

    /// <summary>The policy exactly as it is, with its etag, for writing back.</summary>
    private async Task<(string Text, string? ETag)> PolicyAsync(string token, CancellationToken cancel)
    {
        // Asked for as HuJSON so the text comes back as written and can be posted back whole.
        var read = await ReachAsync("GET", $"{Api}/tailnet/-/acl", token, "application/hujson", null, null, null, cancel).ConfigureAwait(false);
        if (!read.Ok) throw Failure(read, token);
        return (read.Text, read.ETag);
    }

    /// <summary>Tailscale's validation of a policy, with nothing written: null when it is accepted,
    /// otherwise the refusal in one line.</summary>
    private async Task<string?> CheckAsync(string text, string token, CancellationToken cancel)
    {
        // Posted as HuJSON for validation; nothing is written by this call.
        var read = await ReachAsync("POST", $"{Api}/tailnet/-/acl/validate", token, "application/json", Encoding.UTF8.GetBytes(text), "application/hujson", null, cancel).ConfigureAwait(false);
        if (!read.Ok) throw Failure(read, token);
        // An answer that is not an object, or has no message, means the policy was accepted.
        if (Json.Parse(read.Body) is not JsonObject reply) return null;
        if (Json.String(Json.At(reply, "message")) is not { Length: > 0 } message) return null;
        // Warnings alone are no refusal.
        var details = AllObjects(Json.At(reply, "data"));
        var problems = details.SelectMany(detail => Json.AllStrings(Json.At(detail, "errors")) ?? []).ToList();
        // A reply with a message whose details hold only warnings and no errors counts as
        // accepted. A message with no details at all is a refusal.
        if (problems.Count == 0 && details.Any(detail => Json.Has(detail, "warnings"))) return null;
        // The message and at most its first error, for example "message: first error", with the
        // token masked and the text cut to one line.
        return OneLine(Hidden(string.Join(": ", new[] { message }.Concat(problems.Take(1))), token));
    }

    /// <summary>Writes the policy text as it stands, guarded by the etag it was read under. Returns
    /// false when the policy changed between read and write (412).</summary>
    private async Task<bool> SetAsync(string text, string etag, string token, CancellationToken cancel)
    {
        var read = await ReachAsync("POST", $"{Api}/tailnet/-/acl", token, "application/json", Encoding.UTF8.GetBytes(text), "application/hujson", etag, cancel).ConfigureAwait(false);
        // Checked before Ok, since a 412 is not a success and would otherwise throw.
        if (read.Status == 412) return false;
        if (!read.Ok) throw Failure(read, token);
        return true;
    }

    /// <summary>Makes the fleet OAuth client, keeps it in the secret box, and ends the one held
    /// before it.</summary>
    private async Task MakeKeyAsync(string token, CancellationToken cancel)
    {
        // Read before the new client is made, so the old one can be ended only after the new one
        // is stored.
        var before = HeldClient();
        var body = new JsonObject
        {
            ["keyType"] = "client",
            ["description"] = ClientDescription,
            ["scopes"] = new JsonArray(Scopes.Select(static s => (JsonNode)s).ToArray()),
            ["tags"] = new JsonArray(Tag),
        };
        var answer = await SendAsync("POST", "tailnet/-/keys", token, body, cancel).ConfigureAwait(false);
        // The answer carries the new client's id and its secret.
        var made = Json.Parse(answer) as JsonObject;
        // A missing id becomes empty, which IsId is expected to turn down, so nothing is sent to
        // end it.
        var id = Json.String(Json.At(made, "id")) ?? "";
        if (FleetClient.Of(id, Json.String(Json.At(made, "key")) ?? "") is not { } client)
        {
            // A client that cannot be kept is ended again where its id is readable.
            if (FleetClient.IsId(id)) await EndAsync(id, token).ConfigureAwait(false);
            throw new FleetKeyException(FleetKeyFailure.NotUnderstood);
        }
        // These bytes are zeroed in the finally whether the write succeeded or threw.
        byte[] stored = client.Stored;
        try { box.Write(ClientName, stored); }
        catch
        {
            // A client that could not be stored is ended rather than left behind.
            await EndAsync(client.Id, token).ConfigureAwait(false);
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(stored); }
        // The old client is ended last, and never when it has the same id as the one just stored.
        if (before is not null && before.Id != client.Id) await EndAsync(before.Id, token).ConfigureAwait(false);
    }

    /// <summary>Deletes a fleet client's key. Best effort: a failure is let go.</summary>
    private async Task EndAsync(string id, string token)
    {
        // Cleanup is not cut short by the caller's cancellation, and the answer's status is not
        // looked at.
        try { await ReachAsync("DELETE", $"{Api}/tailnet/-/keys/{id}", token, "application/json", null, null, null, CancellationToken.None).ConfigureAwait(false); }
        catch (FleetKeyException) { }
    }

    /// <summary>A fresh one-use, preauthorized, tagged auth key for a machine about to join, made with
    /// the kept fleet client.</summary>
    public async Task<string> AuthKeyAsync(string hostname, int lifeSeconds = KeyLifeSeconds, CancellationToken cancel = default)
    {
        var held = HeldClient() ?? throw new FleetKeyException(FleetKeyFailure.NoFleetKey);
        var access = await AccessTokenAsync(held, cancel).ConfigureAwait(false);
        var body = new JsonObject
        {
            ["capabilities"] = new JsonObject
            {
                ["devices"] = new JsonObject
                {
                    ["create"] = new JsonObject { ["ephemeral"] = false, ["reusable"] = false, ["preauthorized"] = true, ["tags"] = new JsonArray(Tag) },
                },
            },
            ["description"] = KeyDescription(hostname), // that device, shown where this is managed
            ["expirySeconds"] = lifeSeconds,
        };
        var answer = await ReachAsync("POST", $"{Api}/tailnet/-/keys", access, "application/json", Json.Write(body), "application/json", null, cancel).ConfigureAwait(false);
        // With the fleet client's token, 401 means the kept client no longer works.
        if (answer.Status == 401) throw new FleetKeyException(FleetKeyFailure.FleetKeyEnded);
        if (!answer.Ok) throw Refusal(answer, access);
        // The key is returned only in the auth key shape.
        if (Json.String(Json.At(Json.Parse(answer.Body), "key")) is not { } key || !IsAuthKey(key))
            throw new FleetKeyException(FleetKeyFailure.NotUnderstood);
        return key;
    }

    /// <summary>The newest authorized, tagged device with this host name, made no earlier than five
    /// minutes before <paramref name="since"/>; null when there is none.</summary>
    public async Task<JoinedDevice?> JoinedAsync(string hostname, DateTimeOffset since, CancellationToken cancel = default)
    {
        var devices = await DeviceListAsync(cancel).ConfigureAwait(false);
        var wanted = hostname.ToLowerInvariant();
        if (wanted.Length == 0) return null;
        var found = new List<(DateTimeOffset Created, JoinedDevice Machine)>();
        foreach (var device in devices)
        {
            if (Json.String(Json.At(device, "hostname"))?.ToLowerInvariant() != wanted) continue;
            // Compared with false, so a device without the field is not skipped.
            if (Json.Bool(Json.At(device, "authorized")) == false) continue;
            if (!(Json.AllStrings(Json.At(device, "tags")) ?? []).Contains(Tag)) continue;
            // Five minutes of slack: with since at 10:00, a device created from 09:55 on still
            // counts.
            if (Time(Json.String(Json.At(device, "created"))) is not { } created || created < since.AddMinutes(-5)) continue;
            // The name is lowercased with dots trimmed from both ends. The last field is true when
            // Tailscale reports a tailnet lock error.
            found.Add((created, new((Json.String(Json.At(device, "name")) ?? "").ToLowerInvariant().Trim('.'),
                Json.AllStrings(Json.At(device, "addresses")) ?? [],
                (Json.String(Json.At(device, "tailnetLockError")) ?? "").Length > 0)));
        }
        // Of several matches, the one created last wins.
        return found.Count == 0 ? null : found.MaxBy(f => f.Created).Machine;
    }

    /// <summary>Every device in the tailnet's device list that carries a usable id.</summary>
    public async Task<IReadOnlyList<FleetDevice>> DevicesAsync(CancellationToken cancel = default)
    {
        var devices = await DeviceListAsync(cancel).ConfigureAwait(false);
        var found = new List<FleetDevice>();
        foreach (var device in devices)
        {
            // nodeId is preferred; id is used only when nodeId is absent or not in the device id
            // shape.
            var id = new[] { Json.String(Json.At(device, "nodeId")), Json.String(Json.At(device, "id")) }.FirstOrDefault(i => i is not null && IsDeviceId(i));
            if (id is null) continue;
            found.Add(new(id, Json.String(Json.At(device, "hostname")) ?? "",
                (Json.String(Json.At(device, "name")) ?? "").ToLowerInvariant().Trim('.'),
                Json.AllStrings(Json.At(device, "addresses")) ?? [], Json.AllStrings(Json.At(device, "tags")) ?? [],
                Time(Json.String(Json.At(device, "created"))), Json.Bool(Json.At(device, "authorized")) != false,
                Json.Bool(Json.At(device, "isExternal")) == true, Json.Bool(Json.At(device, "connectedToControl")) == true));
        }
        return found;
    }

    public async Task DeleteDeviceAsync(string id, CancellationToken cancel = default)
    {
        // The id goes into the URL path, so only the ASCII letter and digit shape is ever sent.
        if (!IsDeviceId(id)) throw new FleetKeyException(FleetKeyFailure.NotUnderstood);
        var key = HeldClient() ?? throw new FleetKeyException(FleetKeyFailure.NoFleetKey);
        var access = await AccessTokenAsync(key, cancel).ConfigureAwait(false);
        var answer = await ReachAsync("DELETE", $"{Api}/device/{id}", access, "application/json", null, null, null, cancel).ConfigureAwait(false);
        if (answer.Status == 401) throw new FleetKeyException(FleetKeyFailure.FleetKeyEnded);
        // 404 means the device is already gone and counts as done.
        if (!answer.Ok && answer.Status != 404) throw Refusal(answer, access);
    }

    /// <summary>The tailnet's device list, read with the fleet client, each entry an object. Anything
    /// but an array of objects is not understood.</summary>
    private async Task<List<JsonObject>> DeviceListAsync(CancellationToken cancel)
    {
        var held = HeldClient() ?? throw new FleetKeyException(FleetKeyFailure.NoFleetKey);
        var access = await AccessTokenAsync(held, cancel).ConfigureAwait(false);
        var answer = await ReachAsync("GET", $"{Api}/tailnet/-/devices", access, "application/json", null, null, null, cancel).ConfigureAwait(false);
        if (answer.Status == 401) throw new FleetKeyException(FleetKeyFailure.FleetKeyEnded);
        if (!answer.Ok) throw Refusal(answer, access);
        // One entry that is not an object makes the whole list not understood.
        if (Json.At(Json.Parse(answer.Body), "devices") is not JsonArray array || array.Any(device => device is not JsonObject))
            throw new FleetKeyException(FleetKeyFailure.NotUnderstood);
        return array.OfType<JsonObject>().ToList();
    }

    /// <summary>Whether a string is the device id shape Tailscale uses - outside it, refused without sending.</summary>
    public static bool IsDeviceId(string id) => id.Length is >= 1 and <= 64 && id.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// Anchored at both ends, and a zone (Z or an offset) is required, so AssumeUniversal never has
    /// to supply one.
    /// </summary>
    [GeneratedRegex(@"\A\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d+)?(Z|[+-]\d{2}:\d{2})\z", RegexOptions.CultureInvariant)]
    private static partial Regex TimeShape();

    /// <summary>A Tailscale timestamp as a point in time; null when it is not one.</summary>
    internal static DateTimeOffset? Time(string? text)
    {
        if (text is null || !TimeShape().IsMatch(text)) return null;
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value) ? value : null;
    }

    /// <summary>The kept client's own short-lived access token, kept nowhere.</summary>
    private async Task<string> AccessTokenAsync(FleetClient client, CancellationToken cancel)
    {
        // Id and secret are percent-encoded; the request bytes are zeroed once sent.
        var body = $"grant_type=client_credentials&client_id={FormValue(client.Id)}&client_secret={FormValue(client.Secret)}";
        var bytes = Encoding.UTF8.GetBytes(body);
        ProviderAnswer answer;
        try
        {
            answer = await ExchangeAsync("POST", $"{Api}/oauth/token",
                [new("Accept", "application/json")], bytes, "application/x-www-form-urlencoded", cancel).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        // Both 400 and 401 from the token exchange are taken as the kept client having been ended.
        if (answer.Status is 400 or 401) throw new FleetKeyException(FleetKeyFailure.FleetKeyEnded);
        // The client secret is masked in any text shown.
        if (!answer.Ok) throw Refusal(answer, client.Secret);
        // The token goes into an Authorization header, so it must be 1 to 512 characters with no
        // CR or LF.
        if (Json.String(Json.At(Json.Parse(answer.Body), "access_token")) is not { Length: > 0 and <= 512 } token || token.Contains('\n') || token.Contains('\r'))
            throw new FleetKeyException(FleetKeyFailure.NotUnderstood);
        return token;
    }

    /// <summary>The description an auth key is made with: the host name's ASCII letters, digits and
    /// dashes after the program's name, at most 50 characters.</summary>
    public static string KeyDescription(string hostname)
    {
        // For example "web_01.lan" gives "Valberix web01lan", and an empty result gives "Valberix
        // server".
        var safe = new string(hostname.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
        var text = "Valberix " + (safe.Length == 0 ? "server" : safe);
        // "Valberix " takes 9 characters, so at most 41 of the host name are kept.
        return text.Length <= 50 ? text : text[..50];
    }

    public static bool IsAuthKey(string key) => key.StartsWith("tskey-auth-", StringComparison.Ordinal) && key.Length <= 512 && FleetClient.Plain().IsMatch(key);

    /// <summary>A call on the API with the account's access token; the body of a successful answer.</summary>
    private async Task<byte[]> SendAsync(string method, string path, string token, JsonObject? body, CancellationToken cancel)
    {
        var answer = await ReachAsync(method, $"{Api}/{path}", token, "application/json", body is null ? null : Json.Write(body), body is null ? null : "application/json", null, cancel).ConfigureAwait(false);
        return answer.Ok ? answer.Body : throw Failure(answer, token);
    }

    /// <summary>A call with the token as bearer, the accepted type, and an If-Match header when an
    /// etag is given.</summary>
    private Task<ProviderAnswer> ReachAsync(string method, string url, string token, string accept, byte[]? body, string? contentType, string? ifMatch, CancellationToken cancel)
    {
        var headers = new List<(string, string)> { new("Authorization", "Bearer " + token), new("Accept", accept) };
        if (ifMatch is not null) headers.Add(new("If-Match", ifMatch));
        return ExchangeAsync(method, url, headers, body, contentType, cancel);
    }

    /// <summary>Sends the request; a provider that cannot be reached becomes a fleet key failure.</summary>
    private async Task<ProviderAnswer> ExchangeAsync(string method, string url, List<(string, string)> headers, byte[]? body, string? contentType, CancellationToken cancel)
    {
        // Only an unreachable provider is turned into a fleet key failure; any other exception
        // passes through.
        try { return await http.SendAsync(method, new(url), headers, body, contentType, cancel).ConfigureAwait(false); }
        catch (ProviderUnreachableException) { throw new FleetKeyException(FleetKeyFailure.Unreachable); }
    }

    /// <summary>The failure for an answer that is not a success:
    ///   401, a token not accepted
    ///   403, a role that cannot write
    ///   anything else, the account's own refusal</summary>
    private static FleetKeyException Failure(ProviderAnswer answer, string secret) =>
        answer.Status switch { 401 => new FleetKeyException(FleetKeyFailure.TokenNotAccepted), 403 => new FleetKeyException(FleetKeyFailure.RoleCannotWrite), _ => Refusal(answer, secret) };

    /// <summary>The account's own answer, one line (it is shown) and nothing of secret; 429 is a
    /// rate limit.</summary>
    private static FleetKeyException Refusal(ProviderAnswer answer, string secret)
    {
        // Decided on the status alone, before the body is read.
        if (answer.Status == 429) return new FleetKeyException(FleetKeyFailure.RateLimited);
        var text = answer.Text;
        if (Json.Parse(answer.Body) is JsonObject reply)
            text = Json.String(Json.At(reply, "message"))
                ?? Json.String(Json.At(reply, "error_description"))
                ?? Json.String(Json.At(reply, "error"))
                ?? text;
        text = OneLine(Hidden(text, secret));
        // An empty body, or one reduced to nothing, still names the status.
        return new(FleetKeyFailure.Refused, text.Length == 0 ? $"it answered {answer.Status} and said nothing." : text);
    }

    /// <summary>
    /// Secrets shorter than eight characters are not searched for.
    /// </summary>
    internal static string Hidden(string text, string secret) => secret.Length >= 8 ? text.Replace(secret, "(not shown)", StringComparison.Ordinal) : text;

    internal static string OneLine(string text)
    {
        var whole = text.Trim().Replace("\n", " ", StringComparison.Ordinal);
        // Cut by text elements so a character made of several code units is never split; at most
        // 300 elements, then an ellipsis.
        var info = new StringInfo(whole);
        return info.LengthInTextElements <= 300 ? whole : info.SubstringByTextElements(0, 300) + "…";
    }

    /// <summary>Percent-encodes one value of a form post - by UTF-8 byte and into uppercase hex - keeping only ASCII letters, digits and - _ . ~ as they are.</summary>
    internal static string FormValue(string value)
    {
        var text = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            // For example "a b+é" becomes "a%20b%2B%C3%A9".
            var ok = b < 128 && (char.IsAsciiLetterOrDigit((char)b) || b is (byte)'-' or (byte)'_' or (byte)'.' or (byte)'~');
            if (ok) text.Append((char)b);
            else text.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return text.ToString();
    }

    /// <summary>An answer's data block – an array, each of whose members has to be an object, or it is not an answer.</summary>
    private static List<JsonObject> AllObjects(JsonNode? node) =>
        node is JsonArray array && array.All(item => item is JsonObject)
            ? array.OfType<JsonObject>().ToList() : [];

    /// <summary>
    /// Fixed text, so nothing held by the instance ever appears when it is printed.
    /// </summary>
    public override string ToString() => "TailscaleApi";
}
