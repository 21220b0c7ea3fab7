using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Valberix.Core;
using Valberix.Setup.Network;

namespace Valberix.Setup.Cloud;

public abstract partial class CloudServers : ICloud
{
    public const string Ubuntu = "24.04";

    /// <summary>
    /// With WaitStep, 100 reads come to about five minutes of waiting.
    /// </summary>
    internal const int WaitReads = 100;
    internal const int RemoveReads = 10;
    /// <summary>
    /// With FollowStep, 120 reads come to about an hour.
    /// </summary>
    internal const int FollowReads = 120;
    internal const int HubMemoryMb = 1800;
    internal const int AgentMemoryMb = 1800;
    /// <summary>
    /// This is in seconds, as apt's lock timeout reads it.
    /// </summary>
    internal const int AptLockWait = 1200;

    internal static readonly TimeSpan WaitStep = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan FollowStep = TimeSpan.FromSeconds(30);

    private readonly ProviderHttp http;
    private readonly ISecretBox box;
    private readonly Action<Func<Task>> follow;

    /// <summary>
    /// Which provider's API this talks to.
    /// </summary>
    /// 
    public CloudProvider Provider { get; }

    protected TimeSpan Zone { get; }

    /// <summary>
    /// Waits with, swapped out by a test so that it does not wait a server out for real.
    /// </summary>
    /// 
    protected Func<TimeSpan, CancellationToken, Task> Pause { get; }

    private protected CloudServers(
        CloudProvider provider,
        HttpMessageHandler handler,
        ISecretBox box,
        TimeSpan? zone = null,
        Func<TimeSpan, CancellationToken, Task>? pause = null,
        Action<Func<Task>>? follow = null)
    {
        Provider = provider;
        http = new ProviderHttp(handler);
        this.box = box;
        // BaseUtcOffset is the standard offset, without daylight saving.
        Zone = zone ?? TimeZoneInfo.Local.BaseUtcOffset;
        Pause = pause ?? ((time, cancel) => Task.Delay(time, cancel));
        // By default a follow-up is started with Task.Run and never awaited.
        this.follow = follow ?? (body => Task.Run(body));
    }

    /// <summary>
    /// The one with a given provider's own talk, over a given handler and with a given token
    /// box.
    /// </summary>
    /// 
    public static ICloud For(
        CloudProvider provider,
        HttpMessageHandler handler,
        ISecretBox box,
        TimeSpan? zone = null,
        Func<TimeSpan, CancellationToken, Task>? pause = null,
        Action<Func<Task>>? follow = null)
    {
        // Any provider not listed here falls to Akamai.
        return provider switch
        {
            CloudProvider.Hetzner => new Hetzner(handler, box, zone, pause, follow),
            CloudProvider.DigitalOcean => new DigitalOcean(handler, box, zone, pause, follow),
            CloudProvider.Vultr => new Vultr(handler, box, zone, pause, follow),
            _ => new Akamai(handler, box, zone, pause, follow),
        };
    }

    /// <summary>
    /// Whether there is a token that was given for this provider, at all.
    /// </summary>
    /// 
    public bool IsHeld => HeldToken() is not null;

    private string? HeldToken()
    {
        try
        {
            var bytes = box.Read(CloudProviders.BoxName(Provider));

            // A missing or empty entry means no token.
            return bytes is { Length: > 0 } ? Encoding.UTF8.GetString(bytes) : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private protected CloudCall HeldCall()
    {
        return new CloudCall(Provider, HeldToken()
                                       ?? throw new CloudException(CloudFailure.NoToken, Provider),
                             http);
    }

    /// <summary>
    /// Checks a token against the provider, reading first and then probing the writes with
    /// empty bodies, and keeps it only when none of those is refused.
    /// </summary>
    /// 
    public async Task CheckTokenAsync(string pasted, CancellationToken cancel = default)
    {
        var token = CloudProviders.Token(Provider, pasted);
        var call = new CloudCall(Provider, token, http);
        await ReadCheckAsync(call, cancel).ConfigureAwait(false);

        foreach (var path in CloudProviders.WriteProbes(Provider))
        {
            var answer = await call.AnswerAsync("POST", path, null, new JsonObject(), cancel).ConfigureAwait(false);

            // An empty body can only fail validation once the token is allowed to write. So 400 or
            // 422 counts as permission, and any other refusal, such as 401 or 403, rejects the
            // token before it is stored.
            var can = answer.Ok || answer.Status is 400 or 422;

            if (!can)
            {
                throw call.Failure(answer);
            }
        }

        var bytes = Encoding.UTF8.GetBytes(token);

        try
        {
            box.Write(CloudProviders.BoxName(Provider), bytes);
        }
        finally
        {
            // The token's bytes are cleared even when writing them fails.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private protected abstract Task ReadCheckAsync(CloudCall call, CancellationToken cancel);

    /// <summary>
    /// Tries, on its own and without a retry, to make a small and short-lived machine with a
    /// given provider's own usage.
    /// </summary>
    /// 
    public async Task<CloudServer> MakeAsync(CloudOrder order, CancellationToken cancel = default)
    {
        if (!IsName(order.Name))
        {
            throw new CloudException(CloudFailure.NotAServerName, Provider);
        }

        var key = SshPublicKey.Of(order.PublicKey)
                  ?? throw new CloudException(CloudFailure.NotAPublicKey, Provider);

        if (!TailscaleApi.IsAuthKey(order.AuthKey))
        {
            throw new CloudException(CloudFailure.NotAnAuthKey, Provider);
        }

        var call = HeldCall();

        // The firewall name is fixed before anything is created, so a later search can match it.
        var made = new Made(order.Name, FirewallName(order.Name, Provider));

        // The name and auth key are both checked above before they go into the script text.
        return await CreateAsync(made, order, key, UserData(order.AuthKey, order.Name), call, cancel)
            .ConfigureAwait(false);
    }

    private protected abstract Task<CloudServer> CreateAsync(
        Made made, CloudOrder order, SshPublicKey key, string userData,
        CloudCall call, CancellationToken cancel);

    /// <summary>
    /// What could be bought right now, without the excepted ones and with one offer of each
    /// kind.
    /// </summary>
    /// 
    public async Task<IReadOnlyList<CloudOffer>> OffersAsync(
        CloudServerUse use, IReadOnlySet<string>? except = null, CancellationToken cancel = default)
    {
        var call = HeldCall();
        var rows = new HashSet<string>(StringComparer.Ordinal);

        // The except filter runs first, so an excluded offer never claims its kind. Within a kind,
        // the provider's order decides which offer is kept, because rows.Add keeps only the first.
        var offers = (await OffersAsync(use, call, cancel).ConfigureAwait(false))
            .Where(o => (except is null || !except.Contains(Key(o.Type, o.Location)))
                        && rows.Add(Kind(Provider, o.Type, o.Cores, o.MemoryGb, o.Dedicated)))
            .ToList();

        if (offers.Count == 0)
        {
            throw new CloudException(CloudFailure.NoRoom, Provider);
        }

        return offers.Select(o => new CloudOffer(Provider, o.Type, o.Location, o.Cores, o.MemoryGb,
                                 o.DiskGb, o.Price, o.Currency, o.Dedicated))
                     .ToList();
    }

    private protected abstract Task<List<Offer>> OffersAsync(
        CloudServerUse use, CloudCall call, CancellationToken cancel);

    /// <summary>
    /// The servers of this account.
    /// </summary>
    /// 
    public Task<IReadOnlyList<CloudExisting>> ServersAsync(CancellationToken cancel = default)
    {
        return ListAsync(HeldCall(), cancel);
    }

    private protected abstract Task<IReadOnlyList<CloudExisting>> ListAsync(
        CloudCall call, CancellationToken cancel);

    private protected abstract Task<IReadOnlyList<string>> MadeBehindAsync(
        Made made, CloudCall call, CancellationToken cancel);

    internal static string Key(string type, string location) => type + "@" + location;

    /// <summary>
    /// One kind of size taken between one offer and the next, as far as the provider's own
    /// way of sizing a machine does it.
    /// </summary>
    /// 
    internal static string Kind(
        CloudProvider provider, string type, int? cores, double? memoryGb, bool dedicated)
    {
        if (provider == CloudProvider.Hetzner)
            return type;

        // Outside Hetzner, offers of the same cores, memory and dedication are one kind, joined
        // with spaces. A missing count counts as 0. Hetzner keeps every type apart.
        return (cores ?? 0).ToString(CultureInfo.InvariantCulture) + " "
                                                                   + Json.SwiftDouble(memoryGb ?? 0) + " "
                                                                   + (dedicated ? "true" : "false");
    }

    internal static List<Offer> Only(CloudOffer? chosen, List<Offer> offers)
    {
        // A null choice keeps every offer.
        return chosen is null
            ? offers
            : offers.Where(o => o.Type == chosen.Type && o.Location == chosen.Location).ToList();
    }

    private protected CloudException None(CloudOffer? chosen)
    {
        // When an offer was chosen, an empty result means it is gone, rather than that nothing
        // fits.
        return new CloudException(chosen is not null ? CloudFailure.Taken : CloudFailure.NoRoom,
                                  Provider);
    }

    /// <summary>
    /// What is run once the server is up, as a start-up script: Tailscale is put on and the
    /// server joins the tailnet under its name.
    /// </summary>
    /// 
    public static string UserData(string authKey, string hostname)
    {
        // Installing is tried up to three times, 20 seconds apart, and stops once the tailscale
        // command exists. DPkg::Lock::Timeout is in seconds.
        var lines = new[]
        {
            "#!/bin/sh",
            "for try in 1 2 3; do DEBIAN_FRONTEND=noninteractive "
            + $"apt-get -o DPkg::Lock::Timeout={AptLockWait} -q install </dev/null >/dev/null 2>&1; "
            + "curl -fsSL https://tailscale.com/install.sh | sh && command -v tailscale >/dev/null && break; sleep 20; done",
            $"tailscale up --auth-key={authKey} --hostname={hostname} --accept-dns=false",
        };

        // The script ends with a newline after the last command.
        return string.Join('\n', lines) + "\n";
    }

    /// <summary>
    /// Whether a name is one that a provider's server accepts.
    /// </summary>
    /// 
    public static bool IsName(string name)
    {
        // The regex allows 2 to 31 characters, starting with a lowercase letter. A trailing dash
        // is ruled out separately.
        return NameShape().IsMatch(name) && !name.EndsWith('-');
    }

    [GeneratedRegex(@"\A[a-z][a-z0-9-]{1,30}\z", RegexOptions.CultureInvariant)]
    private static partial Regex NameShape();

    /// <summary>
    /// The firewall of a made machine, under the machine's name and six more random
    /// characters; Akamai gets a shorter stem.
    /// </summary>
    /// 
    internal static string FirewallName(string name, CloudProvider provider)
    {
        var unmistakeable = RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", 6);

        if (provider != CloudProvider.Akamai)
        {
            // With the longest name, this is 12 + 31 + 1 + 6 = 50 characters.
            return $"valberix-{name}-{unmistakeable}";
        }

        // The stem is cut to 22 characters and trailing dashes are trimmed, so the name never
        // holds "--". With a 31-character name it is "fz-" plus 22 plus "-" plus 6, 32 characters
        // in all.
        var stem = (name.Length > 22 ? name[..22] : name).TrimEnd('-');

        return $"fz-{stem}-{unmistakeable}";
    }

    /// <summary>
    /// Whether a name is one that was made by this for a given name of a server: the stem
    /// and the unmistakeable six are shaped the same way.
    /// </summary>
    /// 
    internal static bool IsFirewallName(string candidate, string name, CloudProvider provider)
    {
        var expected = FirewallName(name, provider);
        // Only the length and stem of a freshly made name are used. Its random six characters
        // differ on each call.
        var stem = expected[..^6];

        // The candidate's part after the stem must be exactly six lowercase letters or digits.
        return candidate.Length == expected.Length
               && candidate.StartsWith(stem, StringComparison.Ordinal)
               && candidate[stem.Length..].All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9');
    }

    /// <summary>
    /// Whether an id is safe to put into a path: 1 to 64 ASCII letters, digits or dashes.
    /// </summary>
    /// 
    public static bool IsId(string id)
    {
        return id.Length is >= 1 and <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');
    }

    /// <summary>
    /// Whether something is shaped like an IPv4 address.
    /// </summary>
    /// 
    internal static bool IsIpv4(string address)
    {
        return Ipv4Shape().IsMatch(address);
    }

    [GeneratedRegex(@"\A[0-9]{1,3}(\.[0-9]{1,3}){3}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Ipv4Shape();

    /// <summary>
    /// The first IPv4 address that is not a private one.
    /// </summary>
    /// 
    internal static string? PublicIpv4(IReadOnlyList<string>? addresses)
    {
        return addresses?.FirstOrDefault(address =>
        {
            if (!IsIpv4(address))
                return false;

            var octets = address.Split('.').Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();

            // This excludes 10/8, 127/8, 192.168/16 and 172.16/12. int.Parse cannot fail here
            // because the shape check allows only one to three digits per part.
            return octets[0] is not 10 and not 127 && !(octets[0] == 192 && octets[1] == 168)
                   && !(octets[0] == 172 && octets[1] is >= 16 and <= 31);
        });
    }

    /// <summary>
    /// The tag that names a machine as one that was made by this for a given way of being it.
    /// </summary>
    /// 
    internal static string Tag(CloudServerUse use) => "valberix-" + Use(use);

    internal static string Use(CloudServerUse use)
    {
        return use == CloudServerUse.Hub ? "hub" : "agent";
    }

    /// <summary>
    /// What a machine was made for, by the tags that say which made it.
    /// </summary>
    /// 
    internal static string? MadeFor(IReadOnlyList<string>? tags)
    {
        // Hub is checked before agent, so a machine tagged as both counts as hub.
        return tags is null
            ? null
            : new[] { CloudServerUse.Hub, CloudServerUse.Agent }
              .Where(u => tags.Contains(Tag(u)))
              .Select(Use)
              .FirstOrDefault();
    }

    internal static int Need(CloudServerUse use)
    {
        return use == CloudServerUse.Hub ? HubMemoryMb : AgentMemoryMb;
    }

    /// <summary>
    /// A number as a decimal, whether it is spoken of in JSON or as text. And what is not a
    /// number to speak of at all is none.
    /// </summary>
    /// 
    internal static decimal? Price(JsonNode? node)
    {
        return Json.Decimal(node);
    }

    internal static decimal? Price(string? text)
    {
        // Exponents are accepted, such as "1e3", but thousands separators are not.
        return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// The objects of an array, or none when it is not an array of objects only.
    /// </summary>
    /// 
    internal static List<JsonObject>? AllObjects(JsonNode? node)
    {
        // One non-object item rejects the whole array, rather than giving a partial list.
        if (node is not JsonArray array || !array.All(item => item is JsonObject))
            return null;

        return array.OfType<JsonObject>().ToList();
    }

    /// <summary>
    /// Gigabytes as megabytes, rounded.
    /// </summary>
    /// 
    internal static int Megabytes(double gigabytes)
    {
        // For example, 1.5 GB gives 1536 MB, and 0.0005 GB gives 0.512 MB, which rounds to 1.
        return (int) Math.Round(gigabytes * 1024, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// What a path is given, or none where it is not there or not allowed.
    /// </summary>
    /// 
    private protected static async Task<JsonObject?> ReadAsync(string path, CloudCall call, CancellationToken cancel)
    {
        try
        {
            // Only "not there" and "not allowed" become null. Every other failure propagates.
            return await call.SendAsync("GET", path, null, null, cancel).ConfigureAwait(false);
        }
        catch (CloudException ex) when (ex.Failure is CloudFailure.NotThere or CloudFailure.NotAllowed)
        {
            return null;
        }
    }

    /// <summary>
    /// Waits for a provider's action to succeed, or to go wrong and why.
    /// </summary>
    /// 
    private protected async Task ActionWaitAsync(long action, CloudCall call, CancellationToken cancel)
    {
        // This reads up to 100 times, 3 seconds apart, about five minutes. A body that is not
        // there or not allowed has no status and is read again.
        for (var read = 0; read < WaitReads; read++)
        {
            var body = await ReadAsync($"actions/{action.ToString(CultureInfo.InvariantCulture)}", call, cancel)
                .ConfigureAwait(false);

            var status = Json.String(Json.At(Json.At(body, "action"), "status"));

            switch (status)
            {
                case "success":
                    return;
                case "error":
                    throw new CloudException(CloudFailure.Refused, Provider,
                        Json.String(Json.At(Json.At(Json.At(body, "action"), "error"), "message"))
                        ?? "the server was not made.");
            }

            await Pause(WaitStep, cancel).ConfigureAwait(false);
        }

        throw new CloudException(CloudFailure.NotReady, Provider);
    }

    /// <summary>
    /// The servers that carry the marks of a made machine, or none where looking failed.
    /// </summary>
    /// 
    private async Task<IReadOnlyList<string>?> MarkedAsync(Made made, CloudCall call)
    {
        try
        {
            // The search runs with no cancel and swallows every failure except running out of
            // memory.
            return await MadeBehindAsync(made, call, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>
    /// The server that was made meanwhile, when exactly one carries the marks; otherwise it is
    /// followed up on later and the unsure failure is thrown.
    /// </summary>
    /// 
    private async Task<string> MadeMeanwhileAsync(Made made, CloudCall call, CloudException unsure)
    {
        var marked = await MarkedAsync(made, call).ConfigureAwait(false);

        // If zero or several servers are marked, or the look failed, no single server can be
        // blamed. The search then goes on in the background.
        if (marked is not { Count: 1 })
        {
            FollowUp(made, call);
            throw unsure;
        }

        return marked[0];
    }

    /// <summary>
    /// Looks again now and then for a server made with the marks, and clears it up together
    /// with its firewall once it is found.
    /// </summary>
    /// 
    private void FollowUp(Made made, CloudCall call)
    {
        var firewall = made.Firewall;

        // This runs detached, with CancellationToken.None throughout, because the caller's token
        // may already be cancelled.
        follow(async () =>
        {
            // This keeps looking for up to 120 reads of 30 seconds, about an hour.
            for (var read = 0; read < FollowReads; read++)
            {
                try
                {
                    await Pause(FollowStep, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // A pause that throws ends the follow-up, since without it the loop would read
                    // without waiting.
                    break;
                }

                var marked = await MarkedAsync(made, call).ConfigureAwait(false);

                if (marked is { Count: 1 })
                {
                    // A server left marked out, for this to clear up and to go on to the
                    // firewall only when that has happened, whichever way.

                    var one = new Made(made.Name, made.FirewallName) { Server = marked[0], Firewall = firewall };

                    try
                    {
                        // This stops as soon as the server is removed. While it stays, the loop
                        // keeps looking until the reads run out.
                        if (!(await RemoveAsync(one, call).ConfigureAwait(false)).serverStays)
                        {
                            break;
                        }
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                    }
                }
            }
        });
    }

    /// <summary>
    /// Posts the creation; when the answer is lost or the wait is cancelled, the server made
    /// meanwhile is looked for so that it can be cleared up.
    /// </summary>
    /// 
    private protected async Task<CloudAnswer> CreateCallAsync(
        string path, JsonObject body, Made made, CloudCall call, CancellationToken cancel)
    {
        // A cancel seen before sending means nothing was posted, so no server search is needed.
        cancel.ThrowIfCancellationRequested();

        try
        {
            return await call.AnswerAsync("POST", path, null, body, cancel).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is CloudException { Failure: CloudFailure.Unreachable }
                                   || (ex is OperationCanceledException && cancel.IsCancellationRequested))
        {
            var unsure = new CloudException(CloudFailure.Unsure, Provider, null, null, made.Name,
                made.FirewallName);
            // This either throws the unsure failure after handing the search to a follow-up, or
            // records the single marked server so the caller's undo removes it.
            made.Server = await MadeMeanwhileAsync(made, call, unsure).ConfigureAwait(false);

            throw new CloudException(CloudFailure.TakenBack, Provider, null, null, made.Name);
        }
    }

    /// <summary>
    /// What an answer that is not OK is turned into. A server error may still have made the
    /// server, so the server made meanwhile is looked for so that it can be cleared up.
    /// </summary>
    /// 
    private protected async Task<CloudException> FailedAsync(CloudAnswer answer, Made made, CloudCall call)
    {
        var failure = call.Failure(answer);

        // A 4xx answer means the creation was refused, so no server is looked for.
        if (answer.Status < 500)
            return failure;

        // The refusal text is trimmed of its last dot, and it is empty when there is none.
        var says = (failure.Failure == CloudFailure.Refused ? failure.Says : failure.Message)?.TrimEnd('.') ?? "";

        var unsure = new CloudException(CloudFailure.Unsure, Provider, says, null, made.Name, made.FirewallName);
        made.Server = await MadeMeanwhileAsync(made, call, unsure).ConfigureAwait(false);

        return new CloudException(CloudFailure.TakenBack, Provider, says, null, made.Name);
    }

    /// <summary>
    /// What an answer that could not be read is turned into, with the server made meanwhile
    /// looked for so that it can be cleared up.
    /// </summary>
    /// 
    private protected async Task<CloudException> UnreadAsync(Made made, CloudCall call)
    {
        var unread = new CloudException(CloudFailure.Unread, Provider, null, null, made.Name, made.FirewallName);
        made.Server = await MadeMeanwhileAsync(made, call, unread).ConfigureAwait(false);

        return new CloudException(CloudFailure.UnreadTakenBack, Provider, null, null, made.Name);
    }

    /// <summary>
    /// Clears up what was made after a failure, and says what is left behind, if anything.
    /// Unsure and unread failures are given back as they are.
    /// </summary>
    /// 
    private protected async Task<Exception> UndoAsync(Made made, Exception error, CloudCall call)
    {
        // Unsure and unread failures have already left a follow-up running and recorded no server,
        // so undoing them here has nothing to act on.
        if (error is CloudException unsure && unsure.Failure is CloudFailure.Unsure or CloudFailure.Unread)
        {
            return error;
        }

        var (left, serverStays) = await RemoveAsync(made, call).ConfigureAwait(false);

        if (left.Count == 0)
        {
            return error;
        }

        // A taken-back failure is turned back into the cause the caller should see. Retry marks
        // the failures whose server may still turn up later.
        var (failure, retry) = error switch
        {
            CloudException { Failure: CloudFailure.TakenBack } taken =>
            (taken.Says is { } says
                ? new CloudException(CloudFailure.Refused, Provider, says)
                : new CloudException(CloudFailure.Unreachable, Provider), true),
            CloudException { Failure: CloudFailure.UnreadTakenBack } =>
            (new CloudException(CloudFailure.NotUnderstood, Provider), true),
            _ => (error, false),
        };

        // This follows up again only when the server could not be removed this time. It does not
        // when the firewall alone was left.
        if (retry && serverStays)
        {
            FollowUp(made, call);
        }

        return new CloudException(CloudFailure.LeftBehind, Provider, failure.Message, left);
    }

    /// <summary>
    /// Clears a made machine back up again, the server first and the firewall after it, given a
    /// number of chances and no more. A firewall goes only when the server does.
    /// </summary>
    /// 
    private async Task<(List<string> left, bool serverStays)> RemoveAsync(Made made, CloudCall call)
    {
        var left = new List<string>();
        var serverStays = false;

        // Given no cancel at all: this is the clean-up itself.

        var none = CancellationToken.None;

        // A failed call gives null, which below counts as the server staying.
        async Task<CloudAnswer?> ServerAnswerAsync()
        {
            var path = CloudProviders.ServerPath(Provider, made.Server!);

            try
            {
                return await call.AnswerAsync("DELETE", path, null, null, none).ConfigureAwait(false);
            }
            catch (CloudException)
            {
                return null;
            }
        }

        if (made.Server is not null)
        {
            var answer = await ServerAnswerAsync().ConfigureAwait(false);

            // A server that is still locked is tried again.

            for (var read = 1; read < RemoveReads && answer?.Code == "locked"; read++)
            {
                try
                {
                    await Pause(WaitStep, none).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }

                answer = await ServerAnswerAsync().ConfigureAwait(false);
            }

            // A 404 counts as already gone.
            if (answer is not null && (answer.Ok || answer.Status == 404))
            {
                // An answer that names an action is waited on.

                if (Json.Long(Json.At(Json.At(answer.Object, "action"), "id")) is { } action)
                {
                    try
                    {
                        await ActionWaitAsync(action, call, none).ConfigureAwait(false);
                    }
                    catch (CloudException)
                    {
                        // An action that errs or never finishes leaves the server in place.
                        serverStays = true;
                    }
                }
            }
            else
            {
                serverStays = true;
            }

            if (serverStays)
            {
                left.Add($"the server {made.Name}");
            }
        }

        // A firewall is kept while its server stays, since it may still be attached, and it is
        // reported as left behind.
        if (made.Firewall is not null && serverStays)
        {
            left.Add($"the firewall {made.FirewallName}");
        }
        else
        {
            var firewall = made.Firewall;

            if (firewall is not null)
            {
                var gone = false;

                for (var read = 0; read < RemoveReads; read++)
                {
                    CloudAnswer answer;

                    try
                    {
                        var path = CloudProviders.FirewallPath(Provider, firewall);
                        answer = await call.AnswerAsync("DELETE", path, null, null, none).ConfigureAwait(false);
                    }
                    catch (CloudException)
                    {
                        // Any failure to send stops the tries, and the firewall is reported as
                        // left.
                        break;
                    }

                    if (answer.Ok || answer.Status == 404)
                    {
                        gone = true;

                        break;
                    }

                    // Only an in-use answer is worth another try. Any other refusal is final.
                    if (!InUse(answer))
                    {
                        break;
                    }

                    try
                    {
                        await Pause(WaitStep, none).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }

                if (!gone)
                {
                    left.Add($"the firewall {made.FirewallName}");
                }
            }
        }

        return (left, serverStays);
    }

    /// <summary>
    /// Whether the answer is one of a firewall that is still in use, and so is tried again
    /// later.
    /// </summary>
    /// 
    private bool InUse(CloudAnswer answer)
    {
        // For Vultr and Akamai, every refusal except 401 or 403 is treated as still in use and
        // retried. Other providers retry only on the "resource_in_use" code.
        return answer.Code == "resource_in_use"
               || ((Provider == CloudProvider.Vultr || Provider == CloudProvider.Akamai)
                   && answer.Status is not (401 or 403));
    }

    /// <summary>
    /// Takes one of this account's servers away and waits for that to be done, telling the
    /// caller as soon as the removal is accepted.
    /// </summary>
    /// 
    public async Task<CloudDeletion> DeleteAsync(
        string id, Action? accepted = null, CancellationToken cancel = default)
    {
        // The id goes into a URL path, so it is checked before anything is sent.
        if (!IsId(id))
        {
            throw new CloudException(CloudFailure.NotUnderstood, Provider);
        }

        var call = HeldCall();
        var path = CloudProviders.ServerPath(Provider, id);

        var answer = await call.AnswerAsync("DELETE", path, null, null, cancel).ConfigureAwait(false);

        // A 404 is returned as not deleted, with its failure, rather than thrown.
        if (answer.Status == 404)
        {
            return new CloudDeletion(false, call.Failure(answer));
        }

        if (!answer.Ok)
        {
            throw call.Failure(answer);
        }

        // Said once the removal is accepted and before the wait for it.

        accepted?.Invoke();

        // An answer with no action id means the deletion is already done.
        if (Json.Long(Json.At(Json.At(answer.Object, "action"), "id")) is not { } step)
        {
            return new CloudDeletion(true, null);
        }

        // Waits are up to 100 reads of 3 seconds, and each is cancellable by the caller.
        for (var read = 0; read < WaitReads; read++)
        {
            var body = await ReadAsync($"actions/{step.ToString(CultureInfo.InvariantCulture)}",
                                       call, cancel).ConfigureAwait(false);

            switch (Json.String(Json.At(Json.At(body, "action"), "status")))
            {
                case "success":
                    return new CloudDeletion(true, null);
                case "error":
                    var problem = Json.At(Json.At(body, "action"), "error");
                    var said = Json.String(Json.At(problem, "message"))
                               ?? Json.String(Json.At(problem, "code"))
                               ?? "error";

                    throw new CloudException(CloudFailure.Refused, Provider, said);
            }

            await Pause(WaitStep, cancel).ConfigureAwait(false);
        }

        // Still going: whether the server is gone is read once more.

        answer = await call.AnswerAsync("GET", path, null, null, cancel).ConfigureAwait(false);

        // After the wait, a 404 means gone. A server still answering OK is reported as
        // NotUnderstood.
        if (answer.Status != 404)
        {
            throw answer.Ok ? new CloudException(CloudFailure.NotUnderstood, Provider) : call.Failure(answer);
        }

        return new CloudDeletion(true, null);
    }

    /// <summary>
    /// The firewalls of a provider's own that were made for a server of a name, or none where
    /// there cannot have been one for that.
    /// </summary>
    /// 
    public Task<IReadOnlyList<CloudFirewall>> FirewallsAsync(string serverName, CancellationToken cancel = default)
    {
        return IsName(serverName)
            ? FirewallListAsync(serverName, HeldCall(), cancel)
            : Task.FromResult<IReadOnlyList<CloudFirewall>>(Array.Empty<CloudFirewall>());
    }

    private protected abstract Task<IReadOnlyList<CloudFirewall>> FirewallListAsync(
        string name, CloudCall call, CancellationToken cancel);

    /// <summary>
    /// The firewalls left over from machines made for a name, each cleared up on its own and
    /// every one tried, with the first failure kept for the end.
    /// </summary>
    /// 
    public async Task DeleteFirewallsAsync(
        string serverName, IReadOnlySet<string> deleted, CancellationToken cancel = default)
    {
        var firewalls = await FirewallsAsync(serverName, cancel).ConfigureAwait(false);

        // Vultr is listed again for a while, until the firewalls are free of the deleted
        // servers.

        if (Provider == CloudProvider.Vultr)
        {
            // For Vultr, the list is read up to ten times in all, until each firewall is free of
            // the deleted servers.
            for (var reads = 1; reads < RemoveReads
                                && firewalls.Any(f => !f.IsFreeOf(deleted)); reads++)
            {
                await Pause(WaitStep, cancel).ConfigureAwait(false);
                firewalls = await FirewallsAsync(serverName, cancel).ConfigureAwait(false);
            }
        }

        Exception? failed = null;

        // Outside Hetzner, only firewalls free of anything but the deleted servers are tried.

        foreach (var one in firewalls)
        {
            // Hetzner firewalls are tried whatever they are still attached to.
            if (Provider != CloudProvider.Hetzner && !one.IsFreeOf(deleted))
            {
                continue;
            }

            try
            {
                await DeleteFirewallAsync(one.Id, cancel).ConfigureAwait(false);
            }
            catch (CloudException ex)
            {
                // Later failures are dropped, but every firewall is still tried.
                failed ??= ex;
            }
        }

        if (failed is not null)
        {
            throw failed;
        }
    }

    /// <summary>
    /// Takes a firewall away, trying again for a while as long as it is still in use. What is
    /// already gone is the same as gone.
    /// </summary>
    /// 
    public async Task DeleteFirewallAsync(string id, CancellationToken cancel = default)
    {
        if (!IsId(id))
        {
            throw new CloudException(CloudFailure.NotUnderstood, Provider);
        }

        var call = HeldCall();
        CloudAnswer? last = null;

        for (var read = 0; read < RemoveReads; read++)
        {
            var path = CloudProviders.FirewallPath(Provider, id);
            var answer = await call.AnswerAsync("DELETE", path, null, null, cancel).ConfigureAwait(false);

            if (answer.Ok || answer.Status == 404)
            {
                return;
            }

            last = answer;

            if (!InUse(answer))
            {
                break;
            }

            await Pause(WaitStep, cancel).ConfigureAwait(false);
        }

        // last is null only when no attempt was made.
        throw last is null
            ? new CloudException(CloudFailure.NotUnderstood, Provider)
            : call.Failure(last);
    }

    /// <summary>
    /// Takes away a way of coming into a server that is kept in the account, without touching
    /// any other one. What is already gone away is the same as gone.
    /// </summary>
    /// 
    public async Task DeleteKeyAsync(string publicKey, CancellationToken cancel = default)
    {
        var key = SshPublicKey.Of(publicKey)
                  ?? throw new CloudException(CloudFailure.NotAPublicKey, Provider);

        // Akamai stops here, after the key has been checked, without any call.
        if (Provider == CloudProvider.Akamai)
        {
            return;
        }

        var call = HeldCall();
        var path = await KeyPathAsync(key, call, cancel).ConfigureAwait(false);

        if (path is null)
        {
            return;
        }

        var answer = await call.AnswerAsync("DELETE", path, null, null, cancel).ConfigureAwait(false);

        if (!answer.Ok && answer.Status != 404)
        {
            throw call.Failure(answer);
        }
    }

    /// <summary>
    /// The path of the account's key that matches a public key, where there is one.
    /// </summary>
    /// 
    private protected virtual Task<string?> KeyPathAsync(SshPublicKey key, CloudCall call, CancellationToken cancel)
    {
        // By default no key is found, so DeleteKeyAsync deletes nothing.
        return Task.FromResult<string?>(null);
    }

    public override string ToString() => $"CloudServers({CloudProviders.Name(Provider)})";

    private protected sealed class Made
    {
        public Made(string name, string firewallName)
        {
            Name = name;
            FirewallName = firewallName;
        }

        public string Name { get; }

        public string FirewallName { get; }

        /// <summary>
        /// This is set only once a server is known to exist, and the cleanup removes only what is
        /// set.
        /// </summary>
        public string? Server { get; set; }

        public string? Firewall { get; set; }
    }
}
