/*
 * Creates, lists and looks up Hetzner Cloud servers, firewalls and SSH keys for the shared
 * CloudServers flow, sending every request through a CloudCall. Creating a server first finds or
 * adds the key, then prices the offers and narrows them to the ordered one, then makes an empty
 * firewall and tries each remaining offer until Hetzner accepts one. The Made object collects the
 * ids made so far, and the undo path and MadeBehindAsync read them back. Listing servers and
 * firewalls reads pages of 50, at most 20 pages, and stops when the pagination meta points at no
 * later page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Valberix.Core;
using Valberix.Setup.Network;

namespace Valberix.Setup.Cloud;

/// <summary>
/// Hetzner Cloud. Primary ips are priced apart from the server, so an offer's price adds
/// them in. The firewall is made first and the server is created behind it.
/// </summary>
internal sealed class Hetzner : CloudServers
{
    public Hetzner(HttpMessageHandler handler, ISecretBox box, TimeSpan? zone,
        Func<TimeSpan, CancellationToken, Task>? pause,
        Action<Func<Task>> follow) : base(CloudProvider.Hetzner, handler, box, zone, pause, follow) { }

    /// <summary>
    /// A plain GET of the locations list serves as the read check, and its body is not looked at
    /// here.
    /// </summary>
    private protected override Task ReadCheckAsync(CloudCall call, CancellationToken cancel)
        => call.SendAsync("GET", "locations", null, null, cancel);

    private protected override async Task<CloudServer> CreateAsync(Made made, CloudOrder order,
        SshPublicKey key, string userData, CloudCall call, CancellationToken cancel)
    {
        // The key is settled before the firewall exists, so a key failure leaves nothing behind to
        // undo.
        var keyId = await KeyAsync(key, call, cancel).ConfigureAwait(false);
        var offer = order.Offer!;
        // Offers are fetched again and narrowed by Only to the ordered offer. An empty result
        // throws before any firewall is made.
        var offers = Only(offer, await OffersAsync(order.Use, call, cancel).ConfigureAwait(false));
        if (offers.Count == 0)
            throw None(order.Offer!);

        // The firewall starts with an empty rules array. It carries the use as its valberix label,
        // which FirewallListAsync later requires.
        var wall = await call.SendAsync("POST", "firewalls", null, new JsonObject
        {
            ["labels"] = new JsonObject { ["valberix"] = Use(order.Use) },
            ["name"] = made.FirewallName,
            ["rules"] = new JsonArray()
        }, cancel).ConfigureAwait(false);
        // A firewall answer without an id throws before made.Firewall is set, so nothing is
        // recorded for undo.
        if (Json.Long(Json.At(Json.At(wall, "firewall"), "id")) is not { } firewallId)
            throw new CloudException(CloudFailure.NotUnderstood, Provider);

        // The firewall id is recorded before the try block, so the catch below hands it to
        // UndoAsync if any server attempt fails.
        made.Firewall = firewallId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        try
        {
            // Offers come in the order of OffersAsync: cheapest first, then nearest, then list
            // order.
            foreach (var type in offers)
            {
                var answer = await CreateCallAsync("servers", new JsonObject
                {
                    ["firewalls"] = new JsonArray(new JsonNode?[] { new JsonObject { ["firewall"] = firewallId } }),
                    ["image"] = CloudProviders.Image(Provider),
                    ["labels"] = new JsonObject { ["valberix"] = Use(order.Use) },
                    ["location"] = type.Location,
                    ["name"] = made.Name,
                    ["public_net"] = new JsonObject { ["enable_ipv4"] = true, ["enable_ipv6"] = order.Use == CloudServerUse.Hub },
                    ["server_type"] = type.Type,
                    ["ssh_keys"] = new JsonArray(new JsonNode?[] { keyId }),
                    ["start_after_create"] = true,
                    ["user_data"] = userData
                }, made, call, cancel).ConfigureAwait(false);

                // These two codes mean the type or location has no room, so the next offer is
                // tried and the same firewall is reused.
                if (answer.Code is "resource_unavailable" or "placement_error")
                    continue;
                if (!answer.Ok)
                    throw await FailedAsync(answer, made, call).ConfigureAwait(false);

                // An accepted answer with no readable server id goes through UnreadAsync with the
                // made record.
                if (Json.At(answer.Object, "server") is not JsonObject server ||
                    Json.Long(Json.At(server, "id")) is not { } number)
                    throw await UnreadAsync(made, call).ConfigureAwait(false);

                // The server id is stored before waiting, so an error during the wait still lets
                // the undo path find the server.
                made.Server = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var addr = Json.String(Json.At(Json.At(Json.At(server, "public_net"), "ipv4"), "ip"));
                // A result is returned only with both an ipv4 address and an action id. Without
                // them the NotUnderstood below is thrown inside the try and so gets undone.
                if (addr is not null && IsIpv4(addr) &&
                    Json.Long(Json.At(Json.At(answer.Object, "action"), "id")) is { } id)
                {
                    await ActionWaitAsync(id, call, cancel).ConfigureAwait(false);
                    return new CloudServer(Provider, made.Server, made.Name, addr,
                        type.Type, type.Location, type.Price, type.Currency, made.Firewall);
                }
                throw new CloudException(CloudFailure.NotUnderstood, Provider);
            }
            // Reached when every offer was skipped for lack of room.
            throw None(order.Offer!);
        }
        catch (Exception error)
        {
            // Every exception from the loop, including ones thrown on purpose above, is passed
            // through UndoAsync together with the made record.
            throw await UndoAsync(made, error, call).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the ids of servers that are attached to the recorded firewall and also carry exactly
    /// made.Name. It returns empty when no firewall was recorded or nothing is attached.
    /// </summary>
    private protected override async Task<IReadOnlyList<string>> MadeBehindAsync(Made made,
        CloudCall call, CancellationToken cancel)
    {
        if (made.Firewall is null)
            return Array.Empty<string>();
        var board = await call.SendAsync("GET", CloudProviders.FirewallPath(Provider, made.Firewall),
            null, null, cancel).ConfigureAwait(false);
        var behind = (AllObjects(Json.At(Json.At(board, "firewall"), "applied_to")) ?? new())
            .Select(u => Json.Long(Json.At(Json.At(u, "server"), "id")))
            .OfType<long>().Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
        if (behind.Count == 0)
            return Array.Empty<string>();
        // The name query is checked again for an exact match, and ids are joined as ordinal
        // strings to intersect with the attached list.
        var named = (AllObjects(Json.At(await call.SendAsync("GET", "servers",
            [("name", made.Name)], null, cancel).ConfigureAwait(false),
            "servers")) ?? new())
            .Where(s => Json.String(Json.At(s, "name")) == made.Name)
            .Select(s => Json.Long(Json.At(s, "id"))).OfType<long>()
            .Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .ToHashSet(StringComparer.Ordinal);
        return behind.Where(named.Contains).ToList();
    }

    /// <summary>The id of the key at the account, adding it if this account has not heard of it.</summary>
    private async Task<long> KeyAsync(SshPublicKey key, CloudCall call, CancellationToken cancel)
    {
        // Adding a key that is already there is an error, not a shrug, so look first.
        if (await FoundAsync(key, call, cancel).ConfigureAwait(false) is { } found)
            return found;
        // This POST goes through AnswerAsync, so a refusal comes back as an answer with a code
        // instead of being thrown.
        var answer = await call.AnswerAsync("POST", "ssh_keys", null, new JsonObject
        {
            ["labels"] = new JsonObject { ["valberix"] = "app" },
            ["name"] = key.Name,
            ["public_key"] = key.Line
        }, cancel).ConfigureAwait(false);
        if (answer.Ok &&
            Json.Long(Json.At(Json.At(answer.Object, "ssh_key"), "id")) is { } number)
            return number;
        // A uniqueness error means the key appeared between the lookup and the add, so looking it
        // up once more returns its id.
        if (answer.Code == "uniqueness_error" &&
            await FoundAsync(key, call, cancel).ConfigureAwait(false) is { } again)
            return again;
        // A success without an id is NotUnderstood. Any other refusal is turned into an exception
        // by call.Failure.
        throw answer.Ok ? new CloudException(CloudFailure.NotUnderstood, Provider) : call.Failure(answer);
    }

    /// <summary>
    /// Queries keys by fingerprint and checks the fingerprint again. FirstOrDefault over nullable
    /// longs yields null when nothing matches.
    /// </summary>
    private static async Task<long?> FoundAsync(SshPublicKey key, CloudCall call,
        CancellationToken cancel)
    {
        var board = await call.SendAsync("GET", "ssh_keys",
            [("fingerprint", key.Fingerprint)], null, cancel).ConfigureAwait(false);
        return (AllObjects(Json.At(board, "ssh_keys")) ?? new())
            .Where(k => Json.String(Json.At(k, "fingerprint")) == key.Fingerprint)
            .Select(k => Json.Long(Json.At(k, "id"))).FirstOrDefault();
    }

    private protected override async Task<List<Offer>> OffersAsync(CloudServerUse use,
        CloudCall call, CancellationToken cancel)
    {
        // The pricing document must carry a non-empty currency, which every offer then shares.
        var board = await call.SendAsync("GET", "pricing", null, null, cancel).ConfigureAwait(false);
        if (Json.At(board, "pricing") is not JsonObject pricing ||
            Json.String(Json.At(pricing, "currency")) is not { Length: > 0 } currency)
            throw new CloudException(CloudFailure.NotUnderstood, Provider);

        // A hub gets an ipv6 as well, so its price counts both addresses.
        var kinds = use == CloudServerUse.Hub ? new[] { "ipv4", "ipv6" } : new[] { "ipv4" };
        // Each entry is the per-location price list of one primary ip kind: one list for a plain
        // use, two for a hub.
        var addresses = (AllObjects(Json.At(pricing, "primary_ips")) ?? new())
            .Where(p => Json.String(Json.At(p, "type")) is { } kind && kinds.Contains(kind))
            .Select(p => AllObjects(Json.At(p, "prices")) ?? new())
            .ToList();

        // Index r in near is the location's nearness rank used to break price ties.
        var near = CloudProviders.Near(Provider, Zone);
        // Only the first page of up to 50 server types is read.
        var board2 = await call.SendAsync("GET", "server_types", [("per_page", "50")],
            null, cancel).ConfigureAwait(false);
        var found = new List<(Offer o, int rank, int on)>();
        var types = AllObjects(Json.At(board2, "server_types")) ?? new();
        for (var i = 0; i < types.Count; i++)
        {
            var type = types[i];
            if (Json.String(Json.At(type, "name")) is not { } name || !Fits(type, use))
                continue;
            // A location counts only when it is marked available and has no deprecation set.
            var inUse = (AllObjects(Json.At(type, "locations")) ?? new())
                .Where(l => Json.Bool(Json.At(l, "available")) == true && !Json.IsSet(l, "deprecation"))
                .Select(l => Json.String(Json.At(l, "name"))).OfType<string>().ToHashSet();
            var prices = AllObjects(Json.At(type, "prices")) ?? new();
            for (var r = 0; r < near.Count; r++)
            {
                var location = near[r];
                if (!inUse.Contains(location))
                    continue;
                if (Monthly(prices, location) is not { } server)
                    continue;
                // Adds the monthly address prices for this location. A kind with no line for the
                // location adds nothing. For example, a server at 4.51 with an ipv4 at 0.61 gives
                // an offer of 5.12.
                var extra = addresses.Select(a => Monthly(a, location)).OfType<decimal>().Sum();
                // Cores, memory and disk come straight from the type. The last flag is true only
                // when cpu_type is dedicated.
                found.Add((new Offer(name, location, server + extra, currency,
                    Json.Int(Json.At(type, "cores")), Json.Double(Json.At(type, "memory")),
                    Json.Int(Json.At(type, "disk")),
                    Json.String(Json.At(type, "cpu_type")) == "dedicated"), r, i));
            }
        }
        // Cheapest first, then the nearer location, then the order the list came in.
        return found.OrderBy(o => o.o.Price).ThenBy(o => o.rank).ThenBy(o => o.on).Select(o => o.o).ToList();
    }

    /// <summary>Whether a type carries the make, by its own limits and Hetzner's floor for a disk.</summary>
    private static bool Fits(JsonObject type, CloudServerUse use)
    {
        // Memory is given in gigabytes and is scaled by 1024 before being compared with Need, so a
        // 2 GB type counts as 2048. A deprecated type fails here, as does any other architecture
        // or a disk under 20.
        if (!Json.IsSet(type, "deprecation") &&
            Json.String(Json.At(type, "architecture")) is "x86" or "arm" &&
            Json.Double(Json.At(type, "memory")) is { } gigabytes &&
            gigabytes * 1024 >= Need(use) &&
            Json.Int(Json.At(type, "disk")) is { } disk && disk >= 20)
            return true;
        return false;
    }

    /// <summary>The monthly gross price of a location's line in a price list.</summary>
    private static decimal? Monthly(List<JsonObject> prices, string location)
    {
        // Uses the first line whose location matches. It returns null when the location has no
        // line, which drops the type there.
        if (prices.FirstOrDefault(p => Json.String(Json.At(p, "location")) == location) is not { } line)
            return null;
        // The gross price string is parsed by Price. A missing or unreadable value also gives
        // null.
        return Price(Json.String(Json.At(Json.At(line, "price_monthly"), "gross")));
    }

    private protected override async Task<IReadOnlyList<CloudExisting>> ListAsync(CloudCall call,
        CancellationToken cancel)
    {
        var found = new List<CloudExisting>();
        long page = 1;
        // Reading stops after 20 pages of 50, so at most 1000 servers are listed.
        for (var read = 0; read < 20; read++)
        {
            var board = await call.SendAsync("GET", "servers",
                [("per_page", "50"), ("page", page.ToString(System.Globalization.CultureInfo.InvariantCulture))],
                null, cancel).ConfigureAwait(false);
            foreach (var server in AllObjects(Json.At(board, "servers")) ?? new())
            {
                // A server without an id or a name is skipped, not reported.
                if (Json.Long(Json.At(server, "id")) is not { } id ||
                    Json.String(Json.At(server, "name")) is not { } name)
                    continue;
                var type = Json.At(server, "server_type") as JsonObject;
                var picture = Json.At(server, "image") as JsonObject;
                // When the top-level location is missing, the datacenter's location is used for
                // the city.
                var where = (Json.At(server, "location") as JsonObject)
                    ?? Json.At(Json.At(server, "datacenter"), "location") as JsonObject;
                var addr = Json.String(Json.At(Json.At(Json.At(server, "public_net"), "ipv4"), "ip"));
                // The address is kept only when it parses as ipv4. A missing type name becomes an
                // empty string, memory is converted to megabytes, and running is true only for the
                // status running.
                found.Add(new CloudExisting(id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    name, addr is not null && IsIpv4(addr) ? addr : null,
                    Json.String(Json.At(type, "name")) ?? "",
                    Json.Double(Json.At(type, "memory")) is { } gigabytes ? Megabytes(gigabytes) : null,
                    Json.String(Json.At(picture, "os_flavor"))?.ToLowerInvariant(),
                    Json.String(Json.At(picture, "os_version")),
                    Json.String(Json.At(where, "city")),
                    Json.String(Json.At(server, "status")) == "running",
                    null,
                    Json.String(Json.At(Json.At(server, "labels"), "valberix"))));
            }
            // The loop stops when next_page is missing or not beyond the current page, so a
            // repeating page number cannot loop.
            if (Json.Long(Json.At(Json.At(Json.At(board, "meta"), "pagination"), "next_page")) is not { } next ||
                next <= page)
                break;
            page = next;
        }
        return found;
    }

    private protected override async Task<IReadOnlyList<CloudFirewall>> FirewallListAsync(string name,
        CloudCall call, CancellationToken cancel)
    {
        var found = new List<CloudFirewall>();
        long page = 1;
        for (var read = 0; read < 20; read++)
        {
            // The label filter is taken as given, so every name is checked again.
            var board = await call.SendAsync("GET", "firewalls",
                [("label_selector", "valberix"), ("per_page", "50"),
                    ("page", page.ToString(System.Globalization.CultureInfo.InvariantCulture))],
                null, cancel).ConfigureAwait(false);
            foreach (var wall in AllObjects(Json.At(board, "firewalls")) ?? new())
            {
                // A firewall counts only with an id, a name accepted by IsFirewallName and a
                // valberix label key.
                if (Json.Long(Json.At(wall, "id")) is not { } id ||
                    Json.String(Json.At(wall, "name")) is not { } titled ||
                    !IsFirewallName(titled, name, Provider) ||
                    !Json.Has(Json.At(wall, "labels"), "valberix"))
                    continue;
                var behind = AllObjects(Json.At(wall, "applied_to")) ?? new();
                var servers = behind.Select(u => Json.Long(Json.At(Json.At(u, "server"), "id")))
                    .OfType<long>().Select(s => s.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
                // The flag is true when any applied_to entry has no server id, meaning something
                // other than a listed server is attached.
                found.Add(new CloudFirewall(id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    servers, servers.Count != behind.Count));
            }
            if (Json.Long(Json.At(Json.At(Json.At(board, "meta"), "pagination"), "next_page")) is not { } next ||
                next <= page)
                break;
            page = next;
        }
        return found;
    }

    /// <summary>
    /// Gives the key's resource path under ssh_keys when the fingerprint lookup finds it, or null
    /// otherwise.
    /// </summary>
    private protected override async Task<string?> KeyPathAsync(SshPublicKey key, CloudCall call,
        CancellationToken cancel)
        => await FoundAsync(key, call, cancel).ConfigureAwait(false) is { } id
            ? "ssh_keys/" + id.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : null;
}
